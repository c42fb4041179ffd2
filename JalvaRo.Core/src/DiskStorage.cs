/*
 * Stores actions in an on-disk queue, obtained from a queue factory for a path, up to a size
 * limit: each action is serialized to JSON, passed through the storage encryption and enqueued as
 * UTF-8 bytes. GetActions reads entries back in order and rebuilds the typed action from each
 * entry's "type" field. RemoveActions dequeues a count of entries and flushes them, while
 * GetActions flushes only after a decode failure that comes before any action was read. When no
 * queue can be created, or a removal fails, the store turns disabled: adds throw, reads return
 * empty lists and removals return 0.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace JalvaRo
{
    [SuppressMessage("Minor Code Smell", "S1751:Loops with at most one iteration should be refactored", Justification = "<Pending>")]
    internal class DiskStorage : IActionsStore
    {
        /// <summary>
        /// Records only whether the constructor's CreateQueue call succeeded; later rebuilds and
        /// failures change Disabled but not this field.
        /// </summary>
        internal readonly bool isQueueCreated;
        private readonly int _limit;
        private readonly IStorageEncryption _encryption;
        private readonly string _path;
        private readonly IQueueFatory _factory;
        private bool isDisposed;
        /// <summary>
        /// Replaced by the rebuild path in GetActions, and null while that rebuild runs or after it
        /// fails.
        /// </summary>
        private IPersistentQueue queue;

        /// <summary>
        /// An estimate reported by the queue, and it drops to 0 while disabled or without a queue,
        /// so the limit check in AddAction follows that estimate.
        /// </summary>
        public int Count => Disabled || queue == null ? 0 : queue.EstimatedCountOfItemsInQueue;

        private bool Disabled { get; set; }

        public DiskStorage(int limit, string path, IStorageEncryption encryption, IQueueFatory factory = null)
        {
            // Runs first, so any plain file sitting at the queue path is deleted before the
            // factory opens a queue there; a failed delete is only logged.
            CheckAndRemovePreviousVersionCacheFile(path);

            _limit = limit;
            _encryption = encryption;
            _path = path;

            _factory = factory ?? new PersistentQueueFactory();

            queue = _factory.CreateQueue(_path);

            isQueueCreated = queue != null;
            // Once disabled here, only a successful rebuild in GetActions enables the store again.
            Disabled = queue == null;
        }

        /// <summary>
        /// Never returns false. Every failure, including disabled storage and a full queue, is
        /// thrown as a LandaroActionException that carries the action.
        /// </summary>
        public bool AddAction(Model.BaseAction Action)
        {
            if (Disabled)
            {
                Logger.Debug($"Storage is disabled. Dropping action: {Action}");

                throw new LandaroActionException.ComponentDisable(
                        type: "Disk Storage",
                        inner: null,
                        action: Action
                    );
            }

            // Example: with a limit of 100 and an estimate of 100 items, the next action is
            // rejected, so at most 100 are stored.
            if (Count >= _limit)
            {
                Logger.Debug($"Disk reached max limit: {_limit}");

                throw new LandaroActionException.LimitReached(
                        limit: _limit,
                        inner: null,
                        action: Action
                    );
            }

            try
            {
                // Serialize, then encrypt, then encode as UTF-8; GetActions undoes these steps in
                // reverse order.
                var serializeString = JsonConvert.SerializeObject(Action);

                var encryptionString = _encryption.Encrypt(serializeString);

                var bytes = Encoding.UTF8.GetBytes(encryptionString);
                using (var session = queue.OpenSession())
                {
                    // The entry is flushed before the session is closed, and the method returns
                    // true only after the flush.
                    session.Enqueue(bytes);
                    session.Flush();
                }

                return true;
            }
            catch (Exception e)
            {
                // Serialization, encryption and queue failures are all rethrown wrapped with the
                // action, so a caller never receives false.
                var exception = "Failed to store Action: " + e.Message;
                Logger.Error(exception);

                ServerLog.InternalLogger.LogError(ServerLog.InternalLogger.ErrorType.FILE_SYSTEM_ERROR, exception);
                throw new LandaroActionException(exception, e, Action);
            }
        }

        public List<Model.BaseAction> GetActions(int ActionCount)
        {
            var actions = new List<Model.BaseAction>();
            if (Disabled)
            {
                Logger.Debug($"Storage is disabled. Returning empty list");

                return actions;
            }
            try
            {
                using (var session = queue.OpenSession())
                {
                    // Requests up to ActionCount entries; when Dequeue returns null nothing is
                    // added but the iteration is still used, so fewer actions can come back.
                    for (int i = 0; i < ActionCount; i++)
                    {
                        var bytes = session.Dequeue();
                        if (bytes != null)
                        {
                            var stringAction = Encoding.UTF8.GetString(bytes);
                            try
                            {
                                var action = CreateBaseAction(_encryption.Decrypt(stringAction));

                                actions.Add(action);
                            }
                            catch (Exception e)
                            {
                                Logger.Debug("Failed to deserialise action: " + e.Message);

                                ServerLog.InternalLogger.LogError(ServerLog.InternalLogger.ErrorType.FILE_SYSTEM_ERROR, "Failed to deserialise action: " + e.Message);

                                // A bad entry met before any good one is flushed out of the queue
                                // together with any entries read before it, and reading goes on;
                                // after at least one good entry, reading stops and the entries
                                // read so far are returned.
                                if (actions.Count == 0)
                                {
                                    // 1. It should never happen but to avoid an infinite loop case we flush
                                    // 2. If we have actions we continue
                                    session.Flush();
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (InvalidOperationException e)
            {
                Logger.Error("Failed to Get Action: " + e.Message);

                // The queue is rebuilt only when nothing was read; if some actions were read they
                // are returned and the queue is kept.
                if (actions.Count == 0)
                {
                    // The queue is disposed and cleared before its folder is deleted, and a failed
                    // delete is logged and then creation is tried anyway.
                    queue.Dispose();
                    queue = null;
                    try
                    {
                        Directory.Delete(_path, true);
                    }
                    catch
                    {
                        Logger.Error("Failed to Delete queue folder: " + e.Message);
                    }

                    //Rebuild
                    queue = _factory.CreateQueue(_path);
                    // Disabled follows the outcome of the rebuild, so a successful rebuild turns
                    // the store on again.
                    Disabled = queue == null;
                }
            }
            catch (Exception e)
            {
                // Any other error is logged and the actions decoded so far are returned.
                Logger.Error("Failed to Get Action: " + e.Message);

                ServerLog.InternalLogger.LogError(ServerLog.InternalLogger.ErrorType.FILE_SYSTEM_ERROR, "Failed to Get Action: " + e.Message);
            }

            return actions;
        }

        public int RemoveActions(int ToBeRemovedCount)
        {
            var removed = 0;
            if (Disabled)
            {
                Logger.Debug($"Storage is disabled. Do nothing");

                return removed;
            }

            try
            {
                using (var session = queue.OpenSession())
                {
                    // Each Dequeue call is counted, even one that finds nothing, so the result can
                    // be larger than the number of entries there were; example: 2 stored and 5
                    // requested returns 5.
                    for (int i = 0; i < ToBeRemovedCount; i++)
                    {
                        session.Dequeue();
                        removed++;
                    }
                    session.Flush();
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to remove actions: " + e.Message);

                ServerLog.InternalLogger.LogError(ServerLog.InternalLogger.ErrorType.FILE_SYSTEM_ERROR, "Failed to remove actions: " + e.Message);

                // A failed removal disables this instance for the rest of its life, and -1 tells
                // the caller that the removal failed.
                Disabled = true;
                removed = -1;
            }

            return removed;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// After updating version 1.3.9, we will be using QueueSdk to store actions. In order to remove query for previously
        /// cached queue we remove if file exist on the same path.
        /// </summary>
        private void CheckAndRemovePreviousVersionCacheFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception e)
            {
                Logger.Debug("Exception Old version cache file: " + e.Message);
            }
        }

        private Model.BaseAction CreateBaseAction(string stringAction)
        {
            try
            {
                // A missing "type" key makes the indexer throw, and a value that is not a string
                // becomes null and falls through to the throw below.
                var data = JsonConvert.DeserializeObject<IDictionary<string, Object>>(stringAction);
                var type = data["type"] as string;
                if (type != null)
                {
                    switch (type)
                    {
                        case PXConstants.BaseActionIdentify:
                            return JsonConvert.DeserializeObject<Model.Identify>(stringAction);
                        case PXConstants.BaseActionSessionInit:
                            return JsonConvert.DeserializeObject<Model.SessionInit>(stringAction);
                        case PXConstants.BaseActionCustom:
                            return JsonConvert.DeserializeObject<Model.Track>(stringAction);
                    }
                }

                // Reached for a null type or for any type outside the three known constants.
                throw new NullReferenceException("Invalid action");
            }
            catch (Exception e)
            {
                // Logs the decrypted text and rethrows, so the decode-failure handling in
                // GetActions decides what happens next.
                Logger.Error($"Error restoring action: {e.Message}\nAction String: {stringAction}");
                throw;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (isDisposed)
            {
                return;
            }

            // The queue is disposed whether the call comes from Dispose or from the finalizer.
            queue?.Dispose();

            isDisposed = true;
        }

        ~DiskStorage()
        {
            Dispose(false);
        }
    }
}
