/*
 * Table row for a license: feature definitions in plain and encrypted form, the activation and
 * creation requests, customer details and a key pair. The keyed constructor sets both table keys
 * from the uppercased license key, and Domain and Expiry are read from the FeatureDefinitions JSON
 * unless Domain is set directly.
 */
using Azure;
using Azure.Data.Tables;
using Newtonsoft.Json;
namespace Zenlatro.Portal.Common.Entities
{
    public class LicenseEntity : ITableEntity
    {
        private string _domain=string.Empty;
        private string _licenseKey=string.Empty;
        public string FeatureDefinitions { get; set; } = string.Empty;
        public string FeatureDefinitionsEncrypted { get; set; } = string.Empty;
        public string ActivatedRequest { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        public string Contact { get; set; } = string.Empty;
        public string Comments { get; set; } = string.Empty;
        public string PrivateKey { get; set; } = string.Empty;
        public string PublicKey { get; set; } = string.Empty;
        public string CreatedBy { get; set; } = string.Empty;
        public string CreationRequest { get; set; } = string.Empty;
        public string PartitionKey { get; set; } = string.Empty;
        public string RowKey { get; set; } = string.Empty;

        public LicenseEntity(string licenseKey)
        {
            // Key "ab12" gives PartitionKey "AB12", RowKey "AKAB12" and LicenseKey "AB12"; a null
            // key throws.
            PartitionKey = licenseKey.ToUpper();
            RowKey = "AK" + licenseKey.ToUpper();
            _licenseKey = licenseKey.ToUpper();
        }
        /// <summary>
        /// Parameterless constructor for deserialization, as Azure.Data.Tables requires; it leaves
        /// both table keys empty.
        /// </summary>
        public LicenseEntity()
        {
        }
        public string LicenseKey
        {
            get
            {
                return _licenseKey;
            }
            set
            {
                // Uppercases on set, so a null value throws; it does not update PartitionKey or
                // RowKey.
                _licenseKey = value.ToUpper();
            }
        }
        [JsonIgnoreAttribute]
        public string Domain
        {
            get
            {
                // An explicit Domain wins; otherwise the "D" entry of FeatureDefinitions is used.
                return !string.IsNullOrEmpty(_domain) ? _domain : GetDomain(FeatureDefinitions);
            }
            set
            {
                _domain = value;
            }
        }
        [JsonIgnoreAttribute]
        public string Expiry { get { return GetExpiry(FeatureDefinitions); } }
        public int Activated { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public DateTimeOffset? Timestamp { get ; set ; }
        public ETag ETag { get; set; }

        private static string GetDomain(string feature)
        {
            try
            {
                // Any failure, such as invalid or empty JSON or a missing entry, returns an empty
                // string.
                return Convert.ToString(JsonConvert.DeserializeObject<IDictionary<string, object>>(feature)[@"D"]);
            }
            catch { return string.Empty; }
        }
        /// <summary>
        /// Same parsing and failure rule for the "E" entry.
        /// </summary>
        private static string GetExpiry(string feature)
        {
            try
            {
                return  Convert.ToString(JsonConvert.DeserializeObject<IDictionary<string, object>>(feature)[@"E"]);
            }
            catch { return string.Empty; }
        }
    }
}
