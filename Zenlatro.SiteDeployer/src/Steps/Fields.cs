/*
 * Calls GetFields on a ListService set up with the asset directory and environment path from
 * Properties.
 */
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class Fields : ISiteDeployerStep
    {
        public string StepName
        {
            get { return "Fields"; }
        }
        public SiteDeployerProperties Properties { get; set; }
        public void Execute()
        {
            var svc = new ListService();
            svc.AssetDirectory = Properties.AssetDirectory;
            svc.SiteId = string.Empty;
            svc.EnvironmentPath = Properties.EnvironmentalPath;
            // Nothing is taken from the call, and any exception it throws propagates to the
            // caller.
            svc.GetFields();
        }
    }
}
