/*
 * Runs TranslateFiles on a MachineTranslatorService given the asset and environment paths and the
 * translation subscription key from Properties.
 */
using System;
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class Translate : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Translate"; }
        }
        public SiteDeployerProperties Properties { get; set; }
        /// <summary>
        /// Step execution code
        /// </summary>
        public void Execute()
        {
            MachineTranslatorService svc = new MachineTranslatorService()
            {
                AssetDirectory = Properties.AssetDirectory,
                SiteId = string.Empty,
                EnvironmentPath = Properties.EnvironmentalPath,
                SubscriptionKey = Properties.MachineTranslationKey
            };
            // The outcome is reported as one console line: "Translate:SUCCESS", or
            // "Translate:ERROR:" followed by the message. The exception is not rethrown, so
            // Execute returns normally either way.
            try
            {
                svc.TranslateFiles();
                Console.WriteLine("Translate:SUCCESS");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Translate:ERROR:" + ex.Message);
            }
        }
        #endregion
    }
}
