/*
 * Decides when to ask the server for engagements to display and fetches them. Two routes lead to
 * CheckForEngagements: the flush handler, after a flush that leaves fewer than
 * PXConstants.ActionsOnQueueForPeak events queued, or a direct call. That method then applies the
 * local switches, the remote Engagement settings and a queue-size threshold. It also requires that
 * no other engagement is pending. The client's EngagementMonitor events drive the two flags
 * _engagementShown and _engagementRendered. A timer clears the shown flag when rendering does not
 * happen in time. A 200 response body is handed to the client's RaiseEngagements.
 */
using System;
using System.Threading.Tasks;
using JalvaRo.Configuration;
using JalvaRo.Network;
using JalvaRo.ServerLog;

namespace JalvaRo.Engagements
{
    internal class EngagementManager : IEngagementManager, IDisposable
    {
        /// <summary>
        /// Sent on every engagement request, instead of the default user agent that configuration
        /// fetches use.
        /// </summary>
        private const string USER_AGENT = "Mozilla/5.0 (Macintosh; Intel Mac OS X 10_14_5) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/76.0.3809.100 Safari/537.36";
        /// <summary>
        /// Seconds the render timer waits for OnEngagementShown before it clears _engagementShown.
        /// </summary>
        private const int SECONDS_TO_DISPLAY = 5;

        internal readonly IClientInternal _client;
        internal readonly INetworkPerformer _networkPerformer;
        /// <summary>
        /// True from the monitor's received event until the engagement is closed or the render
        /// timer expires. While it is true, CheckForEngagements sends no request.
        /// </summary>
        private bool _engagementShown;
        /// <summary>
        /// Set false when an engagement is received and true when the monitor reports it rendered.
        /// StartDisplayTimer reads it.
        /// </summary>
        private bool _engagementRendered;

        internal EngagementManager(IClientInternal client, INetworkPerformerFactory networkFactory, IFlushHandler flushHandler = null)
        {
            _client = client;
            // A null factory falls back to a new NetworkFactory.
            _networkPerformer = (networkFactory ?? new NetworkFactory())?.GetNetworkPerformer(this._client.Config.Timeout, USER_AGENT);

            if (flushHandler != null)
            {
                // Only a flush leaving fewer than PXConstants.ActionsOnQueueForPeak events starts
                // a check. The remaining count is passed as size and compared with the backlog
                // threshold.
                flushHandler.DidFinishFlushEvents += (s, eventArgs) =>
                {
                    Logger.Debug($"Number of events on queue after flush: {eventArgs.EventsCount}");
                    if (eventArgs.EventsCount < PXConstants.ActionsOnQueueForPeak)
                    {
                        CheckForEngagements(eventArgs.EventsCount);
                    }
                };
            }

            // These handlers are the only places the two flags change, apart from the render
            // timeout.
            _client.EngagementMonitor.OnEngagementRecieved += () =>
            {
                Logger.Debug("Engagement received. waiting for rendering");
                _engagementShown = true;
                _engagementRendered = false;
                StartDisplayTimer();
            };
            _client.EngagementMonitor.OnEngagementShown += () =>
            {
                Logger.Debug("Engagement rendered");
                _engagementRendered = true;
            };
            _client.EngagementMonitor.OnEngagementClosed += () =>
            {
                Logger.Debug("Engagement dimissed. ready for other engagements");
                _engagementShown = false;
            };
        }

        /// <summary>
        /// Fire-and-forget: the continuation runs once after SECONDS_TO_DISPLAY. If the engagement
        /// rendered in time, nothing changes. Otherwise the shown flag is cleared so a later check
        /// can request again, even though the engagement was never closed.
        /// </summary>
        private void StartDisplayTimer()
        {
            var timerStartedAt = DateTime.UtcNow;
            Task.Delay(TimeSpan.FromSeconds(SECONDS_TO_DISPLAY)).ContinueWith(t =>
            {
                if (!_engagementRendered)
                {
                    Logger.Warn($"Engagement render timeout: engagement was not rendered within {SECONDS_TO_DISPLAY}s (timer started at {timerStartedAt:HH:mm:ss.fff} UTC, now {DateTime.UtcNow:HH:mm:ss.fff} UTC) — resetting engagement shown flag to allow future engagements");
                    _engagementShown = false;
                }
                else
                {
                    Logger.Debug($"Engagement render timer fired at {DateTime.UtcNow:HH:mm:ss.fff} UTC — engagement was already rendered, no action needed");
                }
            });
        }

        /// <summary>
        /// Callers cannot await an async void method, so every failure is caught and logged here.
        /// Code before the first await, including the sleep below, runs on the caller's thread.
        /// </summary>
        public async void CheckForEngagements(int size)
        {
            try
            {
                Logger.Debug($"Checking for engagments:\n" +
                    $"enabled: {_client?.Config.Enabled}\n" +
                    $"eng enabled: {_client?.Config.EngagementsEnabled}\n" +
                    $"eng handler: {_client?.HasEngagementsHandler()}");

                if (_client != null && _client.Config.Enabled && _client.Config.EngagementsEnabled && _client.HasEngagementsHandler())
                {
                    // Defaults to false while no remote configuration exists. No request is made
                    // before a fetched configuration enables engagements.
                    var isEngagementEnabled = _client?.RemoteConfig?.Configuration?.Engagement?.Enabled ?? false;
                    var threshold = _client?.RemoteConfig?.Configuration?.Engagement?.BacklogThreshold ?? EngagementConfig.BacklogThresholdDefault;

                    Logger.Debug($"Checking for engagements:\n" +
                                 $"Remote eng enabled: {isEngagementEnabled}\n" +
                                 $"threshold: {threshold}");

                    if (!isEngagementEnabled)
                    {
                        Logger.Warn("Engagement check skipped — engagements are disabled in remote configuration");
                    }
                    else if (size > threshold)
                    {
                        Logger.Warn($"Engagement check skipped — queue size ({size}) exceeds backlog threshold ({threshold})");
                    }

                    // A size equal to the threshold still passes. With threshold 10, size 10
                    // proceeds and size 11 is skipped.
                    if (isEngagementEnabled && size <= threshold)
                    {
                        Logger.Debug($"Checking for engagements:\n" +
                                     $"other eng is shown: {_engagementShown}");

                        if (_engagementShown)
                        {
                            Logger.Info("Engagement check skipped — another engagement is currently shown or pending render");
                        }

                        if (!_engagementShown)
                        {
                            var sleepTimeMs = _client?.RemoteConfig?.Configuration?.Engagement?.SleepMilliSec ?? EngagementConfig.SleepDefault;
                            // Blocks the calling thread for SleepMilliSec, or SleepDefault when no
                            // remote value exists, before the request.
                            System.Threading.Thread.Sleep(sleepTimeMs);

                            // Only a warning: the request is still sent with an empty ai value.
                            if (string.IsNullOrEmpty(_client?.VeltefenID))
                            {
                                Logger.Warn("Engagement request: VeltefenID is null/empty — server may not be able to apply per-user interval/throttle rules. Has the first event flush completed?");
                            }
                            var uri = GetUri();
                            Logger.Info($"Requesting engagements: ai={_client?.VeltefenID ?? "(null)"}, s={_client?.SessionId ?? "(null)"}, uri={uri}");
                            // _engagementShown is not set here. It changes only when the monitor
                            // raises its events after RaiseEngagements.
                            var response = await _networkPerformer?.PerformRequest(HTTPMethod.GET, uri, null, null);

                            // The raw response body goes to RaiseEngagements. Codes below 400
                            // other than 200 mean the server returned nothing to display.
                            if (response.StatusCode == 200)
                            {
                                Logger.Debug("There are engagements for display");
                                _client?.RaiseEngagements(response.Response);
                            }
                            else if (response.StatusCode >= 400)
                            {
                                Logger.Warn($"Engagement fetch failed with HTTP {response.StatusCode}: uri={response.Uri}");
                                InternalLogger.LogError(InternalLogger.ErrorType.NETWORK_ERROR, $"Network HTTP Status Code {response.StatusCode} - fetching engagement: {response.Uri}");
                            }
                            else
                            {
                                Logger.Info($"No engagement returned by server (HTTP {response.StatusCode}) for ai={_client?.VeltefenID ?? "(null)"}, s={_client?.SessionId ?? "(null)"}");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Check engagements failed Error: " + e.Message);
            }
        }

        /// <summary>
        /// The leading values are concatenated without escaping; those added through
        /// AddQueryParam(string) are escaped.
        /// </summary>
        private Uri GetUri()
        {
            var uriBuilder = new UriBuilder(_client.GetHost() + APIConstants.API_Uri_Fetch_Engagements)
            {
                Port = _client.Config.Port
            };

            // gcx is added only when the global context has entries, with dates written in
            // APIConstants.DateTimeFormat as UTC. The resulting JSON goes through the escaping
            // string overload.
            var globalContext = _client.GlobalContext;
            string globalContextSerialized = null;
            if (globalContext.Count > 0)
            {
                globalContextSerialized = Newtonsoft.Json.JsonConvert.SerializeObject(globalContext, new Newtonsoft.Json.JsonSerializerSettings
                {
                    DateFormatString = APIConstants.DateTimeFormat,
                    DateTimeZoneHandling = Newtonsoft.Json.DateTimeZoneHandling.Utc
                });
            }

            var query = $"ai={_client.VeltefenID}" +
                $"&s={_client.SessionId}" +
                $"&p={_client.WriteKey}" +
                $"&pl={_client.Config?.DesktopContext?.OSInfo?.Platform}" +
                $"&pv={_client.Config?.DesktopContext?.OSInfo?.Version}" +
                $"&sdk={_client.Config?.DesktopContext?.LibraryInfo?.Version}" +
                AddQueryParam("ain", _client.Config?.DesktopContext?.AppInfo?.Name) +
                AddQueryParam("aiv", _client.Config?.DesktopContext?.AppInfo?.Version) +
                AddQueryParam("ait", _client.Config?.DesktopContext?.AppInfo?.Type.ToString()) +
                AddQueryParam("aif", _client.Config?.DesktopContext?.AppInfo?.Framework) +
                AddQueryParam("aic", _client.Config?.DesktopContext?.AppInfo?.Configuration) +
                AddQueryParam("oip", _client.Config?.DesktopContext?.OSInfo?.Platform) +
                AddQueryParam("oiv", _client.Config?.DesktopContext?.OSInfo?.Version) +
                AddQueryParam("oisp", _client.Config?.DesktopContext?.OSInfo?.ServicePack) +
                AddQueryParam("oipc", _client.Config?.DesktopContext?.OSInfo?.Processors) +
                AddQueryParam("oib", _client.Config?.DesktopContext?.OSInfo?.Bit64) +
                AddQueryParam("lin", _client.Config?.DesktopContext?.LibraryInfo?.Name) +
                AddQueryParam("liv", _client.Config?.DesktopContext?.LibraryInfo?.Version) +
                AddQueryParam("gcx", globalContextSerialized);
            uriBuilder.Query = query;

            return uriBuilder.Uri;
        }

        public void Dispose()
        {
            _networkPerformer?.Dispose();
        }
        /// <summary>
        /// The value is written through bool.ToString, giving True or False. A null value omits the
        /// parameter.
        /// </summary>
        private string AddQueryParam(string key, bool? value)
        {
            if (value.HasValue)
                return $"&{key}={value.Value}";
            return string.Empty;
        }

        /// <summary>
        /// A null value omits the parameter, and the number is written unescaped.
        /// </summary>
        private string AddQueryParam(string key, int? value)
        {
            if (value.HasValue)
                return $"&{key}={value.Value}";
            return string.Empty;
        }

        /// <summary>
        /// Null or empty strings omit the parameter. Other values are escaped, for example "My App"
        /// becomes My%20App.
        /// </summary>
        private string AddQueryParam(string key, string value)
        {
            if (!string.IsNullOrEmpty(value))
                return "&" + key + "=" + Uri.EscapeDataString(value);
            return string.Empty;
        }
    }
}
