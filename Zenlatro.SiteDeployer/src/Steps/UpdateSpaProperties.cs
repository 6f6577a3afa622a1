/*
 * Updates SPA properties through a ModernService, using a dictionary that the caller assigns to
 * SPAProperties before calling Execute.
 */
using System.Collections.Generic;
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class UpdateSpaProperties : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Update SPA Properties"; }
        }
        /// <summary>
        /// Nothing in this class fills the dictionary. If the caller never sets it, Execute passes
        /// null to UpdateSPAProperties.
        /// </summary>
        public Dictionary<string, object> SPAProperties { get; set; }
        public SiteDeployerProperties Properties { get; set; }
        /// <summary>
        /// Step execution code
        /// </summary>
        public void Execute()
        {
            var svc = new ModernService();
            svc.AssetDirectory = Properties.AssetDirectory;
            svc.EnvironmentPath = Properties.EnvironmentalPath;
            svc.UpdateSPAProperties(SPAProperties);
        }
        #endregion
    }
}
