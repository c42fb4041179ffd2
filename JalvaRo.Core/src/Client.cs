/*
 * Builds one analytics client from an API key and a Config, then stamps each tracked action with
 * shared metadata and queues it for batched delivery. The main constructor creates InternalImpl
 * first, because every collaborator it then builds takes it: logger, remote configuration manager,
 * request handler, session manager, disk or memory store, flush handler and engagement manager.
 * Identify and Track go through Enqueue, which sets the product key, session, VeltefenId, desktop
 * context, a private copy of the global context and a timestamp, and then passes the action to the
 * flush handler. Most public calls check Initialized and the effective enabled flag, and they log
 * exceptions or route them to the Failed event rather than throwing. InternalImpl combines the
 * local and remote enabled flags, resolves hosts and URIs, filters success and failure events, and
 * turns an engagement JSON payload into an HTML page and script commands for Engagement
 * subscribers.
 */
using JalvaRo.Configuration;
using JalvaRo.Engagements;
using JalvaRo.Model;
using JalvaRo.Network;
using JalvaRo.Request;
using JalvaRo.ServerLog;
using JalvaRo.Session;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;

namespace JalvaRo
{
    /// <summary>
    /// The client.
    /// </summary>
    internal class Client : IJalvaRoClient, IDisposable
    {
        /// <summary>
        /// Receives every action from Enqueue and is also handed to the EngagementManager. It is
        /// either injected or built in the constructor as an AsyncIntervalFlushHandler over a disk
        /// or memory store.
        /// </summary>
        private readonly IFlushHandler _flushHandler;

        /// <summary>
        /// The API key exactly as passed in. It is copied into Config, the default batch factory,
        /// each queued action, the WriteKey property and the engagement page's script loader.
        /// </summary>
        private readonly string _productKey;
        private readonly Config _config;
        private readonly ISessionManager _sessionManager;
        private readonly IConfigurationManager _remoteConfig;
        private readonly IEngagementManager _engagementManager;


		/// <summary>
		/// Reads and writes only the local Config flag. The tracking calls check
		/// InternalClient.Enabled instead, which also takes the remote configuration into account,
		/// so setting this to true does not enable a client that is disabled remotely.
		/// </summary>
		public bool Enabled
        {
            get { return Config.Enabled; }
            set { Config.Enabled = value; }
        }

        /// <summary>
        /// Forwards straight to Config.EngagementsEnabled, with no extra checks.
        /// </summary>
        public bool EngagementsEnabled
        {
            get { return Config.EngagementsEnabled; }
            set { Config.EngagementsEnabled = value; }
        }

        /// <summary> Identifier to identify user </summary>
        internal string IdentifyId { get; set; }

        /// <summary>
        /// Assigned at the start of the main constructor, so later steps, including the session
        /// lambda and InternalLogger.Init, can use it.
        /// </summary>
        internal IClientInternal InternalClient { get; }
        
		/// <summary>
		/// Global context copied into every action. It stays null until the first SetContext that
		/// adds a key, and it returns to null when RemoveContextForKey empties it.
		/// </summary>
		internal IDictionary<string, object> Context { get; set; }
		/// <summary>
		/// InternalImpl.RaiseFailure raises this with a null action or a non-internal action, and
		/// it swallows any exceptions thrown by subscribers.
		/// </summary>
		public event FailedHandler Failed;
		public event SucceededHandler Succeeded;
		/// <summary>
		/// InternalImpl.RaiseEngagements invokes this with the monitor, the built HTML, the script
		/// commands, the host object name and the raw engagement JSON.
		/// </summary>
		public event EngagementsAvailable Engagement;
		public event EventsCached EventsCached;
		/// <summary>
		/// Invoked first in Dispose, before any resource is released.
		/// </summary>
		public event OnInstanceClosed OnCloseEvent;
		/// <summary>
		/// Raised by ReportEngagementEvent, which the EngagementMonitor calls through the
		/// subscription made in the InternalImpl constructor.
		/// </summary>
		public event OnEngagementEvent OnEngagementEvent;

        /// <summary>
        /// Created only when DurableQueueDirectoryName is set and no flush handler was injected;
        /// otherwise it stays null and Dispose skips it.
        /// </summary>
        private DiskCleanUp _diskCleanUp;
        /// <summary>
        /// Set to true only as the last step of a main constructor that completes without an
        /// exception. The key-checking constructor can set it back to false afterwards.
        /// </summary>
        public bool Initialized { get; }

        /// <summary>
        /// Uses a Config built with all Builder defaults.
        /// </summary>
        public Client(string apiKey, FailedHandler failureHandler = null) : this(apiKey, new Config.Builder().Build(), failureHandler)
        { }

        /// <summary>
        /// Chains to the main constructor with every collaborator null, so all the defaults are
        /// created. The key check runs only after that.
        /// </summary>
        public Client(string apiKey, Config config, FailedHandler failureHandler = null)
            : this(apiKey, config, null, null, null, null, null, null, null, failureHandler)
        {

            // With a null or empty key, the chained constructor has already built every
            // collaborator, including starting the remote fetch and disk cleanup. Clearing
            // Initialized afterwards turns the Initialized-guarded calls into no-ops, and the
            // handler receives a null action.
            if (string.IsNullOrEmpty(apiKey))
            {
                InternalLogger.LogError(InternalLogger.ErrorType.INVALID_REQUIRED_PARAM, "Empty API Key");
                Initialized = false;
                failureHandler?.Invoke(null, new InvalidOperationException("Please supply a valid apiKey to initialize."));
            }
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="JalvaRo.Client"/> class.
        /// </summary>
        /// <param name="apiKey">Key to be passed through from anlaytics settings</param>
        /// <param name="config">Alternate configurations</param>
        /// <param name="requestHandler">Request handling method</param>
        /// <param name="sessionManager">Session manager</param>
        /// <param name="networkFactory">Network factory for the client (use different .Net Base Libraries)</param>
        /// <param name="batchFactory">Method for batching requests together to minimize load</param>
        /// <param name="flushHandler">Flush handler</param>
        /// <param name="configurationManager">Configuration Manager</param>
        /// <param name="engagementManager">Engagement Manager</param>
        /// <param name="failureHandler">Failure Handler</param>
        internal Client(string apiKey, Config config, IRequestHandler requestHandler, ISessionManager sessionManager, INetworkPerformerFactory networkFactory, IBatchFactory batchFactory, IFlushHandler flushHandler, IConfigurationManager configurationManager, IEngagementManager engagementManager, FailedHandler failureHandler = null)
        {
            // An exception anywhere in this block leaves Initialized false and goes to
            // failureHandler instead of the caller. Fields assigned before the failure keep their
            // values, which is why Dispose uses null-conditional calls.
            try
            {
                // A null config is replaced with Builder defaults, so the rest of the constructor
                // can use it without checking for null.
                if (config == null)
                {
                    config = new Config.Builder().Build();
                }

                // Must come first: InternalLogger, ConfigurationManager, the request handler,
                // DiskCleanUp, the flush handler and EngagementManager all receive this object.
                // Its constructor also subscribes ReportEngagementEvent to its EngagementMonitor.
                InternalClient = new InternalImpl(this);

                if (networkFactory == null)
                {
                    networkFactory = new NetworkFactory();
                }

                // The same key is stored here and pushed into Config, so both WriteKey and Config
                // read the same value.
                _productKey = apiKey;
                _config = config;
                _config.SetApiKey(_productKey);
                // The log level is applied before InternalLogger and the remote fetch start, so
                // their early messages follow the configured level.
                Logger.SetOutLevel(_config.LogLevel);

                InternalLogger.Init(InternalClient, networkFactory);

                if (configurationManager == null)
                {
                    configurationManager = new ConfigurationManager(InternalClient, networkFactory);
                }

                // The fetch starts right after this. Until a configuration is present,
                // RemoteConfig.Configuration can be null; InternalImpl.Enabled then falls back to
                // the local flag, and Flush requests the configuration again.
                _remoteConfig = configurationManager;

                //Fetch configurations
                _remoteConfig.FetchConfiguration();


                // The default handler gets the configured Timeout; `config` and `_config` refer to
                // the same object here.
                if (requestHandler == null)
                {
                    requestHandler = new BlockingRequestHandler(InternalClient, config.Timeout);
                }

                // Only the default DesktopSession gets the Generated subscription below. An
                // injected session manager produces no SessionInit actions from this class.
                if(sessionManager == null)
                {
                    sessionManager = new DesktopSession()
                    {
                        TimeSpan = config.SessionTimeout
                    };
                    // Each new session id is queued as a SessionInit carrying the visitor id,
                    // unless the client is disabled at that moment. Enqueue fills SessionId only
                    // when the action has none.
                    sessionManager.Generated += (string newSession, string oldSession) =>
                    {
                        if (!InternalClient.Enabled)
                            return;

                        Enqueue(new SessionInit(_config.VisitorId, newSession));
                    };
                }
                _sessionManager = sessionManager;


                // The default batch factory is keyed by the product key. DiskCleanUp receives the
                // same factory.
                if (batchFactory == null)
                {
                    batchFactory = new SimpleBatchFactory(_productKey);
                }

                // An injected flush handler is used as it is, so no store is built and no disk
                // cleanup starts.
                if(flushHandler != null)
                {
                    _flushHandler = flushHandler;
                }
                else
                {
                    IActionsStore store;
                    // A durable directory selects disk storage; the encryption defaults to
                    // StorageNoEncryption when none is configured, and the live store and
                    // DiskCleanUp share it.
                    if (_config.DurableQueueDirectoryName != null)
                    {
                        IStorageEncryption encryption = _config.DurableQueueEncryption ?? new StorageNoEncryption();
                        // A fresh GUID is added per client instance, so two clients sharing one
                        // DurableQueueDirectoryName write to separate folders. DiskCleanUp
                        // receives this name to tell the live cache apart from other caches in
                        // the directory.
                        string cacheName = $"{PXConstants.GPXCacheFileName}_{Guid.NewGuid()}";
                        // The store file is Path.Combine(directory, cacheName), capped at
                        // QueueLimit entries.
                        store = new DiskStorage(_config.QueueLimit,Path.Combine(_config.DurableQueueDirectoryName,cacheName), encryption);
                        // Cleanup starts immediately, with the same encryption, batch factory and
                        // cache name as the live store.
                        _diskCleanUp = new DiskCleanUp(_config.DurableQueueDirectoryName, InternalClient, encryption, batchFactory, cacheName);
                        _diskCleanUp.StartCleanUp();
                    }
                    else
                    {
                        // Without a durable directory, actions are held by MemoryStorage under the
                        // same QueueLimit.
                        store = new MemoryStorage(_config.QueueLimit);
                    }
                    // The flush handler joins the batch factory, the request handler and the
                    // chosen store.
                    _flushHandler = new AsyncIntervalFlushHandler(InternalClient, batchFactory, requestHandler, store);
                }

                if(engagementManager == null)
                {
                    // The default EngagementManager takes the flush handler, so it can only be
                    // built after the flush handler exists.
                    engagementManager = new EngagementManager(InternalClient, networkFactory, _flushHandler);
                }
                _engagementManager = engagementManager;

                // A configured EngagementsHandler is subscribed to Engagement, which makes
                // HasEngagementsHandler return true, and is then attached to this client.
                if(_config.EngagementsHandler != null)
                {
                    this.Engagement += _config.EngagementsHandler.Handler;
                    _config.EngagementsHandler.AttachToLandaroClient(this);
                }
                // Set last, so an exception at any earlier step keeps it false.
                Initialized = true;

            }
            catch (Exception e)
            {
                Initialized = false;
                Logger.Error("Unable to initialize client " + e.Message);
                InternalLogger.LogError(InternalLogger.ErrorType.GENERAL_ERROR, "Failed to create client: " + e.Message);
                // Invoked with a null action and the original exception.
                failureHandler?.Invoke(null, e);
            }

        }

        public string WriteKey
        {
            get { return _productKey; }
        }

        public Config Config
        {
            get { return _config; }
        }

        /// <summary>
        /// Associates <c>User Id</c> to the visitor. The entire user profile traits are updated if <c>Account Id</c> entered for an existing <c>User Id</c>.
        /// </summary>
        /// <param name="userId">User identifier.</param>
        /// <param name="account">Account.</param>
        public void Identify(string userId, Account account = null)
        {
            // Wraps the id in a User; the overload below does all the validation.
            Identify(new User(userId), account);
        }

        /// <summary>
        /// Associate traits to an user.
        /// </summary>
        /// <param name="user">Details of the user.</param>
        /// <param name="account">Account with which the user to be associated.</param>
        public void Identify(User user, Account account = null)
        {
            try
            {
                // The enabled check comes before the initialized check. Unlike Track, Identify
                // only logs a warning here and raises no Failed event.
                if (!InternalClient.Enabled)
                {
                    Logger.Warn("JalvaRo not enabled, chose Enabled in Config");
                    return;
                }

                if (!Initialized)
                {
                    Logger.Warn("Client not initialized, identify call ignored");
                    return;
                }

                // The exception thrown here is caught by this method's own catch, which logs it
                // again as a general error. The caller sees no exception and no Failed event.
                if (user == null || string.IsNullOrEmpty(user.ClientUserId))
                {
                    InvalidOperationException e = new("Please supply a valid userId to Identify.");
                    InternalLogger.LogError(InternalLogger.Flow.TRACKING, InternalLogger.ErrorType.INVALID_REQUIRED_PARAM, e, new InternalLogger.AnalyticsErrorDataApi(InternalLogger.ActionType.identify, "userId"));
                    throw e;
                }

                // Overwrites AccountId in every case, so calling without an account clears any
                // AccountId already on the user.
                user.AccountId = account?.AccountID;

                // Example: Identify("a") resets the session, a second Identify("a") does not, and
                // Identify("b") resets it again. The reset happens before Enqueue, so Enqueue
                // reads SessionID after it.
                if (string.IsNullOrEmpty(IdentifyId) || !IdentifyId.Equals(user?.ClientUserId))
                {
                    IdentifyId = user.ClientUserId;
                    _sessionManager.ResetSession();
                }
                Enqueue(new Identify(_config.VisitorId, user, account));
            }
            catch (Exception e)
            {
                Logger.Error("Identify error: " + e.Message);
                InternalLogger.LogError(InternalLogger.Flow.TRACKING, InternalLogger.ErrorType.GENERAL_ERROR, e, new InternalLogger.AnalyticsErrorDataApi(InternalLogger.ActionType.identify, null));
            }
        }

        /// <summary>
        /// Track the specified eventName (GoldenEvent) and properties.
        /// </summary>
        /// <param name="eventName">String based GoldenEvent.</param>
        /// <param name="properties">Custom properties mapped to an event. e.g. items : Array of objects.</param>
        public void Track(string eventName, IDictionary<string, object> properties = null)
        {
            try
            {
                // Unlike Identify, each early return here also raises Failed with a null action.
                if(!InternalClient.Enabled)
                {
                    string message = "JalvaRo client not enabled, please Enable in Config";
                    Logger.Warn(message);
                    InternalClient.RaiseFailure(null, new InvalidOperationException(message));
                    return;
                }

                if (!Initialized)
                {
                    string message = "JalvaRo client not initialized, track call ignored";
                    Logger.Warn(message);
                    InternalClient.RaiseFailure(null, new InvalidOperationException(message));
                    return;
                }

                if (string.IsNullOrEmpty(eventName))
                {
                    InvalidOperationException e = new("Please supply a valid event to call #Track.");
                    InternalLogger.LogError(InternalLogger.Flow.TRACKING, InternalLogger.ErrorType.INVALID_REQUIRED_PARAM, e, new InternalLogger.AnalyticsErrorDataApi(InternalLogger.ActionType.custom, "eventName"));
                    InternalClient.RaiseFailure(null, e);
                    return;
                }

                // The Track is built before the limit check so that the rejected action can be
                // passed to RaiseFailure.
                var track = new Track(_config.VisitorId, eventName, properties);
                // Example: with a limit of 10, ten properties are queued and eleven are rejected
                // without queuing. Null properties skip the check.
                if (properties != null && properties.Count > _config.CustomEventsPropertiesLimit)
                {
                    OverflowException eventLimitReached = new($"Reached maximum limit of {_config.CustomEventsPropertiesLimit} event properties. Please try again, with properties within the limit.");
                    InternalLogger.LogError(InternalLogger.Flow.TRACKING, InternalLogger.ErrorType.GENERAL_ERROR, eventLimitReached, new InternalLogger.AnalyticsErrorDataApi(InternalLogger.ActionType.custom, "properties"));
                    InternalClient.RaiseFailure(track, eventLimitReached);
                    return;
                }

                Enqueue(track);

            }
            catch (Exception e)
            {
                string message = "Track Error: " + e.Message;
                // Wraps the original exception as the inner exception, so Failed subscribers can
                // reach the cause.
                Exception trackError = new(message, e);
                Logger.Error(message);
                InternalLogger.LogError(InternalLogger.Flow.TRACKING, InternalLogger.ErrorType.GENERAL_ERROR, trackError, new InternalLogger.AnalyticsErrorDataApi(InternalLogger.ActionType.custom, null));
                InternalClient.RaiseFailure(null, trackError);
            }
        }

        /* Context */
        #region SetContext
        /// <summary>
        /// SetContext will append a global key value pair or JSON object uniformally for all the events
        /// </summary>
        /// <returns>The context.</returns>
        /// <param name="Key">Key.</param>
        /// <param name="Value">Value.</param>
        public IJalvaRoClient SetContext(string Key, object Value)
        {
            // Returns null here instead of this, whereas every other path returns this.
            if (!Initialized)
            {
                Logger.Warn("Client not initialized, SetContext call ignored");
                return null;
            }

            try
            {
                // Only strings, bools, DateTimes and the numeric types in IsNumber are accepted. A
                // rejected value is logged, no Failed event is raised, and this is still returned.
                if (IsValidContextValue(Value))
                {
                    if (Context == null)
                    {
                        Context = new Dictionary<string, object>();
                    }
                    // An existing key is always updated, even at the limit. A new key is added
                    // only while Count is below GlobalContextValuesLimit. Example: with limit 3
                    // and three keys set, a fourth new key is logged and dropped, but updating one
                    // of the three works.
                    if (Context.ContainsKey(Key))
                    {
                        Context[Key] = Value;
                    }
                    else if (Context.Count < _config.GlobalContextValuesLimit)
                    {
                        Context.Add(Key, Value);
                    }
                    else
                    {
                        Logger.Error($"Reached Maximum context limit of {_config.GlobalContextValuesLimit}.");
                        OverflowException e = new($"Reached Maximum global context limit of {_config.GlobalContextValuesLimit}.");
                        InternalLogger.LogError(InternalLogger.Flow.TRACKING, InternalLogger.ErrorType.GENERAL_ERROR, e, new InternalLogger.AnalyticsErrorDataApi(InternalLogger.ActionType.custom, "Globla Context" + Key));
                    }
                }
                else
                {
                    Logger.Error("Invalid object Value. Allowed types for Value are int, double, string, bool and DateTime");
                    InvalidDataException e = new("Invalid object Value: " + Value.GetType().Name + ".");
                    InternalLogger.LogError(InternalLogger.Flow.TRACKING, InternalLogger.ErrorType.GENERAL_ERROR, e, new InternalLogger.AnalyticsErrorDataApi(InternalLogger.ActionType.custom, "Globla Context" + Key));
                }
            }
            catch (Exception e)
            {
                Logger.Error("SetContext Error: " + e.Message);
                InternalLogger.LogError(InternalLogger.Flow.TRACKING, InternalLogger.ErrorType.GENERAL_ERROR, e, new InternalLogger.AnalyticsErrorDataApi(InternalLogger.ActionType.custom, "Globla Context" + Key));
            }
            return this;
        }

        /// <summary>
        /// Returns the value for a key from globl context or null if it doesn't exists 
        /// </summary>
        /// <param name="Key">Key.</param>
        /// <returns>Value for the key</returns>
        public object GetContextForKey(string Key)
        {
            if (!Initialized)
            {
                Logger.Warn("Client not initialized, GetContextForKey call ignored");
                return null;
            }

            try
            {
                // A null Context gives null. For a missing key, the Dictionary built in SetContext
                // throws; the catch logs that and returns null.
                return Context?[Key];
            }
            catch (Exception e)
            {
                Logger.Error("GetContextForKey Error: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Remove the specified Key and its corresponding Value from global context
        /// </summary>
        /// <param name="Key">Key to remove</param>
        /// <returns>returns true if removed, else false if the Key isn't found </returns>
        public bool RemoveContextForKey(string Key)
        {
            if (!Initialized)
            {
                Logger.Warn("Client not initialized, RemoveContextForKey call ignored");
                return false;
            }

            try
            {
                // With a null Context, res is null and the method returns false.
                bool? res = Context?.Remove(Key);
                // Clearing an empty dictionary back to null lets Enqueue skip the copy and makes
                // GetContextKeys return null.
                if (Context?.Count == 0)
                {
                    Context = null;
                }
                return res.GetValueOrDefault();
            }
            catch (Exception e)
            {
                Logger.Error("RemoveContextForKey Error: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Gets the list of context keys.
        /// </summary>
        /// <returns>The context keys.</returns>
        public ICollection<string> GetContextKeys()
        {
            // Not guarded by Initialized. Returns the dictionary's live key collection, or null
            // when there is no context.
            return Context?.Keys;
        }

        /// <summary>
        /// Determines whether the value is one of allowed types for Context.
        /// </summary>
        /// <returns><c>true</c> if is an allowed type for Context; otherwise, <c>false</c>.</returns>
        /// <param name="value">Value.</param>
        private static bool IsValidContextValue(object value)
        {
            // Type patterns match the runtime type, so null, char, enums and arbitrary objects are
            // rejected.
            return value is string || value is bool || value is DateTime || IsNumber(value);
        }
        /// <summary>
        /// Determines whether the specified value is number.
        /// </summary>
        /// <returns><c>true</c> if the specified value is number; otherwise, <c>false</c>.</returns>
        /// <param name="value">Value.</param>
        private static bool IsNumber(object value)
        {
            // A boxed nullable arrives as its underlying type, so an int? holding a value passes
            // as int.
            return value is sbyte
                    || value is byte
                    || value is short
                    || value is ushort
                    || value is int
                    || value is uint
                    || value is long
                    || value is ulong
                    || value is float
                    || value is double
                    || value is decimal;
        }
        #endregion

        /* Event Handlers */

        /// <summary>
        /// Flushes the entities available in queue and sends to server.
        /// </summary>
        public void Flush()
        {
            // Initialized is checked before Enabled here, the reverse of the order in Identify and
            // Track.
            if (!Initialized)
            {
                Logger.Warn("Client not initialized, Flush call ignored");
                return;
            }

            try
            {
                if (!InternalClient.Enabled)
                {
                    Logger.Warn("JalvaRo not enabled, chose Enabled in Config");
                    return;
                }

                // If no remote configuration is present yet, the fetch is requested again before
                // flushing.
                if (_remoteConfig?.Configuration == null)
                {
                    _remoteConfig?.FetchConfiguration();
                }

                // Delegates the actual send; any exception is logged and not rethrown.
                _flushHandler?.Flush();


            }
            catch (Exception e)
            {
                Logger.Error("Flush Error: " + e.Message);
            }
        }

        /// <summary>
        /// Tells whether entities import (anything other than EventsCached) available in queue are pending to be sent to server.
        /// </summary>
        /// <returns><c>true</c>, if there are pending events <c>false</c> otherwise.</returns>
        public bool HasPendingEvents()
        {

            if (!Initialized)
            {
                Logger.Warn("Client not initialized, HasPendingEvents call ignored");
                return false;
            }

            try
            {
                if (!InternalClient.Enabled)
                {
                    Logger.Warn("JalvaRo not enabled, chose Enabled in Config");
                    return false;
                }

                // Whatever counts as pending is decided by the flush handler; this method only
                // adds the guards.
                return _flushHandler.HasPendingActions();

            }
            catch (Exception e)
            {
                Logger.Error("HasPendingEvents Error: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Tells whether events (anything other than EventsCached) available in limited storage are pending to be sent to server.
        /// </summary>
        /// <returns><c>true</c>, if existing cached events <c>false</c> otherwise.</returns>
        public bool AreEventsCached()
        {

            if (!Initialized)
            {
                Logger.Warn("Client not initialized, AreEventsCached call ignored");
                return false;
            }

            try
            {
                if (!InternalClient.Enabled)
                {
                    Logger.Warn("JalvaRo not enabled, chose Enabled in Config");
                    return false;
                }

                // Delegates to the flush handler, which reports whether its store holds cached
                // events.
                return _flushHandler.AreEventsCached();

            }
            catch (Exception e)
            {
                Logger.Error("AreEventsCached Error: " + e.Message);
                return false;
            }
        }

        //This will be called by the host application to dispose the session and other remaining resources
        public void Dispose()
        {
            // The close event fires before the flush handler and the other components are
            // disposed. Dispose has no Initialized guard, and the null checks cover fields left
            // unset by a failed constructor.
            OnCloseEvent?.Invoke(this);
            _flushHandler?.Dispose();
            InternalClient?.Dispose();
            _remoteConfig?.Dispose();
            _engagementManager?.Dispose();
            _diskCleanUp?.Dispose();
        }

        /// <summary>
        /// Adds the context meta data and enqueue the action to be processed
        /// </summary>
        /// <param name="action">Action to process</param>
        private void Enqueue(BaseAction action)
        {
            // Every tracked action and SessionInit passes through here. The steps below fill in
            // shared metadata, and the action goes to the flush handler last.
            Logger.Debug("HandleAction: adding meta data information to event: " + action.MessageId);

            //set the product key
            action.ProductKey = _productKey;
            // An action that already carries a SessionId keeps it; otherwise it takes the current
            // session.
            if (string.IsNullOrEmpty(action.SessionId))
            {
                action.SessionId = _sessionManager.SessionID;
            }
            // Copied from InternalImpl's settable VeltefenID, which can still be null if nothing
            // has set it.
            action.VeltefenId = InternalClient.VeltefenID; 
            

            //Set context from config context set before init
            action.SetContext(_config.DesktopContext.OSInfo, _config.DesktopContext.AppInfo, _config.DesktopContext.LibraryInfo, _config.DesktopContext.WindowInfo);

            IDictionary<string, object> globalContextCopy = null;
            if (Context != null)
            {
                // The JSON round trip gives each action its own copy, so later SetContext or
                // RemoveContextForKey calls do not change actions already queued. With Newtonsoft
                // defaults, values come back as JSON types; for example, an int comes back as a
                // long.
                globalContextCopy = JsonConvert.DeserializeObject<IDictionary<string, object>>(JsonConvert.SerializeObject(Context));
            }
            // Set global context
            action.GlobalContext = globalContextCopy;

            // The timestamp records when the action was queued, not when it is sent.
            action.Timestamp = DateTimeExtension.NowInMilliSec();

            Logger.Debug("HandleAction: finish adding meta data information to event: " + action.MessageId);

            // Hands the fully stamped action to the flush handler, which owns it from here.
            _flushHandler.Process(action);

        }

        /// <summary>
        /// Throws only when both the given userId and Config.VisitorId are null or empty.
        /// </summary>
        protected void EnsureId(string userId)
        {
            if (string.IsNullOrEmpty(userId) && string.IsNullOrEmpty(_config.VisitorId))
            {
                throw new InvalidOperationException("Please supply a valid id (either userId or anonymousId.");
            }
        }

        /// <summary>
        /// Does nothing when engagement or eventType is null. Exceptions from OnEngagementEvent
        /// subscribers are swallowed.
        /// </summary>
        public void ReportEngagementEvent(Engagement engagement, string eventType, IDictionary<string, object> properties = null)
        {
            try
            {
                if (engagement != null && eventType != null)
                {
                    Logger.Info($"Engagement Event: ${engagement} - ${eventType}");
                    OnEngagementEvent?.Invoke(engagement, eventType, properties);
                }
            } catch
            {
                // Ignore errors, as we don't want to break the user's app
            }
            
        }

        /// <summary>
        /// Internal implementation.
        /// </summary>
        private class InternalImpl : IClientInternal, IDisposable, IActionStatusReport
        {
            /// <summary>
            /// Used when BuildScriptCommands serializes the global context for the engagement page.
            /// </summary>
            private readonly JsonSerializerSettings JsonSettings;
            /// <summary>
            /// Passed as the first argument of every Engagement invocation; its events are
            /// forwarded to Client.ReportEngagementEvent.
            /// </summary>
            private readonly EngagementMonitor Monitor;
            /// <summary>
            /// Default host, used when Config.Host is empty and DataCenter is US or an unlisted
            /// value.
            /// </summary>
            private const string HostUrl = "https://esp-desktop.pxservice.example";
            private const string HostUrlEU = "https://esp-desktop-eu.pxservice.example";
            private const string HostUrlUS2 = "https://esp-desktop-us2.pxservice.example";
            /// <summary>
            /// Runs while most Client fields are still unset. It only stores the reference and
            /// subscribes; the properties below read Client members when they are called.
            /// </summary>
            public InternalImpl(Client client)
            {
                this.Client = client;
                JsonSettings = new JsonSerializerSettings();
                // Use a nonstandard format that gets parsed by server; local times are turned to UTC
                // to match its Z.
                JsonSettings.DateFormatString = APIConstants.DateTimeFormat;
                JsonSettings.DateTimeZoneHandling = DateTimeZoneHandling.Utc;
                Monitor = new EngagementMonitor();
                Monitor.OnEngagementEvent += client.ReportEngagementEvent;
            }

            public Config Config
            {
                get { return Client.Config; }
            }

            public string WriteKey
            {
                get { return Client.WriteKey; }
            }

            /// <summary>
            /// Reads the session manager each time, so the value follows session resets.
            /// </summary>
            public string SessionId
            {
                get { return Client._sessionManager.SessionID; }
            }
            public Client Client { get; }

            /// <summary>
            /// Read by Enqueue and by the engagement init script; nothing in this class assigns it.
            /// </summary>
            public string VeltefenID {  get; set; }

            public IConfigurationManager RemoteConfig
            {
                get { return Client._remoteConfig; }
            }

            public bool Enabled
            {
                get
                {
                    // Local flag AND remote flag. A missing remote configuration or Client section
                    // counts as enabled. Example: local true with remote false gives false; local
                    // true with no remote configuration gives true; local false gives false.
                    return Client.Config.Enabled && (RemoteConfig.Configuration?.Client?.Enabled ?? true);
                }
            }

            public EngagementMonitor EngagementMonitor
            {
                get
                {
                    return Monitor;
                }
            }

            public IDictionary<string, object> GlobalContext
            {
                get 
                { 
                    // Returns a new empty dictionary when there is no context, so the serialized
                    // value is {} rather than null.
                    return Client.Context ?? new Dictionary<string, object>(); 
                }
            }

            /// <summary>
            /// Precedence: a non-empty Config.Host wins, otherwise the DataCenter picks a built-in
            /// host, and a non-empty remote Proxy then overrides both. Example: Host empty,
            /// DataCenter EU and a Proxy set gives the Proxy.
            /// </summary>
            public string GetHost()
            {
                string apiHost = Config?.Host;
                if (string.IsNullOrEmpty(apiHost))
                {
                    apiHost = HostUrl;
                    if(Config != null) 
                    {
                        switch (Config?.DataCenter)
                        {
                            case JalvaRo.Config.PXHost.US:
                                break;
                            case JalvaRo.Config.PXHost.EU:
                                apiHost = HostUrlEU;
                                break;
                            case JalvaRo.Config.PXHost.US2:
                                apiHost = HostUrlUS2;
                                break;
                            default:
                                apiHost = HostUrl;
                                break;
                        }
                    }              
                }

                if (!string.IsNullOrEmpty(RemoteConfig.Configuration?.Connection?.Proxy))
                {
                    apiHost = RemoteConfig.Configuration?.Connection?.Proxy;
                }

                return apiHost;
            }

            public Uri GetUri(string path, IDictionary<string, object> uriParams)
            {
                // The path is appended to the host string as it is, and Port is then replaced with
                // Config.Port.
                UriBuilder uriBuilder = new(GetHost() + path);
                uriBuilder.Port = Client.Config.Port;
                if (uriParams != null && uriParams.Count > 0)
                {
                    bool first = true;
                    string queryString = "";
                    // Pairs are joined in dictionary enumeration order using each value's
                    // ToString, with no escaping added here. Example: {a:1, b:"x"} gives
                    // "a=1&b=x".
                    foreach (KeyValuePair<string, object> entry in uriParams)
                    {
                        if (!first)
                        {
                            queryString = $"{queryString}&{entry.Key}={entry.Value}";
                        }
                        else
                        {
                            queryString = $"{entry.Key}={entry.Value}";
                            first = false;
                        }
                    }
                    uriBuilder.Query = queryString;
                }

                return uriBuilder.Uri;
            }

            public bool HasEngagementsHandler()
            {
                // True when any subscriber is attached to Engagement, including the configured
                // EngagementsHandler.
                return Client.Engagement != null;
            }

            public void RaiseSuccess(BaseAction action)
            {
                // A null action counts as external, so it still reaches Succeeded; internal
                // actions are not reported.
                if (action == null || !action.IsInternal)
                {
                    try
                    {
                        Client.Succeeded?.Invoke(action);
                    }catch
                    {
                        // Ignore errors, as we don't want to break the user's app
                    }
                }
            }

            public void EventsCached()
            {
                // Unlike the success and failure paths, exceptions from subscribers propagate to
                // the caller here.
                Client.EventsCached?.Invoke();
            }

            public void RaiseFailure(BaseAction action, Exception e)
            {
                if (action == null || !action.IsInternal) // If action is null it means the action isn't internal
                {
                    try
                    {
                        Client.Failed?.Invoke(action, e);
                    }catch
                    {
                        // Ignore errors, as we don't want to break the user's app
                    }
                    
                }
            }

            // to display engagements
            public void RaiseEngagements(string engagementObject)
            {
                // Parses the payload, changes its positioning fields in place, and builds the page
                // and script commands from the changed object. The final Engagement argument is
                // the original string, so it does not include the positioning changes.
                try
                {
                    Logger.Info("Generating engagement resources");
                    JObject jsonObject = JObject.Parse(engagementObject);
                    string engagementId = jsonObject["engagement"]?.Value<string>("engagementId");
                    string engagementName = jsonObject["engagement"]?.Value<string>("engagementName");
                    Logger.Debug("Raising engagement: id=" + engagementId + ", name=" + engagementName);

                    // Center the engagement inside the hosting view
                    JToken content = jsonObject["engagement"]["content"];
                    if (content["settings"] != null)
                    {
                        content = content["settings"];
                        content["hPosition"] = "CENTER";
                        content["vPosition"] = "MIDDLE";
                    }
                    else
                    {
                        content["horizontalPosition"] = "CENTER";
                        content["verticalPosition"] = "MIDDLE";
                    }
                    content["barOffset"] = 0;
                    content["zIndex"] = 0;

                    // The page is built with no commands; the commands are passed alongside it as
                    // a separate list.
                    string html = BuildHtml(jsonObject, null);
                    List<string> commands = BuildScriptCommands(jsonObject);

                    Logger.Debug($"Built engagement resources: html length={html?.Length ?? 0}, script commands count={commands?.Count ?? 0}");

                    // html is null when the remote configuration has no WebSdkUrl, and the
                    // engagement is then not shown.
                    if (html != null)
                    {
                        try
                        {
                            if (Client.Engagement == null)
                            {
                                Logger.Warn("No subscribers on Client.Engagement event — engagement will not be displayed (is EngagementHandler attached?)");
                            }
                            else
                            {
                                Logger.Info("Sending engagement for rendering");
                                // The "HostObject" name matches the window.HostObject object that
                                // the page's listeners call.
                                Client.Engagement(EngagementMonitor, html, commands, "HostObject", engagementObject);
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Error("Error when trying to display engagements after generating resources: " + e.Message);
                        }
                    }
                    else
                    {
                        Logger.Warn("Built HTML is null — engagement will not be displayed");
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Error when generating resources: " + e.Message);
                }
            }

            public void Dispose()
            {
                // Disposes the shared remote configuration manager, the same object that
                // Client._remoteConfig holds.
                RemoteConfig?.Dispose();
            }

            private List<string> BuildScriptCommands(object engagementData)
            {
                // The JsonSettings apply APIConstants.DateTimeFormat and convert dates to UTC.
                string globalContext = JsonConvert.SerializeObject(GlobalContext, JsonSettings);
                // globalContext goes first so engagement scripts see it. Session and VeltefenID
                // are inserted between single quotes without escaping.
                var initScripts = new List<string>() {
                    "veltefen('set', 'globalContext', " + globalContext + ");",
                    $"veltefen('initWithExternalState', '{SessionId}', '{VeltefenID}');"
                };

                // engagementData and meta are put into the render command through their ToString,
                // which writes their JSON text.
                if(engagementData != null) {
                    // Build meta data object
                    JObject meta = new JObject();
                    
                    // Each field is added only when it has a value; the overload used depends on
                    // the property's type.
                    AddMetaDataInfo(meta, "ain", Config?.DesktopContext?.AppInfo?.Name);
                    AddMetaDataInfo(meta, "aiv", Config?.DesktopContext?.AppInfo?.Version);
                    AddMetaDataInfo(meta, "ait", Config?.DesktopContext?.AppInfo?.Type.ToString());
                    AddMetaDataInfo(meta, "aif", Config?.DesktopContext?.AppInfo?.Framework);
                    AddMetaDataInfo(meta, "aic", Config?.DesktopContext?.AppInfo?.Configuration);
                      
                    AddMetaDataInfo(meta, "oip", Config?.DesktopContext?.OSInfo?.Platform);
                    AddMetaDataInfo(meta, "oiv", Config?.DesktopContext?.OSInfo?.Version);
                    AddMetaDataInfo(meta, "oisp", Config?.DesktopContext?.OSInfo?.ServicePack);
                    AddMetaDataInfo(meta, "oipc", Config?.DesktopContext?.OSInfo?.Processors);
                    AddMetaDataInfo(meta, "oib", Config?.DesktopContext?.OSInfo?.Bit64);

                    AddMetaDataInfo(meta, "lin", Config?.DesktopContext?.LibraryInfo?.Name);
                    AddMetaDataInfo(meta, "liv", Config?.DesktopContext?.LibraryInfo?.Version);

                    // The render command follows the two init commands, so the engagement script
                    // sees the context and session first.
                    initScripts.Add($"veltefen('render', 'engagement', {engagementData}, {meta});");
                }
                return initScripts;
            }

            private void AddMetaDataInfo(JObject meta, string key, bool? value)
            {
                // Skips a null value, so no key with a JSON null is written.
                if (value != null)
                {
                    meta.Add(key, value);
                }
            }

            private void AddMetaDataInfo(JObject meta, string key, int? value)
            {
                if (value != null)
                {
                    meta.Add(key, value);
                }
            }

            private void AddMetaDataInfo(JObject meta, string key, string value)
            {
                // Skips both null and empty strings.
                if (value != null && value != "")
                {
                    meta.Add(key, value);
                }
            }

            /// <summary>
            /// The script defines a queuing stub under the name veltefen, loads the SDK from
            /// webSdkUrl with WriteKey as the "a" query value, and forwards engagement events to
            /// window.HostObject.cefQuery. Both engagementClosed and SURVEY_CLOSED report
            /// EngagementClosed.
            /// </summary>
            private string BuildHtml(object engagementObject, List<string> commands)
            {
                string webSdkUrl = RemoteConfig?.Configuration?.Engagement?.WebSdkUrl;

                if (string.IsNullOrEmpty(webSdkUrl))
                {
                    return null; // Early return here to reduce nesting
                }

                string finalSettings = string.Empty;

                // RaiseEngagements passes the parsed object, so on that path the loader gets
                // autoTrack:false.
                if (engagementObject != null)
                {
                    finalSettings = ", {autoTrack:false}";
                }

                var html = "<html>" +
                            "<head>" +
                            "<script>" +

                            "(function(n, t, a, e, c){" +
                                "var i = \"veltefen\"; n[i] = n[i] || function(){" +
                                "(n[i].q = n[i].q ||[]).push(arguments)}," +
                                "n[i].p = e;" +
                                "n[i].c = c;" +
                                "var r = t.createElement(\"script\"); r.async = !0,r.src = a + \"?a=\" + e;" +
                                "var c = t.getElementsByTagName(\"script\")[0]; c.parentNode.insertBefore(r, c)" +
                                "})(window, document, \"" + webSdkUrl + "\", \"" + WriteKey + "\"" + finalSettings + ");" +
                            "\n" +

                            "veltefen('addListener', 'engagementPostRender', (result) => {";

                // Only a log level of exactly INFO adds console logging to each listener; other
                // levels do not.
                if (Config.LogLevel == Logger.Level.INFO)
                {
                    html += "console.log(\"engagementPostRender\");console.log(result);";
                }

                html += "window.HostObject.cefQuery('EngagementDrawn', JSON.stringify(result));});\n" +
                            "veltefen('addListener', 'engagementResize', (result) => {";

                if (Config.LogLevel == Logger.Level.INFO)
                {
                    html += "console.log(\"engagementResize\");console.log(result);";
                }

                html += "window.HostObject.cefQuery('EngagementResize', JSON.stringify(result));});\n" +

                            "veltefen('addListener', 'engagementLinkClick', (result) => {";

                if (Config.LogLevel == Logger.Level.INFO)
                {
                    html += "console.log(\"engagementLinkClick\");console.log(result);";
                }

                html += "window.HostObject.cefQuery('EngagementLink', JSON.stringify(result));});\n" +
                            "veltefen('addListener', 'engagementClosed', () => {";

                if (Config.LogLevel == Logger.Level.INFO)
                {
                    html += "console.log(\"engagementCompletedClosed\");";
                }

                html += "window.HostObject.cefQuery('EngagementClosed', null);});\n" +

                        "window.veltefen('set', 'eventListener', 'SURVEY_CLOSED',() => {";

                if (Config.LogLevel == Logger.Level.INFO)
                {
                    html += "console.log(\"SURVEY_CLOSED\");";
                }

                html += "window.HostObject.cefQuery('EngagementClosed', null);});\n";

                // RaiseEngagements passes null here, so on that path no commands are put into the
                // page.
                if (commands != null)
                {
                    foreach (var command in commands)
                    {
                        html += command + "\n";
                    }
                }

                // A transparent body with zero margin lets the host render the engagement over its
                // own view.
                html = (html + "</script>" +
                        "</head>" +
                        $"<body style = 'background-color: transparent; margin: 0px;'>" +
                        "</body>" +
                        "</html>");

                return html;
            }
        }
    }
}
