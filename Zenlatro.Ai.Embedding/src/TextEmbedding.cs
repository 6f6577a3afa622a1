/*
 * Splits a plain-text file into chunks with a fixed number of lines, taken from the tenant's
 * chunk-size setting. Each chunk is prefixed with the meta_ properties and embedded through
 * TextVector. The source is the caller's stream or, when none is given, DownloadFileAsStreamAsync,
 * which handles HTTP and local paths. An empty source falls back to a single title chunk.
 * GetTextChunksAsync embeds a string the caller supplies as one chunk with no document context.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Zenlatro.Ai.Common.Interfaces;
using Zenlatro.Ai.Common.Configuration;

namespace Zenlatro.Ai.Embedding;

public class TextEmbedding : IEmbedding
{
    private readonly ILogger _logger;

    private readonly ChunkSize _chunkSize;

    private readonly IConfiguration _tenantConfiguration;

    /// <summary>
    /// Initializes a new instance of the <see cref="TextEmbedding"/> class.
    /// </summary>
    public TextEmbedding(ILogger logger, IConfiguration tenantConfiguration)
    {
        _logger = logger;
        _tenantConfiguration = tenantConfiguration;
        // Read once per instance, so a new LinesPerPage value takes effect only in a new
        // TextEmbedding.
        _chunkSize = TenantServices.GetChunkSize(_tenantConfiguration);
    }

    public async Task<List<DocumentChunk>> GetChunksAsync(string url, Stream? stream, Dictionary<string, string> properties)
    {
        _logger.Log(LogLevel.None, "TextEmbedding.GetChunk(" + url + ")");
        var result = new List<DocumentChunk>();
        var path = Utilities.ExtractPathFromUrl(url: url, includeQueryString: false);

        var (title, tenantId, siteId, entityId) = Utilities.ProcessPath(path);
        var vectorService = new TextVector(_tenantConfiguration, tenantId, _logger);

        using var reader = stream == null
            ? new StreamReader(await Utilities.DownloadFileAsStreamAsync(url))
            : new StreamReader(stream);

        var pageNumber = 1;
        // If LinesPerPage is 0, the count check below never matches, so the whole file ends up in
        // the remainder chunk. A negative value makes this List constructor throw.
        var currentChunk = new List<string>(_chunkSize.LinesPerPage);

        while (true)
        {
            // ReadLineAsync strips line terminators and the lines are joined again with "\n", so
            // CRLF input is stored with LF only.
            var line = await reader.ReadLineAsync();
            if (line == null) break;

            currentChunk.Add(line);

            // Example with LinesPerPage 50 and a 120-line file: pages 1 and 2 are emitted here
            // with 50 lines each. The last 20 lines become page 3 after the loop.
            if (currentChunk.Count == _chunkSize.LinesPerPage)
            {
                var content = Utilities.AppendPropertiesToPageText(string.Join("\n", currentChunk), properties);
                var contentVector = await vectorService.GetVector(content);

                result.Add(new DocumentChunk(
                   tenantId: tenantId
                   , docTitle: title
                   , docPath: path
                   , page: pageNumber
                   , contents: content
                   , contentVector: contentVector
                   , siteId: siteId
                   , entityId: entityId
                   ));

                pageNumber++;

                // The list is cleared rather than replaced, so it keeps its capacity for the next
                // chunk.
                currentChunk.Clear();
            }
        }

        // Add any remaining content
        if (currentChunk.Count > 0)
        {
            var content =
                 Utilities.AppendPropertiesToPageText(string.Join("\n", currentChunk), properties);
            var contentVector = await vectorService.GetVector(content);

            result.Add(new DocumentChunk(tenantId: tenantId
                , docTitle: title
                , docPath: path
                , page: pageNumber
                , contents: content
                , contentVector: contentVector
                , siteId: siteId
                , entityId: entityId
            ));
        }

        // Only an empty file reaches this point, because every line read ends up in a chunk.
        if (result.Count() == 0)
        {
            var content = Utilities.AppendPropertiesToPageText(title, properties);
            var contentVector = await vectorService.GetVector(content);
            result.Add(new DocumentChunk(
                tenantId: tenantId
                , docTitle: title
                , docPath: path
                , page: 1
                , contents: content
                , contentVector: contentVector
                , siteId: siteId
                , entityId: entityId
                ));
        }

        return result;
    }

    /// <summary>
    /// Embeds the text as-is, with no metadata prefix. The returned chunk has page 1 and an empty
    /// title, path, site and entity.
    /// </summary>
    public async Task<DocumentChunk> GetTextChunksAsync(string text, string tenantId)
    {
        _logger.Log(LogLevel.None, "TextEmbedding.GetTextChunksAsync()");

        var vectorService = new TextVector(_tenantConfiguration, tenantId, _logger);
        var contentVector = await vectorService.GetVector(text);

        return new DocumentChunk(tenantId: tenantId
            , docTitle: string.Empty
            , docPath: string.Empty
            , page: 1
            , contents: text
            , contentVector: contentVector
            , siteId: string.Empty
            , entityId: string.Empty
        );

    }

    public string[] GetAzureDocumentIntelligence()
    {
        throw new NotSupportedException();
    }
}
