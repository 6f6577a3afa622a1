/*
 * Exports lists through an ExportService configured with the asset directory and environment path
 * from Properties.
 */
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class ExportLists : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Export Lists"; }
        }

        public SiteDeployerProperties Properties { get; set; }

        public void Execute()
        {
            var svc = new ExportService();
            svc.AssetDirectory = Properties.AssetDirectory;
            svc.SiteId = string.Empty;
            svc.EnvironmentPath = Properties.EnvironmentalPath;
            // Exceptions from ExportLists are not caught, so a failed export ends the step with an
            // error.
            svc.ExportLists();
        }

        #endregion
    }
}
