// Stand-in for the JalvaRo service: not the real service. A small HTTP server on 127.0.0.1 that
// serves the paths the SDK calls, from a settings file (accepted API keys and the remote
// configuration) and an engagements file, and records and prints what it receives.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JalvaRo.Stubs
{
    public class JalvaRoService : IDisposable
    {
        /// <summary>
        /// A request as received: its path and its body.
        /// </summary>
        public class Request
        {
            public string Path { get; set; }
            public string Body { get; set; }
        }

        private readonly object _sync = new object();
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Request> _requests = new List<Request>();
        private readonly List<JObject> _messages = new List<JObject>();
        private readonly Dictionary<string, string> _veltefenIds = new Dictionary<string, string>();
        private readonly Dictionary<string, HashSet<string>> _trackedEvents = new Dictionary<string, HashSet<string>>();
        private readonly Dictionary<string, HashSet<string>> _servedEngagements = new Dictionary<string, HashSet<string>>();
        private readonly JArray _engagements;

        /// <summary>
        /// "acceptedApiKeys" and "configuration", as in settings.json; read on every request.
        /// </summary>
        public JObject Settings { get; }

        public string BaseUrl { get; }

        public JalvaRoService(string host, int port, JObject settings, JArray engagements)
        {
            Settings = settings;
            _engagements = engagements ?? new JArray();
            BaseUrl = $"http://{host}:{port}";
            _listener.Prefixes.Add(BaseUrl + "/");
        }

        public static JalvaRoService FromFolder(string folder, string host, int port)
        {
            return new JalvaRoService(host, port,
                JObject.Parse(File.ReadAllText(Path.Combine(folder, "settings.json"))),
                JArray.Parse(File.ReadAllText(Path.Combine(folder, "engagements.json"))));
        }

        public List<Request> Requests
        {
            get { lock (_sync) { return _requests.ToList(); } }
        }

        /// <summary>
        /// Every tracked message, from the single and the bulk path, in the order received.
        /// </summary>
        public List<JObject> Messages
        {
            get { lock (_sync) { return _messages.ToList(); } }
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                lock (_sync)
                {
                    _requests.Add(new Request { Path = path, Body = body });
                }
                var query = context.Request.QueryString;
                switch (path)
                {
                    case "/rte/v1/desktop/config":
                        if (!IsAccepted(query["apiKey"]))
                        {
                            Answer(context, 403, null);
                            return;
                        }
                        Answer(context, 200, Settings["configuration"]);
                        return;
                    case "/rte/v1/desktop/track":
                    case "/rte/v1/desktop/track/bulk":
                        Track(context, path, JObject.Parse(body));
                        return;
                    case "/rte/v1/desktop/engagements/fetch":
                        FetchEngagement(context, query["ai"]);
                        return;
                    case "/rte/v1/error/log":
                    case "/rte/v1/activity/error":
                        Print($"{path}: {body}");
                        Answer(context, 200, null);
                        return;
                    default:
                        Answer(context, 404, null);
                        return;
                }
            }
            catch (Exception e)
            {
                Print("error: " + e.Message);
                Answer(context, 500, null);
            }
        }

        private bool IsAccepted(string apiKey)
        {
            return apiKey != null && (Settings["acceptedApiKeys"] as JArray)?.Any(key => (string)key == apiKey) == true;
        }

        private void Track(HttpListenerContext context, string path, JObject body)
        {
            bool bulk = path.EndsWith("/bulk");
            if (!IsAccepted((string)body["apiKey"]))
            {
                Answer(context, 403, null);
                return;
            }
            var messages = bulk ? body["messages"].Children<JObject>().ToList() : new List<JObject> { body };
            string veltefenId = null;
            lock (_sync)
            {
                foreach (var message in messages)
                {
                    string visitorId = (string)message["visitorId"] ?? "";
                    if (!_veltefenIds.TryGetValue(visitorId, out string id))
                    {
                        id = Guid.NewGuid().ToString("N");
                        _veltefenIds[visitorId] = id;
                    }
                    veltefenId = veltefenId ?? id;
                    _messages.Add(message);
                    var payload = message["payload"];
                    string type = (string)message["type"];
                    string name = type == "custom" ? (string)payload?["customEventName"] : (string)payload?["user"]?["ide"];
                    if (type == "custom")
                    {
                        Set(_trackedEvents, id).Add(name);
                    }
                    Print($"{(bulk ? "bulk" : "track")} {type} visitorId={visitorId} sessionId={message["sessionId"]}{(name != null ? " " + (type == "custom" ? "event=" : "user=") + name : "")}");
                }
            }
            Answer(context, 200, new JObject { ["veltefenId"] = veltefenId });
        }

        /// <summary>
        /// Serves the first engagement whose trigger event this visitor has tracked and that it has
        /// not been served yet; 204 when there is none.
        /// </summary>
        private void FetchEngagement(HttpListenerContext context, string veltefenId)
        {
            JToken found = null;
            lock (_sync)
            {
                var tracked = Set(_trackedEvents, veltefenId ?? "");
                var served = Set(_servedEngagements, veltefenId ?? "");
                found = _engagements.FirstOrDefault(item => tracked.Contains((string)item["triggerEvent"])
                    && !served.Contains((string)item["engagement"]["engagementId"]));
                if (found != null)
                {
                    served.Add((string)found["engagement"]["engagementId"]);
                }
            }
            if (found == null)
            {
                Answer(context, 204, null);
                return;
            }
            Print($"engagement {found["engagement"]["engagementId"]} served to {veltefenId}");
            Answer(context, 200, new JObject { ["engagement"] = found["engagement"] });
        }

        private static HashSet<string> Set(Dictionary<string, HashSet<string>> sets, string key)
        {
            if (!sets.TryGetValue(key, out var set))
            {
                set = new HashSet<string>();
                sets[key] = set;
            }
            return set;
        }

        private static void Answer(HttpListenerContext context, int status, JToken body)
        {
            try
            {
                context.Response.StatusCode = status;
                if (body != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client went away.
            }
        }

        private static void Print(string line)
        {
            Console.WriteLine("[service] " + line);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>
        /// JalvaRo.Service.exe [port] [host]: serves settings.json and engagements.json beside it.
        /// </summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5123;
            string host = args.Length > 1 ? args[1] : "127.0.0.1";
            var service = FromFolder(AppDomain.CurrentDomain.BaseDirectory, host, port);
            service.Start();
            Print("JalvaRo stand-in service listening on " + service.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
