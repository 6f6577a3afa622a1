using System.IO.Compression;
using Azure;
using Azure.AI.DocumentIntelligence;
using DocumentFormat.OpenXml.Packaging;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using System;

namespace Zenlatro.Ai.Embedding;

/// <summary>
/// Provides utility methods for text processing, file handling, and property manipulation operations.
/// </summary>
public static partial class Utilities
{
    /// <summary>
    /// Extracts the file path from a given URL, optionally including the query string and fragment.
    /// </summary>
    /// <param name="url">The URL from which to extract the path. Must be a valid absolute URL. Cannot be null or empty.</param>
    /// <param name="returnQuery">true to include the query string and fragment in the returned path; otherwise, false.</param>
    /// <returns>A string containing the path of the URL, and optionally the query string and fragment if <paramref
    /// name="returnQuery"/> is true.</returns>
    /// <exception cref="UriFormatException">Thrown if <paramref name="url"/> is empty or cannot be parsed as a valid URL.</exception>
    public static string ExtractPathFromUrl(string url, bool returnQuery = false)
    {
        // Throws UriFormatException for relative or empty input and ArgumentNullException for
        // null.
        var uri = new Uri(url);
        return returnQuery ? uri.PathAndQuery + uri.Fragment : uri.AbsolutePath + uri.Fragment;
    }

    /// <summary>
    /// Downloads a file from the specified URL and returns its contents as a stream in a memory-efficient manner.
    /// </summary>
    /// <param name="url">The URL of the file to download. Cannot be null or empty.</param>
    /// <returns>A stream containing the assets of the downloaded file. The stream is positioned at the beginning and can be
    /// read directly.</returns>
    /// <exception cref="HttpRequestException">Thrown if the HTTP response does not indicate a successful status code or the file cannot be downloaded.</exception>
    public static async Task<Stream> DownloadFileAsStreamAsync(string url)
    {
        // By default GetAsync buffers the whole body before returning, so the returned stream
        // stays readable after the client is disposed.
        using var client = new HttpClient(); // Create a new instance of HttpClient.
        var response = await client.GetAsync(url); // Send a GET request to the specified URL.
        // Throws HttpRequestException on a non-success status before any content is read.
        response.EnsureSuccessStatusCode(); // Ensure the response indicates a successful status code.

        // Read the response assets as a stream in a memory-efficient manner.
        return await response.Content.ReadAsStreamAsync();
    }

    /// <summary>
    /// Processes a file path and extracts structured information including the file name, tenant ID, site ID, and entity
    /// ID.
    /// </summary>
    /// <remarks>This method relies on specific segments in the file path for extracting the site ID and
    /// entity ID. Ensure the file path adheres to the expected structure for accurate extraction. If segments are
    /// missing, the corresponding return values are null.</remarks>
    /// <param name="path">The file path to process. The path must contain '/_layouts/' for extracting the site ID and '/Documents/' for
    /// extracting the entity ID. The tenant ID is identified by the last '/' in the path.</param>
    /// <returns>A tuple containing the extracted information:
    /// <list type="bullet">
    /// <item> <description><c>FileName</c>: The name of the file, including its extension.</description>
    /// </item>
    /// <item><description><c>TenantId</c>: The tenant ID extracted from the file path.</description>
    /// </item>
    /// <item> <description><c>SiteId</c>: The site ID extracted from the file path, if
    /// available.</description></item> <item> <description><c>EntityId</c>: The entity ID extracted from the file
    /// path, if available.</description></item> </list></returns>
    public static (string FileName, string TenantId, string? SiteId, string? EntityId) ProcessPath(string path)
    {
        // Split the path into segments.
        var segments = path.Split('/');

        #region tenantId

        // Find the last segment (tenantId) after the last '/'
        var tenantId = path[(path.LastIndexOf('/') + 1)..];

        #endregion

        #region siteId

        // Find '_layouts' in the path and extract 'siteId'
        var layoutsIndex = Array.IndexOf(segments, "_layouts");
        // Only the first segment exactly equal to "_layouts" counts, case-sensitively; as the last
        // segment it gives null. Example: "/a/_layouts/s1/Documents/e7/f.docx" gives siteId "s1",
        // entityId "e7", fileName "f.docx".
        var siteId = layoutsIndex != -1 && layoutsIndex + 1 < segments.Length
            ? $"{segments[layoutsIndex + 1]}"
            : null;

        #endregion

        #region entityId

        // Find 'Documents' in the path and extract entityId
        var documentsIndex = Array.IndexOf(segments, "Documents");
        // Same rule for "Documents"; a leading '/' only adds an empty first segment, which never
        // matches.
        var entityId = documentsIndex != -1 && documentsIndex + 1 < segments.Length
            ? $"{segments[documentsIndex + 1]}"
            : null;

        #endregion

        // Find 'fileName'
        var fileName = segments[^1];

        // tenantId and fileName hold the same text: everything after the last '/', or the whole
        // path when it has none. A trailing '/' makes both empty.
        return (fileName, tenantId, siteId, entityId);
    }


}
