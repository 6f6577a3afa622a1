/*
 * Holds the key, endpoint and deployment model for an Azure OpenAI connection.
 */
namespace Zenlatro.Portal.Common.Entities
{
    public class OpenAIKey
    {
        public string AzureOpenAiKey { get; set; }
        public string AzureOpenAiEndpoint { get; set; }
        public string AzureOpenAiDeploymentModel { get; set; }
    }
}
