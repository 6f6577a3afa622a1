/*
 * Snapshot of an AppConfiguration kept in its own partition, with a row key that appends the
 * current tick count so successive snapshots of one app get separate rows.
 */
using System;
using Azure;
using Azure.Data.Tables;

namespace Zenlatro.Portal.Common.Entities.MobileApp;

public class AppConfigurationHistory : AppConfigurationBase, ITableEntity, IEntity
{
    public AppConfigurationHistory()
    {
    }

    /// <summary>
    /// Copies every release field, keeps the source row key in AppConfigurationKey, then assigns
    /// keys; BundleId and OS must be copied before AssignRowKey reads them.
    /// </summary>
    public AppConfigurationHistory(AppConfiguration source)
    {
        AppConfigurationKey = source.RowKey;
        AppGuid = source.AppGuid;
        OS = source.OS;
        BundleId = source.BundleId;
        BundleVersion = source.BundleVersion;
        ReleaseDate = source.ReleaseDate;
        ReleaseRemarks = source.ReleaseRemarks;
        UserMessage = source.UserMessage;
        IsActive = source.IsActive;
        ForceUpdate = source.ForceUpdate;
        DownloadUrl = source.DownloadUrl;
        MsalScopes = source.MsalScopes;
        RollbarUser = source.RollbarUser;
        RollbarToken = source.RollbarToken;
        QueryUrl = source.QueryUrl;
        LandingPage = source.LandingPage;
        AssignPartitionKey();
        AssignRowKey();
    }

    public string AppConfigurationKey { get; set; } = null;

    public void AssignPartitionKey()
    {
        PartitionKey = "AppConfigurationHistory";
    }

    public void AssignRowKey()
    {
        // For example, "com.app" on "iOS" yields "com:app-iOS-" followed by the local DateTime.Now
        // tick count.
        RowKey = $"{BundleId.Replace(".", ":")}-{OS}-{DateTime.Now.Ticks}";
    }
}
