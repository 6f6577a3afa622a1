using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Utilities;
using System.Collections.Generic;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation
{
    /// ---------------------------------------------------
    /// <summary>
    /// The Configuration Settings.
    /// </summary>
    /// ----------------------------------------------------
    public class ConfigurationSettings
    {
        public Portal.Common.Entities.PeopleSync.EnvironmentConfiguration EnvironmentConfiguration { get; set; }

        /// ---------------------------------------------------
        /// <summary>
        /// Gets or sets the primary DNS.
        /// </summary>
        /// <value>
        /// The primary DNS.
        /// </value>
        /// ----------------------------------------------------
        public DnsConfig PrimaryDns { get; set; }

        /// ---------------------------------------------------
        /// <summary>
        /// Gets or sets the secondary DNS.
        /// </summary>
        /// <value>
        /// The secondary DNS.
        /// </value>
        /// ----------------------------------------------------
        public List<DnsConfig> SecondaryDns { get; set; } = [];

        /// ---------------------------------------------------
        /// <summary>
        /// Gets or sets the portal table.
        /// </summary>
        /// <value>
        /// The portal table.
        /// </value>
        /// ----------------------------------------------------
        public TableManager PortalTable { get; set; }

        /// ---------------------------------------------------
        /// <summary>
        /// Gets or sets the tenant table.
        /// </summary>
        /// <value>
        /// The tenant table.
        /// </value>
        /// ----------------------------------------------------
        public TableManager TenantTable { get; set; }
    }
}
