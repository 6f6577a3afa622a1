/*
 * Uploads every file under SiteDefinitions/<AssetDirectory>/CDNAssets, beneath EnvironmentPath, to
 * an Azure blob container. The container is created if it does not exist, and its blobs are made
 * readable without credentials. UploadFiles builds the storage account from the name and key
 * properties, plus an optional endpoint app setting, then passes the folder to UploadDirectory.
 * UploadDirectory turns each local path into a lowercase, forward-slash blob name under
 * AssetLibraryName/<destination>. AssetDirectory must be set before the call, and
 * DestinationDirectory falls back to it when empty.
 */
using System;
using System.Configuration;
using System.IO;
using System.Web;
using Microsoft.SharePoint.Client;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using StorageCloudBlobContainer = Microsoft.WindowsAzure.Storage.Blob.CloudBlobContainer;

namespace Zenlatro.SiteDeployer.Services
{
    public class AzureCDNService : SPWrapperBase
    {
        public string AssetDirectory { get; set; }
        public string DestinationDirectory { get; set; }
        public string DistributionDirectory { get; set; }
        public string AzureStorageAccountName { get; set; }
        public string AzureStorageContainer { get; set; }
        public string AzureStorageAccountKey { get; set; }

        public AzureCDNService()
        {

        }

        /// <summary>
        /// Returns true whether or not the CDNAssets folder exists. Storage failures surface as
        /// exceptions, not as false.
        /// </summary>
        public bool UploadFiles()
        {
            // CDNBlobEndpoint, when set, is the account's blob endpoint (e.g. Azurite's); else Azure's for the account name.
            var endpoint = ConfigurationManager.AppSettings["zenlatro:CDNBlobEndpoint"];
            var credentials = new StorageCredentials(this.AzureStorageAccountName, this.AzureStorageAccountKey);
            var storageAccount = string.IsNullOrEmpty(endpoint)
                ? new Microsoft.WindowsAzure.Storage.CloudStorageAccount(credentials, useHttps: true)
                : new Microsoft.WindowsAzure.Storage.CloudStorageAccount(credentials, new Uri(endpoint), null, null, null);
            var client = storageAccount.CreateCloudBlobClient();
            var container = client.GetContainerReference(AzureStorageContainer);
            // The container must exist before its permissions can be read and written on the next
            // line.
            container.CreateIfNotExists();
            SetPublicContainerPermissions(container);
            var directory = Path.Combine(EnvironmentPath, "SiteDefinitions", AssetDirectory, "CDNAssets");
            if (Directory.Exists(directory))
            {
                // The blob prefix uses AssetDirectory when DestinationDirectory is empty,
                // matching the fallback UploadDirectory applies.
                UploadDirectory(directory, $"{AssetLibraryName}/{(string.IsNullOrEmpty(DestinationDirectory) ? AssetDirectory : DestinationDirectory)}", container);
            }
            else
            {
                Console.WriteLine("Missing CDNAssets directory in " + directory);
            }
            return true;
        }

        /// <summary>
        /// Also writes AssetDirectory into DestinationDirectory when the latter is empty, so that
        /// fallback stays on the instance for later calls.
        /// </summary>
        private void UploadDirectory(string sourceDir, string blobDir,
                                     StorageCloudBlobContainer container)
        {
            if (string.IsNullOrEmpty(DestinationDirectory))
            {
                DestinationDirectory = AssetDirectory;
            }
            if (!string.IsNullOrEmpty(AssetDirectory))
            {
                foreach (var fileName in Directory.EnumerateFiles(sourceDir, "*.*", SearchOption.AllDirectories))
                {
                    // Example: sourceDir "C:\env\SiteDefinitions\Site\CDNAssets", blobDir
                    // "Assets/Site" and file "...\CDNAssets\Img\Logo.PNG" give
                    // "assets/site/img/logo.png". Lowercasing means files whose names differ only
                    // by case map to the same blob.
                    var file = fileName.Replace(sourceDir, blobDir).Replace('\\', '/').ToLower();
                    var blob = container.GetBlockBlobReference(file);
                    // The content type comes from the file extension, so browsers served from the
                    // CDN get the right type.
                    blob.Properties.ContentType = System.Web.MimeMapping.GetMimeMapping(fileName);
                    blob.UploadFromFile(fileName);
                    Console.WriteLine($"AzureCDNService UploadFiles File: {file}");
                }
            }
            else
            {
                Console.WriteLine($"AzureCDNService UploadFiles Error: AssetDirectory is empty");
            }
        }

        public static void SetPublicContainerPermissions(StorageCloudBlobContainer container)
        {
            var containerPermissions = container.GetPermissions();
            // Blob-level public access allows anonymous reads of individual blobs but not
            // anonymous listing of the container.
            containerPermissions.PublicAccess = BlobContainerPublicAccessType.Blob;
            container.SetPermissions(containerPermissions);
        }
    }
}
