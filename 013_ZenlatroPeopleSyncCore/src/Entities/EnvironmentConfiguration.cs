using Newtonsoft.Json;
using Zenlatro.Common.Entities.Search.Entities;

namespace Zenlatro.PeopleSync.Core.Entities
{
    using System.Collections.Generic;

    [Serializable]
    public class EnvironmentConfiguration
    {
        public string Name { get; set; }
        public StorageConfiguration StorageConfiguration { get; set; }
        public List<TenantConfiguration> TenantConfigurations { get; set; }
    }
}
