using JalvaRo.Model;

namespace JalvaRo
{
    /// <summary>
    /// The library's start: creates the client and keeps the window size reported by the host.
    /// </summary>
    public static class Landaro
    {
        public const string VERSION = BuildInfo.Version;

        private static WindowInfo _windowInfo;

        /// <summary>
        /// The client made by the last Initialize.
        /// </summary>
        internal static Client Client { get; private set; }

        public static IJalvaRoClient Initialize(string apiKey, Config config = null, FailedHandler failureHandler = null)
        {
            Client = new Client(apiKey, config, failureHandler);
            ApplyWindowInfo();
            return Client;
        }

        /// <summary>
        /// The size is kept, so a size reported before Initialize reaches the client made later.
        /// </summary>
        public static void WindowSizeChanged(int width, int height)
        {
            _windowInfo = new WindowInfo(width, height);
            ApplyWindowInfo();
        }

        private static void ApplyWindowInfo()
        {
            if (_windowInfo != null && Client?.Config != null)
            {
                Client.Config.DesktopContext.WindowInfo = _windowInfo;
            }
        }
    }
}
