using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;
using System.Collections.Generic;


namespace Zenlatro.Common.Entities.CosmosDb
{
    /// <summary>
    /// Request containing the ContainerName of a Cosmos Container and the Sql to query it; can be full SQL with BindParams already set, or values can subsequently be set.
    /// The IsDeleteQuery alters the Sql to just return the CosmosDocument id of each matching result row
    /// </summary>
    public class QueryRequest : IValidatable
    {
        /// <summary>
        /// Deserialization uses this constructor and leaves every property at its default until
        /// Validate runs.
        /// </summary>
        [JsonConstructor]
        public QueryRequest()
        {
        }

        public QueryRequest(ContainerExplorerQuery query)
        {
            // Asserted before any member of query is read.
            Validator.AssertNotNullAndValid(nameof(query), query);
            ContainerName = query.ContainerName;
            // The dictionary must exist before BuildQuerySql, because it is passed into that call.
            BindParams = new Dictionary<string, object>();
            Sql = query.BuildQuerySql(BindParams);
            PartitionKey = query.PartitionKeyValue;
            PageSize = query.PageSize;
        }

        /// <summary>
        /// PartitionKey stays null with this constructor.
        /// </summary>
        public QueryRequest(string containerName, string sql, Dictionary<string, object> bindParams, ushort pageSize)
        {
            ContainerName = containerName;
            BindParams = bindParams;
            Sql = sql;
            PageSize = pageSize;
        }

        /// <summary>
        /// Name of the Cosmos Container to query
        /// </summary>
        public string ContainerName { get; set; }

        /// <summary>
        /// Identifies the partition to be processed
        /// </summary>
        public string PartitionKey { get; set; }

        /// <summary>
        /// SQL to execute against Cosmos container
        /// </summary>
        public string Sql { get; set; }

        /// <summary>
        /// Number of result rows to return
        /// </summary>
        public ushort PageSize { get; set; }

        /// <summary>
        /// Parameters for the query that are going to be set as the result
        /// set from the following queries will be based on these parameters
        /// </summary>
        public Dictionary<string, object> BindParams { get; set; }

        #region IValidatable

        /// <summary>
        /// Explicit implementation, so this is callable only through IValidatable. The prefix is
        /// not applied to field names.
        /// </summary>
        ValidationResponse IValidatable.Validate(string prefix)
        {
            ValidationResponse valid = new ValidationResponse();
            valid.CheckRequired("ContainerName", ContainerName);
            valid.CheckRequired("BindParams", BindParams);
            valid.CheckRequired("Sql", Sql);
            // PageSize is a ushort, so only 0 reaches this branch. Validating a request built with
            // 0 changes its PageSize to 300.
            if (PageSize <= 0)
            {
                PageSize = 300;
            }

            // no max value is checked, if it is too large resulting query will throw an ApiException
            return valid;
        }
        #endregion

        public override string ToString()
        {
            return "ContainerName: " + ContainerName + "; Sql: " + Sql;
        }
    }    
}
