/*
 * Sends internal error reports to a server through one shared logger instance that Init creates;
 * until Init runs, every static LogError call does nothing. A report is sent only if the client is
 * enabled, the client config has tracking-issue reporting on, the remote server-log config does
 * not turn it off, and a random draw against the configured probability passes. Plain messages are
 * sent at most once for each error type, and console messages carrying structured error data are
 * sent at most once for each error type when the remote config enables them. Otherwise the error
 * data and the exception text are folded into a plain message and sent on the plain-message path.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using JalvaRo.Network;
using JalvaRo.Configuration;

namespace JalvaRo.ServerLog
{
    internal class InternalLogger
    {
        /// <summary>
        /// Set or replaced by Init; a new instance starts with empty once-per-type records.
        /// </summary>
        private static ServerLoggerImpl Instance;

        /// <summary>
        /// Names the kind of tracked action reported in analytics error data.
        /// </summary>
        internal enum ActionType
        {
            sessionInitialized,
            identify,
            custom
        }

        /// <summary>
        /// Explicit values 1 to 8 name the kind of in-app engagement in engagement error data.
        /// </summary>
        internal enum EngagementType
        {
            IN_APP_DIALOG = 1,
            IN_APP_GUIDE = 2,
            IN_APP_CAROUSEL = 3,
            IN_APP_SURVEY_NPS = 4,
            IN_APP_CES_SURVEY = 5,
            IN_APP_BOOLEAN_SURVEY = 6,
            IN_APP_RATING_SURVEY = 7,
            IN_APP_MULTIPLE_QUESTION_SURVEY = 8
        }

        /// <summary>
        /// Each value is also the key for the once-per-type checks in the logger.
        /// </summary>
        internal enum ErrorType
        {
            ENGAGEMENT_MISSING_ELEMENT,
            FILE_SYSTEM_ERROR,
            INVALID_REQUIRED_PARAM,
            NETWORK_ERROR,
            GENERAL_ERROR
        }

        internal enum Flow
        {
            CONFIGURATION,
            TRACKING,
            ENGAGEMENT
        }

        /// <summary>
        /// Null properties are left out when serialized, so only the error data that is set appears
        /// in the body.
        /// </summary>
        [JsonObject( ItemNullValueHandling = NullValueHandling.Ignore)]
        private class AdminConsoleMessage
        {
            [JsonProperty(PropertyName = "veltefenId")]
            internal string VeltefenId { get; }

            [JsonProperty(PropertyName = "desktopContext")]
            internal DesktopContext Context { get; }

            [JsonProperty(PropertyName = "flowType")]
            internal Flow FlowType { get; }

            [JsonProperty(PropertyName = "errorType")]
            internal ErrorType ErrorType { get; }

            [JsonProperty(PropertyName = "exceptionDetails")]
            internal string ExceptionDetails { get; }

            [JsonProperty(PropertyName = "configurationErrorData")]
            internal ConfigurationErrorDataApi ConfigurationErrorData { get; }

            [JsonProperty(PropertyName = "analyticsErrorData")]
            internal AnalyticsErrorDataApi AnalyticsErrorData { get; }

            [JsonProperty(PropertyName = "engagementErrorData")]
            internal EngagementErrorDataApi EngagementErrorData { get; }

            private AdminConsoleMessage(string veltefenId, DesktopContext context, Flow flowType, ErrorType errorType, string exceptionData,
                ConfigurationErrorDataApi configurationData = null, AnalyticsErrorDataApi analyticsData = null, EngagementErrorDataApi engagementData = null)
            {
                VeltefenId = veltefenId;
                Context = context;
                FlowType = flowType;
                ErrorType = errorType;
                ExceptionDetails = exceptionData;

                ConfigurationErrorData = configurationData;
                AnalyticsErrorData = analyticsData;
                EngagementErrorData = engagementData;
            }

            /// <summary>
            /// Example: with configuration and analytics data both given, only the configuration
            /// data is kept. The method returns null when the exception is null or when all three
            /// data arguments are null.
            /// </summary>
            internal static AdminConsoleMessage CreateErrorMessage(string veltefenId, DesktopContext context, Flow flowType, ErrorType errorType,
                Exception exception,
                ConfigurationErrorDataApi configurationData = null, AnalyticsErrorDataApi analyticsData = null, EngagementErrorDataApi engagementData = null)
            {
                if (exception != null)
                {
                    // only the first available error data is kept
                    if (configurationData != null)
                    {
                        analyticsData = null;
                        engagementData = null;
                    }
                    else if (analyticsData != null)
                    {
                        engagementData = null;
                    }

                    if (configurationData != null || analyticsData != null || engagementData != null)
                    {
                        // Exception.ToString gives the exception type, message and stack trace.
                        var exceptionSummary = exception.ToString();
                        return new AdminConsoleMessage(veltefenId, context, flowType, errorType, exceptionSummary, configurationData, analyticsData, engagementData);
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Carries the action type and an optional parameter name for errors in tracking.
        /// </summary>
        internal class AnalyticsErrorDataApi
        {
            [JsonProperty(PropertyName = "eventType")]
            public readonly ActionType ActionType;
            [JsonProperty(PropertyName = "paramName")]
            public readonly string ParamName;

            internal AnalyticsErrorDataApi(ActionType actionType, string param = null)
            {
                ActionType = actionType;
                ParamName = param;
            }
        }

        /// <summary>
        /// Carries a free-text message for errors in configuration.
        /// </summary>
        internal class ConfigurationErrorDataApi
        {
            [JsonProperty(PropertyName = "errorMessage")]
            public readonly string ErrorMessage;

            internal ConfigurationErrorDataApi(string message)
            {
                ErrorMessage = message;
            }
        }

        /// <summary>
        /// Identifies the engagement, its type, and optionally the step and the mapped element for
        /// errors in engagements.
        /// </summary>
        internal class EngagementErrorDataApi
        {
            [JsonProperty(PropertyName = "mappedElementId")]
            public readonly string MappedElementId;
            [JsonProperty(PropertyName = "engagementId")]
            public readonly string EngagementId;
            [JsonProperty(PropertyName = "engagementType")]
            public readonly EngagementType EngagementType;
            [JsonProperty(PropertyName = "stepId")]
            public readonly string StepId;

            internal EngagementErrorDataApi(string engagementId, EngagementType engagementType, string stepId = null, string mappedElementId = null)
            {
                this.EngagementId = engagementId;
                EngagementType = engagementType;
                StepId = stepId;
                MappedElementId = mappedElementId;
            }
        }

        /// <summary>
        /// Body of a plain error message; null fields, such as an absent url, are omitted.
        /// </summary>
        [JsonObject( ItemNullValueHandling = NullValueHandling.Ignore)]
        private class LogErrorMessage
        {
            [JsonProperty(PropertyName = "message")]
            internal string Message { get; }

            [JsonProperty(PropertyName = "url")]
            internal string Url { get; }

            [JsonProperty(PropertyName = "apiKey")]
            internal string ApiKey { get; }

            [JsonProperty(PropertyName = "applicationVersion")]
            internal string ApplicationVersion { get; }

            [JsonProperty(PropertyName = "desktopContext")]
            internal DesktopContext Context { get; }

            /// <summary>
            /// ApplicationVersion always comes from Landaro.VERSION. The host app's name and
            /// version arrive through url instead.
            /// </summary>
            private LogErrorMessage(string apiKey, string message, DesktopContext context, string url = null)
            {
                ApiKey = apiKey;
                Url = url;
                Message = message;
                ApplicationVersion = Landaro.VERSION;
                Context = context;
            }

            internal static LogErrorMessage CreateErrorMessage(string apiKey, string message, DesktopContext context, string url = null)
            {
                // Returns null when the key or the message is null or empty, and SendObject then
                // sends nothing.
                if (!string.IsNullOrEmpty(apiKey) && !string.IsNullOrEmpty(message))
                {
                    return new LogErrorMessage(apiKey, message, context, url);
                }

                return null;
            }

        }

        /// <summary>
        /// Holds the client, the random source for sampling, and the records of error types already
        /// sent, kept separately for plain messages and for console messages.
        /// </summary>
        private class ServerLoggerImpl
        {
            internal IClientInternal Client { get; private set; }
            private Random _rand = new Random();
            private readonly List<ErrorType> _logsMessagesSent = new List<ErrorType>();
            private readonly List<ErrorType> _consoleMessagesSent = new List<ErrorType>();
            private readonly INetworkPerformer _networkPerformer;

            internal ServerLoggerImpl(IClientInternal client, INetworkPerformer networkPerformer)
            {
                Client = client;
                _networkPerformer = networkPerformer;
            }

            private bool IsEnabled()
            {
                // The remote server-log flag counts only when the remote config has a server-log
                // section; without that section the check passes.
                return Client?.Enabled == true
                       && Client?.Config?.ReportTrackingIssues == true
                       && ((Client?.RemoteConfig?.Configuration?.ServerLog != null) ? Client?.RemoteConfig?.Configuration?.ServerLog?.Enabled == true : true);
            }

            internal void SendObject(Uri uri, object toSend)
            {
                // Nothing is sent without a client or when a message factory returned null.
                if (Client != null && toSend != null)
                {
                    try
                    {
                        var method = HTTPMethod.POST;
                        var body = JsonConvert.SerializeObject(toSend, APIConstants.JsonSettings);
                        var bodyBytes = System.Text.Encoding.UTF8.GetBytes(body);
                        // The request is a POST of the UTF-8 JSON body and its result is not read;
                        // errors in building or sending are logged at debug level and not
                        // rethrown.
                        _networkPerformer.PerformRequest(method, uri, null, bodyBytes);

                        // Not caring about callback
                    }
                    catch (Exception e)
                    {

                        Logger.Debug("Error when trying to send error info to server: " + e.Message);
                    }
                }
            }

            internal bool ShouldSend()
            {
                // Uses the remote probability when set, otherwise
                // ServerLogConfig.ProbabilityDefault; example: 30 sends when the draw is 0 to 29,
                // about 30 percent of calls.
                var probability = Client?.RemoteConfig?.Configuration?.ServerLog?.Probability ?? ServerLogConfig.ProbabilityDefault;
                // Next(100) yields 0 to 99. A probability of 0 never sends, and 100 always does.
                return _rand.Next(100) < probability;
            }

            internal void LogError(ErrorType type, string message)
            {
                // The random draw happens before the duplicate check, so a call for an
                // already-sent type still uses up a draw.
                if (IsEnabled() && ShouldSend() && !_logsMessagesSent.Contains(type))
                {
                    string appNameAndVersion = null;
                    if (Client?.Config?.DesktopContext?.AppInfo != null)
                    {
                        // Name and version are joined with a hyphen and passed as the url field.
                        appNameAndVersion = Client.Config.DesktopContext.AppInfo.Name + "-" + Client.Config.DesktopContext.AppInfo.Version;
                    }

                    var uri = Client.GetUri(APIConstants.API_Uri_Server_Log);
                    var objectToSend = LogErrorMessage.CreateErrorMessage(Client?.WriteKey, message, Client?.Config?.DesktopContext, appNameAndVersion);

                    SendObject(uri, objectToSend);

                    // The type is recorded after the attempt even if no message was built or the
                    // request failed, so later calls for this type are skipped.
                    _logsMessagesSent.Add(type);
                }
            }

            internal void LogError(Flow flow, ErrorType errorType, Exception exception,
                ConfigurationErrorDataApi configurationErrorDataApi = null, AnalyticsErrorDataApi analyticsErrorDataApi = null, EngagementErrorDataApi engagementErrorDataApi = null)
            {
                if (IsEnabled() && ShouldSend())
                {
                    // The console path needs some error data and the remote admin flag to be on;
                    // otherwise the call falls to the plain-message path.
                    if ((configurationErrorDataApi != null
                            || analyticsErrorDataApi != null
                            || engagementErrorDataApi != null)
                            && Client?.RemoteConfig?.Configuration?.ServerLog?.AdminEnabled == true)
                    {

                        if (!_consoleMessagesSent.Contains(errorType))
                        {
                            var uri = Client.GetUri(APIConstants.API_Uri_Admin_Console, new Dictionary<string, object> { { "p", Client.WriteKey } });

                            // The console message is null when the exception is null, and nothing
                            // is sent, but the type is still recorded below.
                            SendObject(
                                    uri,
                                    AdminConsoleMessage.CreateErrorMessage(Client?.VeltefenID, Client.Config.DesktopContext, flow, errorType, exception,
                                        configurationErrorDataApi, analyticsErrorDataApi, engagementErrorDataApi
                                    )
                                );

                            _consoleMessagesSent.Add(errorType);
                        }
                    }
                    else if (exception != null)
                    {
                        // With an exception but no error data, ErrorData stays null and nothing is
                        // sent.
                        var exceptionSummary = exception.ToString();
                        object ErrorData = null;
                        // The first non-null data in the order configuration, analytics,
                        // engagement is the one that is used.
                        if (configurationErrorDataApi != null)
                        {
                            ErrorData = configurationErrorDataApi;
                        }
                        else if (analyticsErrorDataApi != null)
                        {
                            ErrorData = analyticsErrorDataApi;
                        }
                        else if (engagementErrorDataApi != null)
                        {
                            ErrorData = engagementErrorDataApi;
                        }

                        if (ErrorData != null)
                        {
                            var errorJson = JsonConvert.SerializeObject(ErrorData, APIConstants.JsonSettings);
                            // Re-entering LogError(type, message) rolls ShouldSend a second time
                            // and applies that path's own check for types already sent. With
                            // probability 50, the chance of sending is (50/100)², 0.25.
                            LogError(errorType, "ErrorData: " + errorJson + "\nmessage: " + exceptionSummary);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The private constructor means the class is used only through its static members.
        /// </summary>
        private InternalLogger() { }

        /// <summary>
        /// The client must not be null, because its config timeout is read to build the network
        /// performer; a null factory falls back to NetworkFactory.
        /// </summary>
        internal static void Init(IClientInternal client, INetworkPerformerFactory networkFactory)
        {
            var factory = networkFactory ?? new NetworkFactory();

            Instance = new ServerLoggerImpl(client, factory.GetNetworkPerformer(client.Config.Timeout, Config.GetDefaultUserAgent()));
        }

        internal static void LogError(ErrorType type, string message)
        {
            // Does nothing before Init.
            Instance?.LogError(type, message);
        }

        /// <summary>
        /// Each static overload passes only one kind of error data, so from these entry points the
        /// logger sees at most one data argument.
        /// </summary>
        internal static void LogError(Flow flow, ErrorType errorType, Exception exception, ConfigurationErrorDataApi configurationErrorDataApi)
        {
            Instance?.LogError(flow, errorType, exception, configurationErrorDataApi: configurationErrorDataApi);
        }

        internal static void LogError(Flow flow, ErrorType errorType, Exception exception,
            AnalyticsErrorDataApi analyticsErrorDataApi)
        {
            Instance?.LogError(flow, errorType, exception, analyticsErrorDataApi: analyticsErrorDataApi);
        }

        internal static void LogError(Flow flow, ErrorType errorType, Exception exception, EngagementErrorDataApi engagementErrorDataApi)
        {
            Instance?.LogError(flow, errorType, exception, engagementErrorDataApi: engagementErrorDataApi);
        }
    }
}
