/*
 * Table row storing a user's preferences for a site. The preferences dictionary is kept as a JSON
 * string in Preferences, and rows are partitioned by tenant and site.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Common.Interfaces;
using Microsoft.Azure.Cosmos.Table;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Services.Entities
{
    public class UserPreferencesEntity : TableEntity
    {
        public UserPreferencesEntity()
        {
        }
        public UserPreferencesEntity(IUserPreferences prefs, string rowKey)
        {
            this.TenantId = prefs.TenantId;
            this.SiteId = prefs.SiteId;
            this.UserId = prefs.UserId;
            this.SetPreferencesDictionary(prefs.Preferences);
            this.PartitionKey = UserPreferencesEntity.BuildPartitionKey(this.TenantId, this.SiteId);
            this.RowKey = rowKey;
        }

        public string TenantId { get; set; }
        public string SiteId { get; set; }
        public string UserId { get; set; }
        public string Preferences { get; set; }

        public static string BuildPartitionKey(string tenantId, string siteId)
        {
            // Joins the two values with no separator: "t1" and "s1" give "t1s1", the same key as
            // "t" and "1s1".
            return $"{tenantId}{siteId}";
        }

        public Dictionary<string, string> GetPreferencesDictionary()
        {
            // A null or empty Preferences string gives a new empty dictionary rather than calling
            // the deserializer.
            return string.IsNullOrEmpty(this.Preferences) ? new Dictionary<string, string>() : JsonConvert.DeserializeObject<Dictionary<string, string>>(this.Preferences);
        }

        public void SetPreferencesDictionary(Dictionary<string, string> prefs)
        {
            // A null dictionary is stored as "", which GetPreferencesDictionary reads back as an
            // empty dictionary.
            this.Preferences = prefs == null ? "" : JsonConvert.SerializeObject(prefs);
        }

    }
}
