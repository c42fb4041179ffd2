/*
 * Tests the network performer against RawHttpServer: a proxy given as plain ip:port carries a
 * request, and extra headers passed for a failed GET are absent from the next request.
 */
using JalvaRo.Network;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static JalvaRo.Tests.Helpers;

namespace JalvaRo.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void AProxyGivenAsIpAndPortCarriesTheRequests()
        {
            using (var proxy = new RawHttpServer(200))
            using (var performer = new NetworkFactory().GetNetworkPerformer(TimeSpan.FromSeconds(5), null, "127.0.0.1:" + proxy.Port))
            {
                // The .invalid host is never resolved, so a 200 and a request line holding the
                // full URI show the proxy carried the request.
                var response = performer.PerformRequest(HTTPMethod.GET, new Uri("http://jalvaro.invalid/rte/v1/desktop/config")).Result;

                Assert.Equal(200, response.StatusCode);
                Assert.StartsWith("GET http://jalvaro.invalid/rte/v1/desktop/config HTTP/1.1", proxy.Heads.Single());
            }
        }

        [Fact]
        public void ExtraHeadersOfAFailedGetAreNotKeptForTheNextRequest()
        {
            using (var server = new RawHttpServer(200))
            using (var performer = new NetworkFactory().GetNetworkPerformer(TimeSpan.FromSeconds(5)))
            {
                // No listener is on this free port, so the request fails and reports status 0.
                var failed = performer.PerformRequest(HTTPMethod.GET, new Uri($"http://127.0.0.1:{FreePort()}/"), new Dictionary<string, string> { { "X-Extra", "1" } }).Result;
                var response = performer.PerformRequest(HTTPMethod.GET, new Uri($"http://127.0.0.1:{server.Port}/")).Result;

                Assert.Equal(0, failed.StatusCode);
                Assert.Equal(200, response.StatusCode);
                Assert.DoesNotContain("X-Extra", server.Heads.Single());
            }
        }
    }
}
