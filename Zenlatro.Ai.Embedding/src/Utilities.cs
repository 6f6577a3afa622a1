/*
 * Static helpers shared by the embedders. They split a path into title, tenant, site and entity.
 * They build the meta_ header that is put before chunk text. They get a file type or a relative
 * path from a URL, count tokens, and read a source into a stream or a byte array. Sources that
 * start with "http" in any case are fetched over HTTP, and anything else is opened as a local
 * file.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Zenlatro.Ai.Common.Interfaces;
using SharpToken;
using Zenlatro.Ai.Common.Configuration;

namespace Zenlatro.Ai.Embedding;

public class Utilities
{
    /// <summary>
    /// One cl100k_base encoder is created when the class is first used and is shared by every
    /// TokenCount call.
    /// </summary>
    private static readonly GptEncoding _tokenizer = GptEncoding.GetEncoding("cl100k_base");

    /// <summary>
    /// Returns (title, tenantId, siteId, entityId). The last path segment is the title, and the
    /// leading segments fill the other three in order. "t1/s1/e1/doc.pdf" gives (doc.pdf, t1, s1,
    /// e1). "t1/doc.pdf" gives (doc.pdf, t1, "", ""). In "a/b/c/d/e.pdf" the segment d is dropped.
    /// A path with no segments, such as "" or "/", makes the index -1 and throws.
    /// </summary>
    public static (string, string, string, string) ProcessPath(string path)
    {
        var segment = path.Split(['/'], StringSplitOptions.RemoveEmptyEntries);

        return (
             segment[segment.Length - 1],
             segment.Length >= 2 ? segment[0] : "",
             segment.Length >= 3 ? segment[1] : "",
             segment.Length >= 4 ? segment[2] : ""
         );
    }

    /// <summary>
    /// Keeps only keys that start with meta_ in any case, writing one "key: value" line for each in
    /// dictionary enumeration order. For example, {"meta_lang":"en","source":"x"} gives "meta_lang:
    /// en". No matching key gives an empty string.
    /// </summary>
    public static string GenerateMetadataAsString(Dictionary<string, string> properties)
    {
        return string.Join("\n",
            properties
                .Where(x => x.Key.StartsWith("meta_", StringComparison.OrdinalIgnoreCase))
                .Select(x => $"{x.Key}: {x.Value}"));

    }

    /// <summary>
    /// The metadata block and the page text are joined by one "\n", so with no meta_ keys the
    /// string starts with a newline. ReplaceOver2NewLineCharsToExactly2NewLine then runs on the
    /// whole string. Passing false skips the header.
    /// </summary>
    public static string AppendPropertiesToPageText(string pageText, Dictionary<string, string> properties, bool generateMetaData = true)
    {
        return (generateMetaData ? GenerateMetadataAsString(properties: properties) + "\n" + pageText : pageText
            ).ReplaceOver2NewLineCharsToExactly2NewLine();
    }

    public static string GetFileType(string url)
    {
        var path = RemoveQueryStringIfPresented(url);
        var fileNameSegment = path[(path.LastIndexOf('/') + 1)..];
        var dotIndex = fileNameSegment.LastIndexOf('.');

        return dotIndex == -1
            ? string.Empty
            : fileNameSegment[(dotIndex + 1)..].ToLowerInvariant();
    }

    static string RemoveQueryStringIfPresented(string input)
    {
        var semicolonIndex = input.IndexOf('?');
        return semicolonIndex != -1 ? input.Substring(0, semicolonIndex) : input;
    }

    /// <summary>
    /// Builds a relative document path from an absolute URL or full path.
    /// Normalizes separators and trims leading slashes; returns an unescaped string.
    /// If the input is already relative, it is normalized and returned without leading slashes.
    /// </summary>
    /// <param name="url">Absolute or relative path</param>
    /// <param name="includeQueryString">Indicates whether to include the query string and fragment</param>
    /// <returns>Relative path (unescaped)</returns>
    public static string ExtractPathFromUrl(string url, bool includeQueryString = false)
    {
        // Absolute URL path
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https")
        {
            var relative = uri.AbsolutePath.TrimStart('/') + (includeQueryString ? uri.Query + uri.Fragment : "");
            return Uri.UnescapeDataString(relative);
        }

        // Relative URL path
        var protocolIndex = url.IndexOf("://", StringComparison.Ordinal);
        // A string without "://" is only trimmed and unescaped, so any query string it has stays
        // in place.
        if (protocolIndex == -1)
        {
            return Uri.UnescapeDataString(url.TrimStart('/'));
        }

        // For other schemes, the path starts at the first slash after the authority. If there is
        // no such slash, the path is empty.
        var firstSlashIndex = url.IndexOf('/', protocolIndex + 3);
        var path = firstSlashIndex == -1 ? "" : url[firstSlashIndex..];
        path = path.TrimStart('/');
        path = includeQueryString ? path : RemoveQueryStringIfPresented(path);

        return Uri.UnescapeDataString(path);
    }

    public static int TokenCount(string text)
    {
        return _tokenizer.CountTokens(text);
    }

    /// <exception cref="ArgumentException"></exception>
    public static async Task<Stream> DownloadFileAsStreamAsync(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            throw new ArgumentException("URL cannot be null or empty.", nameof(url));
        }

        if (!url.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
        {
            // Any value that does not start with "http" is opened as a local file, so a missing
            // path throws from File.OpenRead.
            return File.OpenRead(url);
        }

        var httpClient = new HttpClient();

        try
        {
            var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            // A non-success status code throws HttpRequestException here.
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsStreamAsync();
        }
        finally
        {
            httpClient.Dispose();
        }
    }

    public static async Task<byte[]> ConvertStreamToByteArrayAsync(Stream stream)
    {
        // Rewinding a seekable stream makes the copy start at byte 0 even if the caller has
        // already read part of it. A non-seekable stream is copied from its current position.
        if (stream.CanSeek)
        {
            stream.Seek(0, SeekOrigin.Begin);
        }

        using var memoryStream = new MemoryStream();
        await stream.CopyToAsync(memoryStream);
        return memoryStream.ToArray();
    }

    /// <exception cref="ArgumentException"></exception>
    public static async Task<byte[]> DownloadFileAsByteArrayAsync(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            throw new ArgumentException("URL cannot be null or empty.", nameof(url));
        }

        if (!url.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
        {
            // A local file is read fully into memory, the same as an HTTP body below.
            using var stream = File.OpenRead(url);

            if (stream.CanSeek)
            {
                stream.Seek(0, SeekOrigin.Begin);
            }

            using var memoryStream = new MemoryStream();
            await stream.CopyToAsync(memoryStream);
            return memoryStream.ToArray();
        }

        var httpClient = new HttpClient();

        try
        {
            var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsByteArrayAsync();
        }
        finally
        {
            httpClient.Dispose();
        }
    }
}
