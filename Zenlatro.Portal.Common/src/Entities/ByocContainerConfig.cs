/*
 * Gathers the container settings of one environment: two cloud configurations, three ByocConfig
 * sections for the custom filter, headless and AI workloads, the Event Grid topic endpoint and
 * key, and the template and upload container names plus a callback URI. Every member starts
 * non-null, so callers can reach nested sections without null checks.
 */
namespace Zenlatro.Portal.Common.Entities;
public class ByocContainerConfig
{
    public CloudConfig CloudHeadlessConfig { get; set; } = new CloudConfig();
    public CloudConfig CloudAiConfig { get; set; } = new CloudConfig();
    public ByocConfig CustomFilter { get; set; } = new ByocConfig();
    public ByocConfig Headless { get; set; } = new ByocConfig();
    public ByocConfig Ai { get; set; } = new ByocConfig();
    public string EventGridTopicEndpoint { get; set; } = string.Empty;
    public string EventGridTopicApiKey { get; set; } = string.Empty;
    public string TemplateContainer { get; set; } = string.Empty;
    public string UploadContainer { get; set; } = string.Empty;
    public string CallbackUri { get; set; } = string.Empty;
}

/// <summary>
/// Deployment target for one workload: client id, event type, code path, Azure resource names and a
/// dictionary of environment variables that starts empty.
/// </summary>
public class ByocConfig
{
    public string AzureClientId { get; set; } = string.Empty;
    public string EventType { get; set; } = string.Empty;
    public string CodePath { get; set; } = string.Empty;
    public string ResourceGroup { get; set; } = string.Empty;
    public string TemplatesContainerName { get; set; } = string.Empty;
    public string ClusterName { get; set; } = string.Empty;
    public string RegistryName { get; set; } = string.Empty;
    public string SubscriptionId { get; set; } = string.Empty;
    public string StorageAccountName { get; set; } = string.Empty;
    public string SiteName { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public Dictionary<string, string> EnvironmentVariables { get; set; } = new Dictionary<string, string>();
}
