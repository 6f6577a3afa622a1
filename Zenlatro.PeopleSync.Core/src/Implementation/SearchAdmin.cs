/*
 * Runs search-index administration (delete, create and field update) for one or more environments,
 * each with its own search service, sync request and tenant list, all held in three dictionaries
 * keyed by environment name. Each public operation takes a comma-separated list of index kinds and
 * walks every registered environment. For each requested kind it passes that kind's index name,
 * table name and key prefix from the storage configuration. Create and update both work out the
 * index fields first by sampling stored records per tenant in GetIndexProperties. Create then
 * builds the index and syncs data into it, while update adds only the missing fields, after a
 * console prompt.
 */
namespace Zenlatro.PeopleSync.Core.Implementation
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Zenlatro.Common.Entities;
    using Zenlatro.PeopleSync.Core.Entities;
    using Zenlatro.PeopleSync.Core.Interfaces;
    using Utility = Zenlatro.PeopleSync.Core.Utility;

    public class SearchAdmin
    {
        /// <summary>
        /// Public methods iterate this map and use its key to look up the other two maps, so all
        /// three must hold the same environment names.
        /// </summary>
        readonly Dictionary<string, ISearchAdmin> _searchSvcs = new Dictionary<string, ISearchAdmin>();
        /// <summary>
        /// Lists the configured tenant ids per environment, in configuration order; these are the
        /// tenants sampled when a caller passes no tenant list.
        /// </summary>
        readonly Dictionary<string, List<string>> _tenantIds = new Dictionary<string, List<string>>();
        readonly Dictionary<string, SyncRequest> _syncRequests = new Dictionary<string, SyncRequest>();

        /// <summary>
        /// Environments with a null or empty tenant list are skipped, so no operation ever touches
        /// them. The sync request is built from the first tenant's id and reused for every tenant
        /// of that environment. A repeated environment name makes Dictionary.Add throw
        /// ArgumentException.
        /// </summary>
        public SearchAdmin(Configuration configuration)
        {
            foreach (var env in configuration.Environments)
            {
                if(env.TenantConfigurations!=null && env.TenantConfigurations.Count > 0)
                {                    
                    var searchSyncRequest = Utility.GetSyncRequest(configuration, env.Name, env.TenantConfigurations[0].TenantId, false);
                    _syncRequests.Add(env.Name, searchSyncRequest);
                    _searchSvcs.Add(env.Name, Utility.GetSearchSource(searchSyncRequest.SyncConfiguration, searchSyncRequest, ""));
                    _tenantIds.Add(env.Name, env.TenantConfigurations.Select(s => s.TenantId).ToList());
                }
            }
        }

        /// <summary>
        /// Registers no tenant ids, so CreateIndex and UpdateIndex on an instance built this way
        /// need an explicit tenant string, or the _tenantIds lookup throws KeyNotFoundException.
        /// </summary>
        public SearchAdmin(SyncRequest syncRequest, string environment)
        {
            _syncRequests.Add(environment, syncRequest);
            _searchSvcs.Add(environment, Utility.GetSearchSource(syncRequest.SyncConfiguration, syncRequest, ""));
        }

        public void DeleteIndex(string deleteIndex)
        {
            // The input is lowercased and split on commas without trimming. "Users,Persona"
            // becomes ["users","persona"], while "users, groups" yields " groups", which matches
            // no kind. Unknown names are silently ignored.
            var indexesToDelete = deleteIndex.ToLower().Split(',');
            foreach (var searchSvc in _searchSvcs)
            {
                var peopleIndex = _syncRequests[searchSvc.Key].StorageConfiguration.SearchIndex;
                if (indexesToDelete.Contains("users"))
                {
                    // The index name is passed for all three resource arguments of
                    // DeleteIndexingResources.
                    searchSvc.Value.DeleteIndexingResources(peopleIndex.Users, peopleIndex.Users, peopleIndex.Users);
                }

                if (indexesToDelete.Contains("groups"))
                {
                    searchSvc.Value.DeleteIndexingResources(peopleIndex.Groups, peopleIndex.Groups, peopleIndex.Groups);
                }

                if (indexesToDelete.Contains("usergroups"))
                {
                    searchSvc.Value.DeleteIndexingResources(peopleIndex.UserGroups, peopleIndex.UserGroups, peopleIndex.UserGroups);
                }

                if (indexesToDelete.Contains("persona"))
                {
                    searchSvc.Value.DeleteIndexingResources(peopleIndex.Persona, peopleIndex.Persona, peopleIndex.Persona);
                }
            }
        }

        /// <summary>
        /// Kinds are processed in the fixed order users, groups, usergroups, persona, whatever
        /// order the caller lists them in. A given tenant string replaces the configured tenants
        /// for every environment.
        /// </summary>
        public void CreateIndex(string createIndex, string tenant = null)
        {
            var indexesToCreate = createIndex.ToLower().Split(',');
            foreach (var searchSvc in _searchSvcs)
            {
                ConsoleLogger.ShowInfo($"Creating Search Index for {searchSvc.Key}.");
                var peopleIndex = _syncRequests[searchSvc.Key].StorageConfiguration.SearchIndex;
                var peopleTable = _syncRequests[searchSvc.Key].StorageConfiguration.TableName;
                var peopleKey = _syncRequests[searchSvc.Key].StorageConfiguration.TableIdentity;
                // A tenant string such as "t1,t2" becomes ["t1","t2"] without trimming. A null
                // tenant falls back to the environment's configured tenant ids.
                var tenants = tenant == null ? _tenantIds[searchSvc.Key] : tenant.Split(',').ToList();
                if (indexesToCreate.Contains("users"))
                {
                    CreateIndexForSearch(searchSvc.Value, _syncRequests[searchSvc.Key], peopleIndex.Users, peopleTable.Users, peopleKey.Users, "users", tenants);
                }

                if (indexesToCreate.Contains("groups"))
                {
                    CreateIndexForSearch(searchSvc.Value, _syncRequests[searchSvc.Key], peopleIndex.Groups, peopleTable.Groups, peopleKey.Groups, "groups", tenants);
                }

                if (indexesToCreate.Contains("usergroups"))
                {
                    CreateIndexForSearch(searchSvc.Value, _syncRequests[searchSvc.Key], peopleIndex.UserGroups, peopleTable.UserGroups, peopleKey.UserGroups, "usergroups", tenants);
                }

                if (indexesToCreate.Contains("persona"))
                {
                    CreateIndexForSearch(searchSvc.Value, _syncRequests[searchSvc.Key], peopleIndex.Persona, peopleTable.Persona, peopleKey.Persona, "persona", tenants);
                }

                ConsoleLogger.ShowInfo($"Search Index Creation for {searchSvc.Key} completed.");
            }
        }

        /// <summary>
        /// The fields are derived first, which for an empty persona table can insert a placeholder
        /// row. The index is created and filled only when at least one field was found. The storage
        /// source is obtained before the empty check, so it is created even when the method returns
        /// early.
        /// </summary>
        void CreateIndexForSearch(ISearchAdmin searchSvc, SyncRequest syncRequest, string indexName, string tableName, string keyPrefix, string type, List<string> tenants)
        {
            var indexFields = GetIndexProperties(syncRequest, tableName, keyPrefix, type, tenants);
            var storageSource = Utility.GetStorageSource(syncRequest.SyncConfiguration, syncRequest, tableName, keyPrefix).GetDataSourceType();
            if (indexFields.Count == 0)
            {
                return;
            }

            searchSvc.CreateIndex(indexName, indexFields, storageSource);
            searchSvc.SyncDataFromSource(indexName, indexName, indexName, storageSource, keyPrefix, indexFields, tableName);
        }
        
        /// <summary>
        /// Merges the field name/type pairs from every tenant's sample into one dictionary. The
        /// first tenant to report a key decides its type, and keys are compared case-sensitively.
        /// For example, tenant A {Name:string} and tenant B {Name:int, Email:string} give
        /// {Name:string, Email:string}. On the persona fallback path, the return value is whatever
        /// the second GetFields call returns.
        /// </summary>
        static dynamic GetIndexProperties(SyncRequest syncRequest, string table, string keyPrefix, string type, List<string> tenants)
        {
            ConsoleLogger.ShowWarning($"Generating Index fields for {table}...");
            var syncData = Utility.GetStorageSource(syncRequest.SyncConfiguration, syncRequest, table, keyPrefix);
            var lstFields = new Dictionary<string, Type>();
            foreach (var tenant in tenants)
            {
                ConsoleLogger.ShowWarning($"Fetching Index fields for {tenant} with {syncRequest.SyncConfiguration.SamplingCount} sampling records...");
                var fields = syncData.GetFields(syncRequest, tenant);
                if (fields.Count > 0)
                {
                    foreach (var field in fields)
                    {
                        if (!lstFields.ContainsKey(field.Key))
                        {
                            lstFields.Add(field.Key, field.Value);
                        }
                    }
                }
            }

            if (lstFields.Count == 0)
            {
                ConsoleLogger.ShowWarning($"Creating Index [{table}] Skipped due to no property returned, populate data and try again...");

                // The suffix test is case-sensitive. Only persona tables get a placeholder row,
                // merged under key "0", so that GetFields has a record to sample. The retry then
                // reads fields with a null tenant rather than the requested tenants.
                if (table.EndsWith("persona"))
                {

                    ConsoleLogger.ShowWarning($"Inserting dummy rows to index [{table}]...");
                    var rowData = new Dictionary<string, object>()
                    {
                        {syncRequest.StorageConfiguration.Fields.PartitionKey, "0"},
                        {syncRequest.StorageConfiguration.Fields.RowKey,"0"},
                        {syncRequest.StorageConfiguration.Fields.UserId,"0"},
                        {syncRequest.StorageConfiguration.Fields.SiteId,Guid.Empty.ToString()},
                        {syncRequest.StorageConfiguration.Fields.PersonaName,"0"}
                        ,{syncRequest.StorageConfiguration.Fields.AkKey,"00" }
                    };

                    // Each configured persona user property is added with an empty value so that
                    // it appears as a column. Add throws if two properties map to the same storage
                    // field or to one of the fixed keys above.
                    foreach (var propertyName in syncRequest.TenantConfiguration.FetchPropertyList
                        .PersonaUserProperties)
                    {
                        rowData.Add(syncRequest.StorageConfiguration.Fields.Get(propertyName), string.Empty);
                    }

                    // The placeholder row goes through FieldMapping with the persona sync fields
                    // and prefix rules, then through ConvertValue, before it is merged.
                    rowData = Utility.ConvertValue(syncRequest.TenantConfiguration.FetchPropertyList,
                        Utility.FieldMapping(rowData, syncRequest.SyncFields.PersonaSyncFields, syncRequest.SyncFields.SyncFieldPrefix,
                            syncRequest.SyncFields.SyncFieldPrefixExcludes, syncRequest.StorageConfiguration.Fields).ToDictionary(kvp => kvp.Key, kvp => (object)kvp.Value));
                    
                    syncData.MergeData("0", rowData, syncRequest);
                    lstFields = syncData.GetFields(syncRequest, null);
                    if (lstFields.Count == 0)
                    {
                        ConsoleLogger.ShowWarning($"2nd Attempt Failed: Creating Index [{table}] Skipped due to no property returned, populate data and try again...");
                    }
                }
            }
            // Metrics are saved on every call, whether or not any fields were found, tagged with
            // the index kind and using the result of CompleteProcess for key "0".
            CollectMetrics.SaveMetrics(syncRequest.Environment, Guid.Empty.ToString(), syncData.CompleteProcess("0"), type);
            return lstFields;
        }
        /// <summary>
        /// Parses its input and picks tenants the same way as CreateIndex, but does not log the
        /// start and end of each environment.
        /// </summary>
        public void UpdateIndex(string updateIndex, string tenant = null)
        {
            var indexesToUpdate = updateIndex.ToLower().Split(',');
            foreach (var searchSvc in _searchSvcs)
            {
                var peopleIndex = _syncRequests[searchSvc.Key].StorageConfiguration.SearchIndex;
                var peopleTable = _syncRequests[searchSvc.Key].StorageConfiguration.TableName;
                var peopleKey = _syncRequests[searchSvc.Key].StorageConfiguration.TableIdentity;
                var tenants = tenant == null ? _tenantIds[searchSvc.Key] : tenant.Split(',').ToList();
                if (indexesToUpdate.Contains("users"))
                {
                    UpdateIndexFields(searchSvc.Value, _syncRequests[searchSvc.Key], peopleIndex.Users, peopleTable.Users, peopleKey.Users, "users", tenants);
                }

                if (indexesToUpdate.Contains("groups"))
                {
                    UpdateIndexFields(searchSvc.Value, _syncRequests[searchSvc.Key], peopleIndex.Groups, peopleTable.Groups, peopleKey.Groups, "groups", tenants);
                }

                if (indexesToUpdate.Contains("usergroups"))
                {
                    UpdateIndexFields(searchSvc.Value, _syncRequests[searchSvc.Key], peopleIndex.UserGroups, peopleTable.UserGroups, peopleKey.UserGroups, "usergroups", tenants);
                }

                if (indexesToUpdate.Contains("persona"))
                {
                    UpdateIndexFields(searchSvc.Value, _syncRequests[searchSvc.Key], peopleIndex.Persona, peopleTable.Persona, peopleKey.Persona, "persona", tenants);
                }
            }
        }

        /// <summary>
        /// Only adds fields. Fields that exist in the index but are missing from the current sample
        /// are left untouched.
        /// </summary>
        static void UpdateIndexFields(ISearchAdmin searchSvc, SyncRequest syncRequest, string indexName, string tableName, string keyPrefix, string type, List<string> tenants)
        {
            var searchFields = GetIndexProperties(syncRequest, tableName, keyPrefix, type, tenants);
            if (searchFields.Count == 0)
            {
                ConsoleLogger.ShowInfo($"No property available to Update the Index \"{indexName}\".");
                return;
            }

            var indexDetails = searchSvc.GetSearchIndexDetails(indexName);
            // An empty "fields" collection is taken to mean the index has not been created yet, so
            // update never creates an index.
            var existingFields = indexDetails["fields"];
            if (existingFields.Count == 0)
            {
                ConsoleLogger.ShowInfo($"Search Index yet to be created for the Index \"{indexName}\". Skipping Update Index process.");
                return;
            }

            List<string> existIndexFields = new List<string>();
            foreach (var fld in existingFields)
            {
                existIndexFields.Add((string)fld.Key);
            }
            List<string> newIndexFields = new List<string>();
            // Sampled names are matched against existing index field names case-insensitively. For
            // example, existing [id, Name] and sampled {ID, name, Email} give new fields [Email].
            foreach (var fld in searchFields)
            {
                if (!existIndexFields.Contains((string)fld.Key, StringComparer.InvariantCultureIgnoreCase))
                {
                    newIndexFields.Add(fld.Key);
                }
            }
            if (newIndexFields.Count == 0)
            {
                ConsoleLogger.ShowInfo($"Fields in Search Index \"{indexName}\" are up to date. No change require.");
                return;
            }

            ConsoleLogger.ShowNormal($"Existing Fields: {string.Join(',', existIndexFields)}");
            ConsoleLogger.ShowInfo($"Search Index needs to be updated with \"{string.Join(',', newIndexFields)}\".");
            ConsoleLogger.ShowInfo("Please enter to continue on updating Search Index.");
            // Blocks until Enter is pressed, so this path needs an interactive console. If input
            // is redirected and at its end, ReadLine returns null and the update goes ahead at
            // once.
            Console.ReadLine();

            // Passes the existing field collection and the "analyzers" entry from the fetched
            // index details, together with only the new field names and the data source type of a
            // newly obtained storage source.
            searchSvc.AddIndexField(indexName, keyPrefix, existingFields, newIndexFields, Utility.GetStorageSource(syncRequest.SyncConfiguration, syncRequest, tableName, keyPrefix).GetDataSourceType(), indexDetails["analyzers"]);
            ConsoleLogger.ShowInfo($"Search Index Successfully updated with \"{string.Join(',', newIndexFields)}\".");
        }
    }
}
