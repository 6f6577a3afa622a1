/*
 * Deletes the site column named "Persona" through a ListService.
 */
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class DeleteSiteColumn : ISiteDeployerStep
    {
        public string StepName
        {
            get { return "Delete Site Column"; }
        }

        public SiteDeployerProperties Properties { get; set; }

        public void Execute()
        {
            // No paths from Properties are assigned to the service, and the column name is fixed
            // in code.
            var svc = new ListService();
            svc.DeleteSiteColumn("Persona");

        }
    }
}
