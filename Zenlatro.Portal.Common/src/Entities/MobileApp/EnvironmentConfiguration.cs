/*
 * Stored sign-in environment for a bundle, keyed by bundle id and environment key;
 * MobileConfiguration reads the active ones in SortOrder order.
 */
using System;

namespace Zenlatro.Portal.Common.Entities.MobileApp;

public class EnvironmentConfiguration : Azure.Data.Tables.ITableEntity, IEntity
{
    private string _redirectUri = string.Empty;
    public string Environment { get; set; } = string.Empty;

    public string EnvironmentKey { get; set; } = string.Empty;
    public string BundleId { get; set; } = string.Empty;

    public string LoginUri { get; set; } = string.Empty;

    public int SortOrder { get; set; } = 1;

    public string RedirectUri
    {
        get
        {
            // With no explicit value, builds a template from LoginUri whose {0} and {1}
            // MobileConfiguration fills with the app GUID and the lowercased environment key.
            return !string.IsNullOrEmpty(_redirectUri) ? _redirectUri : "https://" + LoginUri + "/api/login/{0}/{1}";
        }
        set
        {
            _redirectUri = value;
        }
    }

    public bool IsActive { get; set; } = true;

    public string PartitionKey { get; set; } = string.Empty;

    public string RowKey { get; set; } = string.Empty;

    public void AssignPartitionKey()
    {
        PartitionKey = "EnvironmentConfiguration";
    }

    public void AssignRowKey()
    {
        // Same colon-for-dot form as AppConfiguration, ending in EnvironmentKey.
        RowKey = BundleId.Replace(".", ":") + '-' + EnvironmentKey;
    }

    public DateTimeOffset? Timestamp { get; set; }

    public Azure.ETag ETag { get; set; }
}
