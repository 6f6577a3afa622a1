/*
 * Deploys master pages through a MasterPageService configured with the asset directory,
 * environment path, CDN prefix and the add-to-root flag from Properties.
 */
using Zenlatro.SiteDeployer.Interfaces;

namespace Zenlatro.SiteDeployer.Steps
{
    public class AddMasterPageFiles : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Add Master page Files"; }
        }
        public Common.SiteDeployerProperties Properties { get; set; }
        /// <summary>
        /// Step execution code
        /// </summary>
        public void Execute()
        {
            Services.MasterPageService svc = new Services.MasterPageService();

            svc.AssetDirectory = Properties.AssetDirectory;
            svc.AddToRoot = Properties.AddMasterToRoot;
            svc.EnvironmentPath = Properties.EnvironmentalPath;
            svc.CDNPrefix = Properties.CDNPrefix;
            // Both arguments are fixed for every run, so only the four settings above vary between
            // deployments. No exception is caught.
            svc.AddMasterPages(null, true);
        }
        #endregion
    }
}
