/*
 * Provisions virtual page layouts through a VirtualPageLayoutService configured from Properties,
 * and reports errors on the console.
 */
using System;
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class VirtualPageLayout : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Add Virtual Page Layouts"; }
        }
        public SiteDeployerProperties Properties { get; set; }
        /// <summary>
        /// Step execution code
        /// </summary>
        public void Execute()
        {
            // Service creation and every read of Properties sit inside the try. Any failure, a
            // null Properties included, becomes one printed message with a fixed prefix, and the
            // step returns normally.
            try
            {
                var svc = new VirtualPageLayoutService();
                svc.AssetDirectory = Properties.AssetDirectory;
                svc.SiteId = string.Empty;
                svc.EnvironmentPath = Properties.EnvironmentalPath;
                svc.ProvisionLayouts();
            }
            catch (Exception ex)
            {
                Console.WriteLine("There was a problem deploying the virtual page layout. Additional Details: " + ex.Message);
            }
        }
        #endregion
    }
}
