using System.Collections.Generic;

namespace JalvaRo
{
    /// <summary>
    /// Dictionary internal extensions
    /// </summary>
    internal static class DictionaryExtensions
    {
        /// <summary>
        /// Adds the entry to the dictionary.
        /// </summary>
        /// <returns>The same dictionary.</returns>
        /// <param name="dictionary">Dictionary.</param>
        /// <param name="key">Key.</param>
        /// <param name="value">Value.</param>
        /// <typeparam name="T">The key type parameter.</typeparam>
        /// <typeparam name="V">The value type parameter.</typeparam>
        public static Dictionary<T, V> Concat<T, V>(this Dictionary<T, V> dictionary, T key, V value)
        {
            // Add throws ArgumentException on a duplicate key. The same instance is returned after
            // being changed, so calls can be chained.
            dictionary.Add(key, value);
            return dictionary;
        }
    }
}
