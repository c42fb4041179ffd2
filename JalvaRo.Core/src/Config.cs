/*
 * Holds the SDK settings, which are built once through the nested Builder. Build applies defaults,
 * raises a short session timeout to five minutes, reads a port from Host and copies every value
 * into a new Config. After construction, SetApiKey can bind the visitor id to a product key.
 * PXVisitorId then reports the id and key together as Base64 of "id:key", and SetApiKey can read
 * that form back, reusing the id only when it was encoded for the same key. Each Config also
 * records a DesktopContext of the running machine and app when it is created.
 */
namespace JalvaRo
{
    using System;
    using System.Text;
    using System.Text.RegularExpressions;

    public class Config
    {
        public enum PXHost
        {
            US,
            EU,
            US2
        }

        /// <summary>
        /// Set by Build, or replaced by SetApiKey with a decoded or newly generated GUID string.
        /// </summary>
        private string _visitorId;
        /// <summary>
        /// Null until SetApiKey receives a non-empty key; while null, PXVisitorId returns the bare
        /// visitor id.
        /// </summary>
        private string _productId;

        public bool Enabled { get; set; }

        public string Host { get; private set; }

        public PXHost DataCenter { get; private set; }

        public TimeSpan Timeout { get; private set; }

        internal string VisitorId
        {
            get { return _visitorId; }
            set { _visitorId = value; }
        }

        [Obsolete("PXUserId is deprecated. please use PXVisitorId instead")]
        public string PXUserId
        {
            get { return PXVisitorId; }
        }

        public string PXVisitorId
        {
            get
            {
                if (_productId == null)
                {
                    return _visitorId;
                }
                // For visitor "abc" and product "p1" the result is the Base64 of the UTF-8 bytes
                // of "abc:p1", the same form that SetApiKey decodes.
                return Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_visitorId}{DELIMITER}{_productId}"));
            }
        }

        public Logger.Level LogLevel { get; private set; }

        public TimeSpan SessionTimeout { get; private set; }

        public int QueueLimit { get; private set; }

        public string DurableQueueDirectoryName { get; private set; }

        public IStorageEncryption DurableQueueEncryption { get; private set; }

        public bool EngagementsEnabled { get; set; }

        public bool ReportTrackingIssues { get; private set; }

        internal int Port { get; private set; }

        internal bool Gzip { get; private set; }

        internal DesktopContext DesktopContext { get; private set; }

        /// <summary>
        /// Separates id from product key in the encoded visitor id, and host from port when Build
        /// reads Host.
        /// </summary>
        internal const char DELIMITER = ':';

        internal int GlobalContextValuesLimit { get; private set; }

        internal int CustomEventsPropertiesLimit { get; private set; }

        internal IEngagementHandler EngagementsHandler { get; private set; }

        /// <summary>
        /// Private so that instances come only from Builder.Build; every instance gathers a fresh
        /// DesktopContext.
        /// </summary>
        private Config()
        {
            DesktopContext = new DesktopContext();
        }

        internal static string GetDefaultUserAgent()
        {
            return "JalvaRo.NET/" + Landaro.VERSION;
        }

        internal void SetApiKey(string productKey)
        {
            // An empty or null key leaves both the product id and the visitor id unchanged.
            if (string.IsNullOrEmpty(productKey))
            {
                return;
            }
            _productId = productKey;

            bool NeedsNewUUID = true;
            try
            {
                String UUID_REGEX = "[{(]?[0-9A-F]{8}[-]?([0-9A-F]{4}[-]?){3}[0-9A-F]{12}[)}]?";
                Match m = Regex.Match(_visitorId, UUID_REGEX, RegexOptions.IgnoreCase);
                // A GUID-shaped id is kept as it is; anything else is treated as a value that
                // PXVisitorId produced earlier.
                if (!m.Success)
                {
                    byte[] encBytes = Convert.FromBase64String(VisitorId);
                    String strBytes = Encoding.UTF8.GetString(encBytes);
                    String[] tokens = strBytes.Split(DELIMITER);
                    if (tokens != null)
                    {
                        // If the decoded text has no delimiter there is only one token, so
                        // NeedsNewUUID stays true.
                        if (tokens.Length > 1)
                        {
                            // Only the second token is compared, so the stored id is reused only
                            // when it was encoded for this same key.
                            NeedsNewUUID = !productKey.Equals(tokens[1]);
                        }

                        if (!NeedsNewUUID)
                        {
                            // For example, decoded text "<guid>:p1" with key "p1" restores the
                            // GUID, while a non-GUID first token leads to a new one.
                            Match m1 = Regex.Match(tokens[0], UUID_REGEX, RegexOptions.IgnoreCase);
                            if (!m1.Success)
                            {
                                NeedsNewUUID = true;
                            }
                            else
                            {
                                _visitorId = tokens[0];
                            }
                        }
                    }
                }
                else
                {
                    NeedsNewUUID = false;
                }
            }
            catch (Exception ex)
            {
                // A null id or text that is not valid Base64 ends here with NeedsNewUUID still
                // true, so a new GUID is generated.
                Logger.Error("SetApiKey Error: " + ex.Message);
            }

            // A new GUID replaces the id when the id was not GUID-shaped, was encoded for another
            // key, or could not be decoded.
            if (NeedsNewUUID)
            {
                _visitorId = Guid.NewGuid().ToString();
            }
        }

        public class Builder
        {
            public string Host { get; set; }

            public PXHost DataCenter { get; set; }

            public bool Enabled { get; set; } = true;

            public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(5);

            [Obsolete("PXUserId is deprecated. please use PXVisitorId instead")]
            public string PXUserId
            {
                get { return PXVisitorId; }
                set { PXVisitorId = value; }
            }

            /// <summary>
            /// Each Builder starts with its own random GUID, so two builders give different visitor
            /// ids unless one is set.
            /// </summary>
            public string PXVisitorId { get; set; } = Guid.NewGuid().ToString();

            public Logger.Level LogLevel { get; set; } = Logger.Level.NONE;

            public TimeSpan SessionTimeout { get; set; } = TimeSpan.FromMinutes(30);

            public int QueueLimit { get; set; } = 100;

            public string DurableQueueDirectoryName { get; set; }

            public IStorageEncryption DurableQueueEncryption { get; set; }

            public bool EngagementsEnabled { get; set; }

            public bool ReportTrackingIssues { get; set; } = true;

            internal bool Gzip { get; set; }

            internal int GlobalContextValuesLimit { get; set; } = 500;

            internal int CustomEventsPropertiesLimit { get; set; } = 500;

            internal IEngagementHandler EngagementsHandler { get; set; }

            public Config Build()
            {
                // Values under five minutes are raised to five minutes, and the builder's own
                // SessionTimeout is changed too: 1 minute becomes 5, while 30 stays 30.
                var pxTimeout = TimeSpan.FromMinutes(5);
                if (SessionTimeout.CompareTo(pxTimeout) < 0)
                {
                    SessionTimeout = pxTimeout;
                }

                // -1 means Host gave no port.
                int port = -1;

                if (!string.IsNullOrEmpty(Host))
                {
                    Uri uri = new Uri(Host);
                    string[] tokens = uri.Authority.Split(DELIMITER);

                    if (tokens != null && tokens.Length > 1)
                    {
                        port = Convert.ToInt32(tokens[tokens.Length - 1]);
                    }
                }

                return new Config()
                {
                    Enabled = Enabled,
                    Host = Host,
                    Port = port,
                    DataCenter = DataCenter,
                    Timeout = Timeout,
                    VisitorId = PXVisitorId,
                    LogLevel = LogLevel,
                    SessionTimeout = SessionTimeout,
                    QueueLimit = QueueLimit,
                    DurableQueueDirectoryName = DurableQueueDirectoryName,
                    DurableQueueEncryption = DurableQueueEncryption,
                    EngagementsEnabled = EngagementsEnabled,
                    Gzip = Gzip,
                    GlobalContextValuesLimit = GlobalContextValuesLimit,
                    CustomEventsPropertiesLimit = CustomEventsPropertiesLimit,
                    ReportTrackingIssues = ReportTrackingIssues,
                    EngagementsHandler = EngagementsHandler
                };
            }

        }
    }
}
