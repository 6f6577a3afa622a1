/*
 * Turns a document stored at an https URL into searchable chunks. It downloads the bytes, sends
 * them to the Document Intelligence prebuilt-layout model, and builds one embedded DocumentChunk
 * per page, paragraph group, handwritten style or table. ProcessContentAsync tries those four
 * views in order and keeps the first that yields anything, and the Build*Text helpers flatten each
 * view into text with the caller's properties appended. For .docx, .pptx and .xlsx files the same
 * downloaded bytes are also opened as a zip, and each embedded image is analyzed on its own, with
 * its chunks appended to the shared list by CreateChunksFromAnalyzeResult. A title-only chunk is
 * added when nothing else is found, so every successful call returns at least one chunk.
 */
using Zenlatro.Ai.Common.Configuration;
using Zenlatro.Ai.Common.Interfaces;
using Azure;
using Azure.AI.DocumentIntelligence;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Configuration;
using System.Text;

namespace Zenlatro.Ai.Embedding
{
    public class DocumentIntelligenceEmbedding : IEmbedding
    {
        private readonly ILogger _logger;
        private readonly IConfiguration _tenantconfiguration;
        /// <summary>
        /// Read once per instance; within this class only ParagraphsPerPage is used, as the group
        /// size for paragraph chunks.
        /// </summary>
        private readonly ChunkSize _chunkSize;
        /// <summary>
        /// Null when the tenant has no Document Intelligence settings; construction does not check
        /// it, and GetChunksAsync rejects null before doing any work.
        /// </summary>
        private readonly AzureDocumentIntelligence? _docIntelligence;
        /// <summary>
        /// Case-insensitive set, so ".DOCX" would also match; the extension is lowercased before
        /// lookup in any case.
        /// </summary>
        private readonly HashSet<string> OpenXmlExtension = new(StringComparer.OrdinalIgnoreCase) { ".docx", ".pptx", ".xlsx" };
        /// <summary>
        /// Image formats that are sent on to analysis when found inside an OpenXML media folder; an
        /// entry with any other extension is logged and skipped.
        /// </summary>
        private readonly HashSet<string> SupportedImageExt = new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".gif", ".tiff", ".tif", ".bmp", ".webp" };
        public DocumentIntelligenceEmbedding(ILogger logger, IConfiguration tenantConfiguration)
        {
            _logger = logger;
            _tenantconfiguration = tenantConfiguration;
            _chunkSize = TenantServices.GetChunkSize(_tenantconfiguration);
            _docIntelligence = TenantServices.GetDocumentIntelligenceService(_tenantconfiguration);
        }

        /// <summary>
        /// Rebuilt on every GetChunksAsync call from the current endpoint and key, then shared by
        /// the document analysis and the image loop within that call.
        /// </summary>
        private DocumentIntelligenceClient? _client;

        public async Task<List<DocumentChunk>> GetChunksAsync(string url, Stream stream, Dictionary<string, string> properties)
        {
            // Both checks run before the client is built, so a misconfigured tenant fails with a
            // distinct exception type: ConfigurationErrorsException when the section is absent,
            // InvalidOperationException when the endpoint or key is blank.
            if (_docIntelligence == null)
            {
                _logger.LogError("DocumentIntelligenceService is not configured.");
                throw new ConfigurationErrorsException("DocumentIntelligenceService is not configured.");
            }
            if (string.IsNullOrWhiteSpace(_docIntelligence.Endpoint) ||
             string.IsNullOrWhiteSpace(_docIntelligence.ApiKey))
            {
                _logger.LogError("AzureDocumentIntelligence endpoint or key is missing.");
                throw new InvalidOperationException("AzureDocumentIntelligence endpoint or key is missing.");
            }

            _client = new DocumentIntelligenceClient(new Uri(_docIntelligence.Endpoint), new AzureKeyCredential(_docIntelligence.ApiKey));

            // Must come before new Uri below, so a non-https string is rejected with
            // ArgumentException before any download is attempted.
            ValidateFilePath(url);

            var uri = new Uri(url);
            string extension = Path.GetExtension(uri.AbsolutePath)?.ToLowerInvariant();

            // Prepare vector service and metadata
            string path = Utilities.ExtractPathFromUrl(url);
            // tenantId selects the vector service settings and, with siteId and entityId, is
            // stamped on every chunk; path is passed as the parentId of every chunk.
            var (title, tenantId, siteId, entityId) = Utilities.ProcessPath(path);
            var vectorService = new TextVector(_tenantconfiguration, tenantId, _logger);
            List<DocumentChunk> allChunks = new List<DocumentChunk>();

            // Download once and reuse stream
            using (var memoryStream = await Zenlatro.Ai.Common.Storage.BlobHelpers.DownloadToMemoryStreamAsync(new Uri(url)))
            {
                // ToArray copies the whole buffer whatever the stream position, so the same
                // memoryStream can still be opened as a zip afterwards.
                byte[] bytes = memoryStream.ToArray();
                var analyzeOptions = new AnalyzeDocumentOptions("prebuilt-layout", BinaryData.FromBytes(bytes));
                // WaitUntil.Completed makes the await return only after the service finishes the
                // analysis, so operation.Value is ready on the next line.
                Operation<AnalyzeResult> operation = await _client.AnalyzeDocumentAsync(WaitUntil.Completed, analyzeOptions);
                AnalyzeResult analyzedResult = operation.Value;
                // Document chunks are created first; image chunks from the media loop are appended
                // to this same list and numbered after them.
                allChunks = await ProcessContentAsync(analyzedResult, properties, vectorService, title, path, tenantId, siteId, entityId);

                // Additional image analysis
                if (OpenXmlExtension.Contains(extension))
                {
                    // leaveOpen keeps memoryStream alive after the archive is disposed, because
                    // the outer using owns and disposes it.
                    using (var archive = new System.IO.Compression.ZipArchive(memoryStream, System.IO.Compression.ZipArchiveMode.Read, leaveOpen: true))
                    {
                        // Each package keeps embedded pictures under its own folder; e.g. a .pptx
                        // reads entries starting with ppt/media/. Anything that is not .docx or
                        // .pptx falls to xl/media/, which is reached only for .xlsx.
                        string mediaPrefix = extension == ".docx"
                            ? "word/media/"
                            : extension == ".pptx" ? "ppt/media/" : "xl/media/";
                        var mediaEntries = archive.Entries.Where(e => e.FullName.StartsWith(mediaPrefix, StringComparison.OrdinalIgnoreCase)).ToList();
                        foreach (var media in mediaEntries)
                        {
                            // An entry with no extension gets an empty string, which is not in the
                            // set, so it is skipped.
                            string mediaExt = Path.GetExtension(media.Name)?.ToLowerInvariant() ?? string.Empty;
                            if (!SupportedImageExt.Contains(mediaExt))
                            {
                                _logger.LogInformation($"Skipping unsupported media format '{media.FullName}' (extension '{mediaExt}') in {extension}.");
                                continue;
                            }
                            // media.Open() returns a non-seekable forward-only stream; copy to MemoryStream
                            using (var imgStream = media.Open())
                            using (var msImg = new MemoryStream())
                            {
                                // The whole image is buffered before analysis, so each picture is
                                // held in memory twice, once in msImg and once in imgBytes.
                                await imgStream.CopyToAsync(msImg);
                                msImg.Seek(0, SeekOrigin.Begin);
                                byte[] imgBytes = msImg.ToArray();
                                try
                                {
                                    var imgAnalyzeOptions = new AnalyzeDocumentOptions("prebuilt-layout", BinaryData.FromBytes(imgBytes));
                                    Operation<AnalyzeResult> imgOperation = await _client.AnalyzeDocumentAsync(WaitUntil.Completed, imgAnalyzeOptions);
                                    AnalyzeResult imgAnalyzeResult = imgOperation.Value;
                                    // Unlike ProcessContentAsync, this appends straight into
                                    // allChunks and numbers the image's chunks after those already
                                    // present.
                                    await CreateChunksFromAnalyzeResult(imgAnalyzeResult, properties, vectorService, title, path, tenantId, siteId, entityId, allChunks);
                                }
                                catch (Exception exImg)
                                {
                                    // Log and continue with the next image so one failure doesn't stop the rest
                                    _logger.LogWarning(exImg, "Failed to analyze image '" + media.FullName + "': " + exImg.Message);
                                    continue;
                                }
                            }
                        }
                    }
                }
                // Fallback: ensure at least one chunk (title-only) exists so that search index has at least 1 record.
                if (allChunks.Count() == 0)
                {
                    // The chunk text is the title with the properties appended, numbered page 1,
                    // so the record still carries the title and metadata.
                    string content = Utilities.AppendPropertiesToPageText(title, properties);

                    float[] contentVector = await vectorService.GetVector(content);
                    allChunks.Add(new DocumentChunk(tenantId, title, path, 1, content, contentVector, siteId, entityId));
                }
                return allChunks;
            }
        }

        /// <summary>
        /// In this implementation it always throws NotSupportedException; the Embedding class
        /// answers this from tenant configuration.
        /// </summary>
        public string[] GetAzureDocumentIntelligence()
        { throw new NotSupportedException(); }

        /// <summary>
        /// Always throws NotSupportedException here; Embedding routes plain text to TextEmbedding
        /// instead.
        /// </summary>
        public Task<DocumentChunk> GetTextChunksAsync(string text, string tenantId)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Later views are tried only when every earlier one produced zero chunks, so the result
        /// never mixes views; e.g. a document whose pages have lines and that also has tables
        /// yields only page chunks.
        /// </summary>
        private async Task<List<DocumentChunk>> ProcessContentAsync(AnalyzeResult analyzedResult, Dictionary<string, string> properties, IVector textVector, string title, string parentId, string tenantId, string siteId, string entityId)
        {
            List<DocumentChunk> result = new List<DocumentChunk>();

            result.AddRange(await ProcessPagesAsync(analyzedResult, properties, textVector, title, parentId, tenantId, siteId, entityId));

            if (result.Count == 0)
            {
                result.AddRange(await ProcessParagraphsAsync(analyzedResult, properties, textVector, title, parentId, tenantId, siteId, entityId));
            }

            if (result.Count == 0)
            {
                result.AddRange(await ProcessHandwrittenAsync(analyzedResult, properties, textVector, title, parentId, tenantId, siteId, entityId));
            }

            if (result.Count == 0)
            {
                result.AddRange(await ProcessTableAsync(analyzedResult, properties, textVector, title, parentId, tenantId, siteId, entityId));
            }

            return result;
        }
        private void ValidateFilePath(string filePath)
        {
            if (!filePath.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
            {
                _logger.LogError("Invalid file path: " + filePath + ". File path must begin with https://");
                throw new ArgumentException("File path must begin with https://");
            }
        }
        /// <summary>
        /// Pages with no lines are skipped and the chunk number comes from the analyzer's
        /// PageNumber, so numbers can have gaps; e.g. text on pages 1 and 3 only gives chunks
        /// numbered 1 and 3.
        /// </summary>
        private async Task<List<DocumentChunk>> ProcessPagesAsync(AnalyzeResult analyzedResult, Dictionary<string, string> properties, IVector textVector, string title, string parentId, string tenantId, string siteId, string entityId)
        {
            List<DocumentChunk> result = new List<DocumentChunk>();

            foreach (DocumentPage page in analyzedResult.Pages)
            {
                if (page.Lines.Count == 0)
                {
                    continue;
                }

                _logger.LogInformation($"Document Page {page.PageNumber} has {page.Lines.Count} line(s), {page.Words.Count} word(s), and {page.SelectionMarks.Count} selection mark(s).");

                string pageText = BuildTextFromLines(page.Lines, properties);

                float[] contentVector = await textVector.GetVector(pageText);
                result.Add(new DocumentChunk(tenantId, title, parentId, page.PageNumber, pageText, contentVector, siteId, entityId));
            }

            return result;
        }
        /// <summary>
        /// Groups paragraphs into chunks of ParagraphsPerPage, one paragraph per line as "Role:
        /// Content". E.g. with a group size of 3 and 7 paragraphs, chunks 1 and 2 hold three each
        /// and chunk 3 holds the last one. A group size of zero or less never equals the count, so
        /// all paragraphs land in one trailing chunk.
        /// </summary>
        private async Task<List<DocumentChunk>> ProcessParagraphsAsync(AnalyzeResult analyzedResult, Dictionary<string, string> properties, IVector textVector, string title, string parentId, string tenantId, string siteId, string entityId)
        {
            _logger.LogInformation("Processing paragraphs...");
            List<DocumentChunk> result = new List<DocumentChunk>();
            int paragraphCount = 0;
            int pageNumber = 1;
            StringBuilder currentChunk = new StringBuilder();

            foreach (DocumentParagraph paragraph in analyzedResult.Paragraphs)
            {
                if (paragraphCount > 0)
                {
                    currentChunk.Append("\n");
                }
                // A paragraph with a null Role is written as ": text", because null formats as an
                // empty string.
                currentChunk.Append($"{paragraph.Role}: {paragraph.Content}");
                paragraphCount++;

                if (paragraphCount == _chunkSize.ParagraphsPerPage)
                {
                    string content = Utilities.AppendPropertiesToPageText(currentChunk.ToString(), properties);
                    float[] contentVector = await textVector.GetVector(content);
                    result.Add(new DocumentChunk(tenantId, title, parentId, pageNumber++, content, contentVector, siteId, entityId));
                    currentChunk.Clear();
                    paragraphCount = 0;
                }
            }

            // Flushes a group that did not fill up; with no paragraphs at all nothing is added and
            // the list stays empty.
            if (paragraphCount > 0)
            {
                string content = Utilities.AppendPropertiesToPageText(currentChunk.ToString(), properties);
                float[] contentVector = await textVector.GetVector(content);
                result.Add(new DocumentChunk(tenantId, title, parentId, pageNumber++, content, contentVector, siteId, entityId));
            }

            return result;
        }
        /// <summary>
        /// One chunk per handwritten style whose confidence is above 0.8, numbered 1, 2, ... in
        /// style order; a style at exactly 0.8, or with IsHandwritten null, is ignored.
        /// </summary>
        private async Task<List<DocumentChunk>> ProcessHandwrittenAsync(AnalyzeResult analyzedResult, Dictionary<string, string> properties, IVector textVector, string title, string parentId, string tenantId, string siteId, string entityId)
        {
            _logger.LogInformation("Processing handwritten content...");
            List<DocumentChunk> result = new List<DocumentChunk>();
            int pageIndex = 0;

            foreach (DocumentStyle style in analyzedResult.Styles)
            {
                if (style.IsHandwritten == true && style.Confidence > 0.8)
                {
                    // Style spans index into the full analyzed Content, so each span's text is cut
                    // from that string rather than from a page.
                    string pageText = BuildHandwrittenText(analyzedResult.Content, style.Spans, properties);
                    float[] contentVector = await textVector.GetVector(pageText);
                    result.Add(new DocumentChunk(tenantId, title, parentId, ++pageIndex, pageText, contentVector, siteId, entityId));
                }
            }

            return result;
        }
        /// <summary>
        /// One chunk per table, numbered by table order rather than by the page the table sits on.
        /// </summary>
        private async Task<List<DocumentChunk>> ProcessTableAsync(AnalyzeResult analyzedResult, Dictionary<string, string> properties, IVector textVector, string title, string parentId, string tenantId, string siteId, string entityId)
        {
            _logger.LogInformation("Processing tables...");
            List<DocumentChunk> result = new List<DocumentChunk>();
            int pageIndex = 0;

            foreach (DocumentTable table in analyzedResult.Tables)
            {
                // pageIndex + 1 is the number this table's chunk receives below.
                _logger.LogInformation($"Table {pageIndex + 1} has {table.RowCount} rows and {table.ColumnCount} columns.");
                string pageText = BuildTableText(table, properties);
                float[] contentVector = await textVector.GetVector(pageText);
                result.Add(new DocumentChunk(tenantId, title, parentId, ++pageIndex, pageText, contentVector, siteId, entityId));
            }

            return result;
        }
        /// <summary>
        /// Each line is written on its own line, and the properties are appended once, at the end
        /// of the page text.
        /// </summary>
        private static string BuildTextFromLines(IEnumerable<DocumentLine> lines, Dictionary<string, string> properties)
        {
            StringBuilder text = new StringBuilder();
            foreach (DocumentLine line in lines)
            {
                text.AppendLine(line.Content);
            }

            return Utilities.AppendPropertiesToPageText(text.ToString(), properties);
        }
        /// <summary>
        /// Each span's Offset and Length must lie within content, or Substring throws
        /// ArgumentOutOfRangeException and the whole GetChunksAsync call fails.
        /// </summary>
        private static string BuildHandwrittenText(string content, IEnumerable<DocumentSpan> spans, Dictionary<string, string> properties)
        {
            StringBuilder text = new StringBuilder();
            foreach (DocumentSpan span in spans)
            {
                text.AppendLine(content.Substring(span.Offset, span.Length));
            }

            return Utilities.AppendPropertiesToPageText(text.ToString(), properties);
        }
        /// <summary>
        /// Cells are written one per line in the order the analyzer lists them, so the row and
        /// column structure is not kept in the text.
        /// </summary>
        private static string BuildTableText(DocumentTable table, Dictionary<string, string> properties)
        {
            StringBuilder text = new StringBuilder();
            foreach (DocumentTableCell cell in table.Cells)
            {
                text.AppendLine(cell.Content);
            }

            return Utilities.AppendPropertiesToPageText(text.ToString(), properties);
        }

        /// <summary>
        /// Same four-step fallback as ProcessContentAsync, applied to one embedded image, appending
        /// into the shared list and numbering each chunk allChunks.Count + 1. The early returns
        /// test the whole list, which already holds the document's chunks, so once any chunk exists
        /// only page-line chunks are taken from an image; e.g. after 4 document chunks, an image
        /// with two text pages adds chunks 5 and 6.
        /// </summary>
        private async Task CreateChunksFromAnalyzeResult(AnalyzeResult analyzedResult, Dictionary<string, string> properties, IVector textVector, string title, string parentId, string tenantId, string siteId, string entityId, List<DocumentChunk> allChunks)
        {
            foreach (DocumentPage page in analyzedResult.Pages)
            {
                if (page.Lines.Count == 0) continue;
                string pageText = BuildTextFromLines(page.Lines, properties);
                float[] contentVector = await textVector.GetVector(pageText);
                allChunks.Add(new DocumentChunk(tenantId, title, parentId, allChunks.Count + 1, pageText, contentVector, siteId, entityId));
            }
            if (allChunks.Count > 0) return;
            // paragraphs
            int paragraphCount = 0;
            var currentChunk = new System.Text.StringBuilder();
            foreach (DocumentParagraph paragraph in analyzedResult.Paragraphs)
            {
                if (paragraphCount > 0) currentChunk.Append("\n");
                currentChunk.Append($"{paragraph.Role}: {paragraph.Content}");
                paragraphCount++;
                if (paragraphCount == _chunkSize.ParagraphsPerPage)
                {
                    string content = Utilities.AppendPropertiesToPageText(currentChunk.ToString(), properties);
                    float[] contentVector = await textVector.GetVector(content);
                    allChunks.Add(new DocumentChunk(tenantId, title, parentId, allChunks.Count + 1, content, contentVector, siteId, entityId));
                    currentChunk.Clear();
                    paragraphCount = 0;
                }
            }
            if (paragraphCount > 0)
            {
                string content = Utilities.AppendPropertiesToPageText(currentChunk.ToString(), properties);
                float[] contentVector = await textVector.GetVector(content);
                allChunks.Add(new DocumentChunk(tenantId, title, parentId, allChunks.Count + 1, content, contentVector, siteId, entityId));
            }
            if (allChunks.Count > 0) return;
            // handwritten
            foreach (DocumentStyle style in analyzedResult.Styles)
            {
                if (style.IsHandwritten == true && style.Confidence > 0.8)
                {
                    string pageText = BuildHandwrittenText(analyzedResult.Content, style.Spans, properties);
                    float[] contentVector = await textVector.GetVector(pageText);
                    allChunks.Add(new DocumentChunk(tenantId, title, parentId, allChunks.Count + 1, pageText, contentVector, siteId, entityId));
                }
            }
            if (allChunks.Count > 0) return;
            // tables
            foreach (DocumentTable table in analyzedResult.Tables)
            {
                string pageText = BuildTableText(table, properties);
                float[] contentVector = await textVector.GetVector(pageText);
                allChunks.Add(new DocumentChunk(tenantId, title, parentId, allChunks.Count + 1, pageText, contentVector, siteId, entityId));
            }
        }
    }
}
