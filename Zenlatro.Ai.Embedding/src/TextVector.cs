/*
 * Wraps an Azure OpenAI embedding deployment chosen through the tenant's configuration. The
 * constructor resolves the embedding configuration and then the service named by
 * TextEmbeddingType. It checks the endpoint, API key and deployment name in that order and builds
 * one EmbeddingClient, which GetVector reuses. Each failure is logged with the tenant id and
 * thrown before the client is built, so a constructed instance always has its client. The document
 * embedders create one instance per document, so these checks run each time.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Zenlatro.Ai.Common.Interfaces;
using System.ClientModel;
using System.Configuration;
using Zenlatro.Ai.Common.Configuration;
using Azure.AI.OpenAI;
using OpenAI.Embeddings;

namespace Zenlatro.Ai.Embedding;

public class TextVector : IVector
{
    private readonly ILogger _logger;

    private readonly EmbeddingClient _openAiClient;

    private readonly AzureOpenAi _openAiEmbeddingService;

    private readonly EmbeddingConfiguration _embeddingConfiguration;

    private readonly IConfiguration _tenantConfiguration;

    private readonly string _tenantId;

    /// <exception cref="System.InvalidOperationException"></exception>
    public TextVector(IConfiguration tenantConfiguration, string tenantId, ILogger logger)
    {
        _tenantConfiguration = tenantConfiguration;
        _logger = logger;
        _tenantId = tenantId;

        _embeddingConfiguration = TenantServices.GetEmbeddingConfiguration(_tenantConfiguration);

        // A missing configuration, embedding type or service throws ConfigurationErrorsException.
        // A missing endpoint, key or deployment name throws InvalidOperationException instead.
        if (_embeddingConfiguration == null)
        {
            _logger.LogError("EmbeddingConfiguration is not configured for tenant " + tenantId + ".", tenantId ?? "Unknown");
            throw new ConfigurationErrorsException("EmbeddingConfiguration is not configured for tenant " + tenantId + ".");
        }

        if (string.IsNullOrEmpty(_embeddingConfiguration.TextEmbeddingType))
        {
            _logger.LogError("TextEmbeddingType is not configured for tenant " + tenantId + ".", tenantId ?? "Unknown");
            throw new ConfigurationErrorsException("TextEmbeddingType is not configured for tenant " + tenantId + ".");
        }

        _openAiEmbeddingService = TenantServices
            .GetAzureOpenAiEmbeddingService(_tenantConfiguration, _embeddingConfiguration.TextEmbeddingType);

        if (_openAiEmbeddingService == null)
        {
            _logger.LogError(_embeddingConfiguration.TextEmbeddingType + " is not configured for tenant " + tenantId + ".", tenantId ?? "Unknown");
            throw new ConfigurationErrorsException(_embeddingConfiguration.TextEmbeddingType + " is not configured for tenant " + tenantId + ".");
        }

        if (string.IsNullOrWhiteSpace(_openAiEmbeddingService.Endpoint) ||
            string.IsNullOrWhiteSpace(_openAiEmbeddingService.ApiKey))
        {
            _logger.LogError(_embeddingConfiguration.TextEmbeddingType + " endpoint or API key is missing for tenant " + tenantId + ".", tenantId ?? "Unknown");
            throw new System.InvalidOperationException(_embeddingConfiguration.TextEmbeddingType + " endpoint or API key is missing for tenant " + tenantId + ".");
        }

        var deploymentName = _openAiEmbeddingService.EmbeddingDeploymentName;

        if (string.IsNullOrWhiteSpace(deploymentName))
        {
            _logger.LogError(_embeddingConfiguration.TextEmbeddingType + " embedding deployment is not configured for tenant " + tenantId + ".", tenantId ?? "Unknown");
            throw new System.InvalidOperationException(_embeddingConfiguration.TextEmbeddingType + " embedding deployment name is not configured for the tenant " + tenantId + ".");
        }

        // new Uri throws if the endpoint is not blank but is not an absolute URI.
        _openAiClient = new AzureOpenAIClient(
            new Uri(_openAiEmbeddingService.Endpoint),
            new ApiKeyCredential(_openAiEmbeddingService.ApiKey)
        ).GetEmbeddingClient(_openAiEmbeddingService.EmbeddingDeploymentName);
    }

    /// <summary>
    /// Sends the text in a single request and copies the returned embedding into a new float array,
    /// one element per dimension the deployment produces. Service errors surface as exceptions from
    /// GenerateEmbeddingAsync, and nothing here retries.
    /// </summary>
    public async Task<float[]> GetVector(string text)
    {
        _logger.Log(LogLevel.Information, "Getting Vector");

        ClientResult<OpenAIEmbedding> response = await _openAiClient.GenerateEmbeddingAsync(text);
        return response.Value.ToFloats().ToArray();
        
    }
}
