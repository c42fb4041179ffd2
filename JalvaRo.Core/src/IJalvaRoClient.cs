/*
 * Public client contract. It identifies users and tracks named events with optional properties. It
 * keeps a key-value context, flushes actions and reports whether any are pending or cached. It
 * raises events for success, failure, caching, closing and engagements, and it can be disposed.
 */
using JalvaRo.Model;

using System;
using System.Collections.Generic;

namespace JalvaRo
{
    public interface IJalvaRoClient : IDisposable
    {
        string WriteKey { get; }

        Config Config { get; }

        bool Enabled { get; set; }

        bool EngagementsEnabled { get; set; }

        bool Initialized { get; }

        #region Instance Events

        event FailedHandler Failed;

        event SucceededHandler Succeeded;

        event EventsCached EventsCached;

        event OnInstanceClosed OnCloseEvent;

        #endregion Instance Events

        #region Engagement Events

        event EngagementsAvailable Engagement;

        event OnEngagementEvent OnEngagementEvent;

        #endregion

        #region Action Functions

        /// <summary>
        /// One overload takes a user id string and the other a User object. The account argument is
        /// optional in both.
        /// </summary>
        void Identify(string userId, Account account = null);

        void Identify(User user, Account account = null);

        /// <summary>
        /// properties defaults to null, so an event may be tracked with its name alone.
        /// </summary>
        void Track(string eventName, IDictionary<string, object> properties = null);

        #endregion Action Functions

        #region Context Functions

        /// <summary>
        /// Returns an IJalvaRoClient, so calls can be chained, as in SetContext("a",
        /// 1).SetContext("b", 2).
        /// </summary>
        IJalvaRoClient SetContext(string Key, object Value);

        object GetContextForKey(string Key);

        bool RemoveContextForKey(string Key);

        ICollection<string> GetContextKeys();

        #endregion Context Functions

        void Flush();

        bool HasPendingEvents();

        bool AreEventsCached();
    }
}
