// Stand-in for the host app's browser, for the example and the tests: not a browser. Its web
// control is a small panel. Running the page's render command shows the engagement's name, a close
// button and, where the engagement has a link, a link button, and reports the drawn size through the
// registered binding, as the page's script would.
using JalvaRo.WinForm;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace JalvaRo.Example
{
    public class PanelBrowser : IRenderContainerProvider
    {
        public const int EngagementWidth = 360;
        public const int EngagementHeight = 160;
        private const string RenderCommand = "veltefen('render', 'engagement', ";

        private Panel _panel;
        private EngagementBridge _binding;

        public event PageLoaded OnPageLoaded;

        public Control GetWebControl()
        {
            if (_panel == null || _panel.IsDisposed)
            {
                _panel = new Panel { BackColor = Color.LightYellow, BorderStyle = BorderStyle.FixedSingle };
            }
            return _panel;
        }

        public void RegisterJavaScriptBinding(string callbackName, object javascriptcallback)
        {
            _binding = javascriptcallback as EngagementBridge;
        }

        /// <summary>
        /// The page is "loaded" once the UI thread gets to it, as a browser's load would finish.
        /// </summary>
        public void LoadHtmlContent(string htmlContent, string path)
        {
            _panel.Controls.Clear();
            SynchronizationContext.Current.Post(state => OnPageLoaded?.Invoke(this), null);
        }

        public void ExecuteJavaScript(string surveyScript)
        {
            if (!surveyScript.StartsWith(RenderCommand))
            {
                return;
            }
            JToken engagement;
            using (var reader = new JsonTextReader(new StringReader(surveyScript.Substring(RenderCommand.Length))))
            {
                engagement = JObject.Load(reader)["engagement"];
            }

            _panel.Controls.Add(new Label { Text = (string)engagement["engagementName"], AutoSize = true, Location = new Point(16, 16) });
            var close = new Button { Text = "Close", Location = new Point(16, 110), Width = 100 };
            close.Click += (sender, e) => _binding.cefQuery(EngagementHandler.EngagementClosed);
            _panel.Controls.Add(close);
            string link = (string)engagement["content"]?["link"];
            if (link != null)
            {
                var open = new Button { Text = "Open link", Location = new Point(130, 110), Width = 100 };
                open.Click += (sender, e) => _binding.cefQuery(EngagementHandler.EngagementLink, new JObject { ["link"] = link }.ToString(Formatting.None));
                _panel.Controls.Add(open);
            }
            _binding.cefQuery(EngagementHandler.EngagementDrawn, $"{{\"width\":{EngagementWidth},\"height\":{EngagementHeight}}}");
        }
    }
}
