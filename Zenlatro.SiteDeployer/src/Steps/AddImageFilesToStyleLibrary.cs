/*
 * Uploads image branding files in batches from two folders, "Images" and "img". Each folder is
 * checked for existence before its upload.
 */
using System;
using Zenlatro.SiteDeployer.Interfaces;

namespace Zenlatro.SiteDeployer.Steps
{
    public class AddImageFilesToStyleLibrary : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Add Image Files"; }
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
            // Each folder is checked and uploaded on its own. A missing "Images" folder only
            // prints a notice, and the "img" check below still runs; if both folders exist, both
            // are uploaded.
            var hasImages = svc.EnsureBrandingDirectoryExists("Images");
            if (hasImages)
            {
                // This step uses the batched style library upload, whereas the CSS, JS, font and
                // content steps call the unbatched one.
                svc.AddBrandingFilesToStyleLibraryInBatches("Images", "", "");
            }
            else
            {
                Console.WriteLine("'Images' folder does not exist...");
            }
            var hasImg = svc.EnsureBrandingDirectoryExists("img");
            if (hasImg)
            {
                svc.AddBrandingFilesToStyleLibraryInBatches("img", "", "");
            }
            else
            {
                Console.WriteLine("'img' folder does not exist...");
            }
        }
        #endregion
    }
}
