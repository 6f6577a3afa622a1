namespace Zenlatro.Common.Entities
{
    using Zenlatro.Common.Entities.Rest;

    public class BlobStorageRequest : StorageRequest
    {
        public string StorageConnectionString { get; set; }

        public string BlobContainerName { get; set; }

        /// <summary>
        /// Read from AppSettings when the object is built; Validate rejects zero or negative
        /// values.
        /// </summary>
        public int TtlInMins { get; set; } = AppSettings.SasTtlMinutes;

        /// <summary>
        /// This field will be used while generating SAS URL.
        /// </summary>
        public bool ReadOnly { get; set; } = true;
        /// <summary>
        /// This will be used to check the blob exist.
        /// </summary>
        public bool ThrowExceptionIfBlobNotExist { get; set; } = false;

        /// <summary>
        /// This will hold blob path.
        /// </summary>
        public string BlobName { get; set; }

        public BlobStorageRequest() { }

        /// <summary>
        /// Allow derived types to get base implementation
        /// </summary>
        public BlobStorageRequest(StorageRequest src) : base(src) { }

        /// <summary>
        /// Allow derived types to get base implementation
        /// </summary>
        public BlobStorageRequest(BlobStorageRequest src)
        {
            // Copies each property one by one. A property added here or to StorageRequest must be
            // added to this list, or copies lose it.
            TenantId = src.TenantId;
            SiteId = src.SiteId;
            CustomerIp = src.CustomerIp;
            Requester = src.Requester;
            BlobContainerName = src.BlobContainerName;
            BlobName = src.BlobName;
            StorageConnectionString = src.StorageConnectionString;
            TtlInMins = src.TtlInMins;
            ReadOnly = src.ReadOnly;
            ThrowExceptionIfBlobNotExist = src.ThrowExceptionIfBlobNotExist;
        }

        /// <summary>
        /// Not an override: called through a StorageRequest reference, only the base checks run.
        /// Prefix is prepended to each field name, so nested requests report qualified names.
        /// </summary>
        public ValidationResponse Validate(string prefix)
        {
            var rval = base.Validate(prefix);
            rval.CheckRequired(prefix + nameof(StorageConnectionString), StorageConnectionString);
            rval.CheckRequired(prefix + nameof(BlobContainerName), BlobContainerName);
            rval.CheckIsTrue(TtlInMins > 0, prefix + nameof(TtlInMins), "should be greater than zero");
            return rval;
        }
    }
}
