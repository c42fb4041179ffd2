using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalvaRo.Network
{
    internal interface INetworkPerformer : IDisposable
    {
        /// <summary>
        /// headers and content default to null, so a request without a body needs neither.
        /// </summary>
        Task<INetworkResponse> PerformRequest(HTTPMethod type, Uri Uri, IDictionary<string, string> headers = null, byte[] content = null);
    }
}
