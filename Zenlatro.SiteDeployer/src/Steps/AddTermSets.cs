/*
 * Adds term sets through a TaxonomyService, printing any exception message instead of failing the
 * step.
 */
using System;
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class AddTermSets : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Add Term Sets"; }
        }
        public SiteDeployerProperties Properties { get; set; }
        /// <summary>
        /// Step execution code
        /// </summary>
        public void Execute()
        {
            // The initializer reads Properties outside the try, so a null Properties throws to the
            // caller here. Failures inside AddTermSets are only printed.
            var svc = new TaxonomyService(){AssetDirectory = Properties.AssetDirectory};
            try
            {
                svc.AssetDirectory = Properties.AssetDirectory;
                svc.SiteId = string.Empty;
                svc.EnvironmentPath = Properties.EnvironmentalPath;
                svc.AddTermSets("");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        #endregion
    }
}
