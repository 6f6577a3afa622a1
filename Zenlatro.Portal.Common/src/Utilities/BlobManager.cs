using Zenlatro.Common.Utilities;
using Azure.Identity;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;

namespace Zenlatro.Portal.Common.Utilities
{
    /// <summary>
    /// Class to manage the files of one blob container
    /// </summary>
    public class BlobManager
    {
        private readonly BlobContainerClient _container;
        /// <summary>
        /// Lists one folder level (names up to the next '/') instead of every blob under a prefix
        /// </summary>
        private readonly bool _isFolder;

        /// <summary>
        /// Manager class constructor; the container is created when missing
        /// </summary>
        /// <param name="connectionString">Storage Connection String</param>
        /// <param name="container">Container name</param>
        /// <param name="isFolder">List one folder level only</param>
        public BlobManager(string connectionString, string container, bool isFolder = false)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new ArgumentNullException(nameof(connectionString), "Connection can't be empty");
            }

            if (string.IsNullOrEmpty(container))
            {
                throw new ArgumentNullException(nameof(container), "Container Name can't be empty");
            }
            _isFolder = isFolder;
            // As in QueueManager: without an AccountKey the blob URI is built from AccountName and
            // EndpointSuffix, and DefaultAzureCredential is used.
            BlobServiceClient service;
            if (CommonUtility.TryGetValueByKey(connectionString, ';', "AccountKey", out _))
            {
                service = new BlobServiceClient(connectionString);
            }
            else
            {
                var connectionStringParts = Utility.ParseConnectionString(connectionString);
                service = new BlobServiceClient(new Uri($"https://{connectionStringParts["AccountName"]}.blob.{connectionStringParts["EndpointSuffix"]}"), new DefaultAzureCredential());
            }
            _container = service.GetBlobContainerClient(container);
            _container.CreateIfNotExists();
        }

        public async Task WriteFileAsync(string fileName, string content)
        {
            await _container.GetBlobClient(fileName).UploadAsync(BinaryData.FromString(content), overwrite: true);
        }

        public async Task WriteFileAsync(string fileName, byte[] content)
        {
            await _container.GetBlobClient(fileName).UploadAsync(new BinaryData(content), overwrite: true);
        }

        /// <summary>
        /// Text of the file, empty when it does not exist
        /// </summary>
        public string GetContent(string fileName)
        {
            var blob = _container.GetBlobClient(fileName);
            return blob.Exists() ? blob.DownloadContent().Value.Content.ToString() : string.Empty;
        }

        /// <summary>
        /// Text of the file, empty when it does not exist
        /// </summary>
        public async Task<string> ReadFileAsync(string fileName)
        {
            var blob = _container.GetBlobClient(fileName);
            return await blob.ExistsAsync() ? (await blob.DownloadContentAsync()).Value.Content.ToString() : string.Empty;
        }

        public async Task DeleteFileAsync(string fileName)
        {
            await _container.DeleteBlobIfExistsAsync(fileName);
        }

        public Task<BlobClient> GetBlob(string fileName)
        {
            return Task.FromResult(_container.GetBlobClient(fileName));
        }

        /// <summary>
        /// Read-only address of the blob, valid for one hour; a client without the account key
        /// gets the plain address
        /// </summary>
        public (string, BlobClient) GetBlobSasUri(string fileName)
        {
            var blob = _container.GetBlobClient(fileName);
            var uri = blob.CanGenerateSasUri ? blob.GenerateSasUri(BlobSasPermissions.Read, DateTimeOffset.UtcNow.AddHours(1)) : blob.Uri;
            return (uri.AbsoluteUri, blob);
        }

        /// <summary>
        /// Names of the files under the prefix with their last modified time (UTC)
        /// </summary>
        public async Task<Dictionary<string, DateTime>> GetFileListAsync(string prefix)
        {
            var files = new Dictionary<string, DateTime>();
            if (_isFolder)
            {
                await foreach (var item in _container.GetBlobsByHierarchyAsync(BlobTraits.None, BlobStates.None, "/", prefix, default))
                {
                    if (item.IsBlob)
                    {
                        files[item.Blob.Name] = item.Blob.Properties.LastModified?.UtcDateTime ?? DateTime.MinValue;
                    }
                }
            }
            else
            {
                await foreach (var item in _container.GetBlobsAsync(BlobTraits.None, BlobStates.None, prefix, default))
                {
                    files[item.Name] = item.Properties.LastModified?.UtcDateTime ?? DateTime.MinValue;
                }
            }
            return files;
        }

        /// <summary>
        /// One page of absolute file addresses under searchString and the token of the next page
        /// (null after the last one)
        /// </summary>
        public async Task<(List<string>, string)> GetFileList(string searchString, string continuationToken)
        {
            var prefix = string.IsNullOrEmpty(searchString) ? null : searchString;
            await foreach (var page in _container.GetBlobsAsync(BlobTraits.None, BlobStates.None, prefix, default).AsPages(string.IsNullOrEmpty(continuationToken) ? null : continuationToken))
            {
                return (page.Values.Select(item => _container.GetBlobClient(item.Name).Uri.AbsoluteUri).ToList(), page.ContinuationToken);
            }
            return (new List<string>(), null);
        }
    }
}
