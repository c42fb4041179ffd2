/*
 * Extends the flush handler with a Task-returning flush that callers can await.
 */
using System;
using System.Threading.Tasks;

namespace JalvaRo
{
    internal interface IAsyncFlushHandler : IFlushHandler, IDisposable
    {
        Task FlushAsync();
    }
}
