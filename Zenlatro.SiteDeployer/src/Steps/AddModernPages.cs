/*
 * Provisions modern pages through a ModernService built with an object initializer from the asset
 * directory and environment path in Properties.
 */
using System;
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class AddModernPages : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Add Modern Pages"; }
        }
        public SiteDeployerProperties Properties { get; set; }
        /// <summary>
        /// Step execution code
        /// </summary>
        public void Execute()
        {
            ModernService svc = new ModernService()
            {
                AssetDirectory = Properties.AssetDirectory,
                SiteId = string.Empty,
                EnvironmentPath = Properties.EnvironmentalPath,
            };
            // Only ProvisionPages is inside the try. A null Properties fails in the initializer
            // above and still propagates, while a provisioning error is reduced to a printed
            // message.
            try
            {
                svc.ProvisionPages();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        #endregion
    }
}
