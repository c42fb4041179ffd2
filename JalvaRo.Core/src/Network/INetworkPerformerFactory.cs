/*
 * Contract returning a network performer for a timeout, with an optional user agent and proxy.
 */
using System;

namespace JalvaRo.Network
{
    internal interface INetworkPerformerFactory
    {
        INetworkPerformer GetNetworkPerformer(TimeSpan timeout, string userAgent = null, string proxy = null);
    }
}
