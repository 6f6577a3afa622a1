using Zenlatro.Common.Entities;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Zenlatro.Common.Interfaces
{
    /// <summary>
    /// Storage operations over blob containers. Methods prefixed FrontEnd take no container name,
    /// so the implementation chooses the container for them.
    /// </summary>
    public interface IBlobService
    {
        /// <summary>
        /// Delete virtual directory
        /// </summary>
        /// <param name="containerName"></param>
        /// <param name="folderName"></param>
        uint DeleteVirtualDirectory(string containerName, string folderName);

        /// <summary>
        /// Upload blob
        /// </summary>
        /// <param name="containerName"></param>
        /// <param name="path"></param>
        /// <param name="stream"></param>
        /// <param name="properties"></param>
        void UploadStreamBlob(string containerName, string path, Stream stream, Dictionary<string, string> properties = null);

        /// <summary>
        /// Upload blob
        /// </summary>
        /// <param name="path"></param>
        /// <param name="stream"></param>
        /// <param name="properties"></param>
        System.Uri FrontEndUploadStreamBlob(string path, Stream stream, Dictionary<string, string> properties = null);

        /// <summary>
        /// Upload blob
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="stream"></param>
        /// <param name="eTag"></param>
        /// <param name="properties"></param>
        Entities.BlobUploadResponse FrontEndSafeUploadStreamBlob(string filePath, Stream stream, string eTag, Dictionary<string, string> properties = null);

        /// <summary>
        /// Download blob
        /// </summary>
        /// <param name="containerName"></param>
        /// <param name="path"></param>
        BlobStream DownloadStreamBlob(string containerName, string path);

        /// <summary>
        /// Get url with sas token, this is only required in case of azure as we append sas token along with the urls
        /// </summary>
        /// <param name="containerName"></param>
        /// <param name="path"></param>
        /// <param name="expiryTime"></param>
        /// <returns></returns>
        string CdnSasDownloadUrl(string containerName, string path, System.TimeSpan expiryTime);

        /// <summary>
        /// Provide sas only when container enabled for anonymous user, other wise generate blob sas url
        /// </summary>
        /// <param name="storageRequest"></param>
        /// <returns></returns>
        Task<System.Uri> GetFrontEndBlobContainerSas(StorageRequest storageRequest, bool withWritePermission = false);

        /// <summary>
        /// Lists file names, optionally limited to one folder; a null folderName is the default.
        /// </summary>
        List<string> GetFileNames(string folderName = null);

        /// <summary>
        /// Reports whether the named blob exists in the front-end container.
        /// </summary>
        bool FrontEndBlobExist(string blobName);

        /// <summary>
        /// Reads a blob's content through the front-end container and returns it as a
        /// BlobReadResponse.
        /// </summary>
        BlobReadResponse FrontEndReadBlobContent(string blobName);

        /// <summary>
        /// Deletes the named blob from the front-end container.
        /// </summary>
        void FrontEndDeleteBlob(string blobName);

        /// <summary>
        /// Downloads the whole blob into memory, so the caller holds every byte of it at once.
        /// </summary>
        Task<byte[]> FrontEndDownloadBlobAsBytes(string blobName);

        /// <summary>
        /// Generate Blob Container SAS
        /// </summary>
        /// <param name="storageRequest"></param>
        /// <returns></returns>
        Task<System.Uri> GenerateBlobContainerSas(BlobStorageRequest storageRequest);

        /// <summary>
        /// Generate BLob SAS URL
        /// </summary>
        /// <param name="storageRequest"></param>
        /// <returns></returns>
        Task<System.Uri> GenerateBlobSas(BlobStorageRequest storageRequest);

        /// <summary>
        /// Safe method to fetch blob URI from blob container
        /// This method try to generate the URI for given blob and check's its exists and provide output as boolean
        /// URI is available only when boolean flag is true else blob does not exist
        /// </summary>
        /// <param name="storageConnectionString"></param>
        /// <param name="container"></param>
        /// <param name="blobName"></param>
        /// <param name="blobUri"></param>
        /// <returns>Blob Uri</returns>
        /// <remarks>This is a syncronaus function and only used in support of tenant upgrade functionity</remarks>
        bool TryGetBlobUri(string storageConnectionString, string container, string blobName, out string blobUri);
    }
}
