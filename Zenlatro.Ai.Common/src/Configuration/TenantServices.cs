/*
 * Binds sections of an IConfiguration into typed settings objects, using fixed paths under
 * EmbeddingConfiguration or a key the caller passes in. Every getter is stateless and goes through
 * the configuration binder, so a missing section gives null rather than an exception. The two
 * AzureOpenAi getters also normalise the deployment name after binding.
 */
using Zenlatro.Ai.Common;
using Microsoft.Extensions.Configuration;

namespace Zenlatro.Ai.Common.Configuration;

public static class TenantServices
{
    public static AzureDocumentIntelligence GetDocumentIntelligenceService(IConfiguration configuration)
    {
        return GetService<AzureDocumentIntelligence>(configuration, "EmbeddingConfiguration:AzureDocumentIntelligence");
    }

    public static AzureOpenAiWhisper GetAzureOpenAiWhisperService(IConfiguration configuration, string Key)
    {
        return GetService<AzureOpenAiWhisper>(configuration, Key);
    }
    public static AzureOpenAi GetAzureOpenAiEmbeddingService(IConfiguration configuration, string key)
    {
        var config = configuration.GetSection(key).Get<AzureOpenAi>();
        // A missing section binds to null, which is returned as is.
        if (config == null) return null;

        // The deployment name falls back to EmbeddingModel, then to an empty string, so it is
        // never null on a non-null result.
        var deploymentName = config.EmbeddingDeploymentName ?? config.EmbeddingModel ?? string.Empty;
        // The with expression returns a modified copy, leaving the bound instance untouched.
        return config with { EmbeddingDeploymentName = deploymentName };
    }

    public static ChunkSize GetChunkSize(IConfiguration configuration)
    {
        return GetService<ChunkSize>(configuration, "EmbeddingConfiguration:ChunkSize");
    }

    public static EmbeddingConfiguration GetEmbeddingConfiguration(IConfiguration configuration)
    {
        return GetService<EmbeddingConfiguration>(configuration, "EmbeddingConfiguration");
    }

    /// <summary>
    /// The binder returns default(T), which is null for reference types, when the section has
    /// neither a value nor children.
    /// </summary>
    private static T GetService<T>(IConfiguration configuration, string key)
    {
        return configuration.GetSection(key).Get<T>();
    }

    public static AzureOpenAi GetAzureOpenAiService(IConfiguration configuration, string key)
    {
        var config = configuration.GetSection(key).Get<AzureOpenAi>();
        if (config == null) return null;

        var deploymentName = config.EmbeddingDeploymentName ?? config.EmbeddingModel ?? string.Empty;
        return config with { EmbeddingDeploymentName = deploymentName };
    }

    public static bool ValidateTextEmbeddingConfigured(IConfiguration configuration)
    {
        // Binding to string reads the key's raw value, so this is false when the key is absent or
        // empty.
        return !string.IsNullOrEmpty(GetService<string>(configuration, "EmbeddingConfiguration:TextEmbeddingType"));
    }
}
