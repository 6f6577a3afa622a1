using System.Collections.Generic;

namespace Zenlatro.Portal.Common.Entities.PeopleSync
{
    /// <summary>
    /// Settings for one environment; only SyncConfiguration has a default, the other references
    /// start as null.
    /// </summary>
    public class EnvironmentConfiguration
    {
        public string Name { get; set; }

        public bool SupportsPeopleSync { get; set; }
        /// <summary>
        /// We chose not to name this directory after the environment, as we do not call them "environments"
        /// anymore
        /// </summary>
        public string TenantsDirectoryName { get; set; }

        public StorageConfiguration StorageConfiguration { get; set; }

        public SyncConfiguration SyncConfiguration { get; set; } = new();
        
        public List<SearchConfiguration> SearchConfigurations { get; set; }
        
        /// <summary>
        /// BYOC container configuration for app manager and headless sites
        /// </summary>
        public ByocContainerConfig ByocContainerConfig { get; set; }
    }
}
