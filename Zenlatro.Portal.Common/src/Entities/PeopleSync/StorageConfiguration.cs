/*
 * People-sync storage settings: connection strings, queue and container names, and key fields.
 * Several names fall back to PeopleDataEntityPrefix when left empty. The two table helpers build
 * new objects on each read.
 */
using Azure.Data.Tables;

using Zenlatro.Common.Entities;
using Zenlatro.Common.Enums;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Converters;

namespace Zenlatro.Portal.Common.Entities.PeopleSync;

public class StorageConfiguration
{
    private string _queueName = string.Empty;
    private string _singleContainerName = "users";
    private string _aiContainerName = "aiassets";
    public string AzureStorageConnectionString { get; set; }

    public string AiAssetsStorageConnectionString { get; set; }

    public ExternalConnection ExternalConnection { get; set; }

    public string QueueName
    {
        get
        {
            // For example, prefix "people" with no queue name set reads "peoplequeue".
            return !string.IsNullOrEmpty(_queueName) ? _queueName : PeopleDataEntityPrefix + "queue";
        }
        set
        {
            _queueName = value;
        }
    }

    public string RootBlobContainer { get; set; }

    public string PeopleDataEntityPrefix { get; set; }

    [JsonConverter(typeof(StringEnumConverter))]
    public FieldNameCase FieldNameCasing { get; set; }

    public PeopleDataKeyFields Fields { get; set; }

    public string SingleContainerName
    {
        get
        {
            // Starts as "users"; the prefix is used only after this is set to null or empty.
            return !string.IsNullOrEmpty(_singleContainerName) ? _singleContainerName : PeopleDataEntityPrefix;
        }
        set
        {
            _singleContainerName = value;
        }
    }

    public string AiContainerName
    {
        get
        {
            return _aiContainerName;
        }
        set
        {
            _aiContainerName = value;
        }
    }

    public bool StoreInSingleContainer { get; set; }

    public bool UsingSaaS { get; set; }

    /// <summary>
    /// A new instance on each read, built from the current StoreInSingleContainer value.
    /// </summary>
    public PeopleDataIdentity TableIdentity
    {
        get
        {
            return new PeopleDataIdentity(StoreInSingleContainer);
        }
    }

    public PeopleDataEntity TableName
    {
        get
        {
            // Built from the prefix and an empty second argument.
            return new PeopleDataEntity(PeopleDataEntityPrefix, "");
        }
    }
}
