/*
 * Each test starts a service, drives a client against it and checks what that service received,
 * mostly by calling Flush and then reading its recorded messages by type. The error-log test polls
 * the recorded requests instead. Other tests set the served remote configuration first, catch
 * validation failures through the Failed event, or change the process time zone and restore it in
 * finally.
 */
using JalvaRo.Model;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;
using static JalvaRo.Tests.Helpers;

namespace JalvaRo.Tests
{
    public class ClientTests
    {
        [Fact]
        public void TrackedEventReachesTheService()
        {
            using (var service = StartService())
            using (var client = Initialize(service))
            {
                // Properties travel under payload.customEventProperties with their JSON types
                // kept: the 3 is read back as a number.
                client.Track("report_exported", new Dictionary<string, object> { { "format", "pdf" }, { "pages", 3 } });
                client.Flush();

                var track = MessagesOfType(service, "custom").Single();
                Assert.Equal("report_exported", (string)track["payload"]["customEventName"]);
                Assert.Equal("pdf", (string)track["payload"]["customEventProperties"]["format"]);
                Assert.Equal(3, (int)track["payload"]["customEventProperties"]["pages"]);
            }
        }

        [Fact]
        public void EmptyApiKeyCallsTheFailureHandlerAndLeavesTheClientUninitialized()
        {
            Exception failure = null;
            // There is no service and the config is null: the empty key alone makes Initialize
            // call the handler with InvalidOperationException, and the returned client is
            // uninitialized.
            using (var client = Landaro.Initialize("", null, (action, e) => failure = e))
            {
                Assert.False(client.Initialized);
                Assert.IsType<InvalidOperationException>(failure);
            }
        }

        [Fact]
        public void IdentifySendsTheUserInItsSessionAndAnotherUserStartsANewSession()
        {
            using (var service = StartService())
            using (var client = Initialize(service))
            {
                client.Identify("user-1");
                // The empty user id between the two real ones sends no identify and opens no
                // session, which is why exactly two of each are expected.
                client.Identify("");
                client.Identify("user-2");
                client.Flush();

                var identifies = MessagesOfType(service, "identify");
                var sessions = MessagesOfType(service, "sessionInitialized");
                Assert.Equal(new[] { "user-1", "user-2" }, identifies.Select(message => (string)message["payload"]["user"]["ide"]));
                Assert.Equal(2, sessions.Length);
                // Each identify carries the sessionId of the session started for its user, and the
                // second user's session differs from the first's.
                Assert.Equal((string)sessions[0]["sessionId"], (string)identifies[0]["sessionId"]);
                Assert.Equal((string)sessions[1]["sessionId"], (string)identifies[1]["sessionId"]);
                Assert.NotEqual((string)identifies[0]["sessionId"], (string)identifies[1]["sessionId"]);
            }
        }

        [Fact]
        public void TrackWithAnEmptyNameOrTooManyPropertiesFailsAndSendsNothing()
        {
            using (var service = StartService())
            {
                var builder = Builder(service);
                // With a limit of 1, the two properties of too_many exceed it and fail with
                // OverflowException; the empty name fails with InvalidOperationException instead.
                builder.CustomEventsPropertiesLimit = 1;
                using (var client = Initialize(service, builder))
                {
                    var failures = new List<Exception>();
                    // Failed is raised within the Track call itself: each assertion right after a
                    // call already finds the failure.
                    client.Failed += (action, e) => failures.Add(e);

                    client.Track("");
                    Assert.IsType<InvalidOperationException>(failures.Single());
                    failures.Clear();
                    client.Track("too_many", new Dictionary<string, object> { { "a", 1 }, { "b", 2 } });
                    Assert.IsType<OverflowException>(failures.Single());
                    client.Flush();

                    // Rejected events are not queued: nothing is pending after Flush, and no
                    // custom message reached the service.
                    Assert.False(client.HasPendingEvents());
                    Assert.Empty(MessagesOfType(service, "custom"));
                }
            }
        }

        [Fact]
        public void GlobalContextIsKeptAndSentWithEachEvent()
        {
            using (var service = StartService())
            using (var client = Initialize(service))
            {
                // The calls chain, and each value is stored as given; 5 is later read back as an
                // int from the sent context.
                client.SetContext("plan", "gold").SetContext("seats", 5).SetContext("beta", true);
                Assert.Equal("gold", client.GetContextForKey("plan"));
                // RemoveContextForKey tells whether the key was present: true the first time,
                // false the second, after which the key reads as null.
                Assert.True(client.RemoveContextForKey("beta"));
                Assert.False(client.RemoveContextForKey("beta"));
                Assert.Null(client.GetContextForKey("beta"));
                Assert.Equal(new[] { "plan", "seats" }, client.GetContextKeys().OrderBy(key => key));

                client.Track("with_context");
                client.Flush();

                var context = MessagesOfType(service, "custom").Single()["payload"]["globalContext"];
                Assert.Equal("gold", (string)context["plan"]);
                Assert.Equal(5, (int)context["seats"]);
                Assert.Null(context["beta"]);
            }

            var track = new Track(null, "renamed");
            track.GlobalContext = new Dictionary<string, object> { { "plan", "gold" } };
            track.GlobalContext = new Dictionary<string, object> { { "plan", "silver" } };
            Assert.Equal("silver", track.GlobalContext["plan"]);
        }

        [Fact]
        public void LocalDatesAreSentAsUtc()
        {
            string zone = Environment.GetEnvironmentVariable("TZ");
            // ClearCachedData drops the cached local zone so TimeZoneInfo.Local is read again, on
            // platforms where the runtime takes it from TZ.
            Environment.SetEnvironmentVariable("TZ", "Asia/Kolkata");
            TimeZoneInfo.ClearCachedData();
            try
            {
                // 12:00 local in Asia/Kolkata, UTC+5:30, is 06:30 UTC: both the sign-up date and
                // the context value must arrive with that time.
                var local = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Local);
                using (var service = StartService())
                using (var client = Initialize(service))
                {
                    client.SetContext("renewal", local);
                    client.Identify(new User("user-1") { SignUpDate = local });
                    client.Flush();

                    var identify = MessagesOfType(service, "identify").Single();
                    Assert.Equal(new DateTime(2026, 3, 1, 6, 30, 0), (DateTime)identify["payload"]["user"]["signUpDate"]);
                    Assert.Equal(new DateTime(2026, 3, 1, 6, 30, 0), (DateTime)identify["payload"]["globalContext"]["renewal"]);
                }
            }
            finally
            {
                // Puts TZ back, deleting it when it was unset (null), and clears the cache again
                // for later tests.
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void RemoteConfigurationThatDisablesTheClientStopsSending()
        {
            var settings = Settings();
            // Turning off client.enabled in the served configuration must stop even a flushed
            // track from reaching the service.
            settings["configuration"]["client"]["enabled"] = false;
            using (var service = StartService(settings))
            using (var client = Initialize(service))
            {
                client.Track("while_disabled");
                client.Flush();

                Assert.Empty(MessagesOfType(service, "custom"));
            }
        }

        [Fact]
        public void RemoteProxyOverrideSendsToTheHostItNames()
        {
            // The override names a host without a port, so the proxy is started on the main
            // service's port at another loopback address.
            int port = FreePort();
            using (var proxy = StartService(host: "127.0.0.2", port: port))
            {
                var settings = Settings();
                settings["configuration"]["connection"]["proxyOverride"] = "http://127.0.0.2";
                using (var service = StartService(settings, port: port))
                using (var client = Initialize(service))
                {
                    client.Track("through_proxy");
                    client.Flush();

                    Assert.Empty(MessagesOfType(service, "custom"));
                    Assert.Equal("through_proxy", (string)MessagesOfType(proxy, "custom").Single()["payload"]["customEventName"]);
                }
            }
        }

        [Fact]
        public void VisitorIdIsEncodedWithTheApiKeyAfterInitialize()
        {
            string visitorId = Guid.NewGuid().ToString();
            using (var client = Landaro.Initialize(ApiKey, new Config.Builder { PXVisitorId = visitorId, Enabled = false }.Build()))
            {
                // After Initialize the visitor id is base64 of the UTF-8 text visitorId:apiKey; an
                // id abc with key K becomes base64 of abc:K.
                Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes(visitorId + ":" + ApiKey)), client.Config.PXVisitorId);
            }
        }

        [Fact]
        public void AnInvalidParameterIsReportedToTheErrorLog()
        {
            using (var service = StartService())
            using (var client = Initialize(service))
            {
                // The empty id is reported without any Flush, so the test polls until the
                // error-log request arrives, then checks that it carries the API key and names
                // userId.
                client.Identify("");

                WaitUntil(() => service.Requests.Any(request => request.Path == "/rte/v1/error/log"));
                var log = JObject.Parse(service.Requests.First(request => request.Path == "/rte/v1/error/log").Body);
                Assert.Equal(ApiKey, (string)log["apiKey"]);
                Assert.Contains("userId", (string)log["message"]);
            }
        }
    }
}
