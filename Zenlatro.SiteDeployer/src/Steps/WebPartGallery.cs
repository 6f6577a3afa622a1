/*
 * Adds files to the web part gallery through a FileService, with the asset directory as source and
 * the destination directory as target.
 */
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class WebPartGallery : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Add WebPartGallery"; }
        }
        public Common.SiteDeployerProperties Properties { get; set; }
        /// <summary>
        /// Step execution code
        /// </summary>
        public void Execute()
        {
            var svc = new FileService();
            svc.AssetDirectory = Properties.AssetDirectory;
            svc.AssetDirectoryTarget = Properties.DestinationDirectory;
            svc.EnvironmentPath = Properties.EnvironmentalPath;
            // Both arguments are empty strings fixed in code, and exceptions from the call
            // propagate to the caller.
            svc.AddFilesToWebPartGallery("", "");
        }
        #endregion
    }
}
