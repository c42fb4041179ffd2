/*
 * Runs in-app engagements end to end: each test starts a local service seeded with engagement
 * entries, starts a client bound to a reference control on the shared UI thread, tracks a trigger
 * event and then inspects the browser form or embedded web control that appears. The helpers work
 * in order: Start wires the render container and captures the handler, Show tracks, flushes and
 * polls for a fully opaque browser form, and cefQuery calls on the handler deliver the page's
 * resize, close and link messages. Events the client raises are gathered in a locked list that the
 * test reads back.
 */
using JalvaRo.Example;
using JalvaRo.Stubs;
using JalvaRo.WinForm;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static JalvaRo.Tests.Helpers;

namespace JalvaRo.Tests
{
    /// <summary>
    /// The UiThread fixture is shared by every test in this class, so the main form outlives each
    /// test; tests that change it, by resizing it or adding a panel, put it back afterwards.
    /// </summary>
    public class EngagementTests : IClassFixture<UiThread>
    {
        private readonly UiThread _ui;
        /// <summary>
        /// Written by the client's event callback and read by Events; both places lock it, so the
        /// two never touch the list at once.
        /// </summary>
        private readonly List<string> _events = new List<string>();
        /// <summary>
        /// The render container handed to the builder; its EngagementWidth and EngagementHeight
        /// constants give the expected dialog size.
        /// </summary>
        private readonly PanelBrowser _browser = new PanelBrowser();
        /// <summary>
        /// Set by Start from the builder; null until a test calls Start.
        /// </summary>
        private EngagementHandler _handler;

        public EngagementTests(UiThread ui)
        {
            _ui = ui;
        }

        /// <summary>
        /// Builds one entry with a trigger event name and an IN_APP_DIALOG content whose settings
        /// pick the view type and position; the name is derived from the id, and the link is null
        /// unless given.
        /// </summary>
        private static JObject Engagement(string id, string trigger, JObject settings, string link = null)
        {
            return new JObject
            {
                ["triggerEvent"] = trigger,
                ["engagement"] = new JObject
                {
                    ["engagementId"] = id,
                    ["engagementName"] = "Engagement " + id,
                    ["content"] = new JObject { ["contentType"] = "IN_APP_DIALOG", ["link"] = link, ["settings"] = settings },
                },
            };
        }

        /// <summary>
        /// Order matters: the render container is set on the UI thread before Initialize builds the
        /// config, the handler is read from the builder afterwards, and the reference is set before
        /// the event callback is attached.
        /// </summary>
        private Client Start(JalvaRoService service, Control reference)
        {
            var builder = Builder(service);
            builder.EngagementsEnabled = true;
            _ui.Run(() => builder.SetRenderContainer(_browser));
            _handler = (EngagementHandler)builder.EngagementsHandler;
            var client = Initialize(service, builder);
            client.SetEngagementReference(reference);
            client.OnEngagementEvent += (engagement, eventType, properties) =>
            {
                lock (_events)
                {
                    // Records only the event type when properties are null, and otherwise the
                    // type, a space and the link, for example "engagement_link" followed by the
                    // URL.
                    _events.Add(eventType + (properties == null ? "" : " " + properties["link"]));
                }
            };
            return client;
        }

        private string[] Events()
        {
            lock (_events)
            {
                return _events.ToArray();
            }
        }

        /// <summary>
        /// Counts a form only when its Opacity is exactly 1.0, so a browser form that exists but is
        /// not yet fully shown is ignored; the form is matched by its type name.
        /// </summary>
        private Form ShownBrowserForm()
        {
            return _ui.Run(() => Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.GetType().Name == "BrowserForm" && form.Opacity == 1.0));
        }

        /// <summary>
        /// Flush forces the tracked trigger out at once. WaitUntil polls until the form is shown or
        /// 10 s pass, and the form is then fetched again to return it.
        /// </summary>
        private Form Show(IJalvaRoClient client, string trigger)
        {
            client.Track(trigger);
            client.Flush();
            WaitUntil(() => ShownBrowserForm() != null);
            return ShownBrowserForm();
        }

        /// <summary>
        /// Unlike ShownBrowserForm this ignores opacity and waits until no browser form exists at
        /// all; without it, the next Show could find the form that is still closing.
        /// </summary>
        private void WaitUntilNoBrowserForm()
        {
            WaitUntil(() => _ui.Run(() => !Application.OpenForms.Cast<Form>().Any(form => form.GetType().Name == "BrowserForm")));
        }

        /// <summary>
        /// Scales logical pixels to screen pixels: at 144 dpi the factor is 144 / 96 = 1.5, so an
        /// offset of 30 becomes 45.
        /// </summary>
        private double DpiFactor => _ui.Run(() =>
        {
            using (var graphics = _ui.MainForm.CreateGraphics())
            {
                return graphics.DpiX / 96.0;
            }
        });

        /// <summary>
        /// The client area in screen coordinates, so it can be compared with a form's Location and
        /// Bounds.
        /// </summary>
        private Rectangle ReferenceOnScreen(Control reference) => _ui.Run(() => reference.RectangleToScreen(reference.ClientRectangle));

        [Fact]
        public void ADialogOpensOverTheFormAtItsDrawnSizeCentredAtTheTopLeftOrAtAnOffset()
        {
            var engagements = new JArray
            {
                Engagement("centred", "show_centred", new JObject { ["viewType"] = "DIALOG" }),
                Engagement("top-left", "show_top_left", new JObject { ["viewType"] = "DIALOG", ["vPosition"] = "TOP", ["hPosition"] = "LEFT" }),
                Engagement("offset", "show_offset", new JObject { ["viewType"] = "DIALOG", ["vPosition"] = 40, ["hPosition"] = 30 }),
            };
            using (var service = StartService(engagements: engagements))
            using (var client = Start(service, _ui.MainForm))
            {
                // Expected size is the container's engagement size times the DPI factor, each side
                // truncated to an int.
                var size = new Size((int)(PanelBrowser.EngagementWidth * DpiFactor), (int)(PanelBrowser.EngagementHeight * DpiFactor));
                var reference = ReferenceOnScreen(_ui.MainForm);

                var browserForm = Show(client, "show_centred");
                // The expected size still comes from PanelBrowser's constants, not from the 360 by
                // 160 in this message.
                _handler.cefQuery(EngagementHandler.EngagementResize, "{\"width\":360,\"height\":160}");

                Assert.Equal(size, _ui.Run(() => browserForm.Size));
                // Centred inside the client area with integer division, for example (784 − 360) /
                // 2 = 212 added to reference.X.
                Assert.Equal(new Point(reference.X + (reference.Width - size.Width) / 2, reference.Y + (reference.Height - size.Height) / 2), _ui.Run(() => browserForm.Location));
                Assert.Same(_ui.MainForm, _ui.Run(() => browserForm.Owner));
                // The resize message adds no event; only the opening has been reported.
                Assert.Equal(new[] { "engagement_opened" }, Events());

                // Closing and waiting for the form to go must come before the next trigger, so
                // that Show finds the new form.
                _handler.cefQuery(EngagementHandler.EngagementClosed);
                WaitUntilNoBrowserForm();
                browserForm = Show(client, "show_top_left");

                // TOP and LEFT put the form at the top-left corner of the client area.
                Assert.Equal(reference.Location, _ui.Run(() => browserForm.Location));

                _handler.cefQuery(EngagementHandler.EngagementClosed);
                WaitUntilNoBrowserForm();
                browserForm = Show(client, "show_offset");

                // Numeric positions are offsets in logical pixels, hPosition along X and vPosition
                // along Y; at a factor of 1.25 they become 37 and 50.
                Assert.Equal(new Point(reference.X + (int)(30 * DpiFactor), reference.Y + (int)(40 * DpiFactor)), _ui.Run(() => browserForm.Location));
            }
        }

        [Fact]
        public void ABarAtTheBottomSpansTheFormAndSitsItsOffsetAboveTheBottom()
        {
            // A BOTTOM bar with an offset of 10 must match the client area's width and left edge,
            // with its bottom 10 × factor pixels above the client area's bottom.
            var engagements = new JArray
            {
                Engagement("bar", "show_bar", new JObject { ["viewType"] = "BAR", ["barPosition"] = "BOTTOM", ["barOffset"] = 10 }),
            };
            using (var service = StartService(engagements: engagements))
            using (var client = Start(service, _ui.MainForm))
            {
                var browserForm = Show(client, "show_bar");

                var reference = ReferenceOnScreen(_ui.MainForm);
                var bounds = _ui.Run(() => browserForm.Bounds);
                Assert.Equal(reference.Width, bounds.Width);
                Assert.Equal(reference.X, bounds.X);
                Assert.Equal(reference.Bottom - (int)(10 * DpiFactor), bounds.Bottom);
            }
        }

        [Fact]
        public void AControlThatIsNoFormHoldsTheEngagementWithinItsClientSize()
        {
            var engagements = new JArray { Engagement("embedded", "show_embedded", new JObject { ["viewType"] = "DIALOG" }) };
            // Made on the UI thread at (10, 300), 200 by 100, and removed at the end, since the
            // main form is shared with later tests.
            var panel = _ui.Run(() =>
            {
                var control = new Panel { Location = new Point(10, 300), Size = new Size(200, 100) };
                _ui.MainForm.Controls.Add(control);
                return control;
            });
            using (var service = StartService(engagements: engagements))
            using (var client = Start(service, panel))
            {
                client.Track("show_embedded");
                client.Flush();

                // An embedded engagement has the web control parented to the panel and filling its
                // client size, and no browser form is shown.
                WaitUntil(() => _ui.Run(() => _browser.GetWebControl().Parent == panel && _browser.GetWebControl().Size == panel.ClientSize));
                Assert.Null(ShownBrowserForm());
            }
            _ui.Run(() => _ui.MainForm.Controls.Remove(panel));
        }

        [Fact]
        public void ClosingOrFollowingALinkClosesTheEngagementAndOnlyWebLinksAreOpened()
        {
            // A fresh directory per run, named with a GUID, holds the opener script.
            string bin = Path.Combine(Path.GetTempPath(), "jalvaro-opener-" + Guid.NewGuid());
            Directory.CreateDirectory(bin);
            string opened = Path.Combine(bin, "opened");
            // A shell script that appends its first argument as a line to the opened file.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" >> \"" + opened + "\"\n");
            // Made executable with chmod; together with the colon-separated PATH, this needs a
            // Unix-like host.
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // Put first on PATH so that xdg-open is found here first; the finally block restores
            // PATH and deletes the directory.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);

            var engagements = new JArray
            {
                Engagement("first", "show_first", new JObject { ["viewType"] = "DIALOG" }),
                Engagement("second", "show_second", new JObject { ["viewType"] = "DIALOG" }),
                Engagement("third", "show_third", new JObject { ["viewType"] = "DIALOG" }),
            };
            try
            {
                using (var service = StartService(engagements: engagements))
                using (var client = Start(service, _ui.MainForm))
                {
                    Show(client, "show_first");
                    _handler.cefQuery(EngagementHandler.EngagementClosed);
                    WaitUntilNoBrowserForm();

                    Show(client, "show_second");
                    _handler.cefQuery(EngagementHandler.EngagementLink, "{\"link\":\"https://www.jalvaro.example/news\"}");
                    WaitUntilNoBrowserForm();
                    // The opened file is written outside the event flow, so the test polls for it
                    // before reading it.
                    WaitUntil(() => File.Exists(opened));

                    Show(client, "show_third");
                    // A file: link still closes the engagement, but the expected events hold no
                    // engagement_link for it and the file holds only the https line.
                    _handler.cefQuery(EngagementHandler.EngagementLink, "{\"link\":\"file:///etc/hosts\"}");
                    WaitUntilNoBrowserForm();

                    // Each engagement gives opened then closed, and only the https link adds an
                    // engagement_link between them.
                    Assert.Equal(new[] { "engagement_opened", "engagement_closed", "engagement_opened",
                        "engagement_link https://www.jalvaro.example/news", "engagement_closed", "engagement_opened", "engagement_closed" }, Events());
                    Assert.Equal(new[] { "https://www.jalvaro.example/news" }, File.ReadAllLines(opened));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(bin, true);
            }
        }

        [Fact]
        public void WithoutAReferenceTheEngagementOpensOverTheOpenForm()
        {
            var engagements = new JArray { Engagement("fallback", "show_fallback", new JObject { ["viewType"] = "DIALOG" }) };
            // A null reference still gives a dialog owned by the main form, the one open form.
            using (var service = StartService(engagements: engagements))
            using (var client = Start(service, null))
            {
                var browserForm = Show(client, "show_fallback");

                Assert.Same(_ui.MainForm, _ui.Run(() => browserForm.Owner));
            }
        }

        [Fact]
        public void TheSizeOfTheTrackedFormIsSentWithTheEvents()
        {
            using (var service = StartService())
            using (var client = Start(service, _ui.MainForm))
            {
                // The resize runs on the UI thread before the event is tracked, so the event's
                // windowInfo carries 700 by 500.
                _ui.Run(() => _ui.MainForm.Size = new Size(700, 500));
                client.Track("after_resize");
                client.Flush();

                var windowInfo = MessagesOfType(service, "custom").Single()["windowInfo"];
                Assert.Equal(700, (int)windowInfo["width"]);
                Assert.Equal(500, (int)windowInfo["height"]);
            }
            // Puts back the 800 by 600 size the fixture started with.
            _ui.Run(() => _ui.MainForm.Size = new Size(800, 600));
        }

        [Fact]
        public void DisposingTheClientClosesTheShownEngagement()
        {
            var engagements = new JArray { Engagement("disposed", "show_disposed", new JObject { ["viewType"] = "DIALOG" }) };
            using (var service = StartService(engagements: engagements))
            {
                // No using block for the client, so that Dispose can be called and its effect
                // checked while the service is still running.
                var client = Start(service, _ui.MainForm);
                Show(client, "show_disposed");

                client.Dispose();

                WaitUntilNoBrowserForm();
                Assert.Equal(new[] { "engagement_opened", "engagement_closed" }, Events());
            }
        }
    }
}
