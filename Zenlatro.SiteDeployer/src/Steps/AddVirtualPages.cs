/*
 * Provisions virtual pages through a VirtualPageService given the asset directory and environment
 * path from Properties.
 */
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class AddVirtualPages : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Add Virtual Pages"; }
        }
        public SiteDeployerProperties Properties { get; set; }
        /// <summary>
        /// Step execution code
        /// </summary>
        public void Execute()
        {
            var svc = new VirtualPageService();
            svc.AssetDirectory = Properties.AssetDirectory;
            svc.SiteId = string.Empty;
            svc.EnvironmentPath = Properties.EnvironmentalPath;
            // Unlike the modern-page step, this step does not catch failures in ProvisionPages, so
            // they propagate to the caller.
            svc.ProvisionPages();
        }
        #endregion
    }
}
