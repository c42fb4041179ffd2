/*
 * Internal client contract that joins action status reporting and disposal with access to the
 * write key, session id, a settable VeltefenID, configuration, global context, remote
 * configuration and the engagement monitor. It also adds host and URI building and engagement
 * raising.
 */
using System;
using System.Collections.Generic;

using JalvaRo.Configuration;

namespace JalvaRo
{
    internal interface IClientInternal : IDisposable, IActionStatusReport
    {
        bool Enabled { get; }

        string WriteKey { get; }

        string SessionId { get; }

        string VeltefenID { get; set; }

        Config Config { get; }

        IDictionary<string, object> GlobalContext { get; }

        IConfigurationManager RemoteConfig { get; }

        EngagementMonitor EngagementMonitor { get; }

        string GetHost();

        /// <summary>
        /// uriParams defaults to null, so a bare path can be passed.
        /// </summary>
        Uri GetUri(string path, IDictionary<string, object> uriParams = null);

        bool HasEngagementsHandler();

        void RaiseEngagements(string engagementObject);
    }
}
