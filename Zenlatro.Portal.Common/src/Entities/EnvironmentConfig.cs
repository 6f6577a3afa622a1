/*
 * Table row for one environment of a DNS name: key vaults, settings container, search analyzers,
 * shard size and index prefix, AI and BYOC configuration strings, and whether it is primary or
 * disabled. Several properties fall back to another value when empty. Rows are partitioned by
 * DnsName with row key DnsName-Environment.
 */
using Azure;
using Azure.Data.Tables;

namespace Zenlatro.Portal.Common.Entities;

public class EnvironmentConfig : ITableEntity, IEntity
{
    private string _containerName = string.Empty;
    private string _searchIndex = string.Empty;
    private string _restoreConnection = string.Empty;

    public string Environment { get; set; } = string.Empty;
    public string DnsName { get; set; } = string.Empty;
    public string KeyVault { get; set; } = string.Empty;
    public string HeadlessKeyVault { get; set; } = string.Empty;
    public string RestoreKeyVault
    {
        // When no restore vault is set, restore uses the main KeyVault.
        get { return !string.IsNullOrEmpty(_restoreConnection) ? _restoreConnection : KeyVault; }
        set { _restoreConnection = value; }
    }

    public string ContainerName
    {
        // Lowercased because Azure blob container names must be lowercase; an empty name falls
        // back to "aksettings".
        get { return !string.IsNullOrEmpty(_containerName) ? _containerName.ToLower() : "aksettings"; }
        set { _containerName = value; }
    }
    public string StandardV2Tokenizer { get; set; } = string.Empty;
    public string AsciiFoldingAnalyzer { get; set; } = string.Empty;
    public string AsciiFoldingKeywordAnalyzer { get; set; } = string.Empty;
    public string KeywordAnalyzer { get; set; } = string.Empty;
    public int ShardSize { get; set; } = 1;
    public string SearchIndexPrefix
    {
        // An empty prefix falls back to PeopleDataEntityPrefix, whose default is "akad".
        get { return !string.IsNullOrEmpty(_searchIndex) ? _searchIndex : PeopleDataEntityPrefix; }
        set { _searchIndex = value; }
    }
    public string FieldNameCasing { get; set; } = "Mixed";
    public string OpenAIKeyJson { get; set; } = string.Empty;
    public string VectorSearch { get; set; } = string.Empty;
    public string ByocContainerConfig { get; set; } = string.Empty;
    public string PeopleDataEntityPrefix { get; set; } = "akad";
    /// <summary>
    /// Type "EC" matches EnvironmentType.EC.
    /// </summary>
    public string Type { get; set; } = "EC";
    public string RequestId { get; set; } = System.Guid.NewGuid().ToString();
    public bool IsPrimary { get; set; } = true;
    public string PrimaryEnvironment { get; set; } = string.Empty;
    public bool ConfigurePeopleSync { get; set; }
    public bool Disabled { get; set; } = false;
    public string AppType { get; set; }
    public string PartitionKey { get; set; } = string.Empty;
    public string RowKey { get; set; } = string.Empty;
    public DateTimeOffset? Timestamp { get; set; }
    public ETag ETag { get; set; }

    public void AssignPartitionKey()
    {
        PartitionKey = DnsName ?? "";
    }

    public void AssignRowKey()
    {
        // With DnsName "d" and Environment "prod" this is "d-prod"; a null part becomes empty in
        // the concatenation, giving "d-".
        RowKey = DnsName + "-" + Environment;
    }

    /// <summary>
    /// Row types of the configuration table; EC is an environment row.
    /// </summary>
    public enum EnvironmentType
    {
        EC
    }
}
