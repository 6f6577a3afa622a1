/*
 * Updates one modern page, whose file name is fixed in code, through a ModernService configured
 * from Properties.
 */
using System;
using System.IO.Compression;
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class ModernSetupStep : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Zenlatro Setup Modern Pages"; }
        }
        public SiteDeployerProperties Properties { get; set; }

        public void Execute()
        {
            ModernService svc = new ModernService()
            {
                AssetDirectory = Properties.AssetDirectory,
                SiteId = string.Empty,
                EnvironmentPath = Properties.EnvironmentalPath,
            };
            try
            {
                svc.UpdateModernPage("PageWithSections-0804.aspx");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // The bare throw rethrows the same exception with its stack trace after the
                // message is printed. Unlike the steps that only print, a failure here still
                // reaches the caller.
                throw;
            }
        }
        #endregion
    }
}
