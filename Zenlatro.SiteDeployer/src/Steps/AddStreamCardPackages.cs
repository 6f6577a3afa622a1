/*
 * Imports stream card packages folder by folder through a StreamCardPackageService, then prints
 * how long the import took.
 */
using System;
using System.Diagnostics;
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class AddStreamCardPackages : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Add Stream Card Packages"; }
        }
        public SiteDeployerProperties Properties { get; set; }
        /// <summary>
        /// Step execution code
        /// </summary>
        public void Execute()
        {
            // The stopwatch spans both service construction and the whole import, so the printed
            // milliseconds include both. If the import throws, nothing is printed and the
            // exception propagates.
            Stopwatch st = new Stopwatch();
            st.Start();
            // The service receives the whole Properties object in its constructor, and the paths
            // and multilingual flag are also set on it below.
            var svc = new StreamCardPackageService(Properties);
            svc.AssetDirectory = Properties.AssetDirectory;
            svc.SiteId = string.Empty;
            svc.EnvironmentPath = Properties.EnvironmentalPath;
            svc.IsMultingualEnabled = Properties.IsMultingualEnabled;
            svc.ImportStreamCardsByFolder();
            st.Stop();
            Console.WriteLine($"Add stream card packages took {st.ElapsedMilliseconds} msec to complete");
        }

        #endregion
    }
}
