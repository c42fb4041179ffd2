/*
 * Defines a reporter for engagement events and a monitor that extends it with received, shown and
 * closed notifications.
 */
using System.Collections.Generic;

namespace JalvaRo
{
    public interface IEngagementEventReporter
    {
        /// <summary>
        /// properties defaults to null, so callers may leave it out.
        /// </summary>
        void ReportEngagementEvent(Engagement engagement, string eventType, IDictionary<string, object> properties = null);
    }

    public interface IEngagementMonitor : IEngagementEventReporter
    {
        void EngagementReceived();

        void EngagementShown();

        void EngagementClosed();
    }
}
