/*
 * Shared setup for the tests: default settings, a free loopback port, starting the local service,
 * building and initializing a client, polling waits, and a raw HTTP server that records request
 * heads. Test parallelization is turned off for the assembly, since tests touch process-wide state
 * such as PATH and the open forms.
 */
using JalvaRo.Stubs;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalvaRo.Tests
{
    internal static class Helpers
    {
        /// <summary>
        /// Spliced into acceptedApiKeys by Settings and passed to Initialize, so the service
        /// accepts the client unless a test empties that list.
        /// </summary>
        public const string ApiKey = "AP-TEST-KEY";

        /// <summary>
        /// The stand-in's settings, with an interval long enough that only the test flushes.
        /// </summary>
        public static JObject Settings()
        {
            // JObject.Parse accepts this single-quoted JSON; tests edit the parsed object to
            // change sections.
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

        /// <summary>
        /// Binding to port 0 lets the OS pick a free port, which is read and then released for the
        /// caller to use.
        /// </summary>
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
            // Port 0 means a free port is picked, and null settings mean the defaults.
            var service = new JalvaRoService(host, port == 0 ? FreePort() : port, settings ?? Settings(), engagements);
            service.Start();
            return service;
        }

        public static Config.Builder Builder(JalvaRoService service)
        {
            // The builder's Host is the service's BaseUrl.
            return new Config.Builder { Host = service.BaseUrl };
        }

        /// <summary>
        /// Initializes through Landaro and waits for the remote configuration, which sending needs.
        /// </summary>
        public static Client Initialize(JalvaRoService service, Config.Builder builder = null)
        {
            var client = (Client)Landaro.Initialize(ApiKey, (builder ?? Builder(service)).Build());
            // Returns only after the remote configuration has arrived, waiting up to the 10 s
            // default.
            WaitUntil(() => client.InternalClient.RemoteConfig.Configuration != null);
            return client;
        }

        /// <summary>
        /// Polls every 20 ms and fails the test through Assert once the limit passes; with the
        /// default 10000 ms, that is about 500 checks.
        /// </summary>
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
            // Matches the string in each recorded message's "type" field.
            return service.Messages.Where(message => (string)message["type"] == type).ToArray();
        }
    }

    /// <summary>
    /// A bare HTTP server that answers every request with one status and no body, and keeps the
    /// head (request line and headers) of each request, for what the stand-in service never does.
    /// </summary>
    internal sealed class RawHttpServer : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly List<string> _heads = new List<string>();

        public int Port { get; }

        public List<string> Heads
        {
            // Returns a copy made under the lock, so callers can enumerate it while the accept
            // loop adds heads.
            get { lock (_heads) { return _heads.ToList(); } }
        }

        public RawHttpServer(int status, string host = "127.0.0.1", int port = 0)
        {
            _listener = new TcpListener(IPAddress.Parse(host), port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            // Serves one connection at a time on a pool thread until the listener is stopped.
            Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        using (var connection = _listener.AcceptTcpClient())
                        using (var stream = connection.GetStream())
                        {
                            var reader = new StreamReader(stream, Encoding.ASCII);
                            var head = new StringBuilder();
                            int length = 0;
                            // Reads header lines up to the blank line or the end of the stream,
                            // noting Content-Length if it is present.
                            for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                            {
                                head.AppendLine(line);
                                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                                {
                                    length = int.Parse(line.Substring("Content-Length:".Length).Trim());
                                }
                            }
                            // Reads the body as ASCII characters so the sender finishes writing;
                            // with no Content-Length the length stays 0.
                            reader.ReadBlock(new char[length], 0, length);
                            lock (_heads)
                            {
                                _heads.Add(head.ToString());
                            }
                            // Answers with the given status and an empty body; Connection: close
                            // matches disposing the connection after each request.
                            var answer = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} Answer\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                            stream.Write(answer, 0, answer.Length);
                        }
                    }
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            });
        }

        public void Dispose()
        {
            // Stopping the listener makes AcceptTcpClient throw, which ends the loop through the
            // catch.
            _listener.Stop();
        }
    }
}
