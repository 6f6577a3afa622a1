using Azure.Storage.Blobs;

namespace Zenlatro.Ai.Common.Storage;

public static class BlobHelpers
{
    /// <summary>
    /// Downloads the blob at the given (SAS) URI into a memory stream positioned at its start.
    /// </summary>
    public static async Task<MemoryStream> DownloadToMemoryStreamAsync(Uri blobUri)
    {
        var memoryStream = new MemoryStream();
        await new BlobClient(blobUri).DownloadToAsync(memoryStream);
        memoryStream.Position = 0;
        return memoryStream;
    }
}
