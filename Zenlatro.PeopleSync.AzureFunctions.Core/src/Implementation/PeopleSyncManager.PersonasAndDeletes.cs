using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Common.Entities.PeopleSync;
using Azure;
using Azure.Storage.Blobs;
using Microsoft.Extensions.Logging;
using Zenlatro.Common.Entities;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using System.Reflection.Metadata.Ecma335;
using Azure.Search.Documents.Indexes.Models;
using System.Text.RegularExpressions;
using Microsoft.CSharp.RuntimeBinder;
using Zenlatro.PeopleSync.AzureFunctions.Core.Implementation;
using Zenlatro.Ai.Embedding;
using System.Reflection;
using Microsoft.Identity.Client;
using System.Text.Json;
using Newtonsoft.Json;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation
{
    public partial class PeopleSyncManager : IPeopleSyncManager
    {
        public async Task<bool> DetachPersonaForAllUsersAsync(PersonaSettings persona)
        {
            _log.LogInformation($"DetachPersonaForAllUsersAsync : Detaching Persona for {persona.TenantId} {persona.PersonaName} ({persona.SiteId})");

            var fields = _environmentConfig.StorageConfiguration.Fields;

            var response = await _storage.UserPersona.GetMatchedObjectsWithContinuationToken(
                $"SELECT * FROM c WHERE c.{fields.PersonaName} = '{EscapeQueryValue(persona.PersonaName)}' AND c.{fields.SiteId} = '{EscapeQueryValue(persona.SiteId)}'",
                persona.ContinuationToken);

            var data = new List<Dictionary<string, object>>();
            // The token is only carried forward when this page returned rows; an empty page clears
            // it so the caller stops paging even if the store still handed back a token.
            persona.ContinuationToken = response.Item1.Count > 0 ? response.Item2 : string.Empty;

            _log.LogInformation($"DetachPersonaForAllUsersAsync : Response count is {response.Item1.Count} and Continuation token has value = {!string.IsNullOrEmpty(response.Item2)} for Detaching Persona of {persona.PersonaName} ({persona.SiteId})");

            foreach (var row in response.Item1)
            {
                if (row.ContainsKey(_environmentConfig.StorageConfiguration.Fields.PartitionKey))
                {
                    row.Remove(_environmentConfig.StorageConfiguration.Fields.PartitionKey);
                }
                if (row.ContainsKey(_environmentConfig.StorageConfiguration.Fields.SoftDeleted))
                {
                    row.Remove(_environmentConfig.StorageConfiguration.Fields.SoftDeleted);
                }
                if (row.ContainsKey(_environmentConfig.StorageConfiguration.Fields.SoftDeleteOn))
                {
                    row.Remove(_environmentConfig.StorageConfiguration.Fields.SoftDeleteOn);
                }
                // Dictionary.Add throws on an existing key, which is why the three fields are
                // removed above before being added again here.
                row.Add(_environmentConfig.StorageConfiguration.Fields.PartitionKey, persona.TenantId);
                // SoftDeleted is stored as the string "true", not a boolean; the queries in
                // RemovePersonaMarkedAsDeleted and MarkAllEntityAsDeleted compare against the
                // quoted string, so the type must stay a string.
                row.Add(_environmentConfig.StorageConfiguration.Fields.SoftDeleted, "true");
                row.Add(_environmentConfig.StorageConfiguration.Fields.SoftDeleteOn, DateTime.Now);
                data.Add(row);
            }
            if (data.Count > 0)
            {
                await _storage.UserPersona.MergeBatchDataAsync(data, typeName: "persona");
            }
            _log.LogInformation($"DetachPersonaForAllUsersAsync : Returned from this method with Continuation token has value = {!string.IsNullOrEmpty(response.Item2)} for Detaching Persona of {persona.PersonaName} ({persona.SiteId})");
            return true;
        }

        public async Task<PersonaSettings> AttachPersonaForAllUsersAsync(PersonaSettings persona)
        {
            _log.LogInformation($"AttachPersonaForAllUsersAsync : Attach Persona for {persona.TenantId} {persona.PersonaName} ({persona.SiteId})");

            var criteria = ExtractCriteria(persona.PersonaContent);
            var (response, continuationToken) = await _storage.User.GetMatchedObjectsWithContinuationToken(persona.PersonaName, persona.SiteId, persona.ContinuationToken, criteria);

            var results = new List<Dictionary<string, object>>();
            // Same paging rule as the detach path: an empty page clears the token and ends the
            // caller's loop.
            persona.ContinuationToken = response.RelevantResults.Count > 0 ? continuationToken : string.Empty;

            _log.LogInformation($"AttachPersonaForAllUsersAsync : Response count is {response.RelevantResults.Count} and Continuation token has value = {!string.IsNullOrEmpty(continuationToken)} for Attach Persona of {persona.PersonaName} ({persona.SiteId})");

            foreach (var row in response.RelevantResults)
            {
                // Each user row is mapped through the tenant's persona sync field mapping, then
                // the configured properties are lowercased before it is written as a persona row.
                results.Add(Portal.Common.Utilities.Utility.ConvertToLowerCase(_fetchPropertyList.ConvertValueToLowerCaseList, Portal.Common.Utilities.Utility.FieldMapping(row, _tenantConfig.FieldMappings.PersonaSyncFields, _tenantConfig.FieldMappings.SyncFieldPrefix, _tenantConfig.FieldMappings.SyncFieldPrefixExcludes, _environmentConfig.StorageConfiguration.Fields).ToDictionary(kvp => kvp.Key, kvp => (object)kvp.Value)));
            }
            await _storage.UserPersona.MergeBatchDataAsync(results, typeName: "persona");
            // The count accumulates across pages because the same PersonaSettings instance is
            // passed back in for each continuation.
            persona.PersonaMappedCount += results.Count;
            _log.LogInformation($"AttachPersonaForAllUsersAsync : Returned from this method with persona mapped count of {persona.PersonaMappedCount} and Continuation token has value = {!string.IsNullOrEmpty(continuationToken)} for Attach Persona of {persona.PersonaName} ({persona.SiteId})");
            return persona;
        }

        /// <summary>
        /// Second step after DetachPersonaForAllUsersAsync: processes one page of rows already
        /// soft-deleted for this persona and site, turning them into hard deletes that Cosmos DB
        /// expires through ttl. The caller keeps calling while persona.ContinuationToken is
        /// non-empty.
        /// </summary>
        public async Task<bool> RemovePersonaMarkedAsDeleted(PersonaSettings persona, int cosmosDbTTLInSecs)
        {
            _log.LogInformation($"RemovePersonaMarkedAsDeleted : Remove Persona for {persona.TenantId} {persona.PersonaName} ({persona.SiteId})");

            var fields = _environmentConfig.StorageConfiguration.Fields;
            var data = new List<Dictionary<string, object>>();

            var response = await _storage.UserPersona.GetMatchedObjectsWithContinuationToken(
                $"SELECT * FROM c WHERE c.{fields.SoftDeleted} = 'true' AND c.{fields.PersonaName} = '{EscapeQueryValue(persona.PersonaName)}' AND c.{fields.SiteId} = '{EscapeQueryValue(persona.SiteId)}'",
                persona.ContinuationToken);

            persona.ContinuationToken = response.Item1.Count > 0 ? response.Item2 : string.Empty;

            _log.LogInformation($"RemovePersonaMarkedAsDeleted : Response count is {response.Item1.Count} and Continuation token has value = {!string.IsNullOrEmpty(response.Item2)} for Remove Persona of {persona.PersonaName} ({persona.SiteId})");

            foreach (var row in response.Item1)
            {
                // Rows still inside the tenant's PersonaDeleteDelayInMins window are left
                // soft-deleted and untouched, so a later run picks them up again.
                if (CanDeletePersona(row, fields, _tenantConfig.PersonaDeleteDelayInMins))
                {
                    _log.LogInformation($"Deleting Persona {row[fields.RowKey]} - {row[fields.UserId]} - {row[fields.PersonaName]}.");

                    if (row.ContainsKey(_environmentConfig.StorageConfiguration.Fields.PartitionKey))
                    {
                        row.Remove(_environmentConfig.StorageConfiguration.Fields.PartitionKey);
                    }
                    if (row.ContainsKey(_environmentConfig.StorageConfiguration.Fields.SoftDeleted))
                    {
                        row.Remove(_environmentConfig.StorageConfiguration.Fields.SoftDeleted);
                    }
                    if (row.ContainsKey(_environmentConfig.StorageConfiguration.Fields.SoftDeleteOn))
                    {
                        row.Remove(_environmentConfig.StorageConfiguration.Fields.SoftDeleteOn);
                    }
                    if (row.ContainsKey(_environmentConfig.StorageConfiguration.Fields.IsDeleted))
                    {
                        row.Remove(_environmentConfig.StorageConfiguration.Fields.IsDeleted);
                    }
                    // "ttl" is removed first for the same duplicate-key reason as the other
                    // fields; Add would throw if the row already carried one.
                    if (row.ContainsKey("ttl"))
                    {
                        row.Remove("ttl");
                    }

                    row.Add(_environmentConfig.StorageConfiguration.Fields.PartitionKey, persona.TenantId);
                    // SoftDeleted flips back to "false" while IsDeleted becomes "true", so this
                    // row no longer matches the soft-deleted query above, and the ttl in seconds
                    // lets Cosmos DB remove the item.
                    row.Add(_environmentConfig.StorageConfiguration.Fields.SoftDeleted, "false");
                    row.Add(_environmentConfig.StorageConfiguration.Fields.SoftDeleteOn, DateTime.Now);
                    row.Add(_environmentConfig.StorageConfiguration.Fields.IsDeleted, "true");
                    row.Add("ttl", cosmosDbTTLInSecs);
                    data.Add(row);

                    // Track for UPersona deleted
                    if (_tenantConfig.FetchOptions.TrackUserPersonaChange)
                    {
                        var UPChange = new UserChangeQueueMessage
                        {
                            TenantId = _tenantConfig.TenantId,
                            UserId = row[fields.UserId].ToString(),
                            ChangeType = "UP",
                            ChangeAction = "DELETE",
                            SiteId = row[fields.SiteId].ToString(),
                            PreviousValue = row[fields.PersonaName].ToString(),
                        };
                        _userChangeQueue.AddQueueMessage(JsonConvert.SerializeObject(UPChange));
                        _log.LogInformation($"RemovePersonaMarkedAsDeleted : queued message on user change queue for UserId = {UPChange.UserId} and SiteId = {UPChange.SiteId}");
                    }
                }
            }

            if (data.Count > 0)
            {
                await _storage.UserPersona.MergeBatchDataAsync(data, typeName: "persona");
            }

            _log.LogInformation($"RemovePersonaMarkedAsDeleted : Returned from this method with Continuation token has value = {!string.IsNullOrEmpty(response.Item2)} for Remove Persona of {persona.PersonaName} ({persona.SiteId})");

            return true;
        }
        /// <summary>
        /// Handles one page per call and returns the request with the next token; the caller
        /// repeats until the token is empty. An unknown type leaves storage null, so nothing is
        /// marked and the token is overwritten by nothing and returned unchanged.
        /// </summary>
        public async Task<PeopleSyncQueueData> MarkAllEntityAsDeleted(PeopleSyncQueueData request, string type, int cosmosDbTTLInSecs, bool isSoftDelete)
        {
            _log.LogInformation($"MarkAllEntityAsDeleted : Mark {type} as  {(isSoftDelete ? "Soft" : "")}Deleted for tenant : {request.TenantId}");

            var fields = _environmentConfig.StorageConfiguration.Fields;
            // Only key fields plus the type-specific ids are projected; these are the columns
            // carried into the marked rows, so a type that needs another field in its delete
            // record must add it in its case.
            var selectFields = new List<string> { "c." + fields.AkKey, "c." + fields.PartitionKey, "c." + fields.RowKey, "c." + fields.Id };
            Cosmos.Storage storage = null;

            if (_storage != null)
            {
                switch (type)
                {
                    case "groups":
                        selectFields.Add("c." + fields.ObjectId);
                        storage = _storage.Group;
                        break;
                    case "nestedgroups":
                        storage = _storage.NestedGroup;
                        break;
                    case "users":
                        selectFields.Add("c." + fields.ObjectId);
                        selectFields.Add("c." + fields.UserId);
                        storage = _storage.User;
                        break;
                    case "usergroups":
                        selectFields.Add("c." + fields.UserId);
                        storage = _storage.UserGroup;
                        break;
                    case "persona":
                        selectFields.Add("c." + fields.UserId);
                        selectFields.Add("c." + fields.SiteId);
                        selectFields.Add("c." + fields.PersonaName);
                        storage = _storage.UserPersona;
                        break;
                }
            }

            // A soft delete matches every row (1 = 1), while a hard delete only matches rows
            // already soft-deleted, so a full removal runs the soft pass first and the hard pass
            // afterwards.
            var query = "SELECT " +
                string.Join(", ", selectFields) +
                " FROM c WHERE " +
                (isSoftDelete ? " 1 = 1 " : " c." + fields.SoftDeleted + " = 'true' ");

            if (storage != null)
            {
                request.ContinuationToken = await MarkEntity(storage, fields, request.TenantId, query, type, request.ContinuationToken, cosmosDbTTLInSecs, isSoftDelete);
            }

            _log.LogInformation($"MarkAllEntityAsDeleted : Returned from this method with Continuation token has value = {!string.IsNullOrEmpty(request.ContinuationToken)} for Mark {type} as  {(isSoftDelete ? "Soft" : "")}Deleted for tenant : {request.TenantId}");
            return request;
        }

        public async Task MarkEntityAsDeleted(string tenantId, string column, string value, string type, int cosmosDbTTLInSecs, long timeStamp, bool isSoftDelete = false)
        {
            _log.LogInformation($"MarkEntityAsDeleted : started for column : {column}; value : {value}; type : {type}");
            var fields = _environmentConfig.StorageConfiguration.Fields;

            var selectFields = new List<string> { "c." + fields.AkKey, "c." + fields.PartitionKey, "c." + fields.RowKey, "c." + fields.Id };

            Cosmos.Storage table = null;
            if (_storage != null)
            {
                switch (type)
                {
                    case "groups":
                        selectFields.Add("c." + fields.ObjectId);
                        table = _storage.Group;
                        break;
                    case "nestedgroups":
                        table = _storage.NestedGroup;
                        break;
                    case "users":
                        selectFields.Add("c." + fields.ObjectId);
                        selectFields.Add("c." + fields.UserId);
                        table = _storage.User;
                        break;
                    case "usergroups":
                        selectFields.Add("c." + fields.UserId);
                        table = _storage.UserGroup;
                        break;
                    case "persona":
                        selectFields.Add("c." + fields.UserId);
                        selectFields.Add("c." + fields.SiteId);
                        selectFields.Add("c." + fields.PersonaName);
                        table = _storage.UserPersona;
                        break;

                }
            }

            // The filter column is projected as well, so the rows passed on always carry the value
            // they were matched on.
            if (!selectFields.Contains("c." + column))
            {
                // Add the column to the select fields if it is not already included
                selectFields.Add("c." + column);
            }

            if (table != null)
            {
                string continuation = string.Empty;
                // Cosmos DB _ts is in epoch seconds, so timeStamp must be in seconds too; a value
                // of 0 or less drops the age filter and matches every row with that column value.
                string sql = $"SELECT {string.Join(", ", selectFields)} FROM c WHERE c.{column} = '{EscapeQueryValue(value)}'{(timeStamp > 0 ? $" and c._ts < {timeStamp}" : "")}";
                _log.LogInformation($"MarkEntityAsDeleted : Mark {type} as  {(isSoftDelete ? "Soft" : "")}Deleted is started - {tenantId} - {sql}");

                // Unlike MarkAllEntityAsDeleted, this drains every page in a single call before
                // returning.
                do
                {
                    continuation = await MarkEntity(table, fields, tenantId, sql, type, continuation, cosmosDbTTLInSecs, isSoftDelete);

                } while (!string.IsNullOrEmpty(continuation));

                _log.LogInformation($"MarkEntityAsDeleted : Mark {type} as  {(isSoftDelete ? "Soft" : "")}Deleted is copleted - {tenantId} - {sql}");
            }
        }
        /// <summary>
        /// Marks one page as soft-deleted and returns the token for the caller to pass back; ttl is
        /// 0 because soft deletes do not expire rows. The tenant comes from the loaded tenant
        /// config, not from an argument.
        /// </summary>
        public async Task<string> MarkEntityAsSoftDeleteWithContinuation(string column, string value, string type, string continuation)
        {
            var fields = _environmentConfig.StorageConfiguration.Fields;

            var selectFields = new List<string> { "c." + fields.AkKey, "c." + fields.PartitionKey, "c." + fields.RowKey, "c." + fields.Id };

            Cosmos.Storage table = null;
            if (_storage != null)
            {
                switch (type)
                {
                    case "groups":
                        selectFields.Add("c." + fields.ObjectId);
                        table = _storage.Group;
                        break;
                    case "nestedgroups":
                        table = _storage.NestedGroup;
                        break;
                    case "users":
                        selectFields.Add("c." + fields.ObjectId);
                        selectFields.Add("c." + fields.UserId);
                        table = _storage.User;
                        break;
                    case "usergroups":
                        selectFields.Add("c." + fields.UserId);
                        table = _storage.UserGroup;
                        break;
                    case "persona":
                        selectFields.Add("c." + fields.UserId);
                        selectFields.Add("c." + fields.SiteId);
                        selectFields.Add("c." + fields.PersonaName);
                        table = _storage.UserPersona;
                        break;

                }
            }
            string query = $"SELECT {string.Join(", ", selectFields)} FROM c WHERE c.{column} = '{EscapeQueryValue(value)}'";
            _log.LogInformation($"MarkEntityAsSoftDeleteWithContinuation : Continuing from previous step - {query}");
            continuation = await MarkEntity(table, fields, _tenantConfig.TenantId, query, type, continuation, 0, true);
            _log.LogInformation($"MarkEntityAsSoftDeleteWithContinuation : Query is completed - {query}");

            return continuation;
        }

        public async Task MergeVectorDataForUser(QueueData request)
        {
            _log.LogInformation($"MergeVectorDataForUser : Merge Vector data for user for tenant id {request.TenantId} and object id {request.ObjectId}");
            var users = await _storage.User.GetMatchedObjects(_environmentConfig.StorageConfiguration.Fields.ObjectId, request.ObjectId);
            var data = new List<Dictionary<string, object>>();
            foreach (var row in users)
            {
                var peopleText = GetPeopleText(row);
                // Both generated fields and the partition key are removed before being added
                // again, because Add throws on an existing key.
                if (row.ContainsKey("peopletext"))
                {
                    row.Remove("peopletext");
                }
                if (row.ContainsKey("peoplevector"))
                {
                    row.Remove("peoplevector");
                }
                if (row.ContainsKey(_environmentConfig.StorageConfiguration.Fields.PartitionKey))
                {
                    row.Remove(_environmentConfig.StorageConfiguration.Fields.PartitionKey);
                }
                _log.LogInformation($"MergeVectorDataForUser : peopletext : {peopleText}");
                Zenlatro.Ai.Common.Interfaces.DocumentChunk vectors = null;
                // An empty profile text skips the embedding call entirely.
                if (!string.IsNullOrEmpty(peopleText))
                {
                    // A new embedding client is created for every row returned for the object id.
                    var embedding = new Ai.Embedding.Embedding(_log, request.TenantId);
                    vectors = await embedding.GetTextChunksAsync(peopleText, request.TenantId);
                }
                row.Add(_environmentConfig.StorageConfiguration.Fields.PartitionKey, _tenantConfig.TenantId);
                row.Add("peopletext", peopleText);
                // With no text or no vector, an empty array is written so a vector left from
                // earlier profile text is replaced rather than kept.
                row.Add("peoplevector", vectors == null || vectors.ContentVector == null ? [] : vectors.ContentVector);
                data.Add(row);
            }

            if (data.Count > 0)
            {
                await _storage.User.MergeBatchDataAsync(data, typeName: "users");
            }
            _log.LogInformation($"MergeVectorDataForUser : Merge vector data for user for tenant id {request.TenantId} and object id {request.ObjectId} is completed");
        }

        public async Task<List<TenantSchema>> GetTenantSchemaProperties(QueueData request)
        {
            return await GetTableSchema(request);
        }

        /// <summary>
        /// Config forms: empty gives a no-op filter; an http or https URL gives a container-based
        /// filter; "Assembly, Type" loads Type with a constructor taking the logger; "Assembly,
        /// Type, x" loads it with a constructor taking tenant info and the logger, and the third
        /// part is not read. Any other part count, a null cast result, or any exception falls back
        /// to NullableFilter, so this method does not throw for a bad config value.
        /// </summary>
        public static ICustomFilter GetCustomFilter(TenantConfig tenantConfig, string customFilterAssemblyType, string environment, ILogger log)
        {
            if (string.IsNullOrEmpty(customFilterAssemblyType))
            {
                return new NullableFilter(log);
            }

            log.LogInformation($"GetCustomFilter : Config value : {customFilterAssemblyType}; Environment : {environment}; Tenant : {tenantConfig.TenantId}");

            if (customFilterAssemblyType.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                customFilterAssemblyType.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // Only the URL is trimmed; the scheme check above is done on the untrimmed value,
                // so leading spaces send a URL down the assembly path.
                var containerUrl = customFilterAssemblyType.Trim();
                var tenantInfo = Portal.Common.Utilities.Utility.GetTenantInfo(tenantConfig);
                try
                {
                    return new ContainerCustomFilter(containerUrl, tenantInfo, log);
                }
                catch (Exception ex)
                {
                    log.LogError($"GetCustomFilter : Failed to create ContainerCustomFilter for {containerUrl} - {ex.Message}");
                    return new NullableFilter(log);
                }
            }

            var value = customFilterAssemblyType.Split(',');

            try
            {
                switch (value.Length)
                {
                    case 2:
                        {
                            var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                            if (!string.IsNullOrEmpty(environment))
                            {
                                // Paths are joined with backslashes, so environment-specific
                                // filters are looked up in a subfolder named after the environment
                                // next to this assembly.
                                path = path + "\\" + environment;
                            }
                            var dllPath = $"{path}\\{value[0].Trim()}.dll";
                            var assembly = Assembly.LoadFile(dllPath);
                            var typeName = value[1].Trim();
                            var classType = assembly.GetType(typeName);
                            // The created type must have a public constructor that takes exactly
                            // the logger; otherwise Activator throws and the catch below returns
                            // NullableFilter.
                            var customFilter = Activator.CreateInstance(classType, new object[] { log }) as ICustomFilter;
                            return customFilter ?? new NullableFilter(log);
                        }
                    case 3:
                        {
                            var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                            if (!string.IsNullOrEmpty(environment))
                            {
                                path = $"{path}\\{environment}";
                            }
                            var dllPath = $"{path}\\{value[0].Trim()}.dll";
                            var assembly = Assembly.LoadFile(dllPath);
                            var typeName = value[1].Trim();
                            var classType = assembly.GetType(typeName);
                            var tenantInfo = Portal.Common.Utilities.Utility.GetTenantInfo(tenantConfig);
                            var constructorArgs = new object[] { tenantInfo, log };

                            var customFilter = Activator.CreateInstance(classType, constructorArgs) as ICustomFilter;
                            return customFilter ?? new NullableFilter(log);
                        }
                }
            }
            catch (Exception ex)
            {
                log.LogError($"GetCustomFilter : Error loading assembly type '{customFilterAssemblyType}' - {ex.Message}");
            }

            return new NullableFilter(log);
        }

        /// <summary>
        /// Backslashes are escaped before quotes so the backslash added in front of a quote is not
        /// doubled again; O'Brien becomes O\'Brien and a\b becomes a\\b. A null value returns null,
        /// which the interpolated query renders as an empty string.
        /// </summary>
        private static string EscapeQueryValue(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        // Sub methods
#if OTHER_DESIGN // a repeat of GroupSyncTaskInsert (PeopleSyncManager.GroupSyncTaskInsert.cs) for rows of another design (group/nestedgroup/usergroup/marked, SyncGroupChangesToStorageAsync, AppMode)
        private async Task GroupSyncTaskInsert(object items, int cosmosDbTTLInSecs)
        {
            var data = items as List<Dictionary<string, object>>;

            foreach (var row in data)
            {
                // Each row holds JSON arrays as strings under "group", "nestedgroup" and
                // "usergroup"; a null value is read as an empty array. The dates are parsed with
                // CustomDateTimeConverter so they are written back in the stored format.
                await _storage.Group.MergeBatchDataAsync(JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(row["group"]?.ToString() ?? "[]", new CustomDateTimeConverter()));
                await _storage.NestedGroup.MergeBatchDataAsync(JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(row["nestedgroup"]?.ToString() ?? "[]", new CustomDateTimeConverter()));
                await _storage.UserGroup.MergeBatchDataAsync(JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(row["usergroup"]?.ToString() ?? "[]", new CustomDateTimeConverter()));
            }

            // Removal of groups listed under "marked" only happens when the tenant enables
            // MarkDeleted and the app runs in partial, group or scheduled crawl mode.
            if (_tenantConfig.FetchOptions.MarkDeleted &&
                (_environmentConfig.AppMode == EnvironmentAppMode.partialcrawl ||
                _environmentConfig.AppMode == EnvironmentAppMode.groupcrawl ||
                _environmentConfig.AppMode == EnvironmentAppMode.schedule))
            {
                if (_storage.Marked != null)
                {
                    foreach (var row in data)
                    {
                        var removedGroups = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(row["marked"]?.ToString() ?? "[]", new CustomDateTimeConverter());
                        foreach (var entity in removedGroups)
                        {
                            // A missing objectid becomes an empty string, which is passed on as
                            // the value to match.
                            await RemoveGroupAsync(_tenantConfig.TenantId, entity["objectid"]?.ToString() ?? "", cosmosDbTTLInSecs);
                        }
                    }
                }
            }

            _log.LogInformation($"GroupSyncTaskInsert - Sync task insert started : {data.Count}");

            var response = await SyncGroupChangesToStorageAsync();

            response.Logs.ForEach(item =>
            {
                _log.LogInformation(">>>> Note : " + item);
            });
        }
#endif

        /// <summary>
        /// Removing a group also hard-marks every nested link where it is the parent or the child
        /// and every user membership of it; all four use no age filter.
        /// </summary>
        private async Task RemoveGroupAsync(string tenantId, string objectId, int cosmosDbTTLInSecs)
        {
            await MarkEntityAsDeleted(tenantId, _environmentConfig.StorageConfiguration.Fields.ObjectId, objectId, "groups", cosmosDbTTLInSecs, 0L, false);
            await MarkEntityAsDeleted(tenantId, _environmentConfig.StorageConfiguration.Fields.ParentGroupId, objectId, "nestedgroups", cosmosDbTTLInSecs, 0L, false);
            await MarkEntityAsDeleted(tenantId, _environmentConfig.StorageConfiguration.Fields.ChildGroupId, objectId, "nestedgroups", cosmosDbTTLInSecs, 0L, false);
            await MarkEntityAsDeleted(tenantId, _environmentConfig.StorageConfiguration.Fields.GroupId, objectId, "usergroups", cosmosDbTTLInSecs, 0L, false);
        }

        private async Task RemoveUserAsync(string tenantId, string objectId, int cosmosDbTTLInSecs)
        {
            // The profile picture is deleted before the user, membership and persona records are
            // marked.
            await DeleteProfilePictureAsync(tenantId, objectId, _fetchPropertyList.SavePeoplePictureAsList);
            await MarkEntityAsDeleted(tenantId, _environmentConfig.StorageConfiguration.Fields.ObjectId, objectId, "users", cosmosDbTTLInSecs, 0L, false);
            await MarkEntityAsDeleted(tenantId, _environmentConfig.StorageConfiguration.Fields.UserId, objectId, "usergroups", cosmosDbTTLInSecs, 0L, false);
            await MarkEntityAsDeleted(tenantId, _environmentConfig.StorageConfiguration.Fields.UserId, objectId, "persona", cosmosDbTTLInSecs, 0L, false);
        }
    }
}
