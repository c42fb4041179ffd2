/*
 * Contract for holding a remote configuration, fetching it on request and raising
 * ConfigurationUpdated; the manager is disposable.
 */
using System;

namespace JalvaRo.Configuration
{
    internal interface IConfigurationManager : IDisposable
    {
       event EventHandler<ConfigurationUpdatedArgs> ConfigurationUpdated;

        RemoteConfiguration Configuration { get; }

        void FetchConfiguration();
    }
}
