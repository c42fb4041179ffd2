using System;

namespace JalvaRo.Session
{
    /// <summary>
    /// The session ID rotates after TimeSpan of inactivity. Inactivity is measured from the last
    /// read of SessionID, and every read slides it forward.
    /// </summary>
    internal class DesktopSession : ISessionManager
    {
        private string sessionId;
        private DateTime? lastUsed;
        private readonly TimeProvider _timeProvider;

        public event SessionGenerated Generated;

        // If you click across the app within the last 30 minutes of inactivity,
        // we'd save this session as being a somewhat "active session" (even after the app is closed and reopened multiple times).
        // After 30+ minutes of inactivity, say you come back to use the app and click on something, we start a new session.
        public TimeSpan TimeSpan { get; set; } = TimeSpan.FromMinutes(30);

        public string SessionID
        {
            get
            {
                string newId = null;
                string reason = null;
                // validity check
                if (lastUsed.HasValue && lastUsed + TimeSpan < _timeProvider.GetNow())
                {
                    newId = Guid.NewGuid().ToString();
                    reason = $"session timeout (lastUsed={lastUsed:HH:mm:ss} UTC, timeout={TimeSpan.TotalMinutes}min)";
                }
                // if there is no session create new one
                else if (sessionId == null)
                {
                    newId = Guid.NewGuid().ToString();
                    reason = "no existing session";
                }

                // we generated a new session, so the current is invalid
                if (newId != null)
                {
                    Logger.Info($"New session created [{reason}]: {newId}");
                    // Assigning through the setter raises Generated with the new ID and the
                    // previous one.
                    SessionID = newId;
                }

                // mark it as used
                lastUsed = _timeProvider.GetNow();
                return sessionId;
            }
            internal set
            {
                string oldSessionId = sessionId;
                sessionId = value;

                Generated?.Invoke(sessionId, oldSessionId);
            }
        }

        public DesktopSession(TimeProvider timeProvider = null)
        {
            _timeProvider = timeProvider ?? new TimeProvider();
        }

        /// <summary>
        /// Clears only the ID. The next read creates one, and Generated receives null as the old
        /// ID. lastUsed is kept, so the reported reason can still be a timeout.
        /// </summary>
        public void ResetSession()
        {
            // invalidate the session
            sessionId = null;
        }

        internal class TimeProvider
        {
            /// <summary>
            /// Virtual so that a subclass can supply the clock.
            /// </summary>
            public virtual DateTime GetNow()
            {
                return DateTime.UtcNow;
            }
        }
    }
}
