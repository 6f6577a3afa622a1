/*
 * Copies the Content branding folder into the style library, but only after asking FileService
 * whether that folder exists.
 */
using System;
using Zenlatro.SiteDeployer.Interfaces;

namespace Zenlatro.SiteDeployer.Steps
{
    public class AddContentFilesToStyleLibrary : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Add Content Files"; }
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
            // The bool returned by EnsureBrandingDirectoryExists picks the branch. True uploads
            // the folder; false prints a notice and the step ends without an exception, so a
            // missing Content folder does not fail the step.
            var hasContent = svc.EnsureBrandingDirectoryExists("Content");
            if (hasContent)
            {
                svc.AddBrandingFilesToStyleLibrary("Content", "", "");
            }
            else
            {
                Console.WriteLine("Content folder does not exist...");
            }
        }
        #endregion
    }
}
