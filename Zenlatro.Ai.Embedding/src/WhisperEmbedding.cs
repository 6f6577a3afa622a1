/*
 * Turns an audio file into one embedded chunk by transcribing it with an Azure OpenAI Whisper
 * deployment and embedding the transcript. The constructor resolves the tenant's audio embedding
 * type and the matching service, checks the endpoint, key and deployment, and builds the
 * AudioClient once. GetChunksAsync reads the source fully into memory and transcribes it. It then
 * puts the meta_ properties before the transcript and gets the vector from a TextVector created
 * for that call. The file type passed to the constructor is sent as the extension of the uploaded
 * file name.
 */
using System.ClientModel;
using System.Configuration;
using Zenlatro.Ai.Common.Configuration;
using Azure.AI.OpenAI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using OpenAI.Audio;
using Zenlatro.Ai.Common.Interfaces;

namespace Zenlatro.Ai.Embedding;

public class WhisperEmbedding : IEmbedding
{
    private readonly AzureOpenAiWhisper _aiWhisper;

    private readonly ILogger _logger;

    private readonly AzureOpenAIClient _openAiClient;

    private readonly IConfiguration _tenantConfiguration;

    private readonly AudioClient _audioClient;

    private readonly EmbeddingConfiguration _embeddingConfiguration;

    private readonly string _fileType;

    /// <exception cref="ConfigurationErrorsException"></exception>
    /// <exception cref="System.InvalidOperationException"></exception>
    public WhisperEmbedding(ILogger logger, IConfiguration tenantConfiguration, string fileType)
    {
        _logger = logger;
        _tenantConfiguration = tenantConfiguration;
        _fileType = fileType;

        _embeddingConfiguration = TenantServices.GetEmbeddingConfiguration(_tenantConfiguration);

        // A missing configuration, audio embedding type or service throws
        // ConfigurationErrorsException without logging. A missing endpoint, key or deployment name
        // is logged and throws InvalidOperationException.
        if (_embeddingConfiguration == null)
        {
            throw new ConfigurationErrorsException("EmbeddingConfiguration is not configured.");
        }

        if (string.IsNullOrEmpty(_embeddingConfiguration.AudioEmbeddingType)) throw new ConfigurationErrorsException("AudioEmbeddingType is not configured.");

        _aiWhisper = TenantServices.GetAzureOpenAiWhisperService(_tenantConfiguration, _embeddingConfiguration.AudioEmbeddingType);

        if (_aiWhisper == null)
        {
            throw new ConfigurationErrorsException(_embeddingConfiguration.AudioEmbeddingType + " is not configured.");
        }

        if (string.IsNullOrWhiteSpace(_aiWhisper.Endpoint) ||
            string.IsNullOrWhiteSpace(_aiWhisper.ApiKey))
        {
            _logger.LogError(_embeddingConfiguration.AudioEmbeddingType + " endpoint or API key is missing.");
            throw new System.InvalidOperationException(_embeddingConfiguration.AudioEmbeddingType + " credentials are not configured for the tenant.");
        }

        var deploymentName = _aiWhisper.Deployment;

        if (string.IsNullOrWhiteSpace(deploymentName))
        {
            _logger.LogError(_embeddingConfiguration.AudioEmbeddingType + " embedding deployment is not configured.");
            throw new System.InvalidOperationException(_embeddingConfiguration.AudioEmbeddingType + " embedding deployment name is not configured for the tenant.");
        }

        // This client is kept only to create the AudioClient below.
        _openAiClient = new AzureOpenAIClient(
            new Uri(_aiWhisper.Endpoint),
            new ApiKeyCredential(_aiWhisper.ApiKey)
        );

        _audioClient = _openAiClient.GetAudioClient(_aiWhisper.Deployment);
    }


    /// <summary>
    /// The whole recording becomes a single chunk with page 1, however long it is.
    /// </summary>
    public async Task<List<DocumentChunk>> GetChunksAsync(string url, Stream stream, Dictionary<string, string> properties)
    {
        _logger.Log(LogLevel.None, "WhisperEmbedding.GetChunk(" + url + ")");
        var result = new List<DocumentChunk>();
        var path = Utilities.ExtractPathFromUrl(url: url, includeQueryString: false);

        byte[] bytes;

        // A null stream goes through DownloadFileAsByteArrayAsync, which fetches "http" URLs and
        // reads anything else as a local file. A given stream is rewound if seekable and then
        // copied in full. Either way, all the bytes are held in memory for the transcription
        // request.
        if (stream == null)
            bytes = await Utilities.DownloadFileAsByteArrayAsync(url);
        else
            bytes = await Utilities.ConvertStreamToByteArrayAsync(stream);

        var (title, tenantId, siteId, entityId) = Utilities.ProcessPath(path);
        // The TextVector is created only after the source is read, so an incomplete text embedding
        // configuration throws after the download has finished.
        var vectorService = new TextVector(_tenantConfiguration, tenantId, _logger);

        // The transcript is requested before the metadata is added, so the meta_ lines are never
        // sent to the transcription service.
        var content = Utilities.AppendPropertiesToPageText(await GetTranscriptionAsync(bytes), properties);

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

        if (result.Count() == 0)
        {
            content = Utilities.AppendPropertiesToPageText(title, properties);
            contentVector = await vectorService.GetVector(content);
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
    /// Sends the bytes under the name "." plus the file type, so a fileType of "mp3" goes out as
    /// ".mp3". Plain-text output is requested, so the response holds only the transcript text.
    /// </summary>
    public async Task<string> GetTranscriptionAsync(byte[] bytes)
    {
        using var audioStream = new MemoryStream(bytes);

        var response = await _audioClient.TranscribeAudioAsync(audioStream, $".{_fileType}", new AudioTranscriptionOptions
        {
            ResponseFormat = AudioTranscriptionFormat.Text
        });

        return response.Value.Text;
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
