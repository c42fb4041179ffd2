using JalvaRo.Configuration;
using JalvaRo.Model;
using JalvaRo.Request;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace JalvaRo
{
    /// <summary>
    /// Queues actions in the store and sends them in batches: every batch.sleep ms while actions
    /// are queued, and at once when batch.threshold actions are queued. Settings come from the
    /// remote batch section, or its defaults.
    /// </summary>
    internal class AsyncIntervalFlushHandler : IAsyncFlushHandler
    {
        private readonly IClientInternal _client;
        private readonly IBatchFactory _batchFactory;
        private readonly IRequestHandler _requestHandler;
        private readonly IActionsStore _store;
        private readonly SemaphoreSlim _flushLock = new SemaphoreSlim(1, 1);
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private bool _eventsCached;
        private bool _disposed;

        public event EventHandler<FinishFlushEventArgs> DidFinishFlushEvents;

        internal AsyncIntervalFlushHandler(IClientInternal client, IBatchFactory batchFactory, IRequestHandler requestHandler, IActionsStore store)
        {
            _client = client;
            _batchFactory = batchFactory;
            _requestHandler = requestHandler;
            _store = store;
            Task.Run(FlushEveryIntervalAsync);
        }

        private BatchConfig Settings => _client.RemoteConfig?.Configuration?.Batch ?? new BatchConfig();

        public void Process(BaseAction action)
        {
            try
            {
                _store.AddAction(action);
            }
            catch (LandaroActionException e)
            {
                _client.RaiseFailure(e.Action, e);
                return;
            }

            var settings = Settings;
            if (!settings.Enabled || _store.Count >= settings.Threshold)
            {
                Task.Run(FlushAsync);
            }
        }

        /// <summary>
        /// Runs on the thread pool, so a caller on a UI thread does not block the continuations of
        /// the requests.
        /// </summary>
        public void Flush()
        {
            Task.Run(FlushAsync).Wait();
        }

        /// <summary>
        /// One flush at a time: sends batches of batch.size until the store is empty or a batch is
        /// not sent, which keeps the rest queued and raises EventsCached.
        /// </summary>
        public async Task FlushAsync()
        {
            await _flushLock.WaitAsync().ConfigureAwait(false);
            int left;
            try
            {
                if (_disposed)
                {
                    return;
                }
                while (_store.Count > 0)
                {
                    var actions = _store.GetActions(Settings.Size);
                    if (actions.Count == 0)
                    {
                        break;
                    }
                    int sent = await _requestHandler.MakeRequest(_batchFactory.Create(actions)).ConfigureAwait(false);
                    _eventsCached = sent <= 0;
                    if (_eventsCached)
                    {
                        _client.EventsCached();
                        break;
                    }
                    _store.RemoveActions(sent);
                }
                left = _store.Count;
            }
            finally
            {
                _flushLock.Release();
            }

            if (!_stop.IsCancellationRequested)
            {
                // Raised on its own task: the engagement fetch it starts must not hold up the flush.
                _ = Task.Run(() => DidFinishFlushEvents?.Invoke(this, new FinishFlushEventArgs(left)));
            }
        }

        private async Task FlushEveryIntervalAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(Settings.Sleep, _stop.Token).ConfigureAwait(false);
                    if (_store.Count > 0)
                    {
                        await FlushAsync().ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception e)
                {
                    Logger.Error("Interval flush failed: " + e.Message);
                }
            }
        }

        public bool HasPendingActions()
        {
            return _store.Count > 0;
        }

        public bool AreEventsCached()
        {
            return _eventsCached && _store.Count > 0;
        }

        /// <summary>
        /// Stops the interval, sends what is left, then disposes the request handler and the store.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _stop.Cancel();
            Flush();
            _flushLock.Wait();
            _disposed = true;
            _flushLock.Release();
            _requestHandler.Dispose();
            _store.Dispose();
        }
    }
}
