/*
 * Applies list settings through a SettingsService configured with the asset directory and
 * environment path from Properties.
 */
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class SetListSettings : ISiteDeployerStep
    {
        public string StepName
        {
            get { return "Set List Settings"; }
        }

        public SiteDeployerProperties Properties { get; set; }

        public void Execute()
        {
            var svc = new SettingsService();
            svc.AssetDirectory = Properties.AssetDirectory;
            svc.SiteId = string.Empty;
            svc.EnvironmentPath = Properties.EnvironmentalPath;
            // Any failure in SetListSettings propagates to the caller.
            svc.SetListSettings();
        }
    }
}
