/*
 * Checks how tracked events leave the client's queue: bulk versus single requests, failure and
 * caching when the service refuses or answers oddly, the queue limit, splitting by request size,
 * missing configuration sections and sending on dispose. Each test starts its own service and
 * client through Helpers. The default batch sleep is long, so events move only when Flush or
 * Dispose is called, and the assertions read the requests and messages the service recorded.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using static JalvaRo.Tests.Helpers;

namespace JalvaRo.Tests
{
    public class FlushTests
    {
        [Fact]
        public void EventsFlushedTogetherGoInOneBulkRequestAndALoneEventGoesAlone()
        {
            using (var service = StartService())
            using (var client = Initialize(service))
            {
                int succeeded = 0;
                client.Succeeded += action => succeeded++;
                client.Track("first");
                client.Track("second");
                client.Track("third");
                Assert.True(client.HasPendingEvents());

                client.Flush();

                Assert.False(client.HasPendingEvents());
                // Succeeded fires once for each of the three tracked actions.
                Assert.Equal(3, succeeded);
                var bulk = service.Requests.Single(request => request.Path == "/rte/v1/desktop/track/bulk");
                // The bulk body carries four messages for three tracked events, so one more
                // message goes along with the custom ones.
                Assert.Equal(4, JObject.Parse(bulk.Body)["messages"].Count());

                client.Track("alone");
                client.Flush();

                // A lone event goes to the single-event path, and its name sits at
                // payload.customEventName.
                var single = JObject.Parse(service.Requests.Single(request => request.Path == "/rte/v1/desktop/track").Body);
                Assert.Equal("alone", (string)single["payload"]["customEventName"]);
            }
        }

        [Fact]
        public void RefusedEventsFailAndStayCached()
        {
            using (var service = StartService())
            using (var client = Initialize(service))
            {
                var failed = new List<string>();
                bool cached = false;
                client.Failed += (action, e) => failed.Add(((Model.Track)action).EventName);
                client.EventsCached += () => cached = true;
                // Emptying the accepted keys after Initialize, with the configuration already
                // fetched, makes the service refuse the sends that follow.
                service.Settings["acceptedApiKeys"] = new JArray();

                client.Track("first");
                client.Track("second");
                client.Flush();

                Assert.Equal(new[] { "first", "second" }, failed);
                Assert.True(cached);
                Assert.True(client.AreEventsCached());
                Assert.True(client.HasPendingEvents());
                // The service recorded no message, and both events stay pending and cached.
                Assert.Empty(service.Messages);
            }
        }

        [Fact]
        public void AnAnswerOtherThanOkOrAnErrorFailsTheEventsOnceAndKeepsThemCached()
        {
            int port = FreePort();
            using (var tracker = new RawHttpServer(204, "127.0.0.2", port))
            {
                var settings = Settings();
                settings["configuration"]["connection"]["proxyOverride"] = "http://127.0.0.2";
                using (var service = StartService(settings, port: port))
                using (var client = Initialize(service))
                {
                    var failed = new List<string>();
                    client.Failed += (action, e) => failed.Add(((Model.Track)action).EventName);

                    client.Track("first");
                    // Bounding the flush to 10 s makes a hang fail the test instead of blocking
                    // the run.
                    Assert.True(Task.Run(() => client.Flush()).Wait(10000), "The flush did not end");

                    Assert.Equal(new[] { "first" }, failed);
                    Assert.True(client.AreEventsCached());
                    // Exactly one request reached the tracker during the flush.
                    Assert.Single(tracker.Heads);
                }
            }
        }

        [Fact]
        public void TrackPastTheQueueLimitFailsAndIsNotSent()
        {
            using (var service = StartService())
            {
                var builder = Builder(service);
                // With a limit of 2, the second tracked event is the one refused with
                // LimitReached.
                builder.QueueLimit = 2;
                using (var client = Initialize(service, builder))
                {
                    var failures = new List<Exception>();
                    client.Failed += (action, e) => failures.Add(e);

                    client.Track("fits");
                    client.Track("over_the_limit");
                    client.Flush();

                    Assert.IsType<LandaroActionException.LimitReached>(failures.Single());
                    Assert.Equal("over_the_limit", ((Model.Track)((LandaroActionException)failures[0]).Action).EventName);
                    Assert.Equal(new[] { "fits" }, MessagesOfType(service, "custom").Select(message => (string)message["payload"]["customEventName"]));
                }
            }
        }

        [Fact]
        public void ABulkBodyOverTheSizeLimitIsSentInPartsThatFit()
        {
            // Six events, each with a 300-character text, are tracked under a 3000-byte limit.
            // They must all arrive in order, in more than one request, each body at most 3000
            // UTF-8 bytes.
            const int limit = 3000;
            var settings = Settings();
            settings["configuration"]["connection"]["maxRequestSizeBytes"] = limit;
            using (var service = StartService(settings))
            using (var client = Initialize(service))
            {
                var names = Enumerable.Range(1, 6).Select(number => "event_" + number).ToArray();
                foreach (var name in names)
                {
                    client.Track(name, new Dictionary<string, object> { { "text", new string('x', 300) } });
                }
                client.Flush();

                Assert.Equal(names, MessagesOfType(service, "custom").Select(message => (string)message["payload"]["customEventName"]));
                var sends = service.Requests.Where(request => request.Path.StartsWith("/rte/v1/desktop/track")).ToList();
                Assert.True(sends.Count > 1);
                Assert.All(sends, request => Assert.True(Encoding.UTF8.GetByteCount(request.Body) <= limit));
            }
        }

        [Fact]
        public void EventsAreSentWithTheDefaultsWhenTheConfigurationLacksSections()
        {
            var settings = Settings();
            // Keeps only the batch section, so every other section is missing from the
            // configuration.
            settings["configuration"] = new JObject { ["batch"] = settings["configuration"]["batch"] };
            using (var service = StartService(settings))
            using (var client = Initialize(service))
            {
                client.Track("first");
                client.Track("second");
                client.Flush();

                Assert.Equal(2, MessagesOfType(service, "custom").Length);
            }
        }

        [Fact]
        public void DisposeSendsTheQueuedEvents()
        {
            using (var service = StartService())
            {
                // Disposed by hand inside the service's using block, so the service still records
                // the send that Dispose makes.
                var client = Initialize(service);
                client.Track("before_dispose");

                client.Dispose();

                Assert.Equal("before_dispose", (string)MessagesOfType(service, "custom").Single()["payload"]["customEventName"]);
            }
        }
    }
}
