/*
 * Converts virtual pages to modern pages through a ModernService, and logs any failure through a
 * DeployLogger instead of the console.
 */
using System;
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class VirtualToModern : ISiteDeployerStep
    {
        /// <summary>
        /// Each step instance creates its own logger, typed to this class.
        /// </summary>
        DeployLogger<VirtualToModern> _log = new DeployLogger<VirtualToModern>();
        #region ISiteDeployerStep Members
        
        public string StepName
        {
            get { return "Convert Virtual Pages to Modern Pages"; }
        }
        public SiteDeployerProperties Properties { get; set; }

        public void Execute()
        {
            ModernService svc = new ModernService()
            {
                AssetDirectory = Properties.AssetDirectory,
                EnvironmentPath = Properties.EnvironmentalPath,
            };
            try
            {
                svc.ConvertToModern();
            }
            catch (Exception ex)
            {
                // The exception message is appended after a newline and the method name is passed
                // along. The exception is not rethrown, so the caller continues.
                _log.Error($"There was a problem converting and/or deploying your files. Please contact your Zenlatro contact for support.\n{ex.Message}", nameof(Execute));
            }
        }

        #endregion
    }
}
