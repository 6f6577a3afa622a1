/*
 * Reads users from Microsoft Graph in two ways: paged delta sync, and lookups of users by id,
 * mail, display name, photo or phone. Each path builds a QueryOptions whose $expand list comes
 * from the configured data-mapping attributes, passes it to the Graph manager's ListUsers, and
 * hands the returned page to ProcessUserBatch or ProcessUserResults. The id, mail and display-name
 * lookups split their input into groups of seven, make one Graph call per group and append each
 * group's results in turn. The class also works out which mapped fields are taxonomy-backed, and
 * deletes the stored profile pictures named by a user's stored fields.
 */
using Zenlatro.AI.Common;
using Zenlatro.AI.Common.Models;
using Zenlatro.AI.Common.Token;
using Zenlatro.Azure.Storage;
using Zenlatro.Graph.Common;
using Zenlatro.Helpers.Common;
using Zenlatro.Microsoft.AzureSearch;
using Zenlatro.PeopleSync.AzureFunctions.Core.Extensions;
using Zenlatro.PeopleSync.AzureFunctions.Core.Helpers;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Entities.Companies;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Enums;
using Zenlatro.Portal.Common.Events.Models;
using Zenlatro.Portal.Common.Exceptions;
using Zenlatro.Portal.Common.Extensions;
using Zenlatro.Portal.Common.Helper;
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Portal.Common.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.Graph.Models;
using Microsoft.Identity.Client;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation
{
    public partial class PeopleSyncManager(IPeopleSyncConfig config, IWebHooksRepository webhooksRepo, IGraphApiManager graphManager, IPeopleSyncStorage storage, ILogger log, IAiService? aiService = null, IPeopleSyncProfilePictureStorage? profilePictureStorage = null) : IPeopleSyncManager
    {
        #region Functions used by Delta Sync
        /// <summary>
        /// Fetches one page of users for delta sync; passing the NextLink from the previous result
        /// continues the paging, while resetProcessedIds and the TTL are only forwarded to
        /// ProcessUserBatch.
        /// </summary>
        public async Task<QueryResult> BatchGetUsers(bool resetProcessedIds, string? nextLink, int cosmosDbTTLInSecs)
        {
            var result = new QueryResult();

            // configure the $select & $expand OData query options using the config
            QueryOptions options = new QueryOptions
            {
                Expand = _config.DataMapping.Attributes.Where(a => !string.IsNullOrWhiteSpace(a.GraphExtensionExpand)).Select(a => a.GraphExtensionExpand).Distinct().ToList(),
                Select = BuildBatchUserSelectFields(),
                NextLink = nextLink
            };

            // $expand holds each distinct non-blank GraphExtensionExpand, so two attributes
            // sharing an extension add it once; $select comes from BuildBatchUserSelectFields
            // rather than the import lookups' BuildGraphSyncImportSelectFields.
            var data = await _graphManager.ListUsers(options);

            // With no page or no items, the caller gets back the nextLink it passed in and an
            // empty, non-null user list.
            if (data == null || data.Items == null)
            {
                result.NextLink = options.NextLink;
                result.UsersData = [];
                return result;
            }

            // The page's own NextLink, not the incoming one, goes to ProcessUserBatch with the
            // items.
            return await ProcessUserBatch(data.Items, cosmosDbTTLInSecs, data.NextLink, resetProcessedIds);
        }

        /// <summary>
        /// Deletes the stored profile pictures referenced by the given fields of the user's stored data
        /// </summary>
        private async Task PicturePostProcessing(List<String> savePictureAsList, string partitionKey, string objectId)
        {
            // Nothing is read or deleted when no picture storage is set or no fields are listed.
            if (_profilePictureStorage !=null && savePictureAsList.Count > 0)
            {
                // Each listed name is a key into the user's stored data, found by partition key
                // and object id; the stored value is turned into a file name by
                // Utility.GetProfilePictureFileName before deletion.
                var data = await _storage.User.GetData(partitionKey, objectId);
                if (data != null && data.Count > 0)
                {
                    foreach (var item in savePictureAsList)
                    {
                        // data[item] is read only after this ContainsKey check, so a listed field
                        // absent from the stored data is skipped.
                        if (data.ContainsKey(item)) {
                            _log.LogInformation($"DeleteProfilePictureAsync : {item} = {data[item]}");
                            await _profilePictureStorage.DeleteProfilePicture(Utility.GetProfilePictureFileName(data[item]));
                        }
                    }
                }
            }
        }

        private TaxonomyPossibilities GetPossibleTaxonomies()
        {
            var taxonomyPos = new TaxonomyPossibilities();

            var groupModels = _config.GetGroupModelsList();
            // One configured group model of type COMPANY is enough to turn AllowCompanies on.
            if (groupModels.Find(x => x.Type == GroupModelType.COMPANY) is not null)
            {
                taxonomyPos.AllowCompanies = true;
            }

            // Only mapping fields that also appear among the KeysMapping keys are considered.
            var fields = _storage.KeysMapping.Keys.ToList();
            fields.Sort(StringComparer.OrdinalIgnoreCase);

            // List.Contains compares ordinally and case-sensitively, so a mapping type written
            // "TaxonomySingleValue" does not match these lowercase entries.
            var keyFieldMappingTypes = new List<string>()
            {
                "taxonomysinglevalue",
                "taxonomymultivalue",
            };
            var dataMappings = _config.DataMapping;

            foreach (var mapping in dataMappings.Attributes)
            {
                var index = 0;
                // A mapping without a field name cannot be searched, so it is skipped.
                if (string.IsNullOrWhiteSpace(mapping.Field))
                {
                    continue;
                }

                // fields is sorted and searched with the same case-insensitive comparer, so a
                // mapping whose case differs from the stored key is still found.
                if ((index = fields.BinarySearch(mapping.Field, StringComparer.OrdinalIgnoreCase)) >= 0)
                {
                    if (keyFieldMappingTypes.Contains(mapping.Type))
                    {
                        // The entry keeps the mapping's own spelling of the field and its
                        // TaxonomyTermSet unchanged; a mapping "Department" matched against key
                        // "department" is recorded as "Department".
                        var ttTermSet = new TermSetsForAttribute();
                        ttTermSet.Attribute = mapping.Field;
                        ttTermSet.TermSets = mapping.TaxonomyTermSet;
                        taxonomyPos.PossibilitiesMade.Add(ttTermSet);
                    }
                }
            }

            // Returned even when nothing matched, holding only what its constructor set.
            return taxonomyPos;
        }

        #endregion Functions used by Delta Sync

        #region Imports- File & Graph

        /// <summary>
        /// Matches each value against the user's id property.
        /// </summary>
        public async Task<List<UserData>?> GetGraphUsersByUserName(List<string> ObjectIds)
        {
            var combinedResult = new List<UserData>();
            // Values go to Graph seven at a time: 16 values make groups of 7, 7 and 2, so three
            // ListUsers calls; an empty list makes no call and returns an empty list.
            var batches = ObjectIds.Chunk(7);
            foreach (var batch in batches)
            {
                // Single quotes are doubled, the OData escape for string literals, so O'Brien
                // becomes 'O''Brien'.
                var filter = batch.Select(u => $"id eq '{u?.Replace("'", "''")}'").ToList();
                QueryOptions options = GetSyncImportQueryOptions(filter);
                var result = await ProcessUserResults(await _graphManager.ListUsers(options));
                // Groups run one after another, so results are appended group by group.
                combinedResult.AddRange(result);
            }

            return combinedResult;
        }

        public async Task<List<UserData>?> GetGraphUsersByUserPicture(List<string> ObjectIds)
        {
            var filter = new List<string>();
            // Unlike the id, mail and display-name lookups, every value goes into one filter list
            // and one Graph call, with no grouping; a value matches when any entry of the user's
            // photos collection equals it.
            filter.AddRange(ObjectIds.Select(user => $"photos/any(user:user eq '{user?.Replace("'", "''")}' ) "));

            QueryOptions options = GetSyncImportQueryOptions(filter);
            return await ProcessUserResults(await _graphManager.ListUsers(options));
        }

        public async Task<List<UserData>?> GetGraphUsersAllData(QueryOptions queryOptions)
        {
            // The caller's options are used as given, so the import $select and $expand are not
            // applied here.
            return await ProcessUserResults(await _graphManager.ListUsers(queryOptions));
        }

        public async Task<List<UserData>?> GetGraphUsersByUserMail(List<string> ObjectIds)
        {
            var combinedResult = new List<UserData>();
            // Same grouping into sevens as the id lookup, with a case of 16 addresses making three
            // calls.
            var batches = ObjectIds.Chunk(7);
            foreach (var batch in batches)
            {
                // Matches the mail property exactly, with quotes escaped as in the id lookup.
                var filter = batch.Select(u => $"mail eq '{u?.Replace("'", "''")}'").ToList();
                QueryOptions options = GetSyncImportQueryOptions(filter);
                var result = await ProcessUserResults(await _graphManager.ListUsers(options));
                combinedResult.AddRange(result);
            }

            return combinedResult;
        }

        public async Task<List<UserData>?> GetGraphUsersByUserDisplayName(List<string> ObjectIds)
        {
            var combinedResult = new List<UserData>();
            var batches = ObjectIds.Chunk(7);
            foreach (var batch in batches)
            {
                // Matches displayName exactly, with the same quote escaping.
                var filter = batch.Select(u => $"displayName eq '{u?.Replace("'", "''")}'").ToList();
                QueryOptions options = GetSyncImportQueryOptions(filter);
                var result = await ProcessUserResults(await _graphManager.ListUsers(options));
                combinedResult.AddRange(result);
            }

            return combinedResult;
        }

        public async Task<List<UserData>?> GetGraphUsersByUserPhone(List<string> ObjectIds)
        {
            var filter = new List<string>();
            // A user matches when any business phone or the mobile phone equals the value; the
            // value is escaped in both places, and all values go into one call with no grouping.
            filter.AddRange(ObjectIds.Select(u => $"businessPhones/any(user:user eq '{u?.Replace("'", "''")}' ) or mobilePhone eq '{u?.Replace("'", "''")}'"));

            QueryOptions options = GetSyncImportQueryOptions(filter);
            return await ProcessUserResults(await _graphManager.ListUsers(options));
        }

        #endregion Imports- File & Graph
        
        #region Query Options Builder

        /// <summary>
        /// Builds a QueryOptions object for syncing
        /// </summary>
        /// <param name="filter">Filter criteria for the query</param>
        /// <returns>Configured QueryOptions object</returns>
        private QueryOptions? GetSyncImportQueryOptions(List<string> filter)
        {
            // Shared by every import lookup: $expand is derived as in BatchGetUsers, but $select
            // comes from BuildGraphSyncImportSelectFields and no NextLink is set.
            QueryOptions options = new QueryOptions
            {
                Filter = filter,
                Expand = _config.DataMapping.Attributes.Where(p => !string.IsNullOrWhiteSpace(p.GraphExtensionExpand)).Select(p => p.GraphExtensionExpand).Distinct().ToList(),
                Select = BuildGraphSyncImportSelectFields()
            };
            return options;
        }

        #endregion Query Options Builder
    }
}
