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
                return GetPayloadProperty<User>("user");
            }
            set
            {
                AddPayloadProperty("user", value);
            }
        }

        [JsonIgnore]
        public Account Account
        {
            get
            {
                return GetPayloadProperty<Account>("account");
            }
            set
            {
                AddPayloadProperty("account", value);
            }
        }

        /// <summary>
        /// Setters use Add, so setting a property to a non-null value while its key is present
        /// throws. Clear it with null first.
        /// </summary>
        internal Identify(string visitorId, User user, Account account = null) : base("identify", visitorId)
        {
            this.User = user;
            this.Account = account;
        }

        [JsonConstructor]
        internal Identify(string visitorId, User user, OSInfo oSInfo, AppInfo appInfo, LibraryInfo libraryInfo, WindowInfo windowInfo, Account account = null) : base("identify", visitorId)
        {
            this.User = user;
            this.Account = account;
            SetContext(oSInfo, appInfo, libraryInfo, windowInfo);
        }
    }
}
