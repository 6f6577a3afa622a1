/*
 * Sets the welcome page through a SettingsService given the asset directory and environment path
 * from Properties.
 */
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class SetHomePage : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Set Home Page"; }
        }
        public SiteDeployerProperties Properties { get; set; }
        /// <summary>
        /// Step execution code
        /// </summary>
        public void Execute()
        {
            var svc = new SettingsService();
            svc.AssetDirectory = Properties.AssetDirectory;
            svc.EnvironmentPath = Properties.EnvironmentalPath;
            // Exceptions from SetWelcomePage are not caught, so a failure here stops the step.
            svc.SetWelcomePage();
        }
        #endregion
    }
}
