/*
 * Holds what an update run shares: the configuration, a listener that only subclasses set, and a
 * flags state whose transient-change and failure bits can be set together.
 */
using System;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;

namespace APIUpdater.Framework.Core
{
    [Flags]
    public enum APIUpdaterState
    {
        ChangedStateTransient = 1,
        Failed = 2
    }

    public class APIUpdaterContext
    {
        public APIUpdaterContext(ConfigurationProvider configuration)
        {
            Configuration = configuration;
        }

        public ConfigurationProvider Configuration { get; }

        public IAPIUpdaterListener Listener { get; protected set; }

        public APIUpdaterState State { get; set; }
    }
}
