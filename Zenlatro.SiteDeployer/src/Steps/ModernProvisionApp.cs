/*
 * Provisions one app catalog item through a ModernService configured from Properties.
 */
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    /// <summary>
    /// With no access modifier, this class is internal to its assembly.
    /// </summary>
    class ModernProvisionApp : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Zenlatro Provision Modern App"; }
        }
        public SiteDeployerProperties Properties { get; set; }

        public void Execute()
        {
            ModernService svc = new ModernService()
            {
                AssetDirectory = Properties.AssetDirectory,
                SiteId = string.Empty,
                EnvironmentPath = Properties.EnvironmentalPath,
            };

            // The catalog item name is fixed in code, so every run provisions the same item.
            // Errors from ProvisionApp are not caught.
            string appCatalogItem = "zenlatro-single-page-application-client-side-solution";
            svc.ProvisionApp(appCatalogItem);
        }

        #endregion
    }
}
