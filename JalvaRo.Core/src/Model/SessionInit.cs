/*
 * An internal action marking a new session for a visitor. The JSON constructor also restores the
 * OS, app, library and window context.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace JalvaRo.Model
{
    internal class SessionInit : BaseAction
    {
        [JsonIgnore]
        internal override bool IsInternal => true;

        public SessionInit(string visitorId, string newSession) : base(PXConstants.BaseActionSessionInit, visitorId)
        {
            this.SessionId = newSession;
        }

        /// <summary>
        /// Json.NET uses this constructor and reapplies the saved context.
        /// </summary>
        [JsonConstructor]
        internal SessionInit(string visitorId, string newSession, OSInfo oSInfo, AppInfo appInfo, LibraryInfo libraryInfo, WindowInfo windowInfo) : this(visitorId, newSession)
        {
            this.SetContext(oSInfo, appInfo, libraryInfo, windowInfo);
        }
    }
}
