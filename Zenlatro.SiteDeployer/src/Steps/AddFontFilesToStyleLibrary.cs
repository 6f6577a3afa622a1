/*
 * Copies the fonts branding folder into the style library through FileService, reading from the
 * asset directory and writing to the destination directory.
 */
using Zenlatro.SiteDeployer.Interfaces;

namespace Zenlatro.SiteDeployer.Steps
{
    public class AddFontFilesToStyleLibrary : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Add Font Files"; }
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
            // The folder name here is lower-case "fonts", while the CSS and JS steps pass
            // upper-case names. No existence check is made, and a failure propagates to the
            // caller.
            svc.AddBrandingFilesToStyleLibrary("fonts","","");
        }
        #endregion
    }
}
