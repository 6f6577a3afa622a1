/*
 * Names an environment and gives it its own storage settings, tenant configurations and sync
 * requests.
 */
using Newtonsoft.Json;

namespace Zenlatro.PeopleSync.Core.Entities
{
    using System.Collections.Generic;

    [Serializable]
    public class EnvironmentConfiguration
    {
        public string Name { get; set; }
        public StorageConfiguration StorageConfiguration { get; set; }
        public List<TenantConfiguration> TenantConfigurations { get; set; }
        /// <summary>
        /// User preference sync requests of the environment.
        /// </summary>
        public List<SyncRequest> SyncRequests { get; set; } = new List<SyncRequest>();
    }
}
