/*
 * Exports comments through a CommentsService built from the full Properties object.
 */
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class ExportComments : ISiteDeployerStep
    {
        public string StepName
        {
            get { return "Export Legacy Comments to Export\\Comments.json"; }
        }

        public SiteDeployerProperties Properties { get; set; }
        public void Execute()
        {
            var svc = new CommentsService(this.Properties);
            // Export takes no arguments and is not wrapped in a try/catch, so any exception
            // propagates to the caller.
            svc.Export();
        }
    }
}
