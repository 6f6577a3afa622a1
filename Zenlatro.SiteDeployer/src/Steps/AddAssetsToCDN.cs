/*
 * Uploads the asset files to Azure storage. An AzureCDNService receives the asset, environment and
 * destination paths plus the storage account name, key and container from Properties, and
 * UploadFiles does the work.
 */
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Services;

namespace Zenlatro.SiteDeployer.Steps
{
    public class AddAssetsToCDN : ISiteDeployerStep
    {
        #region ISiteDeployerStep Members

        public string StepName
        {
            get { return "Add Assets To CDN"; }
        }
        public SiteDeployerProperties Properties { get; set; }
        /// <summary>
        /// Step execution code
        /// </summary>
        public void Execute()
        {
            var svc = new AzureCDNService();
            svc.AssetDirectory = Properties.AssetDirectory;
            svc.EnvironmentPath = Properties.EnvironmentalPath;
            svc.DestinationDirectory = Properties.DestinationDirectory;
            svc.AzureStorageAccountName = Properties.CDNAccountName;
            svc.AzureStorageAccountKey = Properties.CDNAccountKey;
            svc.AzureStorageContainer = Properties.CDNContainer;
            // No exception is caught, so a failed upload or a null Properties stops this step and
            // reaches whoever called Execute.
            svc.UploadFiles();
        }
        #endregion
    }
}
