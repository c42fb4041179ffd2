/*
 * Forwards each engagement report unchanged to its matching event, passing on the engagement,
 * event type and properties where the report has them. A report with no subscriber does nothing,
 * since each event is raised with a null-conditional invoke.
 */
using System.Collections.Generic;

namespace JalvaRo
{
    /// <summary>
    /// Turns each report of the engagement display into the matching event.
    /// </summary>
    internal class EngagementMonitor : IEngagementMonitor
    {
        public event OnEngagementEvent OnEngagementEvent;

        public event EngagementRecieved OnEngagementRecieved;

        public event EngagementShown OnEngagementShown;

        public event EngagementClosed OnEngagementClosed;

        /// <summary>
        /// Properties may be left out, in which case handlers receive null.
        /// </summary>
        public void ReportEngagementEvent(Engagement engagement, string eventType, IDictionary<string, object> properties = null)
        {
            OnEngagementEvent?.Invoke(engagement, eventType, properties);
        }

        public void EngagementReceived()
        {
            OnEngagementRecieved?.Invoke();
        }

        public void EngagementShown()
        {
            OnEngagementShown?.Invoke();
        }

        public void EngagementClosed()
        {
            OnEngagementClosed?.Invoke();
        }
    }
}
