/*
 * A custom event action whose name and properties live in the base payload under APIConstants keys
 * rather than as separate JSON fields.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace JalvaRo.Model
{
    public class Track : BaseAction
    {
        /// <summary>
        /// [JsonIgnore] keeps the name from being written twice, since it is already in the
        /// payload.
        /// </summary>
        [JsonIgnore]
        public string EventName
        {
            get => GetPayloadProperty<string>(APIConstants.Custom_Event_Name);
            set => AddPayloadProperty(APIConstants.Custom_Event_Name, value);
        }

        [JsonIgnore]
        public IDictionary<string, object> Properties
        {
            get => GetPayloadProperty<IDictionary<string, object>>(APIConstants.Custom_Event_Properties);
            set => AddPayloadProperty(APIConstants.Custom_Event_Properties, value);

        }

        internal Track(string visitorId, string eventName, IDictionary<string, object> properties = null) : base(PXConstants.BaseActionCustom, visitorId)
        {
            this.EventName = eventName;
            // A null properties argument becomes an empty dictionary, so Properties is never null
            // right after construction.
            this.Properties = properties ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// Used by Json.NET and reapplies the saved context after the payload is rebuilt.
        /// </summary>
        [JsonConstructor]
        internal Track(string visitorId, string eventName, OSInfo oSInfo, AppInfo appInfo, LibraryInfo libraryInfo, WindowInfo windowInfo, IDictionary<string, object> properties = null) : this(visitorId, eventName, properties)
        {
            this.SetContext(oSInfo, appInfo, libraryInfo, windowInfo);
        }
    }
}
