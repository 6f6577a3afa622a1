using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Entities.Security;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Search.Cosmos
{
    /// <summary>
    /// Search configurations for the Management Portal SearchCenter
    /// </summary>
    public class CosmosSearchConfigurations : SearchConfigurations, ICosmosEntity, IValidatable
    {
        /// <summary>
        /// Prefix of the partition key that marks search configuration documents.
        /// </summary>
        public const string Entity_Type = "SC-";

        #region Constructors
        /// <summary>
        /// Create a new Empty SearchConfigurations
        /// </summary>
        public CosmosSearchConfigurations()
        { }

        /// <summary>
        /// Create a new CosmosSearchConfigurations object and initialize it from the src object
        /// </summary>
        /// <param name="app"></param>
        /// <param name="src">SearchConfigurations</param>
        public CosmosSearchConfigurations(AdminAppIdentifier app, SearchConfigurations src)
            : base(src)
        {
            TenantId = app.TenantId;
            SiteId = app.SiteId;
            AdminAppId = app.AdminAppId;
        }
        #endregion Constructors

        public string TenantId { get; set; }

        public string SiteId { get; set; }

        public string AdminAppId { get; set; }

        #region ICosmosResource
        /// <summary>
        /// One partition per site, for example site "abc" gives "SC-abc".
        /// </summary>
        public string PartitionKey => BuildPartitionKey(SiteId);

        public string EntityType => Entity_Type;

        /// <summary>
        /// The document id is the admin app id, so each admin app has one configuration document
        /// per partition.
        /// </summary>
        public string id => AdminAppId;

        /// <summary>
        /// Time to live.  Set to -1 for no TTL expiration (REST auto-generated or computed property not allowed!)
        /// </summary>
        public long ttl => -1;

        /// <summary>
        /// Check if object is valid
        /// </summary>
        /// <param name="prefix">Prefix added to each failure message field name to allow context aware validation exceptions</param>
        /// <returns></returns>
        public new ValidationResponse Validate(string prefix = "")
        {
            var r = base.Validate(prefix); // Return value
            r.CheckRequired(prefix + "TenantId", TenantId);
            r.CheckRequired(prefix + "SiteId", SiteId);
            r.CheckRequired(prefix + "AdminAppId", AdminAppId);
            return r;
        }

        /// <summary>
        /// Build the CosmotDB PartitionKey using the search prefix Entity_Type + the site ID (AKA TenantId)
        /// </summary>
        /// <param name="siteId"></param>
        /// <returns></returns>
        public static string BuildPartitionKey(string siteId) => Entity_Type + siteId;

        /// <summary>
        /// Returns a text string for logging that contains the Search configurations
        /// </summary>
        /// <returns></returns>
        public override string ToString() => $"SearchConfigs:{ TenantId}/{SiteId}/{AdminAppId}";
        #endregion
    }
}
