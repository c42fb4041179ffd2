using System;

namespace JalvaRo.Network
{
    /// <summary>
    /// Exposes the status code and the body as text, along with the requested Uri.
    /// </summary>
    internal interface INetworkResponse
    {
       Uri Uri { get; }

       int StatusCode { get; }

       string Response { get; }
    }
}
