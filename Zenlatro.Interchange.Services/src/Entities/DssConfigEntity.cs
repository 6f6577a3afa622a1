/*
 * Table row holding one named setting value for a site. It is partitioned by tenant id, with row
 * key "siteId:title", so each site and title pair maps to one row.
 */
using Microsoft.Azure.Cosmos.Table;

namespace Zenlatro.Interchange.Services.Entities
{
    public class DssConfigEntity : TableEntity
    {
  
        public string SiteId { get; set; }
        public string Title { get; set; }
        public string Value { get; set; }

        public DssConfigEntity(string tenantId, string siteId, string title, string value)
        {
            PartitionKey = tenantId;
            RowKey = siteId + ":" + title;
            SiteId = siteId;
            Title = title;
            Value = value;
        }
        /// <summary>
        /// Needed by the table SDK to materialize rows.
        /// </summary>
        public DssConfigEntity()
        {

        }
    }
}
