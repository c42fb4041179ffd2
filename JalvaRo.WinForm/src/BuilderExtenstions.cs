using JalvaRo.WinForm;
using System.Windows.Forms;

namespace JalvaRo
{
    /// <summary>
    /// Static class with extension methods that extends JalvaRo.Core library.
    /// </summary>
    public static class BuilderExtenstions
    {
        /// <summary>
        /// Running the tracker from the static constructor means it starts before the first
        /// extension call, so the window size is reported even if AttachEngagementsHandler is never
        /// used.
        /// </summary>
        static BuilderExtenstions() {
            ScreenTracker.Start();
        }

        /// <summary>
        /// This method is used to specify the container provider where the engagement should be shown.
        /// </summary>
        /// <param name="builder">Builder Object</param>
        /// <param name="containerProvider">The render provider instance</param>
        public static Config.Builder SetRenderContainer(this Config.Builder builder, IRenderContainerProvider containerProvider)
        {
            // This handler is not subscribed to any client here; the client is expected to pick it
            // up through EngagementsHandler on the builder.
            var handler = new EngagementHandler(containerProvider);
            builder.EngagementsHandler = handler;
            return builder;
        }

        /// <summary>
        /// In the WinForm solution, engagements may be proned to different positioning relative to the screen.
        /// Positioning can vary depending on weather the parent app has multiple screens and can switch between
        /// different resolutions. In appc where the WinForm manages more than one main form as topper layer or 
        /// if there are more than one WinForm screen available with screen different reources, it may navigate 
        /// when we're trying to display an engagement. We define the SetEngagementReference as reference for 
        /// tracking any changes and events during engagement. At the same time, this is a bit confusing, means the
        /// actual engagement includes an entire CEF (Chromium Embedded Framework) which in fact is same as a Form. 
        /// In other cases, the engagement is embedded by a control to another control and may not act as a reference.
        /// So if the WinForm app does not explicitly provide a control using pi.SetEngagementReference(your_control) 
        /// it will be always more complecate or in some cases be kind of impossible to track a window positioning. 
        /// Therefore in the most cases, SetEngagementReference should be set to the topest control e.g. Form that is
        /// prensent during the program runs. 
        /// Breake changes in 1.3.5+:
        /// For solving issues with the windows focues and positioning we added a tracking section which will define
        /// the current Form or engagement reference. Such that it will define and update the tracking of those if
        /// the form is closed or is changed or any new from open relation to the engagement reference. If set, the 
        /// SetEngagementReference will override any reference for the tracking mechanismn online when the explicit 
        /// control position or focus has changed. Otherwise, the reference will be updated recursively based on
        /// visibility or closing of the parent window including the Landaro tracker. 
        /// </summary>
        public static IJalvaRoClient SetEngagementReference(this IJalvaRoClient jalvaRoClient, Control control)
        {
            // Passing null clears the explicit reference, and DisplayEngagement then falls back to
            // scanning Application.OpenForms.
            if(control == null)
            {
                    EngagementHandler._referenceControl = null;
            }
            else
            {
                // Only a weak reference is held, so a disposed form can still be collected;
                // GetForm returns null once the target has been collected.
                EngagementHandler._referenceControl = new System.WeakReference(control);
            }
            return jalvaRoClient;
        }
    }
}
