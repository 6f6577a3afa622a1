/*
 * Deploys aliases through a TaxonomyService configured from the shared SiteDeployerProperties, and
 * reports failures on the console rather than to the caller.
 */
using System;
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class AddAliases : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Add Aliases"; }
        }
        public SiteDeployerProperties Properties { get; set; }
        /// <summary>
        /// Step execution code
        /// </summary>
        public void Execute()
        {
            var svc = new TaxonomyService();
            // Properties is read inside the try, so a null Properties or any failure in AddAliases
            // is caught here. Only the message is printed, and Execute returns normally.
            try
            {
                svc.AssetDirectory = Properties.AssetDirectory;
                svc.SiteId = string.Empty;
                svc.EnvironmentPath = Properties.EnvironmentalPath;
                svc.AddAliases();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        #endregion
    }
}
