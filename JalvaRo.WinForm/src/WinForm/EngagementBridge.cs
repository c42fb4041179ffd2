namespace JalvaRo.WinForm
{
    /// <summary>
    /// A query handler which can process the custom queries passed from the client-side code to the native code.
    /// </summary>
    public interface EngagementBridge
    {
        /// <summary>
        /// Sends the query information to native code.
        /// </summary>
        /// <param name="message">The query string.</param>
        /// <param name="args">Additional argument to cefQuery</param>
        void cefQuery(string message, object args = null);
    }
}
