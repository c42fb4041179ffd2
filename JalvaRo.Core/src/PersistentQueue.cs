namespace JalvaRo
{
    /// <summary>
    /// A queue of byte arrays kept in a folder, which one queue holds at a time. Changes are made
    /// through sessions and take effect when the session is flushed.
    /// </summary>
    internal class PersistentQueue : IPersistentQueue
    {
        private readonly PersistentQueueImpl _impl;

        /// <summary>
        /// Throws InvalidOperationException when another queue holds the folder.
        /// </summary>
        public PersistentQueue(string path, int maxFileSize, bool paranoidFlushing)
        {
            _impl = new PersistentQueueImpl(path, maxFileSize, paranoidFlushing);
        }

        public int EstimatedCountOfItemsInQueue => _impl.EstimatedCountOfItemsInQueue;

        public IPersistentQueueImpl Internals => _impl;

        public int MaxFileSize => _impl.MaxFileSize;

        public IPersistentQueueSession OpenSession()
        {
            return new PersistentQueueSession(_impl, _impl.CurrentWriter);
        }

        public void Dispose()
        {
            _impl.Dispose();
        }
    }
}
