/*
 * Keeps a remote configuration current by polling the server on a background thread.
 * FetchConfiguration starts a loop, or restarts it by cancelling the token of the one already
 * running. Each cycle calls PerformConfigurationFetching when the client is enabled, then sleeps
 * for the time GetRefreshWait gives. On a 200 response the JSON body replaces Configuration, and
 * ConfigurationUpdated is raised with the new and old snapshots. When the server has not yet
 * supplied a refresh interval, the wait grows by powers of two up to
 * ClientConfig.RemoteRefreshDefault.
 */
using System;
using System.Threading;
using Newtonsoft.Json;
using JalvaRo.Network;
using JalvaRo.ServerLog;

namespace JalvaRo.Configuration
{
    internal class ConfigurationManager: IConfigurationManager, IDisposable
    {
        /// <summary>
        /// Built once in the constructor with the client's timeout and the default user agent,
        /// reused for every fetch, and disposed in Dispose.
        /// </summary>
        private readonly INetworkPerformer _networkClient;
        private IClientInternal Client { get; }
        /// <summary>
        /// Stays null until the first 200 response is parsed, and is replaced whole on each later
        /// 200. Its Client.Refresh value, once present, sets the polling interval.
        /// </summary>
        public RemoteConfiguration Configuration { get; internal set; }
        /// <summary>
        /// Fallback wait in seconds, grown by GetRefreshWait while no remote refresh value exists.
        /// _refreshAttempt is the exponent applied on the next growth step.
        /// </summary>
        private int _currentRefreshRate = 5;
        private int _refreshAttempt = 1;
        private const int _refreshFactor = 2;
        /// <summary>
        /// Token source of the running loop. FetchConfiguration replaces it and Dispose cancels it.
        /// </summary>
        private CancellationTokenSource _continue;
        private Thread _thread;

        public event EventHandler<ConfigurationUpdatedArgs> ConfigurationUpdated;

        public ConfigurationManager(IClientInternal client, INetworkPerformerFactory networkFactory)
        {
            Client = client;
            _networkClient = networkFactory.GetNetworkPerformer(client.Config.Timeout,
                Config.GetDefaultUserAgent());
        }

        /// <summary>
        /// A second call cancels the earlier loop's token and starts a new thread. The old thread
        /// exits at its next token check, which comes only after its current sleep ends.
        /// </summary>
        public void FetchConfiguration()
        {
            if (_thread != null)
            {
                _continue?.Cancel();
                _continue = null;
                _thread = null;
            }

            // Resets the exponent so the next fallback step multiplies by 2 again.
            // _currentRefreshRate keeps its value.
            _refreshAttempt = 1;

            _continue = new CancellationTokenSource();
            // A background thread does not keep the process alive at exit.
            _thread = new Thread(StartFetchCycle) {IsBackground = true};
            _thread.Start(_continue.Token);
        }

        private void StartFetchCycle(object token)
        {
            if (token is CancellationToken cancellationToken)
            {
                // Cancellation is checked once per cycle. While Client.Config.Enabled is false the
                // fetch is skipped, but the sleep still runs.
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (Client.Config.Enabled)
                    {
                        PerformConfigurationFetching();
                    }

                    Thread.Sleep(TimeSpan.FromSeconds(GetRefreshWait()));
                }
            }
        }
        /// <summary>
        /// Starting from rate 5 and attempt 1, the successive calls give 5*2^1=10 (attempt becomes
        /// 2), then 10*2^2=40, then 40*2^3=320, each capped at RemoteRefreshDefault. Once a step
        /// exceeds the cap, the rate is held at the cap and the attempt is stepped back, so every
        /// later wait is the cap.
        /// </summary>
        private int GetRefreshWait()
        {
            int? refreshValue = Configuration?.Client?.Refresh;
            
            if (refreshValue == null)
            { 
                _currentRefreshRate = (int)(_currentRefreshRate * Math.Pow(_refreshFactor, _refreshAttempt++));
                int maxRefreshRate = ClientConfig.RemoteRefreshDefault;
                refreshValue = Math.Min(_currentRefreshRate, maxRefreshRate); 
                if (_currentRefreshRate > maxRefreshRate) 
                { 
                    _currentRefreshRate = maxRefreshRate; 
                    _refreshAttempt--; 
                } 
            }

            return refreshValue ?? ClientConfig.RemoteRefreshDefault;
        }

        private void PerformConfigurationFetching()
        {
            try
            {
                // .Result blocks this background thread until the request finishes. A failed
                // request surfaces as an exception caught below.
                var response = _networkClient.PerformRequest(HTTPMethod.GET, GetUri(), null, null).Result;
                // Only 200 replaces Configuration. Codes below 400 other than 200 are ignored, and
                // codes from 400 up are reported to the internal error log.
                if (response.StatusCode == 200)
                { 
                    RemoteConfiguration oldConfiguration = Configuration;
                    Configuration = JsonConvert.DeserializeObject<RemoteConfiguration>(response.Response);
                    Logger.Debug("Fetched new configuration from server " + JsonConvert.SerializeObject(Configuration));
                    Logger.Debug("ConnectionConfig: " + JsonConvert.SerializeObject(Configuration.Connection));
                    Logger.Debug("ClientConfig: " + JsonConvert.SerializeObject(Configuration.Client));
                    Logger.Debug("EngagementConfig: " + JsonConvert.SerializeObject(Configuration.Engagement));
                    Logger.Debug("BatchConfig: " + JsonConvert.SerializeObject(Configuration.Batch));

                    // On the first successful fetch, oldConfiguration is null.
                    ConfigurationUpdated?.Invoke(this, new ConfigurationUpdatedArgs(Configuration, oldConfiguration));
                }
                else if (response.StatusCode >= 400)
                {
                    InternalLogger.LogError(InternalLogger.ErrorType.NETWORK_ERROR, $"Network HTTP Status Code {response.StatusCode} - fetching configuration: {response.Uri}");
                }
            }
            catch (Exception e) 
            {
                // Any exception, including one from deserialization, is only logged at debug
                // level, and the loop carries on with its next sleep.
                Logger.Debug("Exception in configuration fetch request: " + e.Message);
            }
        }

        /// <summary>
        /// Query values are inserted without escaping. Port replaces any port in the host string.
        /// </summary>
        private Uri GetUri()
        {
            var uriBuilder = new UriBuilder(Client.GetHost() + APIConstants.API_Uri_Path_Config)
            {
                Port = Client.Config.Port
            };
            string query = $"apiKey={Client.WriteKey}&" +
                $"p={Client.Config?.DesktopContext?.OSInfo?.Platform}&" +
                $"pv={Client.Config?.DesktopContext?.OSInfo?.Version}&" +
                $"sdk={Client.Config?.DesktopContext?.LibraryInfo?.Version}";
            uriBuilder.Query = query;
            
            return uriBuilder.Uri;
        }

        /// <summary>
        /// Cancels the loop and disposes the network client. The thread is not waited for.
        /// </summary>
        public void Dispose()
        {
            _continue?.Cancel();
            _networkClient?.Dispose();
        }
    }

    /// <summary>
    /// Event data holding both snapshots so handlers can compare them. OldConfiguration is null the
    /// first time.
    /// </summary>
    internal class ConfigurationUpdatedArgs : EventArgs
    {
        public ConfigurationUpdatedArgs(RemoteConfiguration configuration, RemoteConfiguration oldConfiguration)
        {
            this.NewConfiguration = configuration;
            this.OldConfiguration = oldConfiguration;
        }

        public RemoteConfiguration NewConfiguration { get; }
        public RemoteConfiguration OldConfiguration { get; }
    }
}
