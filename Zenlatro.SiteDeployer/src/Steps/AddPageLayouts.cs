/*
 * Adds page layouts through a PageLayoutService given the asset directory and environment path
 * from Properties.
 */
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class AddPageLayouts : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Add Page Layouts"; }
        }
        public SiteDeployerProperties Properties { get; set; }
        /// <summary>
        /// Step execution code
        /// </summary>
        public void Execute()
        {
            PageLayoutService svc = new PageLayoutService();

            svc.AssetDirectory = Properties.AssetDirectory;
            svc.EnvironmentPath = Properties.EnvironmentalPath;
            // No exception handling wraps this call, so a failure in AddPageLayouts stops the step
            // and propagates to the caller.
            svc.AddPageLayouts();
        }
        #endregion
    }
}
