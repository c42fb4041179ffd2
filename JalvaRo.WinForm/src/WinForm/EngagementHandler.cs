/*
 * Shows engagements delivered by an IJalvaRoClient inside a web control supplied by an
 * IRenderContainerProvider, and answers the messages the page sends back through cefQuery.
 * DisplayEngagement reads view settings from the engagement JSON and finds a reference control:
 * the one set through SetEngagementReference, otherwise an open form. On that control's UI thread
 * it picks a PresentationBehavior, which is a borderless owned BrowserForm for a Form or the web
 * control embedded as a child for any other control. EngagementDrawn and EngagementResize messages
 * size and place the engagement, EngagementLink opens a link, and EngagementClosed or the client's
 * close event tears it down. The current engagement, monitor, settings and behavior live in fields
 * that each new display overwrites.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Forms;

namespace JalvaRo.WinForm
{
    /// <summary>
    /// Raised by a container provider when its page has loaded. DisplayEngagement subscribes to it
    /// for each engagement to run the injected scripts.
    /// </summary>
    public delegate void PageLoaded(IRenderContainerProvider containerProvider);
    public delegate void BrowserInit(IRenderContainerProvider containerProvider);
    /// <summary>
    /// Implemented by the object registered as the page's JavaScript binding. The page calls
    /// cefQuery with a message name and optional JSON arguments.
    /// </summary>
    public interface IEngagementBridge
    {
        void cefQuery(string message, object args = null);

    }

    /// <summary>
    /// Wraps the embedded browser. GetWebControl returns the control placed on screen,
    /// LoadHtmlContent and ExecuteJavaScript drive the page, and OnPageLoaded signals when scripts
    /// can run.
    /// </summary>
    public interface IRenderContainerProvider
    {
        event PageLoaded OnPageLoaded;
        Control GetWebControl();
        void RegisterJavaScriptBinding(string callbackName, object javascriptcallback);
        void LoadHtmlContent(string htmlContent, string path);
        void ExecuteJavaScript(string surveyScript);
    }

    /// <summary>
    /// StringEnumConverter together with the EnumMember values maps the JSON strings DIALOG and BAR
    /// to these members during deserialization.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    enum ViewType
    {
        [EnumMember(Value = "DIALOG")]
        Dialog,
        [EnumMember(Value = "BAR")]
        Bar,
    }

    [JsonConverter(typeof(StringEnumConverter))]
    enum BarPosition
    {
        [EnumMember(Value = "TOP")]
        Top,
        [EnumMember(Value = "BOTTOM")]
        Bottom,
    }

    /// <summary>
    /// Holds settings deserialized from the engagement's content object or its nested settings
    /// object. The position values are typed object because they may arrive as a keyword string or
    /// as a number. The int 0 defaults mark a position that was not given.
    /// </summary>
    class EngagamentContentSettings
    {
        [JsonProperty(PropertyName = "viewType")]
        public ViewType viewType { get; set; }
        [JsonProperty(PropertyName = "vPosition")]
        public object vPosition { get; set; } = 0;
        [JsonProperty(PropertyName = "hPosition")]
        public object hPosition { get; set; } = 0;
        /// <summary>
        /// Write-only alias, so JSON that uses verticalPosition fills vPosition. If both keys
        /// appear, the one read later wins.
        /// </summary>
        [JsonProperty(PropertyName = "verticalPosition")]
        private object verticalPosition { set { vPosition = value; } }
        [JsonProperty(PropertyName = "horizontalPosition")]
        private object horizontalPosition { set { hPosition = value; } }
        [JsonProperty(PropertyName = "barOffset")]
        public object barOffset { get; set; } = 0;
        [JsonProperty(PropertyName = "zIndex")]
        public object zIndex { get; set; } = 0;
        /// <summary>
        /// Defaults to Bottom when the JSON has no barPosition.
        /// </summary>
        [JsonProperty(PropertyName = "barPosition")]
        public BarPosition barPosition { get; set; } = BarPosition.Bottom;
    }

    /// <summary>
    /// This class allows the JalvaRoClient client to display any available engagements. This class will listen for any engagement event 
    /// that is upcomming and launch a pop-up on the screen of the application with the engagement. The pop-up window is what we refer to as "EngagementCanvas"
    /// elsewhere in Landaro source code. After loading, the engagement inside this window will inform this class
    /// how to either ajust the size or position of the window on the screen.
    /// </summary>
    public class EngagementHandler : IEngagementBridge, EngagementBridge, IEngagementHandler
    {
        public EngagementsAvailable Handler { get; }
        internal OnInstanceClosed OnInstanceClosed { get; }
        public IRenderContainerProvider ContainerProvider { get; internal set; }
        private IEngagementMonitor Monitor { get; set; }
        /// <summary>
        /// Holds the current page-load callback so it can be removed from the provider after it
        /// runs or when the engagement closes.
        /// </summary>
        private PageLoaded OnPageLoaded;
        private double DpiFactorX { get; set; }
        private double DpiFactorY { get; set; }
        /// <summary>
        /// Static and weak: it is shared by all handlers, set by SetEngagementReference, and does
        /// not keep the control alive. Once the control is collected, GetForm returns null and an
        /// open form is used instead.
        /// </summary>
        internal static WeakReference _referenceControl = null;

        private PresentationBehavior presentationBehavior;

        /// <summary>
        /// Reset on each display, so that the first drawn or resize message reports the engagement
        /// as shown.
        /// </summary>
        private bool _engagementShown = false;
        private Engagement _engagement;
        /// <summary>
        /// These keywords are compared against vPosition and hPosition in GetBrowserLocation. Any
        /// other value must parse as a number, or it falls back to centre.
        /// </summary>
        public static readonly string VPositionTop = "TOP", VPositionCenter = "MIDDLE", VPositionBottom = "BOTTOM", HPositionLeft = "LEFT", HPositionCenter = "CENTER", HPositionRight = "RIGHT";
        private EngagamentContentSettings contentSettings { get; set; } = new EngagamentContentSettings();

        /// <summary>
        /// Message names that the page passes to cefQuery.
        /// </summary>
        public const string EngagementDrawn = "EngagementDrawn";
        public const string EngagementResize = "EngagementResize";
        public const string EngagementClosed = "EngagementClosed";
        public const string EngagementLink = "EngagementLink";

        /// <summary>
        /// Helper method that call the internal engagement handler to attach it to an JalvaRoClient client.
        /// This allows for the client to display engagement on windows apps.
        /// </summary>
        /// <param name="client">An instance of JalvaRoClient</param>
        /// <param name="containerProvider">A render container that will be used to display the engagement</param>
        /// <returns>EngagementHandler</returns>
        public static EngagementHandler AttachEngagementsHandler(IJalvaRoClient client, IRenderContainerProvider containerProvider)
        {
            // Start only creates the tracker once, so calling it here as well as from the
            // BuilderExtenstions static constructor still yields a single tracker.
            ScreenTracker.Start();
            return new EngagementHandler(client, containerProvider);
        }


        internal EngagementHandler(IRenderContainerProvider containerProvider)
        {
            ContainerProvider = containerProvider;
            // Both delegates are created once and kept, so the -= in DetachFromJalvaRoClient
            // removes the same instances that += added.
            Handler = (monitor, html, scripts, javascriptCallback, engagementObject) =>
            {
                DisplayEngagement(monitor, html, scripts, javascriptCallback, engagementObject);
            };
            // On the client's close event, the engagement is torn down and this handler
            // unsubscribes from that client.
            this.OnInstanceClosed = (instnace) =>
            {
                CloseBrowser();
                DetachFromJalvaRoClient(instnace);
            };
        }

        /// <summary>
        /// Reports ENGAGEMENT_CLOSED with the current engagement before closing. For a top-level
        /// window, Close raises FormClosed, whose listener runs the close action that notifies the
        /// monitor and clears it. The embedded behavior runs that action directly.
        /// </summary>
        private void CloseBrowser()
        {
            PerformActionOnMainThread(() =>
            {
                Monitor?.ReportEngagementEvent(_engagement, EngagementsType.ENGAGEMENT_CLOSED);
                presentationBehavior?.Close();
                // Clearing the flag lets the next display's first drawn message count as a new
                // showing.
                _engagementShown = false;
                _engagement = null;
            });
        }

        internal EngagementHandler(IJalvaRoClient client, IRenderContainerProvider containerProvider) : this(containerProvider)
        {
            AttachToLandaroClient(client);
        }


        /// <summary>
        /// Attach current engagement handler to the JalvaRoClient
        /// </summary>
        /// <param name="client">JalvaRoClient controller</param>
        public void AttachToLandaroClient(IJalvaRoClient client)
        {
            if (client != null)
            {
                DetachFromJalvaRoClient(client);
                client.Engagement += Handler;
                client.OnCloseEvent += OnInstanceClosed;
            }
        }
        /// <summary>
        /// Detach current engagement handler from the JalvaRoClient
        /// </summary>
        /// <param name="client">JalvaRoClient controller</param>
        public void DetachFromJalvaRoClient(IJalvaRoClient client)
        {
            //Force unsubscription to avoid same event being attached multiple times
            try
            {
                // Removing a handler that was never added has no effect. A null client throws
                // here, and the exception is only logged.
                client.Engagement -= Handler;
                client.OnCloseEvent -= OnInstanceClosed;
            }
            catch (Exception e)
            {
                Logger.Error("Error when Detaching from PX Client: " + e.Message);
            }
        }

        internal void DisplayEngagement(IEngagementMonitor monitor, string html, List<string> scripts, string javascriptCallback, object engagementObject)
        {
            try
            {
                // Only a JSON string is parsed. For any other object, contentSettings keeps the
                // value left from the previous display.
                if (engagementObject is string sEngagementObject)
                {
                    JToken jObject = JsonConvert.DeserializeObject<JObject>(sEngagementObject);
                    JObject engagement = jObject.Value<JObject>("engagement");
                    string contentObjectName = "content";
                    if (engagement != null)
                    {
                        // _engagement is replaced only when engagementId is present; its type is
                        // read from content.contentType.
                        if (engagement.ContainsKey("engagementId"))
                        {
                            _engagement = new Engagement
                            {
                                EngagementId = engagement.Value<string>("engagementId"),
                                EngagementName = engagement.Value<string>("engagementName"),
                                EngagementType = engagement.Value<JObject>("content").Value<string>("contentType"),
                            };
                        }
                        if (engagement.ContainsKey(contentObjectName))
                        {
                            JObject contentObject = engagement.Value<JObject>(contentObjectName);
                            // When content holds a settings object, that nested object is used
                            // instead. This means both {content:{viewType:"BAR"}} and
                            // {content:{settings:{viewType:"BAR"}}} are read the same way.
                            if (contentObject.ContainsKey("settings"))
                            {
                                contentObjectName = "settings";
                                engagement = contentObject;
                                contentObject = engagement.Value<JObject>(contentObjectName);
                            }
                            // Round-tripping through a string applies the attributes and
                            // converters of EngagamentContentSettings. Keys missing from the JSON
                            // take the class defaults rather than the previous settings.
                            var contentSettingsString = JsonConvert.SerializeObject(contentObject);
                            if (contentSettingsString != null)
                            {
                                contentSettings =
                                JsonConvert.DeserializeObject<EngagamentContentSettings>(contentSettingsString);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Parse errors are only logged, and display continues with the settings already
                // held.
                Logger.Debug("Error handling in engagement content settings command : " + e.Message);
            }
            if (ContainerProvider != null)
            {
                Monitor = monitor;
                _engagementShown = false;

                // Runs on the reference control's UI thread. It computes DPI, wires move and
                // resize tracking, creates the presentation, loads the page and arranges for
                // scripts to run once the page has loaded.
                Action<Control> launch = (Control refControl) =>
                {
                   
                    using (var graphics = refControl.CreateGraphics())
                    {
                        // graphics.DpiX divided by 96 gives the scale; for example, 120 DPI gives
                        // 1.25. Page sizes and offsets are multiplied by this factor, and the Y
                        // factor reuses it.
                        DpiFactorX = graphics.DpiX / 96;
                    }
                    DpiFactorY = DpiFactorX;
                    // Keeps the engagement aligned with the reference control as it moves or
                    // resizes. A bar is first stretched to the control's client width, then the
                    // position is recomputed.
                    EventHandler trackOwner = (object sender, EventArgs args) =>
                    {
                        if (presentationBehavior?.ReferenceControl != null)
                        {
                            var parentOriginal = presentationBehavior.ReferenceControl.ClientSize;
                            // Screen coordinates of the client area's top-left corner. The
                            // top-level behavior positions its form in screen coordinates, while
                            // the embedded behavior ignores this offset.
                            var parentOffset = presentationBehavior.ReferenceControl.RectangleToScreen(presentationBehavior.ReferenceControl.ClientRectangle).Location;
                            if (contentSettings.viewType == ViewType.Bar)
                            {
                                var webcontrolsize = presentationBehavior.WebControl.Size;
                                if (parentOriginal.Width != webcontrolsize.Width)
                                {
                                    webcontrolsize.Width = parentOriginal.Width;
                                    presentationBehavior.ResizeControl(webcontrolsize);
                                }
                            }
                            presentationBehavior.RepositionControl(parentOriginal, parentOffset, contentSettings, DpiFactorX, DpiFactorY);
                        }
                    };

                    if (refControl != null)
                    {
                        refControl.SizeChanged += trackOwner;
                        refControl.Move += trackOwner;
                    }
                    // Runs after the presentation closes. It removes the page-load and tracking
                    // handlers so a closed engagement no longer reacts to later events, then tells
                    // the monitor and drops it.
                    Action closeAction = () =>
                    {
                        ContainerProvider.OnPageLoaded -= OnPageLoaded;
                        // Unhooking is skipped when the control is already disposed.
                        if (refControl != null && !refControl.IsDisposed)
                        {
                            refControl.SizeChanged -= trackOwner;
                            refControl.Move -= trackOwner;
                        }
                        OnPageLoaded = null;
                        Monitor?.EngagementClosed();
                        Monitor = null;
                    };
                    // A Form gets a separate top-level window; any other control gets the web
                    // control embedded as a child.
                    presentationBehavior = PresentationBehavior.GetPresentationBehavior(refControl, closeAction);

                    var webControl = ContainerProvider.GetWebControl();
                    presentationBehavior.ContainWebControl(webControl, () =>
                    {
                        // This step must happen after containing otherwise it may use the wrong resolution.
                        ContainerProvider.LoadHtmlContent(html, "https://www.engagements.example/");
                        // Registering this handler as the binding is what routes the page's
                        // cefQuery calls back here.
                        ContainerProvider.RegisterJavaScriptBinding(javascriptCallback, this);
                    });

                    // Scripts run at most once, because the callback removes itself after running
                    // them. If the top-level window is not yet usable, it returns early and stays
                    // subscribed for a later load.
                    OnPageLoaded = (containerProvider) =>
                    {
                        if (!presentationBehavior.CanLoadScripts())
                        {
                            return;
                        }
                        PerformActionOnMainThread(() =>
                        {
                            if (scripts != null)
                            {
                                foreach (string script in scripts)
                                {
                                    containerProvider.ExecuteJavaScript(script);
                                }
                            }
                        });

                        ContainerProvider.OnPageLoaded -= OnPageLoaded;
                    };
                    ContainerProvider.OnPageLoaded += OnPageLoaded;
                    // Receipt is reported only after the presentation exists. Showing is reported
                    // later, from cefQuery.
                    Monitor.EngagementReceived();

                };
                // An explicit reference wins. Otherwise open forms are scanned, keeping the last
                // usable form with no owner or parent, or the first usable form if none qualifies.
                Control form = GetForm();
                if (form == null)
                {
                    foreach (Form _form in Application.OpenForms)
                    {
                        if (!_form.Disposing && !_form.IsDisposed && _form.IsHandleCreated)
                        {
                            if (form == null || _form.Owner == null && _form.ParentForm == null && _form.Parent == null)
                            {
                                form = _form;
                            }
                        }
                    }
                }
                // With no reference control and no open form, nothing is shown and
                // EngagementReceived is not called.
                if (form != null)
                {
                    // launch creates forms and adds controls, so it must run on the control's UI
                    // thread. Invoke blocks until it finishes.
                    if (form.InvokeRequired)
                        form.Invoke(launch, new object[] { form });
                    else
                        launch(form);
                }
            }
        }

        private static Control GetForm()
        {
            return _referenceControl?.Target as Control;
        }
        /// <summary>
        /// Unknown messages are ignored, UI changes go through PerformActionOnMainThread, and any
        /// exception is logged rather than thrown back to the page.
        /// </summary>
        public void cefQuery(string message, object args = null)
        {
            Logger.Debug("Cef: " + message);
            try
            {
                // A JSON string becomes a dictionary. If the string is invalid, it stays a string,
                // and the later dictionary checks skip it.
                args = EnsureArgsType(args);
                switch (message)
                {
                    case EngagementDrawn:
                    case EngagementResize:
                        {
                            // The first drawn or resize message marks the engagement as shown and
                            // reports ENGAGEMENT_OPENED; later messages only resize.
                            if (!_engagementShown)
                            {
                                Monitor.EngagementShown();
                                _engagementShown = true;
                                PerformActionOnMainThread(() =>
                                {
                                    Monitor?.ReportEngagementEvent(_engagement, EngagementsType.ENGAGEMENT_OPENED);
                                });
                            }
                            ResizeEngagementWindow(args);
                            break;
                        }
                    case EngagementClosed:
                        {
                            PerformActionOnMainThread(() =>
                            {
                                CloseBrowser();
                            });
                            break;
                        }
                    case EngagementLink:
                        {
                            OpenLink(args);
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                Logger.Debug("Error handling cef command " + message + ": " + e.Message);
            }
        }

        /// <summary>
        /// Reads the size the page asks for, scales it by DPI, sizes the presentation, then
        /// repositions it against the reference control.
        /// </summary>
        private void ResizeEngagementWindow(object args)
        {
            PerformActionOnMainThread(() =>
            {
                if (args is IDictionary<string, object> rect)
                {
                    // Both key names and the DPI factor go to Utils.GetValue. A result of 0 in
                    // either dimension leaves the window unchanged.
                    int width = (int)Utils.GetValue(rect, new string[] { "fixedWidth", "width" }, DpiFactorX, 0);
                    int height = (int)Utils.GetValue(rect, new string[] { "fixedHeight", "height" }, DpiFactorY, 0);
                    if (height != 0 && width != 0)
                    {
                        var webcontrolsize = new Size(0, 0);
                        // A bar always spans the reference control's client width. For example, a
                        // 1024-wide client turns a 600x50 request into 1024 wide, with the
                        // DPI-scaled height.
                        if (contentSettings.viewType == ViewType.Bar && presentationBehavior.ReferenceControl != null)
                        {
                            webcontrolsize = presentationBehavior.ReferenceControl.ClientSize;
                            width = webcontrolsize.Width;
                        }
                        presentationBehavior.ResizeControl(new Size(width, height));
                        // Without a reference control, the position is computed against an empty
                        // area at the origin.
                        var parentOriginal = new Size(0, 0);
                        var parentOffset = new Point(0, 0);
                        if (presentationBehavior.ReferenceControl != null)
                        {
                            parentOriginal = presentationBehavior.ReferenceControl.ClientSize;
                            parentOffset = presentationBehavior.ReferenceControl.RectangleToScreen(presentationBehavior.ReferenceControl.ClientRectangle).Location;
                        }
                        presentationBehavior.RepositionControl(parentOriginal, parentOffset, contentSettings, DpiFactorX, DpiFactorY);
                    }
                }
            });
        }

        /// <summary>
        /// Opens a link the page asks for and, unless told otherwise, closes the engagement.
        /// </summary>
        private void OpenLink(object args)
        {
            PerformActionOnMainThread(() =>
            {
                if (args is IDictionary<string, object> rect)
                {
                    string link = null;
                    // close defaults to true, so the engagement closes after a link unless the
                    // page sends close:false.
                    bool close = true;
                    if (rect.ContainsKey("link"))
                    {
                        link = Convert.ToString(rect["link"]);
                    }
                    try
                    {
                        if (rect.ContainsKey("close"))
                        {
                            // An unconvertible value is logged, and close stays true.
                            close = Convert.ToBoolean(rect["close"]);
                        }
                    }
                    catch
                    {
                        Logger.Debug("Error parsing \"close\" property");
                    }
                    Uri linkUri;
                    // Only absolute http, https and mailto URIs are opened. A relative path or a
                    // file URI, for example, is logged and dropped, while the close step still
                    // runs.
                    if (link != null && !(Uri.TryCreate(link, UriKind.Absolute, out linkUri)
                        && (linkUri.Scheme == Uri.UriSchemeHttp || linkUri.Scheme == Uri.UriSchemeHttps || linkUri.Scheme == Uri.UriSchemeMailto)))
                    {
                        Logger.Debug("Unsupported link: " + link);
                        link = null;
                    }
                    if (link != null)
                    {
                        try
                        {
                            // Mono cannot shell-execute a URL, so on Unix the desktop's opener is run.
                            System.Diagnostics.Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
                                ? new System.Diagnostics.ProcessStartInfo("xdg-open", $"\"{link}\"")
                                : new System.Diagnostics.ProcessStartInfo(link) { UseShellExecute = true });
                            // The link event is reported only when Process.Start did not throw.
                            var props = new Dictionary<string, object>
                            {
                                {"link", link }
                            };
                            Monitor?.ReportEngagementEvent(_engagement, EngagementsType.ENGAGEMENT_LINK, props);
                        }
                        catch (Exception e)
                        {
                            Logger.Debug("Unable to open link: " + link + ".\nException: " + e.Message);
                        }
                    }
                    if (close)
                    {
                        CloseBrowser();
                    }
                }
            });
        }

        /// <summary>
        /// Runs action synchronously on the reference control's UI thread when called from another
        /// thread. Exceptions are logged, not rethrown.
        /// </summary>
        private void PerformActionOnMainThread(Action action)
        {
            //Check if the target form requires invoke, if so it will perform the task in the form UI thread
            Action<Action> safeAction = (Action act) =>
            {
                try
                {
                    act.Invoke();
                }
                catch (Exception e)
                {
                    Logger.Debug("Error handling action: " + e.Message);
                }
            };
            // Before any launch there is no reference control, and the action runs here.
            if (presentationBehavior?.ReferenceControl?.InvokeRequired == true)
            {
                presentationBehavior.ReferenceControl.Invoke(safeAction, new object[] { action });
            }
            else
            {
                safeAction(action);
            }
        }

        private static object EnsureArgsType(object args)
        {
            if (args != null)
            {
                if (args is string jsonRectangle)
                {
                    try
                    {
                        args = Newtonsoft.Json.JsonConvert.DeserializeObject<IDictionary<string, object>>(jsonRectangle);
                    }
                    catch (Exception e)
                    {
                        Logger.Warn("Error when trying to deserialize json: " + e.Message);
                    }
                }
            }
            return args;
        }

        /// <summary>
        /// Hosts the web control relative to a reference control and provides resize, reposition,
        /// script-readiness and close operations. The base keeps both controls, and each subclass
        /// decides where the web control lives.
        /// </summary>
        abstract class PresentationBehavior
        {
            abstract internal void RepositionControl(Size original, Point offset, EngagamentContentSettings contentSettings,
                double DpiFactorX,
                double DpiFactorY);
            abstract internal void ResizeControl(Size size);
            abstract internal bool CanLoadScripts();
            abstract internal void Close();

            protected PresentationBehavior(Control control, Action closeAction)
            {
                ReferenceControl = control;
                CloseAction = closeAction;
            }

            internal Control ReferenceControl { get; }
            internal Control WebControl { get; private set; }
            protected Action CloseAction { get; private set; }
            /// <summary>
            /// The base only stores the control. Overrides call it first, then invoke controlReady
            /// once the control is placed.
            /// </summary>
            virtual internal void ContainWebControl(Control webControl, Action controlReady)
            {
                WebControl = webControl;
            }
            static internal PresentationBehavior GetPresentationBehavior(Control control, Action closeAction)
            {
                if (control is Form)
                {
                    return new TopLayerPresentationBehavior(control, closeAction);
                }
                return new EmbeddedPresentationBehavior(control, closeAction);
            }

            /// <summary>
            /// Returns the top-left point for an engagement of engagementSize inside a parent of
            /// parentSize whose top-left is parentOffset. It starts centred; for example, a 400x300
            /// engagement in an 800x600 parent at (100,50) goes to (300,200).
            /// </summary>
            private static Point GetBrowserLocation(Size parentSize, Size engagementSize, Point parentOffset, EngagamentContentSettings contentSettings,
                double DpiFactorX,
                double DpiFactorY)
            {
                var location = new Point((parentSize.Width - engagementSize.Width) / 2 + parentOffset.X, (parentSize.Height - engagementSize.Height) / 2 + parentOffset.Y);
                if (contentSettings.viewType == ViewType.Bar)
                {
                    if (contentSettings.barPosition == BarPosition.Top)
                    {
                        // A top bar sits barOffset page pixels below the parent's top, scaled by
                        // DPI; for example, an offset of 10 at factor 1.5 adds 15.
                        location.Y = parentOffset.Y + ((int)((System.Convert.ToDouble(contentSettings.barOffset)) * DpiFactorY));
                        location.X = (parentSize.Width - engagementSize.Width) / 2 + parentOffset.X;
                    }
                    else
                    {
                        // A bottom bar's lower edge sits barOffset above the parent's bottom. For
                        // example, with parent height 600, bar height 50, offset 10 and factor 1,
                        // Y is 540 plus the parent's Y offset.
                        location.Y = parentSize.Height - engagementSize.Height + parentOffset.Y - ((int)((System.Convert.ToDouble(contentSettings.barOffset)) * DpiFactorY));
                        location.X = (parentSize.Width - engagementSize.Width) / 2 + parentOffset.X;
                    }
                }
                else
                {
                    // An int position means no position was given (the default 0) and maps to
                    // centre; a JSON number arrives as a long or double and becomes its string.
                    var vPosition = contentSettings.vPosition is int ? VPositionCenter : System.Convert.ToString(contentSettings.vPosition);
                    var hPosition = contentSettings.hPosition is int ? HPositionCenter : System.Convert.ToString(contentSettings.hPosition);
                    // A string that is neither a keyword nor a number falls back to centre. A
                    // numeric string is kept and used below as an offset.
                    if (vPosition != VPositionBottom
                        && vPosition != VPositionCenter
                        && vPosition != VPositionTop)
                    {
                        try
                        {
                            System.Convert.ToDouble(vPosition);

                        }
                        catch
                        {
                            vPosition = VPositionCenter;
                        }

                    }
                    if (hPosition != HPositionLeft
                        && hPosition != HPositionCenter
                        && hPosition != HPositionRight)
                    {
                        try
                        {
                            System.Convert.ToDouble(hPosition);
                        }
                        catch
                        {
                            hPosition = HPositionCenter;
                        }
                    }
                    if (vPosition == VPositionTop)
                    {
                        location.Y = parentOffset.Y;
                    }
                    else if (vPosition == VPositionBottom)
                    {
                        location.Y = parentSize.Height - engagementSize.Height + parentOffset.Y;
                    }
                    else if (vPosition == VPositionCenter)
                    {
                        location.Y = (parentSize.Height - engagementSize.Height) / 2 + parentOffset.Y;
                    }
                    else
                    {
                        // A numeric position is a page-pixel offset from the parent's top, scaled
                        // by DPI; for example, 100 at factor 1.25 puts the top 125 pixels below
                        // parentOffset.Y.
                        var val = (int)((System.Convert.ToDouble(vPosition)) * DpiFactorY);
                        location.Y = parentOffset.Y + val;
                    }

                    if (hPosition == HPositionLeft)
                    {
                        location.X = parentOffset.X;
                    }
                    else if (hPosition == HPositionRight)
                    {
                        location.X = parentSize.Width - engagementSize.Width + parentOffset.X;
                    }
                    else if (hPosition == HPositionCenter)
                    {
                        location.X = (parentSize.Width - engagementSize.Width) / 2 + parentOffset.X;
                    }
                    else
                    {
                        // A numeric horizontal position is likewise scaled and measured from the
                        // parent's left edge.
                        var val = (int)((System.Convert.ToDouble(hPosition)) * DpiFactorX);
                        location.X = parentOffset.X + val;
                    }
                }
                return location;
            }

            /// <summary>
            /// Shows the web control in its own borderless form owned by the reference form,
            /// positioned in screen coordinates. The form stays fully transparent until the first
            /// resize.
            /// </summary>
            class TopLayerPresentationBehavior : PresentationBehavior
            {
                private BrowserForm Browser { get; set; }
                internal TopLayerPresentationBehavior(Control control, Action closeAction) : base(control, closeAction)
                {
                }
                override internal void ContainWebControl(Control webControl, Action controlReady)
                {
                    base.ContainWebControl(webControl, controlReady);
                    Browser = new BrowserForm
                    {
                        // Ensure the size is exactly the same as the screen.
                        // Note the embedded browser may use a different resolution than the original app.
                        // If to go smaller than the original's resolution, the browser may cut off some content.
                        ClientSize = Screen.FromControl(ReferenceControl).Bounds.Size,
                        RefernceControl = ReferenceControl,
                    };
                    if (ReferenceControl is Form)
                    {
                        // An owned form stays above its owner and is closed along with it.
                        Browser.Owner = (Form)ReferenceControl;
                    }
                    // The web control is added only when the form loads, and controlReady runs
                    // after that. Later client-size changes of the form are copied to the web
                    // control.
                    EventHandler LoadListener = (object sender, EventArgs args) =>
                    {
                        Browser.Controls.Add(WebControl);
                        Browser.ClientSizeChanged += (object sender1, EventArgs args1) =>
                        {
                            if (WebControl != null && !Browser.IsDisposed)
                            {
                                WebControl.Size = Browser.ClientSize;
                            }
                        };
                        controlReady();
                    };
                    FormClosedEventHandler CloseListener = null;

                    // Declared first so the lambda can remove itself. Whatever closes the form,
                    // this listener detaches both handlers and runs CloseAction.
                    CloseListener = (object sender, FormClosedEventArgs args) =>
                    {
                        if (Browser != null && !Browser.IsDisposed)
                        {
                            Browser.Load -= LoadListener;
                            Browser.FormClosed -= CloseListener;

                            Browser = null;
                        }
                        LoadListener = null;
                        CloseListener = null;
                        CloseAction();
                    };



                    Browser.Load += LoadListener;
                    Browser.FormClosed += CloseListener;
                    // Shown at opacity 0, so it is invisible until ResizeControl applies the
                    // page's size and sets opacity to 1.
                    Browser.Opacity = 0.0;
                    Browser.Show();
                }
                override internal void RepositionControl(Size original, Point offset, EngagamentContentSettings contentSettings,
                    double DpiFactorX,
                    double DpiFactorY)
                {
                    Browser.Location = GetBrowserLocation(original, Browser.Size, offset, contentSettings, DpiFactorX, DpiFactorY);
                }

                override internal void ResizeControl(Size size)
                {
                    if (Browser != null && !Browser.IsDisposed)
                    {
                        Browser.Size = size;
                        Browser.AutoScaleMode = AutoScaleMode.None;
                        Browser.Opacity = 1.0;
                        Browser.Focus();
                    }
                }

                /// <summary>
                /// Scripts run only while the form exists and has a window handle.
                /// </summary>
                internal override bool CanLoadScripts()
                {
                    return !Browser.Disposing && !Browser.IsDisposed && Browser.IsHandleCreated;
                }

                /// <summary>
                /// A form without border, caption, icon or taskbar entry. Background painting is
                /// skipped, leaving drawing to the web control that fills the client area.
                /// </summary>
                internal class BrowserForm : Form
                {
                    System.ComponentModel.IContainer components;
                    public Control RefernceControl { get; set; }
                    public BrowserForm()
                    {
                        components = new System.ComponentModel.Container();
                        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
                        this.Text = "BrowserForm";
                        WindowState = FormWindowState.Normal;
                        Size = new Size(1, 1);
                        StartPosition = FormStartPosition.CenterParent;
                        ControlBox = false;
                        ShowIcon = false;
                        ShowInTaskbar = false;
                        this.Text = "";
                        FormBorderStyle = FormBorderStyle.None;
                    }
                    protected override void OnPaintBackground(PaintEventArgs e)
                    {
                    }
                }
                internal override void Close()
                {
                    Browser?.Close();
                }
            }
            /// <summary>
            /// Places the web control directly inside the reference control, positioned in that
            /// control's client coordinates. Its size is clamped to the control's client area.
            /// </summary>
            class EmbeddedPresentationBehavior : PresentationBehavior
            {
                private Control Container { get; set; }

                internal EmbeddedPresentationBehavior(Control control, Action closeAction) : base(control, closeAction)
                {
                }
                override internal void ContainWebControl(Control webControl, Action controlReady)
                {
                    base.ContainWebControl(webControl, controlReady);
                    webControl.Dock = DockStyle.None;
                    // Starts as a 20-pixel-high strip across the reference width until the page
                    // reports its size.
                    webControl.Size = new Size(ReferenceControl.Width, 20);
                    Container = webControl;
                    ReferenceControl.Controls.Add(Container);
                    Container.BringToFront();
                    controlReady();
                }
                override internal void RepositionControl(Size original, Point offset, EngagamentContentSettings contentSettings,
                    double DpiFactorX,
                    double DpiFactorY)
                {
                    // The offset is zero because child locations are relative to the reference
                    // control's client area.
                    Container.Location = GetBrowserLocation(original, WebControl.Size, new Point(0, 0), contentSettings, DpiFactorX, DpiFactorY);
                }

                override internal void ResizeControl(Size size)
                {
                    if (ReferenceControl != null && !ReferenceControl.IsDisposed)
                    {
                        var parentOriginal = ReferenceControl.ClientSize;
                        // Clamping keeps the engagement inside the client area; for example, a
                        // 900x700 request in an 800x600 client becomes 800x600.
                        if (size.Width > parentOriginal.Width)
                        {
                            size.Width = parentOriginal.Width;
                        }
                        if (size.Height > parentOriginal.Height)
                        {
                            size.Height = parentOriginal.Height;
                        }
                        Container.Size = size;
                    }
                }

                /// <summary>
                /// The embedded control is ready as soon as it is added, so scripts run on the
                /// first page load.
                /// </summary>
                internal override bool CanLoadScripts()
                {
                    return true;
                }
                /// <summary>
                /// Removes the web control from the reference control, runs CloseAction, then
                /// disposes the web control.
                /// </summary>
                internal override void Close()
                {
                    if (ReferenceControl != null && !ReferenceControl.IsDisposed)
                    {
                        ReferenceControl.Controls.Remove(Container);
                    }
                    CloseAction();
                    if (Container != null && !Container.IsDisposed)
                    {
                        Container.Dispose();
                    }
                }
            }
        }
    }
}
