using JalvaRo.Stubs;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalvaRo.Tests
{
    internal static class Helpers
    {
        public const string ApiKey = "AP-TEST-KEY";

        /// <summary>
        /// The stand-in's settings, with an interval long enough that only the test flushes.
        /// </summary>
        public static JObject Settings()
        {
            return JObject.Parse(@"{
                'acceptedApiKeys': ['" + ApiKey + @"'],
                'configuration': {
                    'client': { 'enabled': true },
                    'connection': { 'retryMin': 100, 'retryMax': 60000, 'maxRequestSizeBytes': 1000000 },
                    'batch': { 'size': 1000, 'sleep': 300000, 'threshold': 100 },
                    'engagement': { 'enabled': true, 'webSdkUrl': 'web-sdk.js', 'sleep': 10 },
                    'serverLog': { 'enabled': true, 'probability': 100 }
                }
            }");
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static JalvaRoService StartService(JObject settings = null, JArray engagements = null, string host = "127.0.0.1", int port = 0)
        {
            var service = new JalvaRoService(host, port == 0 ? FreePort() : port, settings ?? Settings(), engagements);
            service.Start();
            return service;
        }

        public static Config.Builder Builder(JalvaRoService service)
        {
            return new Config.Builder { Host = service.BaseUrl };
        }

        /// <summary>
        /// Initializes through Landaro and waits for the remote configuration, which sending needs.
        /// </summary>
        public static Client Initialize(JalvaRoService service, Config.Builder builder = null)
        {
            var client = (Client)Landaro.Initialize(ApiKey, (builder ?? Builder(service)).Build());
            WaitUntil(() => client.InternalClient.RemoteConfig.Configuration != null);
            return client;
        }

        public static void WaitUntil(Func<bool> condition, int milliseconds = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < milliseconds, "Timed out waiting for a condition");
                Thread.Sleep(20);
            }
        }

        public static JObject[] MessagesOfType(JalvaRoService service, string type)
        {
            return service.Messages.Where(message => (string)message["type"] == type).ToArray();
        }
    }
}
