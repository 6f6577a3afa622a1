using System.Text;
using Zenlatro.Ai.Common.Configuration;
using Zenlatro.Ai.Common.Interfaces;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Zenlatro.Ai.Embedding
{
    /// <summary>
    /// Provides functionality for converting Word documents into text document chunks for further processing such as
    /// vectorization or indexing.
    /// </summary>
    /// <remarks>The WordEmbedding class extracts the paragraph text of Word (.docx) documents, either from a
    /// given stream or downloaded from a given URL. Paragraphs are aggregated into chunks of a configured size, and
    /// each chunk is vectorized for downstream use cases such as semantic search or AI ingestion. If the document
    /// contains no paragraphs, a single chunk built from the document title is returned.</remarks>
    public class WordEmbedding(ILogger logger, IConfiguration tenantConfiguration) : IEmbedding
    {
        /// <summary>
        /// Read once per instance, so every document chunked by this object uses the same paragraph
        /// count.
        /// </summary>
        private readonly Common.Configuration.ChunkSize _chunkSize = TenantServices.GetChunkSize(tenantConfiguration);

        public async Task<List<DocumentChunk>> GetChunksAsync(string url, Stream stream, Dictionary<string, string> properties)
        {
            logger.Log(LogLevel.None, $"WordEmbedding.GetChunk({url})");

            var result = new List<DocumentChunk>();
            var currentChunk = new StringBuilder();

            // Parsed even when a stream is given, so url must always be a valid absolute URL.
            var path = Utilities.ExtractPathFromUrl(url);
            var (title, tenantId, siteId, entityId) = Utilities.ProcessPath(path);

            var vectorService = new TextVector(tenantConfiguration, tenantId, logger);
            stream ??= await Utilities.DownloadFileAsStreamAsync(url);

            using var doc = WordprocessingDocument.Open(stream, false);

            // Get all paragraphs from the document body.
            var paragraphs = doc.MainDocumentPart.Document.Body.Elements<Paragraph>();

            var paragraphCount = 0;
            var pageNumber = 1;

            // Define an asynchronous local function to add a chunk.
            async Task FlushChunk()
            {
                var content = Utilities.AppendPropertiesToPageText(currentChunk.ToString(), properties, true);
                var contentVector = await vectorService.GetVector(content);
                result.Add(new DocumentChunk(tenantId, title, path, pageNumber++, content, contentVector,siteId,entityId));
                currentChunk.Clear();
                // Reset so the next chunk does not begin with a newline.
                paragraphCount = 0;
            }

            // Elements yields only direct children of the body, so paragraphs inside tables are
            // not chunked.
            foreach (var paragraph in paragraphs)
            {
                if (paragraphCount > 0)
                {
                    currentChunk.Append("\n");
                }
                // Empty paragraphs still count, so a body of only empty paragraphs yields blank
                // chunks, not the title chunk.
                currentChunk.Append(paragraph.InnerText);
                paragraphCount++;

                // Zero or a negative size never matches, which leaves all text to the trailing
                // flush. Example: 7 paragraphs at size 3 give chunks of 3, 3 and 1 on pages 1, 2
                // and 3.
                if (paragraphCount == _chunkSize.ParagraphsPerPage)
                {
                    await FlushChunk();
                }
            }

            // If there are extra paragraphs not added into a chunk, add them now.
            if (paragraphCount > 0)
            {
                await FlushChunk();
            }

            // If no chunk was produced, add a single chunk built from the title.
            if (result.Count == 0)
            {
                var content = Utilities.AppendPropertiesToPageText(title, properties, true);
                var contentVector = await vectorService.GetVector(content);
                result.Add(new DocumentChunk(tenantId, title, path, 1, content, contentVector,siteId,entityId));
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
}
