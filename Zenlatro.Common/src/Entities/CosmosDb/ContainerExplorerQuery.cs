using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.Common.Entities.CosmosDb
{
    /// <summary>
    /// Construct and validate input parameters, and a resulting query SQL given an instance of this class.
    /// 
    /// Requirements:
    ///  1. the TenantId is *always* supplied, otherwise we can't know which DB to use, regardless of request has IsControlDomainUse
    ///  2. IsControlDomainUse must be set to true to permit TenantIdValue and SiteIdValue to be set initially, otherwise their values
    ///    would be forced to match the TenantdId and SiteId values initially, respectively
    /// </summary>
    public class ContainerExplorerQuery : PageFilter, IValidatable, IAzureResource, ICosmosEntity
    {
        public static readonly string Entity_Type = "CEQ"; // container explorer query

        public static readonly ushort DefaultPageSize = 50;

        public static readonly ushort DeletePageSize = 300;

        /// <summary>
        /// Default order by when no value is explicitly specified is on the container id field
        /// </summary>
        public static readonly OrderBy DefaultOrderBy = new OrderBy("c.id", true);

        public static readonly OrderBy OrderByTenantId = new OrderBy("c.TenantId", true);

        public const string DeleteSelect = "TOP 300 c.id, c.PartitionKey";

        /// <summary>
        /// Column names to use in 'order by' clause default to the container id field
        /// </summary>
        public const string DefaultOrderByCol = "c.id";

        public static readonly char[] Quotes = { '\"', ' ', '\'' };

        /// <summary>
        /// As in for the wizard autocomplete dropdown and user manager
        /// </summary>
        public static readonly string DefaultQueryTenantId = "*";

        public static readonly string DefaultQuerySiteId = "*";

        /// <summary>
        /// Indicate the DELETE mode
        /// For DELETE query we will just select the id and PartitionKey instead of all, so the SQL produced would become: "SELECT c.id, c.PartitionKey ..."
        /// </summary>
        public bool IsForDelete { get; set; } = false;

        public string Select { get; set; } = "*";

        /// <summary>
        /// If true the ControlDomainTenantId has been set and we want to permit overridding the ids for this domain
        /// Otherwise we will force the TenantId + SiteId to match the TenantIdValue + SiteIdValue
        /// </summary>
        public bool IsControlDomainUse { get; set; } = false;

        /// <summary>
        /// number of shards required in CosmosDB to get around 10 gb limit of storage per logical key.
        /// Currently, only configurable per tenant on config-v3.js file in blob storage, but potentially, can be extended to site level config is required.
        /// 2 means shard by one extra hash, 3 means 2 extra hashes and so on. 
        /// Current formula: partitionKeyValue + '-' + (hash % (shardsize -1). If shard size is 10, partitionKeyValue-1, partitionKeyValue-2,....,partitionKeyValue-9
        /// </summary>
        public int ShardSize { get; set; } = 1;

        public ContainerExplorerQuery()
            : base(1, DefaultPageSize, null, DefaultOrderBy)
        {
            SupportsPagePosition = false;
        }

        public ContainerExplorerQuery(string containerName, string queryId, string select, bool isControlDomainUse, OrderBy orderBy = null)
            : base(1, DefaultPageSize, null, orderBy ?? DefaultOrderBy)
        {
            ContainerName = containerName;
            this.id = queryId;
            TenantId = DefaultQueryTenantId;
            SiteId = DefaultQuerySiteId;
            Select = select;
            IsControlDomainUse = isControlDomainUse;
            SupportsPagePosition = false;
        }

        public ContainerExplorerQuery(string containerName, 
                                      ushort pageIndex = 1, 
                                      ushort pageSize = 50, 
                                      OrderBy orderBy = null)
            : base(pageIndex, pageSize, null, orderBy)
        {
            ContainerName = containerName;
            SupportsPagePosition = false; 
        }

        /// <summary>
        /// Name of container being queried
        /// </summary>
        [JsonProperty]
        public string ContainerName { get; private set; }

        /// <summary>
        /// Update this if different from Entity_Type
        /// </summary>
        public string EntityTypeValue { get; set; }

        /// <summary>
        /// If StartsWith on EntityTypeValue does not return intended set of entities, this field can be used.
        /// It will be appended to EntityTypeValue, and must match starting characters explicitly.  
        /// </summary>
        public string OtherPartitionValue { get; set; }

        /// <summary>
        /// Update this if different from TenantId
        /// </summary>
        public string TenantIdValue { get; set; }

        /// <summary>
        /// Typically matches customer prefix for user, instid for directory service entities, web id from GUID for others
        /// </summary>
        public string SiteIdValue { get; set; }

        /// <summary>
        /// Primary key for entity, for direct instance retrieval if many not desired 
        /// </summary>
        public string IdValue { get; set; }

        /// <summary>
        /// Example: "c.Name = \"bob\" or t.EnteredDate > DateTime.UtcNow.GetDateString()"
        /// </summary>
        public string Filter { get; set; }

        /// <summary>
        /// Optional name of sub-document to join in, currently all the tables are joined with the root doc as outer join,
        /// which implicitly means that t will eval to null if there is no subordinate document for that root row.  You can
        /// thus write a WHERE clause to first filter for only root rows which have non-empty sub-elements by using c.subs !== null
        /// or simply refer to columns within the sub-document using t.col1; please note that the value of "col2" can be accessed
        /// and a WHERE filter could use t.col2 = 3, while the alias t is ALWAYS required for any sub-document element, otherwise
        /// the result will be ambiguous.
        /// </summary>
        public string Join { get; set; }

        /// <summary>
        /// Example: "c.Name"
        /// </summary>
        public string GroupBy { get; set; }

        #region Read-only
        /// <summary>
        /// Partition Key Value, post building will always reflect final PK Value.
        /// </summary>
        public string PartitionKeyValue { get; private set; }
        #endregion

        #region IAzureResource
        public string HostName { get; set; }
        public string TenantId { get; set; }
        public string SiteId { get; set; }
        #endregion

        #region ICosmosEntity
        public string PartitionKey
        {
            get { return BuildPartitionKey(SiteId); }
        }

        public string EntityType
        {
            get { return Entity_Type; }
        }

        public string id { get; set; }

        public long ttl
        {
            get { return -1; }
        }
        #endregion

        /// <summary>
        /// Verify input parms and set-clauses when a SiteId is provided (i.e. only in Sites-domain use case)
        /// </summary>
        /// <param name="prefix">Prefix for each Request's field names</param>
        /// <returns>A <see cref="ValidationResponse"/></returns>
        public override ValidationResponse Validate(string prefix)
        {
            ValidationResponse valid = base.Validate(prefix);
            valid.CheckRequired("ContainerName", ContainerName);
            valid.CheckRequired("TenantId", TenantId);
            valid.CheckRequired("SiteId", SiteId);

            if (!IsControlDomainUse)
            {
                TenantIdValue = TenantId;
                SiteIdValue = SiteId;
            }

            if (!Validator.IsNullOrEmpty(Filter))
            {
                Filter = Filter.Trim();

                // strip off leading AND or OR condition if specified
                string tmp = Filter.ToLower();
                if (tmp.StartsWith("and "))
                {
                    Filter = Filter.Substring(4);
                }
                else if (tmp.StartsWith("or "))
                {
                    Filter = Filter.Substring(3);
                }
            }

            if (!Validator.IsNullOrEmpty(IdValue))
            {
                // strip off leading or trailing quotes
                IdValue = IdValue.Trim(Quotes);
            }

            if (!Validator.IsNullOrEmpty(OtherPartitionValue))
            {
                // strip off leading or trailing quotes
                OtherPartitionValue = OtherPartitionValue.Trim(Quotes);
            }

            if (!valid.IsError())
            {
                try
                {
                    if (this.IsForDelete)
                    {
                        PageSize = DeletePageSize;

                        // Unsupported functionality for DELETE query for now; could be enabled in future if needed.
                        valid.CheckIsTrue(string.IsNullOrEmpty(Join), "Join", "not supported for Delete");
                        valid.CheckIsTrue(string.IsNullOrEmpty(GroupBy), "GroupBy", "not supported for Delete");
                        valid.CheckIsFalse(string.IsNullOrEmpty(TenantIdValue) || string.IsNullOrEmpty(SiteIdValue) ||
                                          string.IsNullOrEmpty(EntityTypeValue), "TenantIdValue, SiteIdValue and EntityTypeValue", "are required for Delete");
                    }
                    ContainerExplorer container = ContainerExplorer.GetContainer(ContainerName);
                    valid.CheckRequired("Container", container);
                    PartitionKeyValue = (container == null || Validator.IsNullOrEmpty(TenantIdValue) || Validator.IsNullOrEmpty(SiteIdValue)) ? null :
                                     container.BuildPartitionKey(TenantIdValue, SiteIdValue, HostName, EntityTypeValue, OtherPartitionValue);
                    valid.CheckIsTrue(PartitionKeyValue != null || !string.IsNullOrEmpty(EntityTypeValue), "query", "EntityType or Partition Key is required");
                }
                catch (ApiException ex)
                {
                    valid.AddValidationResult(ex.ErrorResponse);
                }
            }
            return valid;
        }

        public static string BuildPartitionKey(string siteId)
        {
            return Entity_Type + siteId;
        }

        public string BuildQuerySql(Dictionary<string, object> bindParams)
        {
            string sql = "SELECT " + (IsForDelete ? DeleteSelect : Select) + " FROM c ";

            if (!Validator.IsNullOrEmpty(Join))
            {
                sql += "join t in c." + Join + " " + "WHERE ";
            }
            else
            {
                sql += "WHERE ";
            }

            if (Validator.IsNullOrEmpty(PartitionKeyValue))
            {
                bindParams["@et"] = EntityTypeValue;
                // ensure side effect of having PartitionKey values which are a superset of another is not checked for these collections
                if (ContainerExplorer.EventSubscriptionsContainer.Name == ContainerName || ContainerExplorer.ActivitySubscriptionsContainer.Name == ContainerName)
                {
                    sql += "c.EntityType = @et";
                }
                else
                {
                    sql += "startswith(c.PartitionKey, @et)";
                }
            }
            else
            {
                // user storage containers are sharded, this requires an IN clause, example: c.PartitionKey IN (@pk0, @pk1, @pk2)
                // So instead of comparing key value, we are actually comparing all the shard values.
                if (ContainerExplorer.UsersContainer.Name == ContainerName && this.ShardSize > 1 && !this.PartitionKey.StartsWith("B-"))
                {
                    sql += this.GeneratePartitionKeyWhereClause("PartitionKey", PartitionKeyValue, bindParams);
                }
                else
                {
                    sql += "c.PartitionKey = @pk";
                    bindParams["@pk"] = PartitionKeyValue;
                }

                // Construct & pass the BindParams for the WHERE Clause for SiteId
                if (EntityTypeValue == "UP-")
                {
                    sql += " AND startswith(c.siteid, @sId)";
                    bindParams["@sId"] = SiteIdValue;
                }
            }

            if (!Validator.IsNullOrEmpty(IdValue))
            {
                sql += " AND c.id = @id";
                bindParams["@id"] = IdValue;
            }

            if (!Validator.IsNullOrEmpty(Filter))
            {
                sql += " AND (" + Filter + ")";
            }

            if (!IsForDelete)
            {
                if (!Validator.IsNullOrEmpty(GroupBy))
                {
                    sql += " GROUP BY " + GroupBy;
                }
                else if (OrderBy != null && !Validator.IsNullOrEmpty(OrderBy.PropertyName))
                {
                    sql += " ORDER BY " + OrderBy.PropertyName + (OrderBy.Ascending ? " ASC" : " DESC");
                }

                int offsetValue = ((PageIndex - 1) * PageSize);
                sql += string.Format(" OFFSET {0} LIMIT {1}", offsetValue, PageSize);
            }
            return sql;
        }

        public override string ToString()
        {
            return string.Format("ContainerName: {0}; TenantId: {1}; SiteId: {2}, EntityType: {3}; IsForDelete: {4}; IsControlDomainUse: {5}",
                                                         ContainerName, TenantId, SiteId, EntityTypeValue, IsForDelete, IsControlDomainUse);
        }

        private string GeneratePartitionKeyWhereClause(string key, string value, Dictionary<string, object> bindParams)
        {
            if (this.ShardSize == 1)
            {
                bindParams["@pk"] = value;
                return $"c.{key} = @pk";
            }
            else
            {
                var shards = new List<string> { value };

                for (int i = 1; i < this.ShardSize; i++)
                {
                    shards.Add($"{value}-{i}");
                }

                var paramNames = new List<string>();
                for (int i = 0; i < shards.Count; i++)
                {
                    string paramName = "@pk" + i;
                    bindParams[paramName] = shards[i];
                    paramNames.Add(paramName);
                }

                return $"c.{key} IN ({string.Join(", ", paramNames.Select(p => p))})";
            }
        }
    }
}
