/*
 * Reads external user changes page by page from a pluggable source and queues one "delta"
 * ActionData message per eligible user. Run starts from the stored "externaluser" bookmark link
 * and follows each response's Link while HasMore is true. It saves that link as the new bookmark
 * so the next pass resumes there. Insert runs inside Sync, so a page's users are queued before its
 * link is saved. With ContinueOnSchedule set, passes repeat forever after a sleep; otherwise Run
 * returns after one pass.
 */
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Zenlatro.PeopleSync.Core.Implementation;
public class SyncExternalUserClient : SyncBase, ISyncClient
{
    private readonly BookmarkAdmin _bookmark;
    private readonly string _environment;
    private readonly IPeopleSyncQueue _syncQueue;
    private readonly IExternalSyncSource _syncSource;
    private readonly List<string> _processedIds = new();

    public SyncExternalUserClient(SyncRequest configuration, string environment)
    {
        _environment = environment;
        _syncSource = Utility.GetExternalSourceAssembly(configuration, configuration.TenantConfiguration.ExternalSourceAssemblyType, environment);
        _syncQueue = Utility.GetQueueSource(
            configuration.SyncConfiguration,
            Utility.GetQueueProperties(configuration.StorageConfiguration.AzureStorageConnectionString,
                                    configuration.SyncConfiguration.QueueItemVisibilityTimeoutInMin,
                                    configuration.StorageConfiguration.QueueName));
        _bookmark = new BookmarkAdmin(configuration);
        // Set here so that the SyncBase members and Run can read it.
        Configuration = configuration;
    }

    public void Run()
    {
        // With no source, Run returns before it logs or reads the bookmark.
        if (_syncSource == null)
        {
            return;
        }

        ConsoleLogger.ShowInfo($"External User data process started for {Configuration.Environment} - {Configuration.TenantConfiguration.TenantId}.");
        var totalCount = 0;
        while (true)
        {
            _processedIds.Clear();
            var task = _bookmark.GetBookmark(Configuration.TenantConfiguration.TenantId, Configuration.TenantConfiguration.ApplicationId, "externaluser");
            // The dynamic type lets HasMore, Link and Count resolve at runtime on the result the
            // source returns.
            dynamic response = Sync(task);
            totalCount = ((QueryResult)response).Count;
            while (response.HasMore)
            {
                response = Sync(response.Link);
                totalCount += response.Count;
                // Saving after every page lets an interrupted pass resume from the last page
                // reached.
                _bookmark.SetBookmark(Configuration.TenantConfiguration.TenantId, Configuration.TenantConfiguration.ApplicationId, "externaluser", response.Link);
            }
            // This covers the single-page case, where the inner loop never runs, so the first
            // response's link is still stored.
            _bookmark.SetBookmark(Configuration.TenantConfiguration.TenantId, Configuration.TenantConfiguration.ApplicationId, "externaluser", response.Link);

            if (!Configuration.SyncConfiguration.ContinueOnSchedule)
            {
                ConsoleLogger.ShowInfo($"External User Sync processed for {Configuration.Environment} - {Configuration.TenantConfiguration.TenantId}. Total Count: {totalCount}");
                return;
            }
            ConsoleLogger.ShowInfo($"External User Sync [ThreadId:{Thread.CurrentThread.ManagedThreadId}][{DateTime.UtcNow}]: Waiting for message to be available.");
            // Seconds times 1000 gives milliseconds, so 300 becomes 300000; the thread blocks for
            // the whole wait.
            Thread.Sleep(Configuration.SyncConfiguration.ScheduleIntervalInSeconds * 1000);
        }
    }

    private object Sync(string nextLink)
    {
        // Passes an empty collection as the second argument, along with the configured list of
        // user properties.
        var result = _syncSource.QueryUsers(nextLink, [], Configuration.TenantConfiguration.FetchPropertyList.UserProperties);
        Insert(result.Changes);

        return result;
    }

    /// <summary>
    /// Skips entries with no id, an all-zero id, or no user principal name; each id is queued at
    /// most once per pass.
    /// </summary>
    public void Insert(object items)
    {
        // Field names come from StorageConfiguration.Fields; an entry that lacks the id field gets
        // a null id and is skipped below.
        foreach (var u in (JArray)items)
        {
            var mail = "";
            var id = u[Configuration.StorageConfiguration.Fields.ObjectId]?.ToString();
            if (u[Configuration.StorageConfiguration.Fields.UserPrincipalName] != null)
            {
                mail = u[Configuration.StorageConfiguration.Fields.UserPrincipalName].ToString();
            }

            if(id == "00000000-0000-0000-0000-000000000000") continue;

            if (string.IsNullOrEmpty(id)) continue;

            if (string.IsNullOrEmpty(mail)) continue;

            // _processedIds is cleared when each pass starts, so a user seen again in a later page
            // of the same pass is skipped.
            if (_processedIds.Contains(id)) continue;

            _syncQueue.AddMessage(JsonConvert.SerializeObject(new ActionData(Configuration.TenantConfiguration.TenantId,
                id, "users", mail, "delta")));
            ConsoleLogger.ShowSuccess($"Queued for Processing: externaluser-{id}");
            _processedIds.Add(id);

        }
    }
}
