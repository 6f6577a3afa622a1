using System;
using System.Collections.Generic;
using System.ComponentModel;
using Azure;
using Azure.Data.Tables;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.PeopleSync
{
    /// <summary>
    /// Defines the <see cref="TenantConfig" />
    /// </summary>
    public class TenantConfig : ITableEntity, IPeopleSyncEntity, IValidatable
    {
        /// <summary>
        /// Defines the _peopleSyncQueue
        /// </summary>
        private string _peopleSyncQueue = "peoplesynctask";

        /// <summary>
        /// Defines the _peopleSyncPersonaQueue
        /// </summary>
        private string _peopleSyncPersonaQueue = "peoplesyncpersonatask";

        /// <summary>
        /// Defines the _vectorQueue
        /// </summary>
        private string _vectorQueue = "vectortask";

        /// <summary>
        /// Defines the _samplingCount
        /// </summary>
        private int _samplingCount = 1000;

        /// <summary>
        /// Gets or sets the PartitionKey
        /// </summary>
        public string PartitionKey { get; set; } = BuildPartitionKey();

        /// <summary>
        /// Gets or sets the RowKey
        /// </summary>
        public string RowKey { get; set; }

        /// <summary>
        /// Gets or sets the Type
        /// </summary>
        public string Type { get; set; } = "PSC";

        /// <summary>
        /// Gets or sets the RequestId
        /// </summary>
        public string RequestId { get; set; } = Guid.NewGuid().ToString();

        // tenant details 
        /// <summary>
        /// Gets or sets the SearchIndexSuffix
        /// </summary>
        [DisplayName("Search Index Suffix")]
        public string SearchIndexSuffix { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the CustomFilterAssembly
        /// </summary>
        [DisplayName("Custom Filter Assembly")]
        public string CustomFilterAssembly { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the ExternalSourceAssemblyType
        /// </summary>
        [DisplayName("External Source Assembly")]
        public string ExternalSourceAssemblyType { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the CustomSourceAssemblyType
        /// </summary>
        [DisplayName("Custom Source Assembly")]
        public string CustomSourceAssemblyType { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the RequestStatus
        /// </summary>
        public int RequestStatus { get; set; } = 0;

        /// <summary>
        /// Gets or sets the FieldMapping
        /// </summary>
        [DisplayName("Field Mapping")]
        public string FieldMapping { get; set; } = "fieldsmapping.aad.json";

        /// <summary>
        /// Gets or sets the TenantId
        /// </summary>
        [DisplayName("Tenant Id")]
        public string TenantId { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the ApplicationId
        /// </summary>
        [DisplayName("Application Id (Client Id)")]
        public string ApplicationId { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the ApplicationSecret
        /// </summary>
        [DisplayName("Application Secret (Client Secret)")]
        public string ApplicationSecret { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the ApplicationSecretExpiry
        /// </summary>
        [DisplayName("Application Secret (Client Secret) Expiry")]
        public DateTime? ApplicationSecretExpiry { get; set; }

        /// <summary>
        /// Gets or sets the FrontEndStorageConnection
        /// </summary>
        [DisplayName("Frontend Storage Connection")]
        public string FrontEndStorageConnection { get; set; }

        // Shard Size
        [DisplayName("Shard Size")]
        public int ShardSize { get; set; } = 1;

        // Delete Tenant settings
        [DisplayName("Is Delete Tenant Data Require?")]
        public bool IsDeleteTenantDataRequire { get; set; } = false;

        // Sync Status
        [DisplayName("Can Run PeopleSync?")]
        public bool RunAzurePeopleSync { get; set; } = false;

        [DisplayName("Force Daily Full Sync?")]
        public bool ForceDailyFullSync { get; set; } = false;

        [DisplayName("Create/Update Search Index?")]
        public bool CreateSearchIndex { get; set; } = false;

        [DisplayName("Create/Update Persona Query Field?")]
        public bool CreatePersonaQueryField { get; set; } = false;

        /// <summary>
        /// Gets or sets the PeopleSyncQueue
        /// </summary>
        [DisplayName("PeopleSync Task Queue")]
        public string PeopleSyncQueue
        {
            // Null or empty is never kept: both the setter and the getter fall back to the default
            // queue name, so readers always get a usable name.
            get { return String.IsNullOrEmpty(_peopleSyncQueue) ? "peoplesynctask" : _peopleSyncQueue; }
            set { _peopleSyncQueue = String.IsNullOrEmpty(value) ? "peoplesynctask" : value; }
        }

        /// <summary>
        /// Gets or sets the PeopleSyncPersonaQueue
        /// </summary>
        [DisplayName("PeopleSync Persona Queue")]
        public string PeopleSyncPersonaQueue
        {
            get { return String.IsNullOrEmpty(_peopleSyncPersonaQueue) ? "peoplesyncpersonatask" : _peopleSyncPersonaQueue; }
            set { _peopleSyncPersonaQueue = String.IsNullOrEmpty(value) ? "peoplesyncpersonatask" : value; }
        }

        /// <summary>
        /// Gets or sets the VectorQueue
        /// </summary>
        [DisplayName("PeopleSync Vector Queue")]
        public string VectorQueue
        {
            get { return String.IsNullOrEmpty(_vectorQueue) ? "vectortask" : _vectorQueue; }
            set { _vectorQueue = String.IsNullOrEmpty(value) ? "vectortask" : value; }
        }

        // Reset tenant 
        [DisplayName("Is Reset Tenant Require?")]
        public bool IsResetTenantRequire { get; set; }

        [DisplayName("Is Reset Tenant In-progress?")]
        public bool IsResetTenantInprogress { get; set; }

        [DisplayName("Stop Sync Process?")]
        public bool StopSyncProcess { get; set; }

        [DisplayName("Is Sync Process Stopped?")]
        public bool IsSyncProcesStopped { get; set; }

        [DisplayName("Is Delete Tenant data In-progress?")]
        public bool IsDeleteTenantDataInprogress { get; set; }

        [DisplayName("Sampling Count")]
        public int SamplingCount
        {
            // A stored zero reads as 1000, so an absent or zero column still samples. Negative
            // values pass through unchanged.
            get { return _samplingCount == 0 ? 1000 : _samplingCount; }
            set { _samplingCount = value; }
        }

        /// <summary>
        /// Gets or sets the ZenlatroUrls
        /// </summary>
        [DisplayName("Zenlatro Urls")]
        [IgnoreDataMember]
        public List<ZenlatroUrl> ZenlatroUrls { get; set; } = new List<ZenlatroUrl>();

        /// <summary>
        /// Always stored as zero or negative. For example, setting 30 stores -30. Reads are clamped
        /// at -1440 minutes, a full day, so setting 2000 reads back as -1440.
        /// </summary>
        public int PersonaDeleteDelayInMins
        {
            get { return _personaDeleteDelayInMins < -1440 ? -1440 : _personaDeleteDelayInMins; }
            set { _personaDeleteDelayInMins = value > 0 ? value * -1 : value; }
        }
        private int _personaDeleteDelayInMins = 0;


        /// <summary>
        /// Gets or sets the PersonaFieldFiles
        /// </summary>
        [DisplayName("Persona Field Files")]
        [IgnoreDataMember]
        public List<string> PersonaFieldFiles { get; set; } = new List<string>();

        /// <summary>
        /// The list is marked IgnoreDataMember, and this JSON text is what gets persisted. A stored
        /// "null" restores an empty list.
        /// </summary>
        public string ZenlatroUrlsData
        {
            get { return JsonConvert.SerializeObject(this.ZenlatroUrls); }
            set { this.ZenlatroUrls = JsonConvert.DeserializeObject<List<ZenlatroUrl>>(value) ?? new List<ZenlatroUrl>(); }
        }

        public string PersonaFieldFilesData
        {
            get { return JsonConvert.SerializeObject(this.PersonaFieldFiles); }
            set { this.PersonaFieldFiles = JsonConvert.DeserializeObject<List<string>>(value) ?? new List<string>(); }
        }

        /// <summary>
        /// Gets or sets the FetchProperties
        /// </summary>
        [IgnoreDataMember]
        public FetchProperties FetchProperties { get; set; } = new FetchProperties();

        [IgnoreDataMember]
        public VectorProperties VectorProperties { get; set; } = new VectorProperties();

        /// <summary>
        /// Nested settings are persisted as JSON text through these properties. Deserializing
        /// "null" gives fresh defaults instead of null.
        /// </summary>
        public string FetchPropertyData
        {
            get { return JsonConvert.SerializeObject(this.FetchProperties); }
            set { this.FetchProperties = JsonConvert.DeserializeObject<FetchProperties>(value) ?? new FetchProperties(); }
        }

        public string VectorPropertyData
        {
            get { return JsonConvert.SerializeObject(this.VectorProperties); }
            set { this.VectorProperties = JsonConvert.DeserializeObject<VectorProperties>(value) ?? new VectorProperties(); }
        }

        /// <summary>
        /// Gets or sets the FieldMappings
        /// </summary>
        [IgnoreDataMember]
        public FieldMappings FieldMappings { get; set; } = new FieldMappings();

        [IgnoreDataMember]
        public SyncBookmarks SyncBookmarks { get; set; } = new SyncBookmarks();

        /// <summary>
        /// Replaces the whole bookmark object, so any bookmark missing from the JSON falls back to
        /// its empty or MinValue default.
        /// </summary>
        public string SyncBookmarksData
        {
            get { return JsonConvert.SerializeObject(this.SyncBookmarks); }
            set { this.SyncBookmarks = JsonConvert.DeserializeObject<SyncBookmarks>(value) ?? new SyncBookmarks(); }
        }

        // Fetch Options
        [IgnoreDataMember]
        public FetchOptions FetchOptions { get; set; } = new FetchOptions();

        public string FetchOptionsData
        {
            get => JsonConvert.SerializeObject(this.FetchOptions);
            set => this.FetchOptions = JsonConvert.DeserializeObject<FetchOptions>(value) ?? new FetchOptions();
        }

        /// <summary>
        /// The Validate
        /// </summary>
        /// <param name="prefix"></param>
        /// <returns>The <see cref="ValidationResponse"/></returns>
        public ValidationResponse Validate(string prefix = "")
        {
            return new ValidationResponse();
        }

        /// <summary>
        /// Returns the larger of the two. For example, ShardSize 1 with a globalCount of 4 gives 4,
        /// and ShardSize 6 gives 6.
        /// </summary>
        public int GetTenantShardSize(int globalCount)
        {
            return ShardSize >= globalCount ? ShardSize : globalCount;
        }


        /// <summary>
        /// The ToString
        /// </summary>
        /// <returns>The <see cref="string"/></returns>
        public override string ToString()
        {
            return "TenantId = " + this.TenantId + "; ";
        }

        /// <summary>
        /// The AssignRowKey
        /// </summary>
        public void AssignRowKey()
        {
            // One row per tenant: the RowKey is the TenantId within the fixed "TenantSetting"
            // partition.
            this.RowKey = this.TenantId;
        }

        public void AssignPartitionKey()
        {
            this.PartitionKey = BuildPartitionKey();
        }

        /// <summary>
        /// AssignPartitionKey and the PartitionKey initializer both use this method, so the value
        /// stays consistent in all three places.
        /// </summary>
        public static string BuildPartitionKey()
        {
            return "TenantSetting";
        }

        /// <summary>
        /// Generated per instance, like RequestId. Storage overwrites it on read.
        /// </summary>
        public string CurrentRequestId { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// Gets or sets the Timestamp
        /// </summary>
        public DateTimeOffset? Timestamp { get; set; }

        /// <summary>
        /// Gets or sets the ETag
        /// </summary>
        public ETag ETag { get; set; }
    }
}
