using System;

namespace JalvaRo
{
    internal class FinishFlushEventArgs : EventArgs
    {
        /// <summary>
        /// Events still queued after the flush.
        /// </summary>
        public int EventsCount { get; }

        public FinishFlushEventArgs(int eventsCount)
        {
            EventsCount = eventsCount;
        }
    }
}
