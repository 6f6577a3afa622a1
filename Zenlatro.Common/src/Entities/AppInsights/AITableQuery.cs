using System;
using System.Collections.Generic;

using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.AppInsights
{
    /// <summary>
    /// Entity required to execute a query against App Insights. BuildQuery builds the log query from the table, timestamp range,
    /// customer columns and dimension filters.
    /// </summary>
    public class AITableQuery : IValidatable, IAzureResource, ICosmosEntity
    {
        public static readonly string Entity_Type = "AITQ";
        public const string LimitOperator = "limit"; //limit is only operator supported by list query lg; "take" can be used to include a limit with "union"
        public const string DefaultQueryName = "Adhoc Query";
        public const string DefaultTimestampValue = "ago(24hour)";
        public const uint DefaultLimit = 300;
        public const string DefaultAzureLocation = "eastus2";

        public static readonly List<IdName> TimestampOptions = new List<IdName>() {
            new IdName("ago(30minute)", "30 minutes ago"),
            new IdName("ago(1hour)", "1 hour ago"),
            new IdName("ago(2hour)", "2 hours ago"),
            new IdName("ago(4hour)", "4 hours ago"),
            new IdName("ago(8hour)", "8 hours ago"),
            new IdName("ago(24hour)", "24 hours ago"),
            new IdName("custom", "Custom")
        };

        /// <summary>
        /// Value, relative to the current date/time, to use when comparing records' timestamps in the constructed query.
        /// Ex. "ago(24hour)" means query all records with timestamp >= 24 hours ago from current time.
        /// </summary>
        public string TimestampValue { get; set; } = TimestampOptions[0].Id;

        public uint Limit { get; set; } = DefaultLimit;

        public AITableQuery() { }

        public AITableQuery(AITable table) { SetTable(table); }

        public string LogLocation { get; set; }

        public string TableId { get; set; }

        public string TableName { get; set; }

        /// <summary>
        /// Comma-separated list of columns to return in the results.
        /// </summary>
        public string Project { get; set; }

        public List<string> ExtendProperties { get; set; }

        public string AzureLocation { get; set; }

        /// <summary>
        /// Optional range value, relative to the current date/time, to use when comparing records' timestamps in the constructed query.
        /// If set, timestamp range/filter will be defined as timestampCol >= TimestampValue and timestampCol <= TimestampRangeValue.
        /// </summary>
        public string TimestampRangeValue { get; set; }

        /// <summary>
        /// Timestamp column in KQL differs based on security category/table: Use 'TimeGenerated' for Security Event categories (e.g., Content Manager, Personalization
        /// Service, etc.) and 'timestamp' for Non-Security Events (e.g., Search Service).
        /// https://docs.microsoft.com/en-us/azure/azure-monitor/reference/tables/tables-resourcetype
        /// </summary>
        public string TimestampCol() { return "W" == LogLocation ? "TimeGenerated" : "timestamp"; }

        public string CustomerCol { get; set; }

        /// <summary>
        /// Some App Insights tables formerly specified Domain instead of siteId as the key/customer column; this value, if non-null, will be used
        /// in both where clauses, if both are specified, for example: (Server_s == siteId or Domain_s == dns)
        /// </summary>
        public string AlternateCustomerCol { get; set; }

        /// <summary>
        /// List of additional filtering columns used to define where predicate in App Insights query. Ex. NodeRole=="ContentManager" to restrict results to Content Manager rows.
        /// </summary>
        public List<QueryValue> DimensionValues { get; set; }

        /// <summary>
        /// Custom search engine query to run against column values. 
        /// This value overrides any User's built search structure under DimensionValues.
        /// </summary>
        public string CustomPredicate { get; set; }

        /// <summary>
        /// Where predicate specialized for the target App Insights table; always feel in first and necessary.
        /// Ex. NodeRole=='ContentManager'
        /// </summary>
        public string DefaultWherePredicate { get; set; }
        /// <summary>
        /// Column and sort direction for results returned for user. Usually the timestamp is used, but an application (such as Reporting)
        /// can specific Level or message column for custom queries. If unspecified, timestamp in descending order is used.
        /// </summary>
        public OrderBy OrderBy { get; set; }

        /// <summary>
        /// Origin URL (used as second customer column in where clause). In many cases, siteId value is not used in the AI filter; use the Dns value instead.
        /// </summary>
        public string Dns { get; set; }

        public string TenantId { get; set; }

        public string SiteId { get; set; }

        //*************IAzureResource concrete implementation
        public string PartitionKey { get { return BuildPartitionKey(SiteId); } }
        public string EntityType { get { return Entity_Type; } }

        #region ICosmosEntity support
        public string id { get; set; } //identifier of app insight query result
        public long ttl { get { return -1; } }

        #endregion ICosmosEntity support

        //*************IValidatable concrete implementation

        /// <summary>Ensures the AITableQuery has sufficient info required to successfully run a query.</summary>
        public ValidationResponse Validate(string prefix)
        {
            ValidationResponse response = new ValidationResponse();
            if (response.CheckRequired(prefix + "TableId", TableId, false))
                SetTable(AITable.TableForId(TableId));

            if (TableId == AITable.AppMgrTransaction.Id || TableId == AITable.ZenlatroWTransaction.Id)  //for this table, we SHOULD have a timestamp and request Id
            {
                response.CheckIsTrue(DimensionValues != null && DimensionValues.Find(dim => dim.ColumnName == "*" && !string.IsNullOrEmpty(dim.Value)) != null, prefix + "Request Id", "is required field");
            }

            if (response.CheckRequired(prefix + "LogLocation", LogLocation, false))
                response.CheckIsTrue(AITable.IsLogLocationValid(LogLocation), prefix + "LogLocation", "unsupported log location");
            response.CheckRequired(prefix + "TableName", TableName, false);

            response.CheckRequired(prefix + "TenantId", TenantId, false);
            response.CheckRequired(prefix + "SiteId", SiteId, false);
            response.CheckRequired(prefix + "CustomerCol", CustomerCol, false);
            response.CheckRequired(prefix + "Dns", Dns, false);
            response.CheckRequired(prefix + "SiteId", SiteId, false);

            //allow for a search predicate to be specified in cases where an more elaborate set of query filters are required than available from DimensionValues
            if (response.CheckIsFalse(QueryValue.IsQueryValueSuspicious(CustomPredicate), prefix + "CustomPredicate", "potential SQL injection detected; change query value"))
            {
                if (DimensionValues != null)
                    foreach (QueryValue dim in DimensionValues)
                        response.AddValidationResult(dim.Validate(""));
            }
            response.CheckIsFalse(QueryValue.IsQueryValueSuspicious(TimestampValue), prefix + "TimestampValue", "potential SQL injection detected; change query value");
            response.CheckIsFalse(QueryValue.IsQueryValueSuspicious(TimestampRangeValue), prefix + "TimestampRangeValue", "potential SQL injection detected; change query value");
            if (Validator.IsNullOrEmpty(TimestampValue, false))
                TimestampValue = DefaultTimestampValue;
            if (Limit == 0)
                Limit = DefaultLimit;
            if (Validator.IsNullOrEmpty(id, false))
                id = DefaultQueryName;
            if (OrderBy == null)
                OrderBy = new OrderBy(TimestampCol(), false);
            if (Validator.IsNullOrEmpty(AzureLocation, false))
                AzureLocation = DefaultAzureLocation;
            return response;
        }

        public void SetTable(AITable table)
        {
            TableId = table.Id;
            TableName = table.Name;
            LogLocation = table.LogLocation;
            CustomerCol = table.CustomerDimension.QueryName;
            AlternateCustomerCol = table.CustomerDimension.AlternateQueryName;
            Project = table.Project;
            DefaultWherePredicate = table.DefaultWherePredicate;
            ExtendProperties = table.ExtendProperties;
        }

        public void AddDimensionValue(QueryValue value)
        {
            if (DimensionValues == null)
                DimensionValues = new List<QueryValue>();
            DimensionValues.Add(value);
        }

        /// <summary>
        /// Builds an App Insights compatible where predicate based on request filter values..
        /// </summary>
        public string BuildQuery()
        {
            var query = Validator.IsNullOrEmpty(CustomPredicate, false) ? DefaultWherePredicate : "(" + CustomPredicate + ")" + (Validator.IsNullOrEmpty(DefaultWherePredicate, false) ? "" : " and (" + DefaultWherePredicate + ")");
            var filter = Validator.IsNullOrEmpty(query, false) ? "" : " and (" + query + ")";
            if (!Validator.IsNullOrEmpty(DimensionValues))
                foreach (QueryValue dim in DimensionValues)
                    filter += " and " + dim.QueryExpression();
            string tsCol = TimestampCol();
            string timestampPredicate = string.IsNullOrEmpty(TimestampRangeValue) ? tsCol + " >= " + TimestampValue : tsCol + " >= " + TimestampValue + " and " + tsCol + " <= " + TimestampRangeValue;
            return string.Format("{0} |project {1} |where {2} and {3} {4} |{5} {6} |order by {7} {8}",
                TableName, Project, timestampPredicate, CustomerPredicate(), filter, LimitOperator, Limit, OrderBy.PropertyName, OrderBy.Ascending ? "asc" : "desc");
        }

        private string CustomerPredicate()
        {
            string customerPredicate = CustomerCol + " == " + CustomerValue(CustomerCol);
            return Validator.IsNullOrEmpty(AlternateCustomerCol, false) ? customerPredicate : "(" + customerPredicate + " or " + AlternateCustomerCol + " == " + CustomerValue(AlternateCustomerCol) + ")";
        }

        private string CustomerValue(string customerCol)
        {
            string value = customerCol.EndsWith("Dns") ? Dns : SiteId;
            if (!QueryValue.IsQuoted(value)) value = "'" + value + "'";
            return value;
        }

        /// <summary>Intended for debugging AITableQuery objects, but may be suitable for log logger statements.</summary>
        public override string ToString()
        {
            return "TableId:" + TableId + ", QueryId:" + id;
        }

        public static string BuildPartitionKey(string siteId) => Entity_Type + siteId;
    }
}
