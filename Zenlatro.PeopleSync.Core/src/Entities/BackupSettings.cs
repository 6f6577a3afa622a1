namespace Zenlatro.PeopleSync.Core.Entities
{
    [Serializable]
    public class BackupSettings
    {
        public string AzureStorageConnectionString { get; set; }
        public string BackupContainerName { get; set; }
        public string TenantId { get; set; }
        public string ApplicationId { get; set; }
        public string ApplicationSecret { get; set; }
        public List<Subscription> ExcludeSubscription { get; set; }
        public List<Subscription> IncludeSubscription { get; set; }
        public bool TestMode { get; set; } = false;
        /// <summary>
        /// Assembly-qualified type name, "Type, Assembly", that is resolved at run time; a name
        /// that does not resolve gives no backup implementation.
        /// </summary>
        public string SyncBackupAssemblyType { get; set; } = "Zenlatro.Backup, Zenlatro.Backup.AzureContainer";
        /// <summary>
        /// Number of days a backup is kept; defaults to 30.
        /// </summary>
        public int RetentionDays { get; set; } = 30;
        public string VmHostingTable { get; set; } = "HostingConfig";
        /// <summary>
        /// Sign-in authority of the AzureContainer backup; "{0}" is replaced by TenantId.
        /// </summary>
        public string LoginUri { get; set; } = "https://login.windows.net/{0}";
        /// <summary>
        /// Resource Manager address of the AzureContainer backup, ending with a slash.
        /// </summary>
        public string AzureManagementUri { get; set; } = Constants.AzureManagementUri;
        /// <summary>
        /// Connection string of each storage account the AzureContainer backup copies; "{0}" is replaced by the account's
        /// name, "{1}" by its key.
        /// </summary>
        public string StorageAccountConnectionString { get; set; } = "DefaultEndpointsProtocol=https;AccountName={0};AccountKey={1}";
    }
}
