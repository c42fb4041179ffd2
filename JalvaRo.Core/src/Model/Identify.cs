/*
 * An identify event carrying a user and an optional account. Each constructor passes the identify
 * type to BaseAction, which stamps the message id and time. It then stores user and account in the
 * payload through the property setters.
 */
using Newtonsoft.Json;

namespace JalvaRo.Model
{
    /// <summary>
    /// Identify event. User and Account live in the payload under "user" and "account", and a null
    /// value removes the key.
    /// </summary>
    public class Identify : BaseAction
    {
        [JsonIgnore]
        public User User
        {
            get
            {
                return GetPayloadProperty<User>(APIConstants.User);
            }
            set
            {
                AddPayloadProperty(APIConstants.User, value);
            }
        }

        [JsonIgnore]
        public Account Account
        {
            get
            {
                return GetPayloadProperty<Account>(APIConstants.Account);
            }
            set
            {
                AddPayloadProperty(APIConstants.Account, value);
            }
        }

        internal Identify(string visitorId, User user, Account account = null) : base(PXConstants.BaseActionIdentify, visitorId)
        {
            this.User = user;
            // With the default null account, no "account" key is stored. If the user is also null,
            // the payload stays null and is omitted.
            this.Account = account;
        }

        /// <summary>
        /// Used by Newtonsoft when reading JSON. It also attaches the context objects, and
        /// windowInfo may be null.
        /// </summary>
        [JsonConstructor]
        internal Identify(string visitorId, User user, OSInfo oSInfo, AppInfo appInfo, LibraryInfo libraryInfo, WindowInfo windowInfo, Account account = null) : base(PXConstants.BaseActionIdentify, visitorId)
        {
            this.User = user;
            this.Account = account;
            SetContext(oSInfo, appInfo, libraryInfo, windowInfo);
        }
    }
}
