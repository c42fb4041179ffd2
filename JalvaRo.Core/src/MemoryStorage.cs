/*
 * Keeps actions in an in-memory list up to a size limit and guards the list with a reader-writer
 * lock: adds and removals take the write lock, reads take the read lock. GetActions returns the
 * oldest actions without removing them, and RemoveActions drops a count from the front by building
 * a new list. Count reads the list without the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRo
{
    internal class MemoryStorage : IActionsStore
    {
        private readonly int _limit;
        private bool isDisposed;

        public int Count => _actionsQueue.Count;

        private List<Model.BaseAction> _actionsQueue = new List<Model.BaseAction>();

        private System.Threading.ReaderWriterLockSlim cacheLock = new System.Threading.ReaderWriterLockSlim();

        public MemoryStorage(int limit)
        {
            _limit = limit;
        }

        public bool AddAction(Model.BaseAction Action)
        {
            cacheLock.EnterWriteLock();
            try
            {
                 // When the list is full, the LimitReached exception leaves the method and the
                 // finally block still releases the write lock.
                 if (Count < _limit)
                {
                    _actionsQueue.Add(Action);
                    return true;
                }

                Logger.Debug($"Memory reached max limit: {_limit}");
                throw new LandaroActionException.LimitReached(
                        limit: _limit,
                        inner: null,
                        action: Action
                    );
            }
            finally
            {
                cacheLock.ExitWriteLock();
            }
        }

        public List<Model.BaseAction> GetActions(int ActionCount)
        {
            cacheLock.EnterReadLock();
            try
            {
                var actions = new List<Model.BaseAction>();
                if (Count == 0)
                {
                    return actions;
                }
                // Copies up to ActionCount actions from the front and leaves the list unchanged;
                // example: 3 stored and 5 asked gives 3, and a count of 0 or less gives an empty
                // list.
                actions = _actionsQueue.Take(ActionCount).ToList();

                return actions;
            }
            finally
            {
                cacheLock.ExitReadLock();
            }
        }

        public int RemoveActions(int ToBeRemovedCount)
        {
            // Counts of 0 or less return before the lock is taken and remove nothing.
            if (ToBeRemovedCount <= 0)
            {
                return 0;
            }
            cacheLock.EnterWriteLock();
            try
            {
                if (Count == 0)
                {
                    return 0;
                }
                // Builds a new list. Skipping past the end yields an empty list rather than
                // throwing, and only the actions there were count as removed.
                int removed = Math.Min(ToBeRemovedCount, Count);
                this._actionsQueue = _actionsQueue.Skip(ToBeRemovedCount).ToList();
                return removed;
            }
            catch (Exception e)
            {
                Logger.Debug($"MemoryStorage: error when removing actions: {e.Message}");
                // Any error during removal is logged, and -1 is returned to signal the failure.
                return -1;
            }
            finally
            {
                cacheLock.ExitWriteLock();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (isDisposed)
            {
                return;
            }

            // The list is dropped in both the Dispose and the finalizer paths, while the lock is
            // disposed only on the Dispose path.
            _actionsQueue = null;
            if (disposing)
            {
                cacheLock.Dispose();
            }

            isDisposed = true;
        }

        ~MemoryStorage()
        {
            Dispose(false);
        }
    }
}
