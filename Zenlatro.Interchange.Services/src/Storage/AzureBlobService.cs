/*
 * Stores and reads files as blobs in one Azure Blob Storage container, through the IFileService
 * interface. Each path-taking method first turns the caller's path into a blob name with
 * TryConvertPath, then works on a blob reference in the shared static container. Reads and writes
 * pass GetBlobRequestOptions, which adds client-side encryption with the KeyVaultResolver key when
 * at-rest encryption is on. Move and MoveFolderData are built from DownloadStream, UploadStream
 * and Delete, and the static constructor must succeed before any method can run.
 */
using Zenlatro.Common;
using Zenlatro.Common.Interfaces;
using Microsoft.Azure.KeyVault.Core;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace Zenlatro.Interchange.Services.Storage {
    public class AzureBlobService : IFileService {
        /// <summary>
        /// Shared by every instance and set once by the static constructor.
        /// </summary>
        private static readonly CloudBlobContainer BlobContainer;

        /// <summary>
        /// Runs once, on first use of the type; if parsing the connection string or creating the
        /// container throws, every later use throws TypeInitializationException.
        /// </summary>
        static AzureBlobService() {
            var cloudStorageAccount = CloudStorageAccount.Parse(AppSettings.RemoteStorageConnection);
            // Create the blob client.
            CloudBlobClient cloudBlobClient = cloudStorageAccount.CreateCloudBlobClient();
            // Retrieve a reference to a container.
            BlobContainer = cloudBlobClient.GetContainerReference(AppSettings.SettingsBlobContainerName);
            // Create the container if it doesn't already exist.
            BlobContainer.CreateIfNotExists();
        }

        public void WriteAllText(string contents, string path) {
            if (TryConvertPath(path, out path)) {
                var fileRefrence = BlobContainer.GetBlockBlobReference(path);
                fileRefrence.UploadText(contents, options: GetBlobRequestOptions());
            } else {
                throw new Exception("Unknown path reference detected:" + path);
            }
        }

        public void Upload(string sourceFileName, string destFileName) {
            if (TryConvertPath(destFileName, out destFileName)) {
                var fileRefrence = BlobContainer.GetBlockBlobReference(destFileName);
                // UploadFromStream reads from the stream's current position, which is the start of
                // a freshly opened file; the using block closes the local file even if the upload
                // throws.
                using (var fileStream = File.OpenRead(sourceFileName)) {
                    fileRefrence.UploadFromStream(fileStream, null, GetBlobRequestOptions());
                }
            } else {
                throw new Exception("Unknown path reference detected:" + destFileName);
            }
        }

        public void Copy(string sourceFileName, string destFileName, bool overwrite) {
            // Callers get NotSupportedException; Move does not go through this method.
            throw new NotSupportedException();
        }

        public void Move(string sourceFileName, string destFileName) {
            // The whole blob is buffered in memory and rewound before upload, and the source is
            // deleted only after the upload returns, so a failed upload leaves the source in
            // place.
            using (var stream = this.DownloadStream(sourceFileName)) {
                this.UploadStream(stream, destFileName);
            }
            this.Delete(sourceFileName);
        }

        public void Delete(string path) {
            if (TryConvertPath(path, out path)) {
                var fileRefrence = BlobContainer.GetBlobReference(path);
                fileRefrence.DeleteIfExists();
            } else {
                throw new Exception("Unknown path reference detected:" + path);
            }
        }

        public bool Exists(string path) {
            if (TryConvertPath(path, out path)) {
                var fileRefrence = BlobContainer.GetBlobReference(path);
                try {
                    // FetchAttributes throws when the blob is missing; any exception, including a
                    // network or authorization error, is reported as false.
                    fileRefrence.FetchAttributes();
                    return true;
                } catch (Exception) {
                    return false;
                }
            }

            return false;
        }

        public Stream DownloadStream(string path) {
            MemoryStream dataContent = new MemoryStream();
            if (TryConvertPath(path, out path)) {
                var fileRefrence = BlobContainer.GetBlobReference(path);
                fileRefrence.DownloadToStream(dataContent, null, GetBlobRequestOptions());
                // Rewound so that callers such as Move read from the first byte.
                dataContent.Position = 0;
            } else {
                throw new Exception("Unknown path reference detected:" + path);
            }

            return dataContent;
        }

        public void UploadStream(Stream stream, string path) {
            if (TryConvertPath(path, out path)) {
                var fileRefrence = BlobContainer.GetBlockBlobReference(path);
                fileRefrence.UploadFromStream(stream, null, GetBlobRequestOptions());
            } else {
                throw new Exception("Unknown path reference detected:" + path);
            }
        }

        public byte[] DownloadByteArray(string path) {
            MemoryStream dataContent = new MemoryStream();
            if (TryConvertPath(path, out path)) {
                var fileRefrence = BlobContainer.GetBlobReference(path);
                fileRefrence.DownloadToStream(dataContent, null, GetBlobRequestOptions());
                // ToArray copies the whole buffer whatever the Position.
                dataContent.Position = 0;
            } else {
                throw new Exception("Unknown path reference detected:" + path);
            }

            return dataContent.ToArray();
        }

        public long Length(string path) {
            if (TryConvertPath(path, out path)) {
                var fileRefrence = BlobContainer.GetBlobReference(path);
                try {
                    // Errors are swallowed, so for a missing blob the length comes from unfetched
                    // default properties instead of an exception.
                    fileRefrence.FetchAttributes();
                } catch (Exception) {
                }
                var properties = fileRefrence.Properties;
                return properties.Length;
            } else
                throw new Exception("Unknown path reference detected:" + path);
        }

        public string ReadAllText(string path) {
            string text = "";
            if (TryConvertPath(path, out path)) {
                var fileRefrence = BlobContainer.GetBlockBlobReference(path);
                // A missing blob gives an empty string, not an exception.
                if (fileRefrence.Exists())
                    text = fileRefrence.DownloadText(options: GetBlobRequestOptions());
            } else {
                throw new Exception("Unknown path reference detected:" + path);
            }

            return text;
        }

        public string LastModified(string path) {
            if (TryConvertPath(path, out path)) {
                var fileRefrence = BlobContainer.GetBlobReference(path);
                try {
                    fileRefrence.FetchAttributes();
                } catch (Exception) {
                }
                var properties = fileRefrence.Properties;
                // If FetchAttributes failed, LastModified is null and Convert.ToString returns an
                // empty string.
                return Convert.ToString(properties.LastModified);
            } else
                throw new Exception("Unknown path reference detected:" + path);
        }

        public void MoveFolderData(string sourceFolder, string destFolder) {
            string directoryPath;
            if (!TryConvertPath(sourceFolder, out directoryPath))
                throw new Exception("Unknown path reference detected:" + sourceFolder);
            var directory = BlobContainer.GetDirectoryReference(directoryPath);

            //Move files at one level
            var sourceBlobFiles = directory.ListBlobs();
            foreach (var blobs in sourceBlobFiles) {
                CloudBlob item = blobs as CloudBlob;
                if (item == null)
                    continue;
                // Names are rebuilt from the caller's unconverted folders plus the blob's last
                // segment, because Move converts each path again; for example, source folder "in"
                // and blob "in/a.txt" give a move from "in/a.txt" to destFolder + "/a.txt".
                var filename = destFolder + "/" + item.Name.Split('/').Last();
                var srcFileName = sourceFolder + "/" + item.Name.Split('/').Last();
                this.Move(srcFileName, filename);
            }
        }

        #region Helper Methods

        /// <summary>
        /// Returns false only for null or empty input. Otherwise it URL-decodes, lowercases, strips
        /// each PathToBeReplaced entry, turns backslashes into slashes and drops leading slashes.
        /// For example, with an entry "c:\data", the input "C:\Data\In%20box\a.txt" becomes
        /// "c:\data\in box\a.txt", then "\in box\a.txt", then "in box/a.txt".
        /// </summary>
        private static bool TryConvertPath(string path, out string blobPath) {
            blobPath = "";
            if (string.IsNullOrEmpty(path))
                return false;

            path = WebUtility.UrlDecode(path).ToLower();
            path = AppSettings.PathToBeReplaced.Aggregate(path, (current, entry) => current.Replace(entry, ""));
            // The "//" replace makes a single pass, so three slashes in a row become two, not one.
            path = path.Replace("\\", "/").Replace("//", "/");

            blobPath = path.TrimStart('/').TrimStart('\\');
            return true;
        }

        /// <summary>
        /// Null leaves the SDK defaults with no client-side encryption. Downloads use the same
        /// policy as uploads so that encrypted blobs can be decrypted; no key resolver is given, so
        /// only the single resolved key is used.
        /// </summary>
        private static BlobRequestOptions GetBlobRequestOptions() {
            if (!AppSettings.IsAtRestKeyEncryptionEnabled)
                return null;

            BlobEncryptionPolicy policy = new BlobEncryptionPolicy(KeyVaultResolver.GetKey(), null);
            return new BlobRequestOptions() { EncryptionPolicy = policy };
        }

        #endregion
    }
}
