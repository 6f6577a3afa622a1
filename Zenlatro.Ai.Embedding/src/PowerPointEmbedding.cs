/*
 * Turns a PowerPoint presentation into embedded chunks, one per slide part. It handles the source,
 * parses the path and falls back to the title in the same way as the PDF embedder. Each slide's
 * text is gathered from its DrawingML paragraphs and prefixed with the meta_ properties for the
 * vector request. The stored page number counts slides in the order SlideParts enumerates them. A
 * document without a presentation part returns an empty list at once.
 */
using System.Text;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Zenlatro.Ai.Common.Interfaces;
using A = DocumentFormat.OpenXml.Drawing;

namespace Zenlatro.Ai.Embedding;

public class PowerPointEmbedding : IEmbedding
{
    private ILogger Logger { get; }

    private IConfiguration TenantConfiguration { get; }

    public PowerPointEmbedding(ILogger logger, IConfiguration tenantConfiguration)
    {
        Logger = logger;
        TenantConfiguration = tenantConfiguration;
    }

    public async Task<List<DocumentChunk>> GetChunksAsync(string url, Stream? stream, Dictionary<string, string> properties)
    {
        Logger.Log(LogLevel.None, "PowerPointEmbedding.GetChunk(" + url + ")");
        var result = new List<DocumentChunk>();
        var path = Utilities.ExtractPathFromUrl(url: url, includeQueryString: false);

        if (stream == null && url.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
        {
            stream = new MemoryStream(await Utilities.DownloadFileAsByteArrayAsync(url));
        }

        var (title, tenantId, siteId, entityId) = Utilities.ProcessPath(path);
        var vectorService = new TextVector(TenantConfiguration, tenantId, Logger);

        // The document is opened read-only. With no stream, the url is treated as a local file
        // path.
        using (PresentationDocument presentationDocument = stream == null ? PresentationDocument.Open(url, false) : PresentationDocument.Open(stream, false))
        {
            PresentationPart? presentationPart = presentationDocument.PresentationPart;
            if (presentationPart?.Presentation is null)
            {
                // This early return skips the title fallback below, so it is the only way this
                // method returns an empty list.
                return result;
            }

            // The counter starts at 1 and increases once per enumerated slide part, whatever the
            // slide's position in the deck.
            var pageNumber = 1;
            foreach (SlidePart slidePart in presentationPart.SlideParts)
            {
                var content = Utilities.AppendPropertiesToPageText(GetSlideText(slidePart), properties);
                var contentVector = await vectorService.GetVector(content);

                result.Add(new DocumentChunk(
                   tenantId: tenantId
                   , docTitle: title
                   , docPath: path
                   , page: pageNumber
                   , contents: GetSlideText(slidePart)
                   , contentVector: contentVector
                   , siteId: siteId
                   , entityId: entityId
                   ));  

                pageNumber++;   
            }
        }

        // Reached when the presentation part contains no slide parts. The chunk is then built from
        // the title plus metadata.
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
    /// Collects the InnerText of every DrawingML paragraph in the slide, in document order, one
    /// paragraph per line. Text in shapes and tables is included. Speaker notes are kept in a
    /// separate part and are left out. A slide with no paragraphs gives an empty string.
    /// </summary>
    private static string GetSlideText(SlidePart slidePart)
    {
        var texts = new StringBuilder();

        foreach (var paragraph in slidePart.Slide.Descendants<Paragraph>())
        {
            texts.AppendLine(paragraph.InnerText);
        }

        return texts.ToString();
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
