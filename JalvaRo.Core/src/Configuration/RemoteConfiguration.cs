/*
 * Maps the server's configuration JSON into five optional sections through Newtonsoft.Json
 * attributes. Each numeric setting is read into a nullable private property under its JSON name
 * and exposed through a read-only property. That property substitutes the class default when the
 * value is absent, then clamps the result between a lower and an upper bound. Clamping happens on
 * every read, so the raw server value is kept and the bounds apply at use. Boolean Enabled flags
 * start true, so a section that is present but omits "enabled" counts as enabled.
 */
using System;
using Newtonsoft.Json;

namespace JalvaRo.Configuration
{
    /// <summary>
    /// Each section is optional; consumers use null-conditional access and fall back to the
    /// defaults.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    internal class RemoteConfiguration
    {
        [JsonProperty(PropertyName = "connection")]
        public ConnectionConfig Connection { get; set; }
        [JsonProperty(PropertyName = "client")]
        public ClientConfig Client { get; set; }

        [JsonProperty(PropertyName = "engagement")]
        public EngagementConfig Engagement { get; set; }

        [JsonProperty(PropertyName = "batch")]
        public BatchConfig Batch { get; set; }
        
        [JsonProperty(PropertyName = "serverLog")]
        public ServerLogConfig ServerLog { get; set; }

        /// <summary>
        /// Marked as the constructor for Newtonsoft.Json, so the deserializer can build the object
        /// even though the constructor is internal.
        /// </summary>
        [JsonConstructor]
        internal RemoteConfiguration()
        {
        }
    }

    /// <summary>
    /// Every numeric setting is clamped to fixed bounds, so out-of-range server values cannot yield
    /// extreme retry or size limits.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    internal class ConnectionConfig
    {
        /// <summary>
        /// Defaults stand in only when the server omits a value; a supplied value, even zero, goes
        /// straight to the clamp, so retryMin 0 gives 100.
        /// </summary>
        internal static int RetryMinDefault = 1000;
        internal static int RetryMaxDefault = 1800000;
        internal static int RetryFactorDefault = 2;
        internal static int MaxRequestSizeBytesDefault = 1000000;

        /// <summary>
        /// Because RetryMin can never exceed 10000 and RetryMax can never fall below 60000, the
        /// clamped minimum always stays below the clamped maximum.
        /// </summary>
        internal static int RetryMinLB = 100;
        internal static int RetryMinUB = 10000;
        internal static int RetryMaxLB = 60000;
        internal static int RetryMaxUB = 3600000;
        internal static int RetryFactorLB = 2;
        internal static int RetryFactorUB = 16;
        internal static int MaxRequestSizeBytesLB = 1024;
        internal static int MaxRequestSizeBytesUB = 10485760;

        [JsonProperty(PropertyName = "proxyOverride")]
        public string Proxy { get; set; }
        /// <summary>
        /// Newtonsoft.Json fills private properties that carry JsonProperty, which keeps the raw
        /// values hidden behind the clamped public getters.
        /// </summary>
        [JsonProperty(PropertyName = "retryMin")]
        private int? RetryMinInternal { get; set; }
        /// <summary>
        /// Example: retryMin 50 gives 100, 20000 gives 10000, and absent gives the default 1000.
        /// </summary>
        public int RetryMin => Math.Max(RetryMinLB, Math.Min(RetryMinUB, RetryMinInternal ?? RetryMinDefault));
        [JsonProperty(PropertyName = "retryMax")]
        private int? RetryMaxInternal { get; set; }
        /// <summary>
        /// Example: retryMax 1000 gives 60000, absent gives 1800000, and 5000000 gives 3600000.
        /// </summary>
        public int RetryMax => Math.Max(RetryMaxLB, Math.Min(RetryMaxUB, RetryMaxInternal ?? RetryMaxDefault));
        /// <summary>
        /// Example: retryFactor 1 gives 2, absent gives 2, and 20 gives 16.
        /// </summary>
        [JsonProperty(PropertyName = "retryFactor")]
        private int? RetryFactorInternal { get; set; }
        /// <summary>
        /// The server value is read as an int, then clamped to 2 to 16, so the cast to byte cannot
        /// overflow.
        /// </summary>
        public byte RetryFactor => (byte)Math.Max(RetryFactorLB, Math.Min(RetryFactorUB, RetryFactorInternal ?? RetryFactorDefault));
        [JsonProperty(PropertyName = "maxRequestSizeBytes")]
        private int? MaxRequestSizeBytesInternal { get; set; }
        /// <summary>
        /// Example: maxRequestSizeBytes 500 gives 1024, 20000000 gives 10485760, and absent gives
        /// 1000000.
        /// </summary>
        public int MaxRequestSizeBytes => Math.Max(MaxRequestSizeBytesLB, Math.Min(MaxRequestSizeBytesUB, MaxRequestSizeBytesInternal ?? MaxRequestSizeBytesDefault));

        [JsonConstructor]
        internal ConnectionConfig()
        {
        }
    }
    
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    internal class ClientConfig
    {
        /// <summary>
        /// This default also caps the poll backoff in ConfigurationManager, which waits at most 600
        /// seconds between fetches while no client section has arrived.
        /// </summary>
        internal static int RemoteRefreshDefault = 600;

        internal static int RemoteRefreshLB = 60;
        internal static int RemoteRefreshUB = 3600;

        [JsonProperty(PropertyName = "apiKey")]
        public string ApiKey { get; set; }

        /// <summary>
        /// ConfigurationManager passes the clamped Refresh to TimeSpan.FromSeconds, so the poll
        /// interval can never drop below one minute or exceed one hour.
        /// </summary>
        [JsonProperty(PropertyName = "remoteRefresh")]
        private int? RefreshInternal { get; set; }
        /// <summary>
        /// Refresh is in seconds: absent gives 600, 30 gives 60, 7200 gives 3600.
        /// </summary>
        public int Refresh => Math.Max(RemoteRefreshLB, Math.Min(RemoteRefreshUB, RefreshInternal ?? RemoteRefreshDefault));

        [JsonProperty(PropertyName = "enabled")]
        public bool Enabled { get; set; } = true;

        [JsonConstructor]
        internal ClientConfig()
        {
        }
    }

    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    internal class EngagementConfig
    {
        internal static int SleepDefault = 500;
        internal static int BacklogThresholdDefault = 5;

        internal static int SleepLB = 10;
        internal static int SleepUB = 5000;
        internal static int BacklogThresholdLB = 1;
        internal static int BacklogThresholdUB = 100;
        [JsonProperty(PropertyName = "webSdkUrl")]
        public string WebSdkUrl { get; set; }
        [JsonProperty(PropertyName = "sleep")]
        private int? SleepInternal { get; set; }
        /// <summary>
        /// Milliseconds slept before each engagement request; kept to 10 to 5000.
        /// </summary>
        public int SleepMilliSec => Math.Max(SleepLB, Math.Min(SleepUB, SleepInternal ?? SleepDefault));
        [JsonProperty(PropertyName = "backlogThreshold")]
        private int? BacklogThresholdInternal { get; set; }
        /// <summary>
        /// Backlog threshold is always at least 1, so a queue of one event never blocks a fetch by
        /// itself.
        /// </summary>
        public int BacklogThreshold => Math.Max(BacklogThresholdLB, Math.Min(BacklogThresholdUB, BacklogThresholdInternal ?? BacklogThresholdDefault));
        /// <summary>
        /// EngagementManager reads this flag with a fallback of false, so a missing engagement
        /// section disables fetching while a section without "enabled" allows it.
        /// </summary>
        [JsonProperty(PropertyName = "enabled")]
        public bool Enabled { get; set; } = true;

        [JsonConstructor]
        internal EngagementConfig()
        {
        }
    }
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    internal class BatchConfig
    {
        /// <summary>
        /// Size and Threshold are counts and Sleep is a duration in milliseconds; each follows the
        /// same default-then-clamp pattern as the other sections.
        /// </summary>
        internal static int SizeDefault = 1000;
        internal static int SleepDefault = 3000;
        internal static int ThresholdDefault = 20;

        internal static int SizeLB = 10;
        internal static int SizeUB = 5000;
        internal static int SleepLB = 1000;
        internal static int SleepUB = 300000;
        internal static int ThresholdLB = 10;
        internal static int ThresholdUB = 100;

        [JsonProperty(PropertyName = "size")]
        private int? SizeInternal { get; set; }
        /// <summary>
        /// Size 1 to 9 becomes 10; sleep is in milliseconds and stays between 1 and 300 seconds.
        /// </summary>
        public int Size => Math.Max(SizeLB, Math.Min(SizeUB, SizeInternal ?? SizeDefault));
        [JsonProperty(PropertyName = "sleep")]
        private int? SleepInternal { get; set; }
        public int Sleep => Math.Max(SleepLB, Math.Min(SleepUB, SleepInternal ?? SleepDefault));
        [JsonProperty(PropertyName = "threshold")]
        private int? ThresholdInternal { get; set; }
        /// <summary>
        /// Example: threshold 5 gives 10, 250 gives 100, and absent gives 20.
        /// </summary>
        public int Threshold => Math.Max(ThresholdLB, Math.Min(ThresholdUB, ThresholdInternal ?? ThresholdDefault));
        [JsonProperty(PropertyName = "enabled")]
        public bool Enabled { get; set; } = true;

        [JsonConstructor]
        internal BatchConfig()
        {
        }
    }
}
