/*
 * Client setup waits for the main form's first Shown event, which runs on the UI thread once the
 * message loop is running. There a client is built for the host with PanelBrowser as the render
 * container and given the form as its engagement reference. It is hooked to console logging, then
 * sent an identify followed by one track per remaining argument. The client sits in a local that
 * both form handlers capture: Shown fills it and FormClosed disposes it.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace JalvaRo.Example
{
    /// <summary>
    /// JalvaRo.Example.exe [host] [userId] [event ...]: shows a main form, identifies the user and
    /// tracks the events against the JalvaRo service at host (default the stand-in on 127.0.0.1),
    /// and shows the engagements it returns over the form.
    /// </summary>
    public static class Program
    {
        private const string ApiKey = "AP-JALVARO-EXAMPLE-2";

        /// <summary>
        /// Windows Forms needs its UI thread in a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Arguments are positional, so a user id can only be given after a host, and events
            // only after both.
            string host = args.Length > 0 ? args[0] : "http://127.0.0.1:5123";
            string userId = args.Length > 1 ? args[1] : "example-user";
            var events = args.Skip(2).ToArray();

            Application.EnableVisualStyles();
            var mainForm = new Form
            {
                Text = "JalvaRo example",
                StartPosition = FormStartPosition.Manual,
                Location = new Point(60, 40),
                Size = new Size(800, 560),
            };
            mainForm.Controls.Add(new Label { Text = "The host app's main form", AutoSize = true, Location = new Point(20, 20) });

            // Stays null until Shown runs; the ?. on FormClosed covers a close before that.
            IJalvaRoClient client = null;
            mainForm.Shown += (sender, e) =>
            {
                var config = new Config.Builder { Host = host, EngagementsEnabled = true }
                    .SetRenderContainer(new PanelBrowser())
                    .Build();
                client = Landaro.Initialize(ApiKey, config, (action, error) => Console.WriteLine("Initialize failed: " + error.Message));
                client.SetEngagementReference(mainForm);
                client.Succeeded += action => Console.WriteLine($"Succeeded: {action.Type} {action.MessageId}");
                client.Failed += (action, error) => Console.WriteLine($"Failed: {action?.Type} {error.Message}");
                client.OnEngagementEvent += (engagement, eventType, properties) =>
                    Console.WriteLine($"OnEngagementEvent: {eventType} {engagement?.EngagementName}"
                        + (properties == null ? "" : " " + string.Join(", ", properties.Select(entry => $"{entry.Key}={entry.Value}"))));

                client.Identify(userId);
                foreach (var name in events)
                {
                    client.Track(name);
                }
            };
            mainForm.FormClosed += (sender, e) => client?.Dispose();
            Application.Run(mainForm);
        }
    }
}
