/*
 * Common base for every event that is serialized and sent. The constructor stamps the type, a
 * fresh GUID message id, the creation time in milliseconds and the visitor id. SetContext then
 * attaches OS, app, library and window details. Free-form data lives in one payload dictionary
 * that is written through AddPayloadProperty and read through GetPayloadProperty. GlobalContext is
 * not a JSON field of its own; it is stored inside that payload under a constant key. Null members
 * are left out of the JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace JalvaRo.Model
{
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public abstract class BaseAction
    {
        [JsonProperty(PropertyName = "apiKey")]
        public string ProductKey { get; set; }

        [JsonProperty(PropertyName = "visitorId")]
        public string PXUserId { get; set; }

        /// <summary>
        /// Internal, yet still serialized because it carries JsonProperty. The request handler
        /// fills it in just before sending.
        /// </summary>
        [JsonProperty(PropertyName = "veltefenId")]
        internal string VeltefenId { get; set; }

        [JsonProperty(PropertyName = "sessionId")]
        internal string SessionId { get; set; }

        [JsonProperty(PropertyName = "messageId")]
        public string MessageId { get; private set; }

        /// <summary>
        /// Required.Always makes Newtonsoft throw a JsonSerializationException when this is null,
        /// even though other nulls are ignored.
        /// </summary>
        [JsonProperty(PropertyName = "type", Required = Required.Always)]
        public string Type { get; internal set; }

        /// <summary>
        /// Timestamp is set when the action is created. SentTimestamp is set separately, at send
        /// time, by the request handler.
        /// </summary>
        [JsonProperty(PropertyName = "eventTimestamp")]
        public long Timestamp { get; internal set; }

        [JsonProperty(PropertyName = "sentTimestamp")]
        public long SentTimestamp { get; internal set; }

        /// <summary>
        /// The getter casts the stored value to Dictionary&lt;string, object&gt;. A value stored as
        /// another IDictionary type therefore throws InvalidCastException when read. Assigning null
        /// removes the key from the payload.
        /// </summary>
        [JsonIgnore]
        public IDictionary<string, object> GlobalContext
        {
            get
            {
                return GetPayloadProperty<Dictionary<string, object>>(APIConstants.Global_Context);
            }
            set
            {
                AddPayloadProperty(APIConstants.Global_Context, value);
            }
        }

        [JsonProperty(PropertyName = "payload")]
        internal IDictionary<string, object> EventPayload { get; private set; }

        [JsonProperty(PropertyName = "osInfo")]
        public OSInfo OSInfo { get; private set; }

        [JsonProperty(PropertyName = "appInfo")]
        public AppInfo AppInfo { get; private set; }

        [JsonProperty(PropertyName = "libInfo")]
        public LibraryInfo LibraryInfo { get; private set; }

        [JsonProperty(PropertyName = "windowInfo")]        
        public WindowInfo WindowInfo { get; private set; }

        /// <summary>
        /// Not serialized and not set in this class.
        /// </summary>
        [JsonIgnore]
        public int Size { get; internal set; }

        /// <summary>
        /// False here, and subclasses may override it. It is not serialized.
        /// </summary>
        [JsonIgnore]
        internal virtual bool IsInternal { get { return false; } }

        internal BaseAction(string type, string visitorId)
        {
            this.Type = type;
            this.MessageId = Guid.NewGuid().ToString();
            this.Timestamp = DateTimeExtension.NowInMilliSec();
            this.PXUserId = visitorId;
        }

        /// <summary>
        /// Each call replaces all four context objects. Leaving windowInfo out sets it to null,
        /// which omits "windowInfo".
        /// </summary>
        internal void SetContext(OSInfo osInfo, AppInfo appInfo, LibraryInfo libraryInfo, WindowInfo windowInfo = null)
        {
            this.OSInfo = osInfo;
            this.AppInfo = appInfo;
            this.LibraryInfo = libraryInfo;
            this.WindowInfo = windowInfo;
        }

        /// <summary>
        /// An empty key is ignored. A null value removes the key, and an empty payload becomes null
        /// so "payload" is omitted. A key already present takes the new value.
        /// </summary>
        internal void AddPayloadProperty(string key, object value)
        {
            if (!string.IsNullOrEmpty(key))
            {
                if (value == null)
                {
                    EventPayload?.Remove(key);
                    if (EventPayload?.Count == 0)
                        EventPayload = null;
                }
                else
                {
                    if (EventPayload == null)
                        EventPayload = new Dictionary<string, object>();
                    EventPayload[key] = value;
                }
            }
        }

        /// <summary>
        /// Returns default(T) when the key or the whole payload is missing. A stored value of
        /// another type throws InvalidCastException.
        /// </summary>
        internal T GetPayloadProperty<T>(string key)
        {
            return (EventPayload != null && EventPayload.ContainsKey(key)) ? (T)EventPayload?[key] : default(T);
        }
    }
}
