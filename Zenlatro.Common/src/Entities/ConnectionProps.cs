/*
 * Holds one tenant's connection settings and derives two file paths from them. TenantFileName and
 * PersonaFieldsFileName return an explicitly set value when there is one. Otherwise they build a
 * path from the directory given to the constructor plus Domain and TenantId, recomputed on every
 * read so that later changes to Domain or TenantId show up.
 */
using Newtonsoft.Json;
namespace Zenlatro.Common.Entities
{
    public class ConnectionProps
    {
        public string Domain { get; set; } = string.Empty;

        public string TenantId { get; set; } = string.Empty;

        public string PeopleDataEntityPrefix { get; set; } = string.Empty;

        public string SharepointURI { get; set; } = string.Empty;

        public string AuthMode { get; set; } = string.Empty;

        private string _personaFieldsFileName = string.Empty;

        private string _tenantFileName = string.Empty;

        /// <summary>
        /// Set only by the constructor. The derived paths append Domain straight after it, so it
        /// must carry its own trailing separator.
        /// </summary>
        private readonly string _tenantsDirectoryName = string.Empty;

        /// <summary>
        /// A null value is left out of serialized JSON; the empty default is still written.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string SearchIndexSuffix { get; set; } = string.Empty;

        public ConnectionProps(string tenantDirectoryName)
        {
            _tenantsDirectoryName = tenantDirectoryName;
        }

        public string TenantFileName
        {
            get
            {
                // Example: directory "tenants/", Domain "d1" and TenantId "7" give "tenants/d1-7".
                // Setting null or empty brings back this derived value.
                return string.IsNullOrEmpty(_tenantFileName)
                    ? _tenantsDirectoryName + Domain + "-" + TenantId
                    : _tenantFileName;
            }
            set
            {
                _tenantFileName = value;
            }
        }

        public string PersonaFieldsFileName
        {
            get
            {
                return string.IsNullOrEmpty(_personaFieldsFileName)
                    ? _tenantsDirectoryName + Domain + "-" + TenantId + "-personaqueryfields.json"
                    : _personaFieldsFileName;
            }
            set
            {
                _personaFieldsFileName = value;
            }
        }
    }
}
