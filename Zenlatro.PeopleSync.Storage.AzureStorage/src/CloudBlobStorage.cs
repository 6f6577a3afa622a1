/*
 * Wraps one blob container as the store for profile pictures and for text files. The constructor
 * picks the credential from the connection string, opens the container and creates it if absent,
 * so every later call can address blobs by name in that container without further setup. Writes
 * overwrite any blob of the same name. A missing blob reads as empty, and deleting one does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenlatro.Common.Utilities;
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Interfaces;
using Azure.Identity;
using Azure.Storage.Blobs;

namespace Zenlatro.PeopleSync.Storage.AzureStorage
{
    public class CloudBlobStorage : IPeopleSyncProfilePictureStorage
    {
        private readonly BlobServiceClient _blobServiceClient;
        private readonly BlobContainerClient _blobContainerClient;

        public CloudBlobStorage(string connectionString, string containerName)
        {
            // Because string.IsNullOrEmpty is used, an empty string is rejected with the same
            // ArgumentNullException as null.
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new ArgumentNullException(nameof(connectionString), "Connection can't be empty");
            }
            if (string.IsNullOrEmpty(containerName))
            {
                throw new ArgumentNullException(nameof(containerName), "Container Name can't be empty");
            }

            var isManagedIdentity = !CommonUtility.TryGetValueByKey(connectionString, ';', "AccountKey", out var accountKey); 
            var connectionSettings = Utility.ParseConnectionString(connectionString);
            var accountName = connectionSettings["AccountName"];
            var endpointSuffix = connectionSettings["EndpointSuffix"];

            _blobServiceClient  = isManagedIdentity 
                ? new BlobServiceClient(
                    new Uri($"https://{accountName}.blob.{endpointSuffix}"), 
                    new DefaultAzureCredential()) 
                : new BlobServiceClient(connectionString);
            _blobContainerClient = _blobServiceClient.GetBlobContainerClient(containerName);

            // PublicAccessType.Blob lets a single blob be read by its URL without credentials,
            // while listing the container still needs them; the access level applies only when
            // this call creates the container.
            _blobContainerClient.CreateIfNotExists(Azure.Storage.Blobs.Models.PublicAccessType.Blob);
        }

        public async Task AddOrUpdateProfilePicture(string filename, byte[] filecontent)
        {
            // A null or empty file name makes the call return without doing anything rather than
            // raising an error.
            if (!string.IsNullOrEmpty(filename))
            {
                var blob = _blobContainerClient.GetBlobClient(filename);
                await blob.UploadAsync(new BinaryData(filecontent), overwrite:true);
            }
        }
        public async Task DeleteProfilePicture(string filename)
        {
            if (!string.IsNullOrEmpty(filename))
            {
                var blob = _blobContainerClient.GetBlobClient(filename);
                await blob.DeleteIfExistsAsync();
            }
        }

        public async Task<string> ReadText(string tenantId, string fileName)
        {
            var blob = _blobContainerClient.GetBlobClient(fileName);
            // Checking existence first keeps a missing blob from throwing on download; a missing
            // file reads as string.Empty.
            return await blob.ExistsAsync() ? (await blob.DownloadContentAsync()).Value.Content.ToString() : string.Empty;
        }

        public async Task Write(string tenantId, string fileName, string content)
        {
            await _blobContainerClient.GetBlobClient(fileName).UploadAsync(BinaryData.FromString(content), overwrite: true);
        }

        /// <summary>
        /// The virtual folders one level under prefix, without the prefix and the trailing '/'.
        /// </summary>
        public async Task<IEnumerable<string>> ListFolders(string tenantId, string prefix)
        {
            var folders = new List<string>();
            await foreach (var item in _blobContainerClient.GetBlobsByHierarchyAsync(delimiter: "/", prefix: prefix))
            {
                // With prefix "t1/" and blobs "t1/a/x" and "t1/b/y", the prefix items are "t1/a/"
                // and "t1/b/", which yield "a" and "b"; blobs lying directly under the prefix are
                // not prefix items and are skipped.
                if (item.IsPrefix)
                    folders.Add(item.Prefix.Substring(prefix?.Length ?? 0).TrimEnd('/'));
            }
            // When there are no folders the result is null, not an empty sequence.
            return folders.Any() ? folders : null;
        }
    }
}
