/*
 * Contract for taking actions one at a time, flushing them and asking whether any are pending or
 * cached. It raises DidFinishFlushEvents with FinishFlushEventArgs.
 */
using JalvaRo.Model;
using System;

namespace JalvaRo
{
    internal interface IFlushHandler : IDisposable
    {
        void Process(BaseAction action);

        void Flush();

        bool HasPendingActions();

        bool AreEventsCached();

        event EventHandler<FinishFlushEventArgs> DidFinishFlushEvents;
    }
}
