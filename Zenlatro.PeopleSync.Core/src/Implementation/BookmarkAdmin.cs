/*
 * Reads and writes per-tenant bookmarks, short string values kept in a storage source picked from
 * the sync request's configuration. Each bookmark is addressed by the tenant id as partition key
 * and appId + ":" + type as row key. Typed helpers build on this with prefixed types such as
 * "persona:", "lastsync:" and "pending:", and with fixed types "syncstart", "cancel" and
 * "queueprocess". A run is bracketed by WriteSynStart, which stores the UTC start, and
 * WriteSyncEnd, which copies that start into each entity's lastsync bookmark and then clears it.
 * Times are stored as round-trip "o" strings and read back through ParseTime.
 */
using Zenlatro.Common.Entities;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zenlatro.PeopleSync.Core.Implementation
{
    public class BookmarkAdmin
    {
        /// <summary>
        /// Created once in the constructor and used for every read, write and delete below.
        /// </summary>
        private readonly IPeopleSyncStorage _bookmark;
        private readonly SyncRequest _syncRequest;

        public BookmarkAdmin(SyncRequest syncRequest)
        {
            _syncRequest = syncRequest;
            // The bookmark table's name and identity come from the request's storage
            // configuration.
            _bookmark = Utility.GetStorageSource(syncRequest.SyncConfiguration, syncRequest, syncRequest.StorageConfiguration.TableName.Bookmark, syncRequest.StorageConfiguration.TableIdentity.Bookmark);
        }

        public string GetBookmark(string tenantId, string appId, string type)
        {
            // Row key example: appId "app1" and type "syncstart" give "app1:syncstart". A null
            // appId concatenates as empty, giving ":syncstart".
            var entity = new Dictionary<string, dynamic>
            {
                { _syncRequest.StorageConfiguration.Fields.PartitionKey, tenantId},
                { _syncRequest.StorageConfiguration.Fields.RowKey , appId + ":" + type},
                { "BookmarkType", type }
            };

            // Returns whatever the storage yields for this key. Callers below treat null or empty
            // as "not set".
            return _bookmark.GetBookmark(tenantId, entity);
        }

        public void SetBookmark(string tenantId, string appId , string type, string link)
        {
            // ObjectId falls back to an empty string when appId is null. The link is the stored
            // value.
            var entity = new Dictionary<string, dynamic>
            {
                { _syncRequest.StorageConfiguration.Fields.PartitionKey, tenantId},
                { _syncRequest.StorageConfiguration.Fields.RowKey , appId + ":" + type},
                { _syncRequest.StorageConfiguration.Fields.ObjectId, appId ?? ""},
                { "BookmarkType", type },
                { "BookmarkLink", link },
			};

            _bookmark.SetBookmark(tenantId, entity);

            // Logged only after the storage call returns. If the write throws, nothing is printed.
            ConsoleLogger.ShowSuccess(type+" - Bookmark saved, with value of " + link);
        }

        public PersonaSettings GetPersonaSettings(string tenantId, string appId, string persona)
        {
            // Slashes become colons, so persona "sales/east" is read from row key
            // "app1:persona:sales:east".
            persona = persona.Replace("/", ":");
            string bookmarkValue = GetBookmark(tenantId, appId, "persona:" + persona);
            if (!string.IsNullOrEmpty(bookmarkValue))
            {
                // The stored value is the JSON written by SetPersonaSettings.
                return JsonConvert.DeserializeObject<PersonaSettings>(bookmarkValue);
            }
            // When nothing is stored, every timestamp is DateTime.MinValue, which is earlier than
            // any real time.
            return new PersonaSettings()
            {
                PersonaName = persona,
                PersonaLastModified = DateTime.MinValue,
                PersonaDataGenerated = DateTime.MinValue,
                UserDataModified = DateTime.MinValue
            };
        }

        public void SetPersonaSettings(string tenantId, string appId, PersonaSettings settings)
        {
            // The settings are saved as JSON in the bookmark link, using PersonaName as given.
            SetBookmark(tenantId, appId, "persona:" + settings.PersonaName, JsonConvert.SerializeObject(settings));
        }

        public void DeletePersonaSettings(string tenantId, string appId, string persona)
        {
            persona = persona.Replace("/", ":");
            // Deletes by tenant, app and type directly, rather than through a key dictionary.
            _bookmark.DeleteBookmark(tenantId, appId, "persona:" + persona);
        }

        /// <summary>
        /// Delete all bookmarks of the given tenant
        /// </summary>
        /// <param name="tenantId"></param>
        public void DeleteBookmarks(string tenantId)
        {
            // Matches rows whose partition-key field equals tenantId, which is every bookmark
            // written for that tenant by SetBookmark.
            _bookmark.DeleteMatchingEntities(tenantId,_syncRequest.StorageConfiguration.Fields.PartitionKey ,tenantId, "bookmark", _syncRequest);
        }

        public AkMetrics CompleteProcess(string tenantId)
        {
            return _bookmark.CompleteProcess(tenantId);
        }
        public void SaveQueueBookmark(string tenantId, string appId)
        {
            // Marks queue processing for the app with the fixed value "Completed".
            SetBookmark(tenantId, appId, "queueprocess", "Completed");
        }

        /// <summary>
        /// Start time of the tenant's run in progress; null when none is stored.
        /// </summary>
        public DateTime? GetSyncStart(string tenantId)
        {
            // Uses the request's configured application id. An empty value left by WriteSyncEnd
            // parses to null.
            return ParseTime(GetBookmark(tenantId, _syncRequest.TenantConfiguration.ApplicationId, "syncstart"));
        }

        public Task WriteSynStart(string tenantId)
        {
            // The "o" format keeps the UTC marker, so ParseTime restores a UTC DateTime.
            SetBookmark(tenantId, _syncRequest.TenantConfiguration.ApplicationId, "syncstart", DateTime.UtcNow.ToString("o"));
            // The write is synchronous. The task is already complete when returned.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Closes the tenant's run: every entity's last sync becomes the run's start time, so the
        /// next run fetches what changed since, and the start is cleared.
        /// </summary>
        public Task WriteSyncEnd(string tenantId)
        {
            // With no stored start, the current time is used instead.
            var start = GetSyncStart(tenantId) ?? DateTime.UtcNow;
            // One lastsync bookmark is written per SyncEntities member, all with the same start
            // time.
            foreach (var entity in Enum.GetValues<SyncEntities>())
                SetBookmark(tenantId, _syncRequest.TenantConfiguration.ApplicationId, "lastsync:" + entity, start.ToString("o"));
            // The start is cleared by writing an empty string rather than deleting, so
            // GetSyncStart then returns null.
            SetBookmark(tenantId, _syncRequest.TenantConfiguration.ApplicationId, "syncstart", string.Empty);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Time the entity was last synced for the tenant; null before the first completed run.
        /// </summary>
        public DateTime? GetBookmark(string tenantId, SyncEntities entity)
        {
            return ParseTime(GetBookmark(tenantId, _syncRequest.TenantConfiguration.ApplicationId, "lastsync:" + entity));
        }

        /// <summary>
        /// Ids stored as pending for the entity (comma-separated in its "pending" bookmark).
        /// </summary>
        public List<string> YetToProcessIds(string tenantId, SyncEntities entity)
        {
            // Value example: "a,,b" yields ["a", "b"]. A missing value yields an empty list.
            var ids = GetBookmark(tenantId, _syncRequest.TenantConfiguration.ApplicationId, "pending:" + entity);
            return (ids ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// True when the "cancel" bookmark of the request's tenant holds "true".
        /// </summary>
        public Task<bool> IsCancellationRequested()
        {
            // Uses the request's own tenant and application, not a caller-supplied tenant.
            var tenantId = _syncRequest.TenantConfiguration.TenantId;
            // Comparison ignores case, so "True" counts. A missing or any other value gives false.
            return Task.FromResult(string.Equals(GetBookmark(tenantId, _syncRequest.TenantConfiguration.ApplicationId, "cancel"), "true", StringComparison.OrdinalIgnoreCase));
        }

        private static DateTime? ParseTime(string value)
        {
            // Null, empty or unparseable input gives null. RoundtripKind keeps the Kind encoded in
            // the string.
            return DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime time) ? time : null;
        }
    }
}
