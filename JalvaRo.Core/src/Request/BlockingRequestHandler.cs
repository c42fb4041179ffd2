/*
 * Sends batches of actions over HTTP POST and reports each action's outcome back to the client.
 * MakeRequest chooses the path by batch size. More than one action goes as a single bulk request,
 * trimmed by GetBatchWithinPayloadSizeLimit when too large. Otherwise each action is sent alone.
 * PerformRequest retries through the shared _backo and passes a 200 body to ParseResponse, which
 * may adopt a server-issued veltefenId. It then calls Succeed or Fail, which raise per-action
 * events on the client. _backo is rebuilt at the start of each MakeRequest and reset at the end of
 * each PerformRequest.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using JalvaRo.Model;
using JalvaRo.Network;
using JalvaRo.Configuration;
using System.Linq;

namespace JalvaRo.Request
{
    class BlockingRequestHandler : IRequestHandler
    {
        /// <summary>
        /// Supplies the host, port, write key, remote config and veltefenId, and receives the
        /// RaiseSuccess and RaiseFailure events.
        /// </summary>
        private readonly IClientInternal _client;
        /// <summary>
        /// Passed with every request; NetworkPerformer attaches these to the POST body's content
        /// headers.
        /// </summary>
        private readonly IDictionary<string, string> _headers = new Dictionary<string, string>() { { "Content-Type", "application/json; charset=utf-8" } };
        private readonly INetworkPerformer _networkPerformer;

        private Backo _backo = null;
        private readonly JsonSerializerSettings _jsonSettings;
        
        public TimeSpan Timeout { get; set; }

        /// <summary>
        /// Uses the default network factory and the same backoff settings that MakeRequest falls
        /// back to when no remote connection config exists.
        /// </summary>
        internal BlockingRequestHandler(IClientInternal client, TimeSpan timeout) : this(client, timeout, null, new Backo(100, 10000, 2, 5000)) { }

        internal BlockingRequestHandler(IClientInternal client, TimeSpan timeout, INetworkPerformerFactory networkFactory, Backo backo)
        {
            _client = client;
            _backo = backo;
            // Every serialization in this class uses these settings, so DateTime values are
            // written in UTC using APIConstants.DateTimeFormat.
            _jsonSettings = new JsonSerializerSettings { DateFormatString = APIConstants.DateTimeFormat, DateTimeZoneHandling = DateTimeZoneHandling.Utc };
            
            // Read only when the performer is built below, so changing Timeout afterwards does not
            // change the HTTP timeout.
            Timeout = timeout;

            // Get a network interface for making HTTP requests
            var net_factory = networkFactory ?? new NetworkFactory();

            // Grab a default user agent for the SDK
            var user_agent = Config.GetDefaultUserAgent();

            // Create the network performer
            _networkPerformer = net_factory.GetNetworkPerformer(timeout: timeout, userAgent: user_agent, null);
        }

        /// <summary>
        /// Returns the number of actions sent on success, 1 when a request is dropped for size, and
        /// otherwise 0 (including for a null batch). If the bulk path trims 10 actions down to 7
        /// and sends them, it returns 7.
        /// </summary>
        public async Task<int> MakeRequest(Batch batch)
        {
            int result = 0;
            Stopwatch watch = new Stopwatch();

            try
            {
                // Retry settings come from the remote connection config when present. Otherwise
                // the defaults apply, so each call starts with fresh backoff state.
                var connection = _client.RemoteConfig.Configuration?.Connection;
                if (connection != null)
                {
                    _backo = new Backo(connection.RetryMin, connection.RetryMax, connection.RetryFactor,
                        10000);
                }
                else
                {
                    _backo = new Backo(100, 10000, 2, 5000);
                }
                
                var IsSuccess = false;
                if (batch!=null)
                {
                    // Two or more actions go as one bulk request; one action or none falls through
                    // to the per-action loop.
                    if(batch.batch.Count > 1)
                    {
                        // Bulk Upload
                        try
                        {
                            var httpMethod = HTTPMethod.POST;
                            // The configured port replaces any port already in the host string.
                            UriBuilder builder = new UriBuilder(_client.GetHost() + APIConstants.API_Uri_Path_Track_Bulk) { Port = _client.Config.Port };
                            // SentAt and veltefenID are set before serializing so that both appear
                            // in the body.
                            batch.SentAt = DateTimeExtension.NowInMilliSec();
                            batch.veltefenID = _client.VeltefenID;
                            var jsonBody = JsonConvert.SerializeObject(batch, _jsonSettings);
                            var requestData = Encoding.UTF8.GetBytes(jsonBody);

                            if (requestData.Length > (_client.RemoteConfig.Configuration?.Connection?.MaxRequestSizeBytes ?? ConnectionConfig.MaxRequestSizeBytesDefault))
                            {
                                // Trims to a leading run of actions that fits. The later actions
                                // are not part of this request.
                                var batchData = GetBatchWithinPayloadSizeLimit(batch, null, requestData);
                                batch = batchData.First;
                                requestData = batchData.Second;

                                var maxRequestSizeInBytes = _client.RemoteConfig.Configuration?.Connection != null
                                    ? _client.RemoteConfig.Configuration.Connection.MaxRequestSizeBytes
                                    : ConnectionConfig.MaxRequestSizeBytesDefault;

                                // Still too large only when a single action alone exceeds the
                                // limit. Nothing is sent in that case, and the call returns 1.
                                if (requestData.Length > maxRequestSizeInBytes)
                                {
                                    Logger.Info("Dropping the event as the event size is greater than maximum allowed request size.");
                                    result = 1;
                                    watch.Stop();
                                    return result;
                                }
                            }

                            Uri targetUrl = builder.Uri;

                            Logger.Info($"Sending batch request to jalvaro ..",
                                new Dictionary<string, object> { { "message id", batch.MessageId },
                                    { "path size", targetUrl.ToString().Length },
                                    { "batch length", batch.batch.Count },
                                    { "veltefen id", batch.veltefenID },
                                    { "query", jsonBody } });

                            var response = await PerformRequest(batch, httpMethod, targetUrl, requestData);
                            IsSuccess = response.First;
                            result = response.Second;
                        }
                        catch (System.Exception e)
                        {
                            Logger.Warn("MakeRequest Single Error: " + e.Message);
                            watch.Stop();
                            Fail(batch, e, watch.ElapsedMilliseconds);
                        }

                    }
                    else
                    {
                        // With at most one action here, this loop sends at most one request.
                        foreach (BaseAction action in batch.batch)
                        {
                            try
                            {
                                var httpMethod = HTTPMethod.POST;

                                string host = _client.GetHost();
                                // The client's veltefenId takes precedence over the action's own.
                                // If both are empty, the visitor id is used.
                                action.VeltefenId = (_client.VeltefenID ?? action.VeltefenId);

                                if (string.IsNullOrEmpty(action.VeltefenId))
                                {
                                    action.VeltefenId = action.PXUserId;
                                }
                                // Stamped immediately before serializing, so the body carries the
                                // send time rather than the creation time.
                                action.SentTimestamp = DateTimeExtension.NowInMilliSec();

                                UriBuilder builder = new UriBuilder(host + APIConstants.API_Uri_Path_Track) { Port = _client.Config.Port };

                                var jsonBody = JsonConvert.SerializeObject(action, _jsonSettings);

                                var requestData = Encoding.UTF8.GetBytes(jsonBody);

                                var maxRequestSizeInBytes = _client.RemoteConfig.Configuration?.Connection != null
                                ? _client.RemoteConfig.Configuration.Connection.MaxRequestSizeBytes
                                : ConnectionConfig.MaxRequestSizeBytesDefault;

                                // An oversize action is dropped: result becomes 1 and the loop
                                // stops without sending.
                                if (requestData.Length > maxRequestSizeInBytes)
                                {
                                    Logger.Info("Dropping the event as the event size is greater than maximum allowed request size");
                                    watch.Stop();
                                    result = 1;
                                    break;
                                }

                                Uri targetUrl = builder.Uri;

                                Logger.Info("Sending event request to jalvaro ..",
                                    new Dictionary<string, object> { { "message id", action.MessageId },
                                        { "path size", targetUrl.ToString().Length },
                                        { "visitor id", action.PXUserId },
                                        { "veltefen id", action.VeltefenId },
                                        { "query", jsonBody } });

                                // The whole batch is passed along, so Succeed and Fail report on
                                // its actions.
                                var response = await PerformRequest(batch, httpMethod, targetUrl, requestData);
                                IsSuccess = response.First;
                                result = response.Second;
                            }
                            catch (System.Exception e)
                            {
                                Logger.Warn("MakeRequest Batch Error: " + e.Message);
                                watch.Stop();
                                Fail(batch, e, watch.ElapsedMilliseconds);
                            }
                        }
                    }
                }

                // Only a success reports the batch count; otherwise the 0 or 1 held in result is
                // returned.
                return (IsSuccess ? batch.batch.Count : result);
            }
            catch (System.Exception e)
            {
                // The call failed.
                Logger.Error("Make Request failed Error: " + e.Message);
                // Reached when a failure escapes the inner handlers, for example a null action
                // list; returns 0 unless a drop already set result.
                return result;
            }
        }

        /// <summary>
        /// Retries until a 200, a non-retried 4xx or other status, or the backoff reaching its
        /// maximum. The backoff is then reset, so the next request starts from the minimum delay.
        /// </summary>
        async Task<GPXTuple<bool, int>> PerformRequest(Batch batch, HTTPMethod httpMethod, Uri uri, byte[] requestData)
        {
            try
            {
                // result is not changed below, so the second item of the returned tuple is always
                // 0.
                var result = 0;
                var IsSuccess = false;
                // Starts at 200. If _backo is already at its maximum, the loop is skipped, and the
                // check after it still calls Fail.
                var statusCode = 200;
                var responseStr = "";

                // Restarted on each attempt without being reset, so the reported duration is the
                // total time across all retries.
                var watch = new Stopwatch();
                while (!_backo.HasReachedMax)
                {
                    watch.Start();

                    INetworkResponse response = null;
                    try
                    {
                        // NetworkPerformer catches its own errors and returns status 0. This catch
                        // covers performers that throw, and records the failure on the batch.
                        response = await _networkPerformer.PerformRequest(httpMethod, uri, _headers, requestData);
                    }
                    catch (System.Exception e)
                    {
                        watch.Stop();
                        Logger.Warn("PerformRequest Error: " + e.Message);
                        Fail(batch, e, watch.ElapsedMilliseconds);
                    }

                    watch.Stop();

                    // response may be null if an error occured during building the message etc
                    statusCode = response != null ? response.StatusCode : 0;
                    if (statusCode == 200)
                    {
                        // The body is read synchronously here. ParseResponse throws on text that
                        // is not a JSON object. That exception goes to the outer catch, which
                        // rethrows it, so Succeed is skipped and MakeRequest's catch calls Fail
                        // instead.
                        responseStr += response.Response;
                        Logger.Debug("**response start** " + response.Uri?.ToString());
                        Logger.Debug(responseStr);
                        ParseResponse(responseStr);
                        Succeed(batch, watch.ElapsedMilliseconds);
                        IsSuccess = true;
                        break;
                    }
                    else if ((500 <= statusCode && statusCode <= 600) || (statusCode == 429) || statusCode == 0)
                    {
                        // Server error, or rate limit exceeded - retry
                        // Network error (status == 0) - retry
                        await _backo.AttemptAsync();
                    }
                    else if (statusCode >= 400)
                    {
                        responseStr = $"Status Code {response.StatusCode}. ";
                        responseStr += response.Response;
                        JalvaRo.ServerLog.InternalLogger.LogError(ServerLog.InternalLogger.ErrorType.NETWORK_ERROR, $"Network HTTP Status Code {statusCode} - sending events: {uri}");
                        break;
                    }
                    else
                    {
                        // Any other non-200 code below 400, such as 204 or 3xx, ends the loop
                        // without retrying and counts as a failure below.
                        response = null;
                        break;
                    }
                }

                // Covers running out of retries and every non-200 exit.
                if (_backo.HasReachedMax || statusCode != 200)
                {
                    Fail(batch, new LandaroException.APIException("Unexpected Status Code", responseStr), watch.ElapsedMilliseconds);
                }

                // The reset runs on both success and failure, so the next request starts again
                // from the minimum delay.
                _backo.Reset();
                return new GPXTuple<bool, int>(IsSuccess, result);
            }
            catch (System.Exception e)
            {
                Logger.Warn("PerformRequest - Error: " + e.Message);
                // Rethrown so the caller's catch marks the batch as failed.
                throw;
            }
        }

        /// <summary>
        /// Halves the batch from the front until it fits or holds one action. It then grows back
        /// from the parent in shrinking steps, keeping each larger batch that fits. Example with
        /// 100 actions: halving gives 50, which fits. It then tries 75 (+25); if that fits it tries
        /// 87 (+12), then +6, +3 and +1. A step that fails does not move the base. Halving accepts
        /// a size exactly at the limit, but the growth check requires a size strictly below it.
        /// Each new batch gets a new message id.
        /// </summary>
        GPXTuple<Batch, byte[]> GetBatchWithinPayloadSizeLimit(Batch parentBatch, Batch currentBatch, byte[] data)
        {
            // The only caller passes null, so halving starts from the parent batch. A non-null
            // currentBatch would start the halving there, while growth still takes actions from
            // the parent.
            Batch validBatch = currentBatch ?? parentBatch;
            var validData = data;
            int dataLength = data.Length;

            while (validBatch.batch.Count > 1 && dataLength > (_client.RemoteConfig.Configuration?.Connection?.MaxRequestSizeBytes ?? ConnectionConfig.MaxRequestSizeBytesDefault))
            {
                validBatch = new Batch(_client.WriteKey, validBatch.batch.Take(validBatch.batch.Count / 2).ToList());
                validBatch.SentAt = DateTimeExtension.NowInMilliSec();
                validBatch.veltefenID = _client.VeltefenID;
                string jsonBody = JsonConvert.SerializeObject(validBatch, _jsonSettings);

                validData = Encoding.UTF8.GetBytes(jsonBody);
                dataLength = validData.Length;
            }

            // This block of code is take the messages from the original batch after the count of the valid batch.
            var halfCount = validBatch.batch.Count / 2;
            // Stops after six attempts or when the step reaches 0. With a half count of 25, the
            // steps run 25, 12, 6, 3, 1.
            for (int i = 0, diff = halfCount; (i <= 5 && diff > 0); diff /= 2, ++i)
            {
                // Create a new batch with diff messages greater than the count in the current Batch.
                var chunkedBatch = new Batch(_client.WriteKey, parentBatch.batch.Take(validBatch.batch.Count + diff).ToList());
                chunkedBatch.SentAt = DateTimeExtension.NowInMilliSec();
                chunkedBatch.veltefenID = _client.VeltefenID;
                string jsonBody = JsonConvert.SerializeObject(chunkedBatch, _jsonSettings);

                var chunkedData = Encoding.UTF8.GetBytes(jsonBody);
                var chunkedDataLength = chunkedData.Length;
                if(chunkedDataLength < (_client.RemoteConfig.Configuration?.Connection?.MaxRequestSizeBytes ?? ConnectionConfig.MaxRequestSizeBytesDefault))
                {
                    validBatch = chunkedBatch;
                    validData = chunkedData;
                }
            }

            return new GPXTuple<Batch, byte[]>(validBatch, validData);
        }

        /// <summary>
        /// Adopts a non-empty veltefenId from the response body as the client's id. An empty or
        /// missing value leaves the current id unchanged.
        /// </summary>
        internal void ParseResponse(String responseStr)
        {
            if (!String.IsNullOrEmpty(responseStr))
            {
                // JObject.Parse throws on invalid JSON or a top-level array. The exception reaches
                // PerformRequest's catch.
                JObject jsonResponse = JObject.Parse(responseStr);
                if (jsonResponse is not null && jsonResponse.ContainsKey("veltefenId"))
                {
                    string serverVeltefenId = jsonResponse["veltefenId"].ToString();
                    if (!String.IsNullOrEmpty(serverVeltefenId))
                    {
                        var previousVeltefenId = _client.VeltefenID;
                        _client.VeltefenID = serverVeltefenId;
                        // Logs only when the id actually changes. The assignment above runs either
                        // way.
                        if (previousVeltefenId != serverVeltefenId)
                        {
                            Logger.Info(
                                $"VeltefenID assigned/updated by server: '{previousVeltefenId ?? "(null)"}' → '{serverVeltefenId}'");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raises a failure event for each action, carrying the same exception, then logs the batch
        /// id, the reason and the duration.
        /// </summary>
        private void Fail(Batch batch, System.Exception e, long duration)
        {
            foreach (var action in batch.batch)
            {
                _client.RaiseFailure(action, e);
            }

            Logger.Info("landaro.io request failed.",
                new Dictionary<string, object> { { "batch id", batch.MessageId },
                    { "reason", e.Message },
                    { "duration (ms)", duration }
                });
        }

        /// <summary>
        /// Raises a success event for each action in the batch that was sent, which after trimming
        /// may be fewer than were queued.
        /// </summary>
        private void Succeed(Batch batch, long duration)
        {
            foreach (var action in batch.batch)
            {
                _client.RaiseSuccess(action);
            }

            Logger.Info("landaro.io request successful.",
                new Dictionary<string, object> { { "batch id", batch.MessageId },
                    { "duration (ms)", duration }
                });
        }

        /// <summary>
        /// Disposes the performer, which disposes its HttpClient.
        /// </summary>
        public void Dispose()
        {
            _networkPerformer?.Dispose();
        }

    }
}
