using System;

namespace JalvaRo.Network
{
    /// <summary>
    /// Defines the factory class for creating a network interface for HTTP requests
    /// </summary>
    class NetworkFactory : INetworkPerformerFactory
    {
        /// <summary>
        /// Stateless. Each GetNetworkPerformer call builds a new NetworkPerformer with its own
        /// HttpClient, which the caller must dispose.
        /// </summary>
        public NetworkFactory() { }

        /// <summary>
        /// Creates a network interface for HTTP requests.
        /// </summary>
        /// <param name="timeout">The time until the request times out</param>
        /// <param name="userAgent">Custom user agent - null uses default</param>
        /// <param name="proxy">Proxy for HTTP requests (ip:port). If null, SDK uses default proxy provided by the OS.</param>
        /// <returns>A <see cref="INetworkPerformer"/></returns>
        public INetworkPerformer GetNetworkPerformer(TimeSpan timeout, string userAgent = null, string proxy = null) => new NetworkPerformer(timeout, userAgent, proxy);
    }
}
