/*
 * Picks and runs the embedding service for a file from its type and the tenant's Document
 * Intelligence settings. Either constructor obtains the tenant configuration, reads the Document
 * Intelligence section and records whether text embedding is configured. GetChunksAsync rewinds
 * the caller's stream and hands it to the service that GetEmbedSvc chooses: the Document
 * Intelligence route when that feature is enabled and lists the type, otherwise a format-specific
 * default such as PDF, Word, PowerPoint, text or Whisper.
 */
using Zenlatro.Ai.Common.Configuration;
using Zenlatro.Ai.Common.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Configuration;

namespace Zenlatro.Ai.Embedding
{
    public class Embedding : IEmbedding
    {
        private readonly AzureDocumentIntelligence? _docIntelligence;
        private readonly ILogger _logger;
        private readonly IConfiguration _tenantconfiguration;
        /// <summary>
        /// Set from configuration in both constructors; the public setter lets a caller change it
        /// afterwards.
        /// </summary>
        public bool IsTextEmbeddingConfigured { get; set; }
        public Embedding(ILogger logger, IConfiguration tenantconfiguration)
        {
            // A null logger is replaced with NullLogger, so later logging needs no null check.
            _logger = logger ?? NullLogger.Instance;
            _tenantconfiguration = tenantconfiguration;
            _docIntelligence = TenantServices.GetDocumentIntelligenceService(_tenantconfiguration);
            IsTextEmbeddingConfigured = TenantServices.ValidateTextEmbeddingConfigured(_tenantconfiguration);
        }
        public Embedding(ILogger logger, string tenantId)
        {
            _logger = logger ?? NullLogger.Instance;
            // Loads the tenant's configuration by id instead of receiving it; everything else
            // matches the other constructor.
            _tenantconfiguration = new TenantConfigurationProvider(tenantId).GetTenantConfiguration();
            _docIntelligence = TenantServices.GetDocumentIntelligenceService(_tenantconfiguration);
            IsTextEmbeddingConfigured = TenantServices.ValidateTextEmbeddingConfigured(_tenantconfiguration);
        }

        public async Task<List<DocumentChunk>> GetChunksAsync(string filePath, Stream stream, Dictionary<string, string> properties)
        {
            // Rewinds a stream the caller may already have read, so the chosen service starts at
            // the beginning of the file; a null stream passes through unchanged, and a
            // non-seekable stream at a nonzero position throws NotSupportedException.
            if (stream != null && stream.Position != 0)
            {
                stream.Position = 0;
            }
            var embedService = GetEmbedSvc(Utilities.GetFileType(filePath));
            return await embedService.GetChunksAsync(filePath, stream, properties);
        }
        public async Task<DocumentChunk> GetTextChunksAsync(string text, string tenantId)
        {
            // A new TextEmbedding is created on each call; this path does not depend on the
            // Document Intelligence settings.
            var embedService = new TextEmbedding(_logger, _tenantconfiguration);
            return await embedService.GetTextChunksAsync(text, tenantId);
        }
        public string[] GetAzureDocumentIntelligence()
        {
            // Reads the configuration again rather than the cached field, and returns an empty
            // array when the section or its Extensions list is absent.
            return TenantServices.GetDocumentIntelligenceService(_tenantconfiguration)?.Extensions ?? Array.Empty<string>();
        }
        private IEmbedding GetEmbedSvc(string fileType)
        {
            // Both checks apply even when Document Intelligence is disabled, so a tenant without
            // this section or its Extensions list cannot embed any file type through this class.
            if (_docIntelligence == null)
            {
                _logger.LogError("EmbeddingConfiguration or AzureDocumentIntelligence is not configured.");
                throw new ConfigurationErrorsException("EmbeddingConfiguration or AzureDocumentIntelligence is not configured.");
            }
            if (_docIntelligence.Extensions == null)
            {
                _logger.LogError("AzureDocumentIntelligence -> Extensions are not configured.");
                throw new ConfigurationErrorsException("AzureDocumentIntelligence -> Extensions are not configured.");
            }
            // E.g. with Enabled true and Extensions containing pdf but not docx, a pdf goes to
            // DocumentIntelligenceEmbedding and a docx to WordEmbedding. The switches match only
            // lowercase type names without a leading dot.
            return (_docIntelligence.Enabled && _docIntelligence.Extensions.Contains(fileType))
                 ? GetDocumentIntelligenceEmbed(fileType)
                 : GetDefaultEmbed(fileType);
        }
        /// <summary>
        /// Some types still resolve elsewhere: txt and csv go to the default text service and the
        /// audio and video types to WhisperEmbedding. Any type missing from this switch throws
        /// NotSupportedException, even when it is listed in Extensions.
        /// </summary>
        private IEmbedding GetDocumentIntelligenceEmbed(string fileType)
        {
            switch (fileType)
            {
                case "pdf":
                case "docx":
                case "doc":
                case "pptx":
                case "jpeg":
                case "jpg":
                case "png":
                case "gif":
                case "tiff":
                case "xlsx":
                case "xls":
                    return new DocumentIntelligenceEmbedding(_logger, _tenantconfiguration);
                case "txt":
                case "csv":
                    return GetDefaultEmbed(fileType);
                case "flac":
                case "mp3":
                case "mp4":
                case "mpeg":
                case "mpga":
                case "m4a":
                case "ogg":
                case "wav":
                case "webm":
                    return new WhisperEmbedding(_logger, _tenantconfiguration, fileType);
                default:
                    throw new NotSupportedException("File type not supported.");

            }
        }
        /// <summary>
        /// With no Document Intelligence route there is no handler here for images, xls or xlsx, so
        /// those types throw NotSupportedException.
        /// </summary>
        private IEmbedding GetDefaultEmbed(string fileType)
        {
            switch (fileType)
            {
                case "pdf":
                    return new PdfEmbedding(_tenantconfiguration, _logger);
                case "docx":
                case "doc":
                    return new WordEmbedding(_logger, _tenantconfiguration);
                case "pptx":
                    return new PowerPointEmbedding(_logger, _tenantconfiguration);
                case "txt":
                case "csv":
                    return new TextEmbedding(_logger, _tenantconfiguration);
                case "flac":
                case "mp3":
                case "mp4":
                case "mpeg":
                case "mpga":
                case "m4a":
                case "ogg":
                case "wav":
                case "webm":
                    return new WhisperEmbedding(_logger, _tenantconfiguration, fileType);
                default:
                    throw new NotSupportedException("File type not supported.");

            }
        }
    }
}
