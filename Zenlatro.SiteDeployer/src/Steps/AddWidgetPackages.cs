/*
 * Imports widget definitions folder by folder through a WidgetPackageService, then prints the
 * elapsed time.
 */
using System;
using System.Diagnostics;
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class AddWidgetPackages : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Add Widget Packages"; }
        }
        public SiteDeployerProperties Properties { get; set; }

        /// <summary>
        /// Step execution code
        /// </summary>
        public void Execute()
        {
            // Timing starts before the service is created and stops after the import, so the
            // printed milliseconds cover both. An exception from the import skips the message and
            // propagates.
            Stopwatch st = new Stopwatch();
            st.Start();
            var svc = new WidgetPackageService(Properties);
            svc.AssetDirectory = Properties.AssetDirectory;
            svc.SiteId = string.Empty;
            svc.EnvironmentPath = Properties.EnvironmentalPath;
            svc.IsMultingualEnabled = Properties.IsMultingualEnabled;
            svc.ImportWidgetDefinitionsByFolder();
            st.Stop();
            Console.WriteLine($"AddWidgetPackages took {st.ElapsedMilliseconds} msec to complete");
        }
        #endregion
    }
}
