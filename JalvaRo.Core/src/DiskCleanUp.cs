/*
 * Scans the given folder for cache folders whose names start with PXConstants.GPXCacheFileName and
 * skips the one named as current. Each other folder is opened as a DiskStorage and drained through
 * a short-lived AsyncIntervalFlushHandler with a BlockingRequestHandler. A folder is deleted only
 * when that flush leaves no pending actions. The work runs on the thread pool once StartCleanUp is
 * called, and Dispose sets a token that is checked only between folders, so a folder already being
 * sent finishes first.
 */
using JalvaRo.Request;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace JalvaRo
{
    /// <summary>
    /// Sends the actions of the cache folders left by earlier runs and deletes each folder once it
    /// is empty. The live cache, and a folder that another running process holds, are left alone.
    /// </summary>
    internal class DiskCleanUp : IDisposable
    {
        private readonly string _directory;
        private readonly IClientInternal _client;
        private readonly IStorageEncryption _encryption;
        private readonly IBatchFactory _batchFactory;
        private readonly string _currentCacheName;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();

        public DiskCleanUp(string directory, IClientInternal client, IStorageEncryption encryption, IBatchFactory batchFactory, string currentCacheName)
        {
            _directory = directory;
            _client = client;
            _encryption = encryption;
            _batchFactory = batchFactory;
            _currentCacheName = currentCacheName;
        }

        public void StartCleanUp()
        {
            Task.Run(CleanUpAsync);
        }

        private async Task CleanUpAsync()
        {
            try
            {
                // GetDirectories matches the pattern against folder names in this folder only, not
                // in subfolders. An exception from the listing or from any folder's send ends the
                // whole pass and is logged, so later folders are not tried.
                foreach (var folder in Directory.GetDirectories(_directory, PXConstants.GPXCacheFileName + "*"))
                {
                    if (_stop.IsCancellationRequested)
                    {
                        return;
                    }
                    if (Path.GetFileName(folder) != _currentCacheName)
                    {
                        await SendLeftoverCacheAsync(folder).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Disk clean up failed: " + e.Message);
            }
        }

        private async Task SendLeftoverCacheAsync(string folder)
        {
            var storage = new DiskStorage(_client.Config.QueueLimit, folder, _encryption);
            // When the storage reports that its queue was not created, the folder is taken to be
            // in use; only the storage is disposed and the folder stays.
            if (!storage.isQueueCreated)
            {
                Logger.Debug($"Cache folder \"{folder}\" is in use, skipped");
                storage.Dispose();
                return;
            }

            bool sent;
            // Disposing the handler at the end of the using block cancels its interval, flushes
            // again, and disposes the request handler and this storage before the folder may be
            // deleted.
            using (var flushHandler = new AsyncIntervalFlushHandler(_client, _batchFactory, new BlockingRequestHandler(_client, _client.Config.Timeout), storage))
            {
                await flushHandler.FlushAsync().ConfigureAwait(false);
                // This is read while the store is still open. A batch that was not sent leaves
                // actions queued, so the folder is kept.
                sent = !flushHandler.HasPendingActions();
            }
            if (sent)
            {
                // The delete is recursive, so the folder goes with everything still in it.
                Directory.Delete(folder, true);
                Logger.Info($"Sent and deleted the cache folder \"{folder}\"");
            }
        }

        public void Dispose()
        {
            _stop.Cancel();
        }
    }
}
