/*
 * Copies the JS branding folder into the style library through FileService, with the asset
 * directory as source and the destination directory as target.
 */
using Zenlatro.SiteDeployer.Interfaces;

namespace Zenlatro.SiteDeployer.Steps
{
    public class AddJSFilesToStyleLibrary : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Add JS Files"; }
        }
        public Common.SiteDeployerProperties Properties { get; set; }
        /// <summary>
        /// Step execution code
        /// </summary>
        public void Execute()
        {
            Services.FileService svc = new Services.FileService();

            svc.AssetDirectory = Properties.AssetDirectory;
            svc.AssetDirectoryTarget = Properties.DestinationDirectory;
            
            svc.EnvironmentPath = Properties.EnvironmentalPath;
            // Nothing here checks that the JS folder exists, and any exception from the upload
            // reaches the caller.
            svc.AddBrandingFilesToStyleLibrary("JS", "", "");
        }
        #endregion
    }
}
