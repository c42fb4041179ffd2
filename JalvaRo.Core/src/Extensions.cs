using System.Collections.Generic;

namespace JalvaRo
{
    /// <summary>
    /// Dictionary internal extensions
    /// </summary>
    internal static class Extensions
    {
                /// <summary>
        /// Gets the or create value.
        /// </summary>
        /// <returns>The or create value.</returns>
        /// <param name="self">Self.</param>
        /// <param name="key">Key.</param>
        /// <typeparam name="TV">The value type parameter.</typeparam>
        /// <typeparam name="TK">The key type parameter.</typeparam>
        public static TV GetOrCreateValue<TV, TK>(this IDictionary<TK, TV> self, TK key) where TV : new()
        {
            TV ret;
            if (self.TryGetValue(key, out ret))
            {
                return ret;
            }
            // A missing key gets a fresh TV, which is stored and returned. For a reference type,
            // later changes to it show in the dictionary.
            ret = new TV();
            self.Add(key, ret);
            return ret;
        }
        /// <summary>
        /// Gets the value or default.
        /// </summary>
        /// <returns>The value or default.</returns>
        /// <param name="self">Self.</param>
        /// <param name="key">Key.</param>
        /// <typeparam name="TV">The value type parameter.</typeparam>
        /// <typeparam name="TK">The key type parameter.</typeparam>
        public static TV GetValueOrDefault<TV, TK>(this IDictionary<TK, TV> self, TK key)
        {
            TV ret;
            if (self.TryGetValue(key, out ret))
            {
                return ret;
            }
            // The key is not added. To the caller, a stored default value and a missing key look
            // the same.
            return default(TV);
        }
    }
}
