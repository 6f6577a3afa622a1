/*
 * Describes one tenant schema entry as an Azure table entity, with a fixed partition key and a row
 * key built from the tenant, type and property. RowKey stays null until AssignRowKey runs, so call
 * it after TenantId, Type and Property are set.
 */
using System;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Azure;
using Azure.Data.Tables;

namespace Zenlatro.Common.Entities.PeopleSync
{
    public class TenantSchema : ITableEntity, IPeopleSyncEntity, IValidatable
    {
        public string Type { get; set; } = string.Empty;
        /// <summary>
        /// Each new instance gets its own GUID string.
        /// </summary>
        public string RequestId { get; set; } = Guid.NewGuid().ToString();
        public string TenantId { get; set; } = string.Empty;
        public string SearchIndexSuffix { get; set; } = "";
        public string Property { get; set; } = string.Empty;
        public bool IsRemoved { get; set; } = false;

        public static string BuildPartitionKey()
        {
            return "TenantSchema";
        }

        /// <summary>
        /// PartitionKey ("TenantSchema')
        /// </summary>
        public string PartitionKey { get; set; } = BuildPartitionKey();

        /// <summary>
        /// RowKey 
        /// </summary>
        public string RowKey { get; set; }

        public DateTimeOffset? Timestamp { get; set; }

        public ETag ETag { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            return new ValidationResponse();
        }

        public override string ToString()
        {
            return "TenantId = " + TenantId + "; " + ""; ;
        }

        public void AssignRowKey()
        {
            // Only the property is lowercased, so its case variants share a row: TenantId "t1",
            // Type "User" and Property "Department" give "t1:User:department".
            RowKey = TenantId + ":" + Type + ":" + Property.ToLower();
        }

        public void AssignPartitionKey()
        {
            PartitionKey = BuildPartitionKey();

        }
    }
}
