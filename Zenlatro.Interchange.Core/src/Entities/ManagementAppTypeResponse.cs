/*
 * Extends AppTypeResponse with an id, icon, redirect URL, subsite flag and deployment mode, and
 * sets defaults in the constructor.
 */
using Zenlatro.Interchange.Core.Enums;
using System;

namespace Zenlatro.Interchange.Core.Entities
{
    [Serializable]
    public class ManagementAppTypeResponse : AppTypeResponse
    {
        /// <summary>
        /// Starts disabled, with AppCategory.Default, an empty admin group, no subsite use and
        /// AppDeploymentMode.Common. Id, Icon and AppRedirectUrl stay null.
        /// </summary>
        public ManagementAppTypeResponse()
        {
            this.AppType = AppCategory.Default;
            this.Enabled = false;
            this.AdminGroup = string.Empty;
            this.EnabledOnSubsites = false;
            ManagementAppDeploymentMode = AppDeploymentMode.Common;

        }
        public string Id { get; set; }
        public string Icon { get; set; }
        public string AppRedirectUrl { get; set; }
        public bool EnabledOnSubsites { get; set; }
        public AppDeploymentMode ManagementAppDeploymentMode { get; set; }
    }
}
