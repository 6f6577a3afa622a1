namespace Zenlatro.Ai.Common.Configuration;

/// <summary>
/// The "EmbeddingConfiguration" section: each type names the configuration section of the service used.
/// </summary>
public class EmbeddingConfiguration
{
    public string TextEmbeddingType { get; set; }
    public string AudioEmbeddingType { get; set; }
}

/// <summary>
/// The "EmbeddingConfiguration:ChunkSize" section: how many paragraphs or text lines make one chunk.
/// </summary>
public class ChunkSize
{
    public int ParagraphsPerPage { get; set; }
    public int LinesPerPage { get; set; }
}

/// <summary>
/// The "EmbeddingConfiguration:AzureDocumentIntelligence" section.
/// </summary>
public class AzureDocumentIntelligence
{
    public bool Enabled { get; set; }
    public string[] Extensions { get; set; }
    public string Endpoint { get; set; }
    public string ApiKey { get; set; }
}

/// <summary>
/// The Azure OpenAI embedding service named by TextEmbeddingType.
/// </summary>
public record AzureOpenAi
{
    public string Endpoint { get; set; }
    public string ApiKey { get; set; }
    public string EmbeddingModel { get; set; }
    public string EmbeddingDeploymentName { get; set; }
}

/// <summary>
/// The Azure OpenAI Whisper service named by AudioEmbeddingType.
/// </summary>
public class AzureOpenAiWhisper
{
    public string Endpoint { get; set; }
    public string ApiKey { get; set; }
    public string Deployment { get; set; }
}
