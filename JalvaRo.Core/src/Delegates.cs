/*
 * Declares the callback signatures for action success and failure, engagement delivery and
 * engagement events, instance closing and event caching. The last three delegates are internal.
 */
using System.Collections.Generic;
using JalvaRo.Model;
using System;

namespace JalvaRo
{
    public delegate void SucceededHandler(BaseAction action);

    public delegate void FailedHandler(BaseAction action, Exception e);

    /// <summary>
    /// Receives the monitor to report back through, the markup, a list of scripts, the name of the
    /// script callback and an untyped engagement object.
    /// </summary>
    public delegate void EngagementsAvailable(IEngagementMonitor monitor, string html, List<string> scripts, string scriptCallbackName, object engagementObject);

    public delegate void OnEngagementEvent(Engagement engagement, string eventType, IDictionary<string, object> args);

    public delegate void OnInstanceClosed(IJalvaRoClient instnace);

    public delegate void EventsCached();

    internal delegate void EngagementClosed();

    internal delegate void EngagementShown();

    internal delegate void EngagementRecieved();
}
