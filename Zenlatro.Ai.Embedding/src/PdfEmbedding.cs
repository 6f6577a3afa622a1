/*
 * Turns a PDF into embedded chunks, one per page. The source can be the caller's stream, an HTTP
 * download or a local path. The title and the tenant, site and entity ids come from the URL path.
 * Each page's text is extracted with iText, prefixed with the meta_ properties and sent to
 * TextVector for a vector. If no page yields a chunk, a single chunk built from the title is
 * added, so the returned list is never empty.
 */
namespace Zenlatro.Ai.Embedding;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using iText.Kernel.Pdf;
using Zenlatro.Ai.Common.Interfaces;
using Zenlatro.Ai.Common.Configuration;
using iText.Kernel.Pdf.Canvas.Parser;

public class PdfEmbedding : IEmbedding
{
    private IConfiguration TenantConfiguration { get; }

    private ILogger Logger { get; }

    public PdfEmbedding(IConfiguration tenantConfiguration, ILogger logger)
    {
        TenantConfiguration = tenantConfiguration;
        Logger = logger;
    }

    public async Task<List<DocumentChunk>> GetChunksAsync(string url, Stream? stream, Dictionary<string, string> properties)
    {
        Logger.Log(LogLevel.None, "PdfEmbedding.GetChunk(" + url + ")");
        var result = new List<DocumentChunk>();
        var path = Utilities.ExtractPathFromUrl(url: url, includeQueryString: false);

        // When the stream is null and the url is not HTTP, the stream stays null and PdfReader
        // below opens the url as a local file path. HTTP sources are downloaded fully into memory
        // first.
        if (stream == null && url.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
        {
            stream = new MemoryStream(await Utilities.DownloadFileAsByteArrayAsync(url));
        }

        using var reader = stream == null ? new PdfReader(url) : new PdfReader(stream);

        var (title, tenantId, siteId, entityId) = Utilities.ProcessPath(path);
        // A TextVector is built on every call, so the tenant's embedding configuration is checked
        // again for each document. A missing setting throws before any page is read.
        var vectorService = new TextVector(TenantConfiguration, tenantId, Logger);

        using (var pdfDoc = new PdfDocument(reader))
        {
            int numberOfPages = pdfDoc.GetNumberOfPages();

            // iText numbers pages from 1, and the same number is stored as the chunk's page.
            // Vectors are requested one page at a time, so a 20-page file makes 20 embedding calls
            // in sequence.
            for (int pageNumber = 1; pageNumber <= numberOfPages; pageNumber++)
            {
                var page = pdfDoc.GetPage(pageNumber);


                // A page with no extractable text still yields a chunk, which holds only the
                // metadata lines.
                var currentPageTextWithoutProperties = PdfTextExtractor.GetTextFromPage(page);
                var pageText = Utilities.AppendPropertiesToPageText(currentPageTextWithoutProperties, properties);

                var contentVector = await vectorService.GetVector(pageText);

                result.Add(new DocumentChunk(
                  tenantId: tenantId
                  , docTitle: title
                  , docPath: path
                  , page: pageNumber
                  , contents: pageText
                  , contentVector: contentVector
                  , siteId: siteId
                  , entityId: entityId
                  ));
            }
        }
        

        // Every page adds a chunk, so this is reached only when the document reports zero pages.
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

    public Task<DocumentChunk> GetTextChunksAsync(string text, string tenantId)
    {
        throw new NotSupportedException();
    }

    public string[] GetAzureDocumentIntelligence()
    {
        throw new NotSupportedException();
    }
}
