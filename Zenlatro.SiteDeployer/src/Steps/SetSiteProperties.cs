/*
 * Sets site properties through a SettingsService, printing any exception message instead of
 * failing the step.
 */
using System;
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class SetSiteProperties : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Set Site Properties"; }
        }
        public SiteDeployerProperties Properties { get; set; }
        /// <summary>
        /// Step execution code
        /// </summary>
        public void Execute()
        {
            var svc = new SettingsService();
            // Every read of Properties happens inside the try, so a null Properties is caught as
            // well. Execute returns normally whether the run failed or succeeded.
            try
            {
                svc.AssetDirectory = Properties.AssetDirectory;
                svc.SiteId = string.Empty;
                svc.EnvironmentPath = Properties.EnvironmentalPath;
                svc.SetSiteProperties();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        #endregion
    }
}
