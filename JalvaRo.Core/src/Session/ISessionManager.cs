/*
 * Contract exposing the current session ID, a settable TimeSpan and a reset. It raises Generated
 * with the new and the previous session strings.
 */
using System;

namespace JalvaRo.Session
{
    internal delegate void SessionGenerated(string newSession, string oldSession);

    internal interface ISessionManager
    {
        string SessionID { get; }

        TimeSpan TimeSpan { get; set; }

        void ResetSession();

        event SessionGenerated Generated;
    }
}
