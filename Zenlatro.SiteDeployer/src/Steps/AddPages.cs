/*
 * Adds pages through a PageService set up from Properties; the controls step uses the same service
 * for AddControlsToPages.
 */
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class AddPages : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Add Pages"; }
        }
        public SiteDeployerProperties Properties { get; set; }

        /// <summary>
        /// Step execution code
        /// </summary>
        public void Execute()
        {
            var svc = new PageService();
            svc.AssetDirectory = Properties.AssetDirectory;
            svc.SiteId = string.Empty;
            svc.EnvironmentPath = Properties.EnvironmentalPath;
            // Any exception from AddPages is left to propagate, since Execute has no try/catch.
            svc.AddPages();
        }
        #endregion
    }
}
