/*
 * Loads one sync request per configured tenant and uses shared user-table, persona-table and
 * persona-file storage to keep per-user persona rows in step with persona criteria files.
 * ProcessPersona runs three ordered passes. It soft-deletes rows for criteria files listed under
 * the deleted prefix, and regenerates rows for active criteria files whose timestamp is not older
 * than the last generation once user data has been indexed. It then hard-deletes soft-deleted rows
 * for tenants that finished without errors or waits. Per-tenant persona settings kept through the
 * bookmark decide when a file needs regeneration. Other public methods export user-table fields
 * into persona field files, mark live persona rows soft-deleted for reprocessing, and report how
 * criteria use a given field, all limited to tenants a constructor registered in _syncRequests.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Utilities;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.Core.Implementation
{
    /// <summary>
    /// Manages persona admin related processes
    /// </summary>
    public class PersonaAdmin : SyncBase
    {
        /// <summary>
        /// Blob path prefixes for active and deleted criteria files; keys are expected to carry the
        /// tenant id as their second '/'-separated segment, e.g. persona/t1/Sales.json, and the
        /// code maps between the two prefixes by plain string replacement.
        /// </summary>
        private const string BlobPrefix = "persona/";
        private const string DeletedBlobPrefix = "personadeleted/";
        /// <summary>
        /// Default field file used by ExportFields when a tenant lists no PersonaFieldFiles.
        /// </summary>
        private const string PersonaFileName = "personaqueryfields.json";
        /// <summary>
        /// ExportFields marks a field invisible when its name contains any of these entries,
        /// ignoring case, so a name such as MyAkKeyValue is hidden too.
        /// </summary>
        private static readonly List<string> NonVisibleFields = new List<string>() { "PartitionKey", "RowKey", "akkey", "AllProperties" };
        /// <summary>
        /// Bookmark, tables and persona client are created once from the first registered tenant's
        /// sync request and then used for every tenant; each call passes the tenant id to address
        /// that tenant's data.
        /// </summary>
        private readonly BookmarkAdmin _bookmark;
        private readonly string _environment;

        private readonly IPeopleSyncStorage _userTable;
        private readonly IPeopleSyncStorage _personaTable;
        private readonly IPeopleSyncPersona _personaClient;
        /// <summary>
        /// Sync requests by tenant id; only tenants with an entry here are processed, and a
        /// duplicate tenant id makes Dictionary.Add throw during construction.
        /// </summary>
        private readonly Dictionary<string, SyncRequest> _syncRequests = new Dictionary<string, SyncRequest>();
        private readonly Dictionary<string, string> _tenantEnvironmentMap = new Dictionary<string, string>();
        /// <summary>
        /// Holds every configured tenant id, including deleted tenants, so GetTenantId recognises a
        /// deleted tenant's files and ProcessPersona then skips them for lack of a sync request.
        /// </summary>
        private readonly List<string> _tenantIds = new List<string>();
        /// <summary>
        /// Queues exist only for tenants whose fetch options enable TrackUserPersonaChange; the
        /// cleanup pass writes to them only under that same flag.
        /// </summary>
        private readonly Dictionary<string, IPeopleSyncQueue> _userChangeQueues = new Dictionary<string, IPeopleSyncQueue>();

        /// <summary>
        /// constructor
        /// </summary>
        public PersonaAdmin(Configuration configuration, string environment)
        {
            // Builds state for every tenant of the named environment; First throws
            // InvalidOperationException when no environment has that name.
            _environment = environment;
            EnvironmentConfiguration environmentConfiguration = configuration.Environments.First(p =>
                p.Name == environment);
            // Stays true until the first tenant that is not deleted supplies the shared storage
            // objects; if every tenant is deleted those fields remain null.
            bool isSynchelperCreated = true;

            foreach (TenantConfiguration tenantConfiguration in environmentConfiguration.TenantConfigurations)
            {
                SyncRequest syncRequest = Utility.GetSyncRequest(configuration, environmentConfiguration.Name,
                    tenantConfiguration.TenantId, false);
                // Added before the Deleted check, so deleted tenants are known to GetTenantId but
                // get no sync request.
                _tenantIds.Add(tenantConfiguration.TenantId);

                if (syncRequest.TenantConfiguration.Deleted == true)
                    continue;

                _tenantEnvironmentMap.Add(tenantConfiguration.TenantId, environmentConfiguration.Name);
                _syncRequests.Add(tenantConfiguration.TenantId, syncRequest);

                if (isSynchelperCreated)
                {
                    _userTable = Utility.GetStorageSource(syncRequest.SyncConfiguration, syncRequest,
                        syncRequest.StorageConfiguration.TableName.Users,
                        syncRequest.StorageConfiguration.TableIdentity.Users);
                    _personaTable = Utility.GetStorageSource(syncRequest.SyncConfiguration, syncRequest,
                        syncRequest.StorageConfiguration.TableName.Persona,
                        syncRequest.StorageConfiguration.TableIdentity.Persona);

                    _bookmark = new BookmarkAdmin(syncRequest);
                    _personaClient =
                        Utility.GetPersonaSource(syncRequest.SyncConfiguration, syncRequest.StorageConfiguration);
                    isSynchelperCreated = false;
                }

                if (tenantConfiguration.FetchOptions.TrackUserPersonaChange)
                {
                    // Each tracking tenant gets its own queue source named user-changes, built
                    // from that tenant's storage connection string and visibility timeout.
                    _userChangeQueues.Add(tenantConfiguration.TenantId, Utility.GetQueueSource(syncRequest.SyncConfiguration,Utility.GetQueueProperties(syncRequest.StorageConfiguration.AzureStorageConnectionString,
                        syncRequest.SyncConfiguration.QueueItemVisibilityTimeoutInMin, "user-changes")));
                }
            }
        }

        /// <summary>
        /// Registers a single tenant from an already built sync request; unlike the configuration
        /// constructor it does not check the tenant's Deleted flag, and every shared object comes
        /// from this request.
        /// </summary>
        public PersonaAdmin(SyncRequest syncRequest, string environment, string tenantId)
        {
            _environment = environment;
            _tenantEnvironmentMap.Add(tenantId, environment);
            _tenantIds.Add(tenantId);

            _syncRequests.Add(tenantId, syncRequest);

            _userTable = Utility.GetStorageSource(syncRequest.SyncConfiguration, syncRequest,
                syncRequest.StorageConfiguration.TableName.Users, syncRequest.StorageConfiguration.TableIdentity.Users);
            _personaTable = Utility.GetStorageSource(syncRequest.SyncConfiguration, syncRequest,
                syncRequest.StorageConfiguration.TableName.Persona,
                syncRequest.StorageConfiguration.TableIdentity.Persona);
            _personaClient =
                Utility.GetPersonaSource(syncRequest.SyncConfiguration, syncRequest.StorageConfiguration);

            _bookmark = new BookmarkAdmin(syncRequest);

            if (syncRequest.TenantConfiguration.FetchOptions.TrackUserPersonaChange)
            {
                _userChangeQueues.Add(tenantId, Utility.GetQueueSource(syncRequest.SyncConfiguration,Utility.GetQueueProperties(syncRequest.StorageConfiguration.AzureStorageConnectionString,
                    syncRequest.SyncConfiguration.QueueItemVisibilityTimeoutInMin, "user-changes")));
            }
        }

        /// <summary>
        /// Processes persona rules and saves metrics
        /// </summary>
        public async Task Run()
        {
            ConsoleLogger.ShowInfo("Persona:Processing rules...");

            // Runs all three persona passes with the shared client, then saves metrics for every
            // registered tenant using the bookmark and both tables.
            await ProcessPersona(_personaClient);

            CollectMetrics.SaveMetrics(_environment,_syncRequests.Keys.ToList(), _bookmark, _userTable, null, null, _personaTable);
        }

        /// <summary>
        /// Runs the deletion, regeneration and cleanup passes in that order, since cleanup depends
        /// on the tenant lists the first two fill. Both listings are read from container "0" before
        /// anything changes and map each blob path to a timestamp, which the regeneration pass
        /// stores as PersonaLastModified.
        /// </summary>
        private async Task ProcessPersona(IPeopleSyncPersona personaClient)
        {
            Dictionary<string, DateTime> deletedItems =
                await personaClient.ListPersonas("0", DeletedBlobPrefix);
            Dictionary<string, DateTime> items = await personaClient.ListPersonas("0", BlobPrefix);

            // processedTenants collects tenants whose persona rows were changed; skippedTenants
            // collects tenants that failed or waited on user data, and a tenant in both lists is
            // left out of cleanup so rows are not hard-deleted after an incomplete run.
            List<string> processedTenants = new List<string>();
            List<string> skippedTenants = new List<string>();
            //1. Removing deleted personas
            foreach (KeyValuePair<string, DateTime> item in deletedItems)
            {
                try
                {
                    ConsoleLogger.ShowInfo("Deleting persona criteria file:" + item.Key + "...");

                    string tenantId = GetTenantId(item.Key);

                    // The continue jumps past DeleteFile, so a deleted marker for an unconfigured
                    // tenant stays in storage and is seen again on every run.
                    if (!_syncRequests.ContainsKey(tenantId))
                    {
                        ConsoleLogger.ShowInfo("Missing configuration for " + tenantId + ". So, skipped to process.");
                        continue;
                    }

                    SyncRequest syncRequest = _syncRequests[tenantId];

                    // check whether this has been recreated already.
                    if (IsPersonaUpdated(personaClient, item.Key, items)) //need to cleanup
                    {
                        // Finds the tenant's persona rows whose PersonaName equals the file name:
                        // personadeleted/t1/Sales.json becomes personadeleted/Sales.json once the
                        // tenant segment is removed, backslashes are turned into slashes, and the
                        // last segment Sales.json is the match value.
                        List<Dictionary<string, object>> existingPersonas =
                        await _personaTable.GetMatchedObjects(tenantId, syncRequest.StorageConfiguration.Fields.PersonaName, RemoveTenantIdFromPersona(item.Key, tenantId).Replace(@"\", "/").Split('/').Last(), 0, syncRequest);

                        List<Dictionary<string, object>> unlinkPersona = new List<Dictionary<string, object>>();
                        foreach (Dictionary<string, object> row in existingPersonas)
                        {
                            // Each key is removed before being added again because Dictionary.Add
                            // throws on an existing key; the row then carries the tenant as
                            // partition key, SoftDeleted "true" and the current local time in
                            // SoftDeleteOn, which the cleanup pass reads.
                            if (row.ContainsKey(syncRequest.StorageConfiguration.Fields.PartitionKey))
                                row.Remove(syncRequest.StorageConfiguration.Fields.PartitionKey);
                            if (row.ContainsKey(syncRequest.StorageConfiguration.Fields.SoftDeleted))
                                row.Remove(syncRequest.StorageConfiguration.Fields.SoftDeleted);
                            if (row.ContainsKey(syncRequest.StorageConfiguration.Fields.SoftDeleteOn))
                                row.Remove(syncRequest.StorageConfiguration.Fields.SoftDeleteOn);

                            row.Add(syncRequest.StorageConfiguration.Fields.PartitionKey, tenantId);
                            row.Add(syncRequest.StorageConfiguration.Fields.SoftDeleted, "true");
                            row.Add(syncRequest.StorageConfiguration.Fields.SoftDeleteOn, DateTime.Now);
                            unlinkPersona.Add(row);
                        }

                        // Merging is skipped when no rows matched, but the tenant is still marked
                        // processed so its older soft-deleted rows get cleaned up.
                        if(unlinkPersona.Count > 0)
                            await _personaTable.MergeBatchDataAsync(tenantId, unlinkPersona,
                                syncRequest, null, "persona");

                        // The settings key is then built like the one in the regeneration pass:
                        // personadeleted/t1/Sales.json reduces to Sales.json, the same key
                        // persona/t1/Sales.json yields, so stored generation state for that file
                        // is dropped.
                        if (!processedTenants.Contains(tenantId))
                            processedTenants.Add(tenantId);

                        // post delete, remove persona settings
                        _bookmark.DeletePersonaSettings(tenantId, syncRequest.TenantConfiguration.ApplicationId, RemoveTenantIdFromPersona(item.Key, tenantId).Replace(DeletedBlobPrefix, ""));
                    }
                    else
                    {
                        ConsoleLogger.ShowSuccess("Content of Persona \"" + item.Key +
                                                   "\" is not updated. So skipping for delete process.");
                    }

                    // The deleted marker is removed whether or not rows were soft-deleted; if
                    // anything above throws, the catch skips this line and the marker is handled
                    // again on the next run.
                    await personaClient.DeleteFile("0", item.Key);
                }
                catch (Exception ex)
                {
                    ConsoleLogger.ShowError("Error deleting persona ... " + ex.Message + " ... hence skipped.");
                }
            }

            //2. Processing personas
            foreach (KeyValuePair<string, DateTime> item in items)
            {
                // Resolved outside the try so the catch below can mark this tenant as skipped.
                string tenantId = GetTenantId(item.Key);

                try
                {
                    if (!_syncRequests.ContainsKey(tenantId))
                    {
                        ConsoleLogger.ShowInfo("Missing configuration for " + tenantId + ". So, skipped to process.");
                        continue;
                    }

                    ConsoleLogger.ShowInfo("Processing persona from criteria:" + item.Key + "...");

                    SyncRequest syncRequest = _syncRequests[tenantId];

                    // Settings are keyed by application id and the file path without tenant
                    // segment and prefix, so persona/t1/Sales.json looks up Sales.json.
                    PersonaSettings personaSettings = _bookmark.GetPersonaSettings(tenantId,
                        syncRequest.TenantConfiguration.ApplicationId,
                        RemoveTenantIdFromPersona(item.Key, tenantId).Replace(BlobPrefix, ""));

                    // Possibilities: 1. State of the file does not necessitate persona processing, 2. Was user data not synced yet?
                    if (personaSettings.PersonaDataGenerated <= item.Value)
                    {
                        // This branch runs only when the last generation time is not later than
                        // the file's timestamp: a file stamped 10:00 with data generated at 09:00
                        // proceeds, while generation at 10:05 falls to the no-changes branch. It
                        // then also needs UserDataModified to be earlier than the last run of the
                        // users search indexer; otherwise the tenant waits and is kept out of
                        // cleanup.
                        DateTime lastRunTime = await Utility.IndexerLastRunTime(_syncRequests[tenantId], _syncRequests[tenantId].StorageConfiguration.SearchIndex.Users);
                        if (personaSettings.UserDataModified < lastRunTime)
                        {
                            // The criteria are read from container "0" and run against the user
                            // table, with the tenant-less file path passed as the persona
                            // identifier.
                            GenericPropertyQueryCriteria query = await personaClient.GetPersona("0", item.Key);

                            GenericPropertyQueryResponse<List<Dictionary<string, object>>> entityData =
                                await _userTable.GetMatchedObjects(tenantId, RemoveTenantIdFromPersona(item.Key, tenantId), query, syncRequest);

                            List<Dictionary<string, object>> affectedUserBatch = new List<Dictionary<string, object>>();

                            // Each matched user is reduced to the persona sync fields, with the
                            // configured prefix and its exclusions applied, and its values are
                            // converted according to FetchPropertyList before the batch is merged
                            // into the persona table.
                            foreach (Dictionary<string, object> matchedUser in entityData.RelevantResults)
                            {
                                affectedUserBatch.Add(Utility.ConvertValue(syncRequest.TenantConfiguration.FetchPropertyList,
                                    Utility.FieldMapping(matchedUser, syncRequest.SyncFields.PersonaSyncFields,
                                        syncRequest.SyncFields.SyncFieldPrefix, syncRequest.SyncFields.SyncFieldPrefixExcludes, syncRequest.StorageConfiguration.Fields).ToDictionary(kvp => kvp.Key, kvp => (object)kvp.Value)));
                            }

                            await _personaTable.MergeBatchDataAsync(tenantId, affectedUserBatch, syncRequest,
                                null, "persona");
                            if (!processedTenants.Contains(tenantId))
                                processedTenants.Add(tenantId);

                            // Storing the file timestamp and the current time as generation time
                            // makes the check above skip this file until a listing reports a
                            // timestamp at or after this generation time.
                            personaSettings.PersonaLastModified = item.Value;
                            personaSettings.PersonaDataGenerated = DateTime.Now;
                            _bookmark.SetPersonaSettings(tenantId, syncRequest.TenantConfiguration.ApplicationId,
                                personaSettings);
                        }
                        else
                        {
                            // Waiting tenants are recorded as skipped so cleanup does not
                            // hard-delete their soft-deleted rows while regeneration is pending.
                            if (!skippedTenants.Contains(tenantId))
                                skippedTenants.Add(tenantId);
                            ConsoleLogger.ShowWarning($"User data yet to be synced. So skipping for persona process for {personaSettings.PersonaName} - {tenantId}, wait for some time to process persona..");
                            continue;
                        }
                    }
                    else
                    {
                        ConsoleLogger.ShowSuccess("No changes detected to run Persona \"" + item.Key +
                                                   "\". So skipping for persona process.");
                    }

                }
                catch (Exception ex)
                {
                    // A failure for any one file keeps the whole tenant out of the cleanup pass
                    // for this run.
                    if (!skippedTenants.Contains(tenantId))
                        skippedTenants.Add(tenantId);
                    ConsoleLogger.ShowError($"Error processing persona ... {ex.Message} \r\n {ex.StackTrace}... hence skipped.");
                    ConsoleLogger.ShowError("There could be an error in schema for fields used or in the definition of persona " + item.Key + ". Please contact the System Administrator.");
                }
            }

            //3. Cleanup personas
            foreach (string tenantId in processedTenants)
            {
                // Only tenants whose rows changed in this run reach here, and the skipped check
                // below drops any of them that had a failing or waiting file.
                List<string> personaNames = new List<string>();
                SyncRequest syncRequest = _syncRequests[tenantId];
                PeopleDataKeyFields fields = syncRequest.StorageConfiguration.Fields;
                if (skippedTenants.Contains(tenantId))
                {
                    ConsoleLogger.ShowInfo("Tenant " + tenantId + " marked as Skipped tenant.");
                    continue;
                }
                ConsoleLogger.ShowInfo("Processing Deleted Records for the Tenant " + tenantId + ".");
                // Fetches every row still flagged SoftDeleted "true", including rows marked in
                // earlier runs or by ForceUserPersonaUpdate.
                List<Dictionary<string, object>> rows =
                    await _personaTable.GetMatchedObjects(tenantId, fields.SoftDeleted, "true", 0, syncRequest);

                foreach (Dictionary<string, object> row in rows)
                {
                    // Rows whose SoftDeleteOn lies beyond the configured delay window are kept for
                    // a later run; see CanDeletePersona.
                    if (CanDeletePersona(row, fields, syncRequest.SyncConfiguration.PersonaDeleteDelayInMins))
                    {
                        string personaName = row[syncRequest.StorageConfiguration.Fields.PersonaName].ToString();
                        ConsoleLogger.ShowInfo($"Deleting Persona {row[syncRequest.StorageConfiguration.Fields.RowKey]} - {row[syncRequest.StorageConfiguration.Fields.UserId]} - {personaName}.");
                        // With tracking on, a JSON message of change type UP and action DELETE,
                        // carrying the user, site and old persona name, is queued for each removed
                        // row before the row itself is deleted.
                        if (syncRequest.TenantConfiguration.FetchOptions.TrackUserPersonaChange)
                        {
                            var message = new UserChangeQueueMessage
                            {
                                TenantId = tenantId,
                                UserId = row[syncRequest.StorageConfiguration.Fields.UserId].ToString(),
                                ChangeType = "UP",
                                ChangeAction = "DELETE",
                                SiteId = row[syncRequest.StorageConfiguration.Fields.SiteId].ToString(),
                                PreviousValue = row[syncRequest.StorageConfiguration.Fields.PersonaName].ToString()
                            };

                            _userChangeQueues[tenantId].AddMessage(JsonConvert.SerializeObject(message));

                        }

                        // Distinct non-empty persona names are gathered so the cache is cleared
                        // once per persona after all of the tenant's deletions.
                        if(!string.IsNullOrEmpty(personaName) && !personaNames.Contains(personaName))
                            personaNames.Add(personaName);

                        // This call is synchronous, so deletions finish before the cache is cleared.
                        _personaTable.DeleteEntity(tenantId, row[syncRequest.StorageConfiguration.Fields.RowKey].ToString(), "persona", syncRequest);
                    }
                }

                ConsoleLogger.ShowSuccess("Processing Deleted Records for the Tenant " + tenantId +
                                           " is completed.");

                // Cache clearing is skipped when no row was deleted for the tenant.
                if (personaNames.Count > 0)
                {
                    await Utility.ClearPersonaCache(_syncRequests[tenantId], personaNames);
                }
            }
        }

        /// <summary>
        /// Replaces every occurrence of /tenantId/ with a single slash, so persona/t1/Sales.json
        /// becomes persona/Sales.json; a null or empty tenant id returns the path unchanged.
        /// </summary>
        private static string RemoveTenantIdFromPersona(string persona, string tenantId)
        {
            if (!string.IsNullOrEmpty(tenantId))
                return persona.Replace("/" + tenantId + "/", "/");
            return persona;
        }

        /// <summary>
        /// Maps the deleted path to its active twin by stripping the deleted prefix and prepending
        /// the active one, e.g. personadeleted/t1/Sales.json to persona/t1/Sales.json. Returns
        /// false only when that twin is listed and both files hold identical text, i.e. the persona
        /// was recreated unchanged; a missing twin or differing content returns true. Both reads
        /// block on .Result.
        /// </summary>
        private static bool IsPersonaUpdated(IPeopleSyncPersona personaClient, string deletedPersona, Dictionary<string, DateTime> activeList)
        {
            if (activeList.Count > 0 && activeList.ContainsKey(BlobPrefix + deletedPersona.Replace(DeletedBlobPrefix, string.Empty)))
            {
                string deletedContent = personaClient.ReadText("0", deletedPersona).Result;
                string activeContent = personaClient.ReadText("0", BlobPrefix + deletedPersona.Replace(DeletedBlobPrefix, string.Empty)).Result;
                return deletedContent != activeContent;
            }

            return true;
        }
        /// <summary>
        /// Returns false only when SoftDeleteOn parses to a time later than now plus
        /// deleteDelayMins: with a delay of 30 at 12:00, a value of 12:45 keeps the row and 11:50
        /// allows deletion. A row without SoftDeleteOn, or one whose value fails to parse, is
        /// treated as deletable after logging.
        /// </summary>
        private static bool CanDeletePersona(Dictionary<string, object> row, PeopleDataKeyFields fields, int deleteDelayMins)
        {
            if (row.ContainsKey(fields.SoftDeleteOn))
            {
                try
                {
                    if (DateTime.Parse(row[fields.SoftDeleteOn].ToString()) > DateTime.Now.AddMinutes(deleteDelayMins))
                    {
                        ConsoleLogger.ShowInfo($"Delay Deletion of Persona for {row[fields.RowKey]} - {row[fields.SiteId]} - {row[fields.UserId]} - {row[fields.SoftDeleteOn]} - {row[fields.PersonaName]}.");
                        return false;
                    }
                }
                catch
                {
                    ConsoleLogger.ShowInfo($"Invalid DateTime format for - {row[fields.UserId]}");
                }
            }
            return true;
        }
        /// <summary>
        /// Takes the second '/'-separated segment, so persona/t1/Sales.json gives t1. If that
        /// segment is not a configured tenant id, the tenant of the first entry enumerated from
        /// _syncRequests is used instead, so files without a known tenant segment are attributed to
        /// that tenant; First throws when no tenant is registered.
        /// </summary>
        private string GetTenantId(string persona)
        {
            string id = persona.Split('/')[1];
            if (_tenantIds.Contains(id))
            {
                return id;
            }

            return _syncRequests.First().Value.TenantConfiguration.TenantId;
        }

        /// <summary>
        /// For each tenant, merges the user table's field names into each persona field file read
        /// from the tenant's own container. Unknown names are appended, names already present
        /// (compared ignoring case) keep their stored settings unless listed in forceExportFields,
        /// and fields found only in the file are kept. The updated list is then written back.
        /// </summary>
        public async Task ExportFields(string forceExportFields = null)
        {
            ConsoleLogger.ShowInfo("Persona:Exporting fields...");
            foreach (var config in _syncRequests)
            {
                SyncRequest syncRequest = config.Value;
                dynamic properties = _userTable.GetFields(syncRequest, config.Key);

                // Forced names, boolean properties and date-time properties are lowercased comma
                // lists compared without trimming, so a space after a comma becomes part of the
                // next name and it will not match.
                List<string> forceExportFieldList = forceExportFields != null ? forceExportFields.ToLower().Split(',').ToList() : new List<string>();
                List<string> filesToProcess = new List<string>();
                List<string> booleanProperties = syncRequest.TenantConfiguration.FetchProperties.BooleanProperties != null ? syncRequest.TenantConfiguration.FetchProperties.BooleanProperties.ToLower().Split(',').ToList() : new List<string>();
                List<string> dateTimeProperties = syncRequest.TenantConfiguration.FetchProperties.DateTimeOffsetProperties != null ? syncRequest.TenantConfiguration.FetchProperties.DateTimeOffsetProperties.ToLower().Split(',').ToList() : new List<string>();

                // A missing or empty PersonaFieldFiles list falls back to the single default file.
                if (syncRequest.TenantConfiguration.PersonaFieldFiles == null ||
                    syncRequest.TenantConfiguration.PersonaFieldFiles.Count == 0)
                    filesToProcess.Add(PersonaFileName);
                else
                {
                    filesToProcess.AddRange(syncRequest.TenantConfiguration.PersonaFieldFiles);
                }

                foreach (var file in filesToProcess)
                {
                    ConsoleLogger.ShowInfo("Updating Persona fields in " + file + "...");

                    List<QueryField> fields = new List<QueryField>();
                    // A missing or empty file starts from an empty list, so the written file then
                    // holds every user-table field.
                    string json = await _personaClient.ReadText(config.Key, file);
                    if (!string.IsNullOrEmpty(json))
                    {
                        fields = Serializer.JsonDeserialize<List<QueryField>>(json);
                    }

                    List<QueryField> missingFields = new List<QueryField>();

                    // missingFields receives an entry for every user-table property, and the next
                    // loop decides which are new; a name in both type lists is typed bool.
                    foreach (dynamic prop in properties)
                    {
                        string type = string.Empty;
                        if (booleanProperties.Contains(prop.Key.ToLower()))
                        {
                            type = "bool";
                        }
                        else
                        {
                            if (dateTimeProperties.Contains(prop.Key.ToLower()))
                            {
                                type = "datetime";
                            }
                            else
                            {
                                type = "string";
                            }
                        }
                        missingFields.Add(new QueryField()
                        {
                            Name = prop.Key,
                            DataType = type,
                            Visible = NonVisibleFields.All(p =>
                                prop.Key.IndexOf(p, StringComparison.OrdinalIgnoreCase) < 0)
                        });
                    }

                    foreach (QueryField field in missingFields)
                    {
                        if (!fields.Exists(p =>
                                string.Equals(p.Name, field.Name, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            fields.Add(field);
                        }
                        else
                        {
                            if (forceExportFieldList.Contains(field.Name.ToLower()))
                            {
                                // The Select lambda mutates matching entries and ToList forces it
                                // to run; without the ToList the deferred query would never
                                // execute and no field would be updated.
                                fields.Where(p =>
                                        string.Equals(p.Name, field.Name, StringComparison.CurrentCultureIgnoreCase))
                                    .Select(p =>
                                    {
                                        p.DataType = field.DataType;
                                        p.Visible = field.Visible;
                                        return p;
                                    }).ToList();
                            }
                        }
                    }

                    // The whole list is serialized and written back, replacing the previous file
                    // content.
                    await _personaClient.WriteText(config.Key, file, Serializer.JsonSerialize(fields));
                }
            }

            CollectMetrics.SaveMetrics(_environment, _syncRequests.Keys.ToList(), _bookmark, _userTable, null, null, _personaTable);
        }

        /// <summary>
        /// Blocks on ReadText and treats an empty file the same as a missing one.
        /// </summary>
        public bool IsPersonaFieldFileExists(string tenantId, string file)
        {
            string json = _personaClient.ReadText(tenantId, file).Result;
            return !string.IsNullOrEmpty(json);
        }

        /// <summary>
        /// A null or empty tenantId selects every registered tenant, otherwise only the tenant
        /// whose configured TenantId matches. Each row with SoftDeleted "false" is rewritten with
        /// SoftDeleted "true" and the current time, making every live persona row a candidate for
        /// the cleanup pass of ProcessPersona once that tenant is processed again.
        /// </summary>
        public async Task ForceUserPersonaUpdate(string tenantId)
        {
            ConsoleLogger.ShowInfo("Updating User's Persona for re-processing.");

            foreach (var kvp in _syncRequests)
            {
                SyncRequest syncRequest = kvp.Value;
                string configuredTenantId = syncRequest.TenantConfiguration.TenantId;
                if (string.IsNullOrEmpty(tenantId) || configuredTenantId == tenantId)
                {
                    ConsoleLogger.ShowInfo("Initiating Re-Processing Records for the Tenant " + configuredTenantId + ".");
                    List<Dictionary<string, object>> rows =
                        await _personaTable.GetMatchedObjects(configuredTenantId, syncRequest.StorageConfiguration.Fields.SoftDeleted, "false", 0, syncRequest);

                    List<Dictionary<string, object>> affectedUserBatch = new List<Dictionary<string, object>>();

                    foreach (Dictionary<string, object> row in rows)
                    {
                        ConsoleLogger.ShowInfo($"Initiating Re-process for User's Persona {row[syncRequest.StorageConfiguration.Fields.RowKey]} - {row[syncRequest.StorageConfiguration.Fields.PersonaName]}.");

                        if (row.ContainsKey(_syncRequests[configuredTenantId].StorageConfiguration.Fields.PartitionKey))
                            row.Remove(_syncRequests[configuredTenantId].StorageConfiguration.Fields.PartitionKey);
                        if (row.ContainsKey(_syncRequests[configuredTenantId].StorageConfiguration.Fields.SoftDeleted))
                            row.Remove(_syncRequests[configuredTenantId].StorageConfiguration.Fields.SoftDeleted);
                        if (row.ContainsKey(_syncRequests[configuredTenantId].StorageConfiguration.Fields.SoftDeleteOn))
                            row.Remove(_syncRequests[configuredTenantId].StorageConfiguration.Fields.SoftDeleteOn);

                        row.Add(_syncRequests[configuredTenantId].StorageConfiguration.Fields.PartitionKey, configuredTenantId);
                        row.Add(_syncRequests[configuredTenantId].StorageConfiguration.Fields.SoftDeleted, "true");
                        row.Add(_syncRequests[configuredTenantId].StorageConfiguration.Fields.SoftDeleteOn, DateTime.Now);
                        affectedUserBatch.Add(row);
                    }

                    if(affectedUserBatch.Count > 0)
                        await _personaTable.MergeBatchDataAsync(configuredTenantId, affectedUserBatch,
                            syncRequest, null, "persona");

                    ConsoleLogger.ShowSuccess("Processing Completed for the Tenant " + configuredTenantId + ".");
                }
            }

            CollectMetrics.SaveMetrics(_environment, _syncRequests.Keys.ToList(), _bookmark, _userTable, null, null, _personaTable);

        }

        /// <summary>
        /// Reports, per tenant, how active persona criteria use personaProperty. Each criteria file
        /// is read from the container named by its tenant segment, serialized back to JSON and
        /// tested with a plain substring check, so a property name contained in a longer name also
        /// counts. Matching files are tallied by extracted value, files without the property under
        /// an empty value, and a file that throws is logged and skipped.
        /// </summary>
        public async Task GetPersonaChangeDetails(string personaProperty)
        {
            int matchedPersonaCount = 0;
            List<PersonaCriteriaDetail> personaCriteriaDetails = new List<PersonaCriteriaDetail>();

            Dictionary<string, DateTime> items = await _personaClient.ListPersonas("0", BlobPrefix);
            ConsoleLogger.ShowInfo("Get persona criteria change details...");
            foreach (var item in items)
            {
                // Unlike GetTenantId, the second path segment is used as is, with no fallback to a
                // configured tenant.
                string tenantId = item.Key.Split('/')[1];
                string propertyName = string.Empty;
                dynamic propertyValue = null;
                string propertyDataType = string.Empty;


                try
                {
                    ConsoleLogger.ShowInfo("Getting persona criteria details for Tenant:" + tenantId + "...");

                    ConsoleLogger.ShowInfo("Getting persona criteria details for:" + item.Key + "...");
                    GenericPropertyQueryCriteria query = await _personaClient.GetPersona(tenantId, item.Key);

                    string personaJson = JsonConvert.SerializeObject(query);

                    JObject personaObj = JObject.Parse(personaJson);

                    if (personaJson.Contains(personaProperty))
                    {
                        matchedPersonaCount++;
                        // The walk starts at the criteria's Filter node; propertyValue stays null
                        // unless a value paired with personaProperty is found.
                        GetPersonaPropertyValue(personaObj["Filter"], personaProperty, ref propertyName,
                            ref propertyValue, ref propertyDataType);

                        // Entries are grouped by tenant, field and value text; the Select with
                        // ToList increments the count of the existing entry in place.
                        if (personaCriteriaDetails.Where(x =>
                                x.TenantID == tenantId && x.PersonaField == personaProperty &&
                                x.FieldValue.ToString() == propertyValue.ToString()).Any())
                            personaCriteriaDetails.Where(x =>
                                x.TenantID == tenantId && x.PersonaField == personaProperty &&
                                x.FieldValue.ToString() == propertyValue.ToString()).Select(x =>
                            {
                                x.PersonaCount++;
                                return x;
                            }).ToList();
                        else
                            personaCriteriaDetails.Add(new PersonaCriteriaDetail
                            {
                                TenantID = tenantId,
                                PersonaField = personaProperty,
                                FieldValue = propertyValue.ToString(),
                                PersonaCount = 1,
                                PersonaFieldDataType = propertyDataType
                            });

                        ConsoleLogger.ShowInfo(string.Format("This persona has {0} field and value is:{1}", personaProperty, propertyValue));
                        continue;
                    }
                    else if (personaCriteriaDetails.Where(x =>
                                 x.TenantID == tenantId &&
                                 x.PersonaField == personaProperty && x.FieldValue.ToString() == string.Empty).Any())
                        personaCriteriaDetails.Where(x =>
                            x.TenantID == tenantId && x.PersonaField == personaProperty && x.FieldValue.ToString() ==
                            string.Empty).Select(x =>
                        {
                            x.PersonaCount++;
                            return x;
                        }).ToList();
                    else
                        personaCriteriaDetails.Add(new PersonaCriteriaDetail
                        {
                            TenantID = tenantId,
                            PersonaField = personaProperty,
                            FieldValue = string.Empty,
                            PersonaCount = 1,
                            PersonaFieldDataType = string.Empty
                        });

                    ConsoleLogger.ShowInfo(personaProperty + " field is not used on this persona criteria.");
                }
                catch (Exception ex)
                {
                    ConsoleLogger.ShowError("Error getting persona criteria details ... " + ex.Message +
                                            " ... hence skipped.");
                }
            }

            ConsoleLogger.ShowInfo($"Total persona criteria using {personaProperty} field are:{matchedPersonaCount}");

            // Results are printed sorted by tenant id after all files have been read.
            foreach (var item in personaCriteriaDetails.OrderBy(x => x.TenantID))
            {
                ConsoleLogger.ShowInfo($"Tenant Id:{item.TenantID}  Persona Field: {item.PersonaField}  " +
                                       string.Format("Field Datatype: {0}  Field Value: {1}  Persona Count: {2}",
                                           item.PersonaFieldDataType, item.FieldValue, item.PersonaCount));
            }
        }

        /// <summary>
        /// Depth-first walk over the JSON tree, with the ref parameters carrying state across
        /// recursion levels. A leaf under a Name property sets propertyName, so a later leaf under
        /// Value is paired with it; for paths containing .phrase. the name comes from the first
        /// property of the object after the enclosing one. On a case-insensitive match the value
        /// and its JToken type are captured and this level's loop stops.
        /// </summary>
        private void GetPersonaPropertyValue(JToken token, string personaProperty, ref string propertyName,
            ref dynamic propertyValue, ref string propertyDataType)
        {
            foreach (JToken item in token)
            {
                if (!item.HasValues)
                {
                    // Property names are compared lowercased, so Value and value are treated
                    // alike.
                    if (((JProperty)item.Parent).Name.ToLower() == "value")
                    {
                        if (((JProperty)item.Parent).Path.ToLower().Contains(".phrase."))
                        {
                            //for enum
                            List<JToken> prop = ((JObject)token.Parent.Parent.Next.First).Children()
                                .ToList();
                            if (prop != null && prop.Count > 0)
                            {
                                propertyName = ((JValue)((JProperty)prop[0]).Value).Value.ToString();
                            }
                        }

                        if (propertyName.ToLower() == personaProperty.ToLower())
                        {
                            propertyName = string.Empty;
                            propertyValue = ((JValue)item).Value;
                            propertyDataType = item.Type.ToString();
                            break;
                        }
                    }
                    else if (((JProperty)item.Parent).Name.ToLower() == "name")
                    {
                        //for simple criteria
                        propertyName = item.ToString();
                    }
                }
                else
                {
                    // Containers are entered only while no value has been captured, so the first
                    // match in document order wins.
                    if (propertyValue == null)
                        GetPersonaPropertyValue(item, personaProperty, ref propertyName, ref propertyValue,
                            ref propertyDataType);
                }
            }
        }
    }
}
