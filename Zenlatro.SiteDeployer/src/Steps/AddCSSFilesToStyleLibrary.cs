/*
 * Copies the CSS branding folder into the style library through FileService, using the asset
 * directory as source and the destination directory as target.
 */
using Zenlatro.SiteDeployer.Interfaces;

namespace Zenlatro.SiteDeployer.Steps
{
    public class AddCSSFilesToStyleLibrary : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Add CSS Files"; }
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
            // Unlike the Content and Images steps, this step does not check that the folder exists
            // first. The two empty strings are passed unchanged, and any exception reaches the
            // caller.
            svc.AddBrandingFilesToStyleLibrary("CSS", "", "");
        }
        #endregion
    }
}
