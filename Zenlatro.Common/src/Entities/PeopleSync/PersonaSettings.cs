/*
 * A persona record for Azure Table storage that also serves as queue data. Every row shares the
 * same constant partition, and the row key joins the inherited TenantId, SiteId and lowercased
 * PersonaName. Validate always reports a fresh, empty response.
 */
using System;
using Zenlatro.Common.Enums.PeopleSync;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using Azure;
using Azure.Data.Tables;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.PeopleSync 
{ 
    /// <summary>
    /// Defines the <see cref="PersonaSettings" />
    /// </summary>
    public class PersonaSettings : QueueData, ITableEntity, IPeopleSyncEntity, IValidatable
    {

        /// <summary>
        /// Each new instance gets its own GUID string.
        /// </summary>
        public string RequestId { get; set; } = Guid.NewGuid().ToString();

        public string BookmarkType { get; set; } = String.Empty;

        public string SiteId { get; set; } = String.Empty;

        public string PersonaName { get; set; } = String.Empty;

        public string PersonaFilePath { get; set; } = String.Empty;

        public int PersonaMappedCount { get; set; } = 0;

        public string PersonaContent { get; set; } = String.Empty;
        public string PersonaCriteria { get; set; } = String.Empty;

        public bool IsPersonaProcessCompleted { get; set; } = false;

        public string PersonaFailureMessage { get; set; } = string.Empty;

        public DateTimeOffset PersonaFileLastModified { get; set; }

        public DateTimeOffset PersonaLastModified { get; set; } 

        public DateTimeOffset PersonaDataGenerated { get; set; }

        public bool IsReProcessRequire { get; set; }

        public bool IsPersonaRemoved { get; set; }
        
        public bool IsPersonaUpdated { get; set; }
        
        public bool IsDeleted { get; set; }

        public bool IsPersonaNew { get; set; }

        public DateTimeOffset? DeletedOn { get; set; }

        public void AssignPartitionKey()
        {
            // Must stay equal to the value BuildPartitionKey returns, so queries built from either
            // one find the same rows.
            PartitionKey = "PersonaSettings";
        }

        public void AssignRowKey()
        {
            // For example, TenantId "t1", SiteId "s1" and PersonaName "Sales" give "t1:s1:sales".
            // The parts are joined with ':' without escaping, and a null PersonaName throws here.
            RowKey = this.TenantId + ":" + this.SiteId + ":" + this.PersonaName.ToLower();
        }

        public static string BuildPartitionKey()
        {
            return "PersonaSettings";
        }


        /// <summary>
        /// Timestamp and ETag are the remaining members ITableEntity requires from
        /// Azure.Data.Tables.
        /// </summary>
        public DateTimeOffset? Timestamp { get; set; }
        public ETag ETag { get; set; }


        /// <summary>
        /// The Validate
        /// </summary>
        /// <param name="prefix">The prefix<see cref="string"/></param>
        /// <returns>The <see cref="ValidationResponse"/></returns>
        public ValidationResponse Validate(string prefix = "")
        {
            // The prefix is ignored and no field is checked.
            return new ValidationResponse();
        }

        /// <summary>
        /// The ToString
        /// </summary>
        /// <returns>The <see cref="string"/></returns>
        public override string ToString()
        {
            // Shows only the tenant id and leaves out site and persona.
            return "TenantId = " + this.TenantId + "; ";
        }
    }
}
