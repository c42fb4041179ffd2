/*
 * Disposable contract that sends a Batch asynchronously and yields an integer result.
 */
using System;
using System.Threading.Tasks;

using JalvaRo.Model;

namespace JalvaRo.Request
{
    internal interface IRequestHandler : IDisposable
    {
        Task<int> MakeRequest(Batch batch);
    }
}
