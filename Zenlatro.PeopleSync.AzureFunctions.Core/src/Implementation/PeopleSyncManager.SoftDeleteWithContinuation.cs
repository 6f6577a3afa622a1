/*
 * Marks stored records of one kind as soft-deleted, one page of query results per call. The caller
 * gives a column name and value to match, a type that picks one of four stores ("users",
 * "persona", "groups", "usergroups") and the continuation token from an earlier call. The matching
 * page is read from that store, and each record gets its partition key set to the tenant id, a
 * soft-deleted flag and a timestamp. The page is then merged back, and the token that resumes the
 * query is returned. Any other type, null included, matches no case and returns the incoming
 * continuation unchanged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Zenlatro.Common.Entities;
using Zenlatro.Portal.Common.Interfaces;
namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation
{
    public partial class PeopleSyncManager : IPeopleSyncManager
    {
        #region Mark as SoftDeleted

        /// <summary>
        /// Returns the empty string when the page held no matches; otherwise it returns whatever
        /// token the store gave, which may itself be null or empty. Passing the result back in as
        /// continuation resumes the same query after this page.
        /// </summary>
        public async Task<string> MarkEntityAsSoftDeleteWithContinuation(string column, string value, string continuation, string type)
        {
            _log.LogInformation($"MarkEntityAsSoftDeleteWithContinuation : started for column : {column}; value : {value}; continuation has value = {!string.IsNullOrEmpty(continuation)} " +
                $"type : {type}");
            // Holds the configured field names; the log lines index records by these keys, so a
            // returned record lacking one makes the indexer throw before the record is changed.
            PeopleDataKeyFields fields = _environmentConfig.StorageConfiguration.Fields;
            // Only one switch case runs per call, so this list only ever collects the single page
            // read below.
            List<Dictionary<string, dynamic>> list = [];
            // Escapes backslashes before quotes so the value can sit inside a single-quoted query
            // literal. For example, O'Brien becomes O\'Brien. Reversing the order would turn that
            // into O\\'Brien, where the doubled backslash no longer escapes the quote and the
            // literal ends early.
            string queryValue = value?.Replace("\\", "\\\\").Replace("'", "\\'");
            // The column name goes inside c['...'] in the query, so it is escaped the same way;
            // the bracket form allows names that dot notation cannot express.
            string queryColumn = column?.Replace("\\", "\\\\").Replace("'", "\\'");
            switch (type)
            {
                case "users":
                    _log.LogInformation($"MarkEntityAsSoftDeleteWithContinuation : Mark User as Soft Delete is started");
                    // The token tells the store where the previous page stopped; an empty or null
                    // token starts from the first match.
                    var (returnResult, token) = await _storage.User.GetMatchedObjectsWithContinuationToken($"SELECT * FROM c WHERE c['{queryColumn}'] = '{queryValue}' ", continuation);
                    // An empty page forces an empty result even if the store sent a token, so a
                    // caller that stops on an empty result does not loop on pages with nothing to
                    // update.
                    continuation = returnResult.Count > 0 ? token : string.Empty;
                    _log.LogInformation($"MarkEntityAsSoftDeleteWithContinuation : Response count is {returnResult.Count} and Continuation token has value = {!string.IsNullOrEmpty(token)} for Mark User as Soft Deleted");
                    foreach (Dictionary<string, dynamic> item in returnResult)
                    {
                        // Logs the row key, object id and user principal name of each record
                        // before it is rewritten.
                        _log.LogInformation($"SoftDelete User {item[fields.RowKey]} - {item[fields.ObjectId]} - {item[fields.UserPrincipalName]}.");

                        // Dictionary.Add throws on an existing key, so each of the three fields is
                        // removed first. The removals let the adds below overwrite values already
                        // stored on a record that was soft-deleted before.
                        if (item.ContainsKey(_environmentConfig.StorageConfiguration.Fields.PartitionKey))
                        {
                            item.Remove(_environmentConfig.StorageConfiguration.Fields.PartitionKey);
                        }
                        if (item.ContainsKey(_environmentConfig.StorageConfiguration.Fields.SoftDeleted))
                        {
                            item.Remove(_environmentConfig.StorageConfiguration.Fields.SoftDeleted);
                        }
                        if (item.ContainsKey(_environmentConfig.StorageConfiguration.Fields.SoftDeleteOn))
                        {
                            item.Remove(_environmentConfig.StorageConfiguration.Fields.SoftDeleteOn);
                        }
                        // The partition key is set to the current tenant's id whatever value the
                        // record held. The flag is stored as the string "true" rather than a
                        // boolean, and the timestamp uses local server time from DateTime.Now.
                        item.Add(_environmentConfig.StorageConfiguration.Fields.PartitionKey, _tenantConfig.TenantId);
                        item.Add(_environmentConfig.StorageConfiguration.Fields.SoftDeleted, "true");
                        item.Add(_environmentConfig.StorageConfiguration.Fields.SoftDeleteOn, DateTime.Now);
                        list.Add(item);
                    }
                    // Skips the write entirely when the page had no matches.
                    if (list.Count > 0)
                    {
                        // Writes the changed page back to the user store in one batch; the type
                        // string passed matches the case label.
                        await _storage.User.MergeBatchDataAsync(list, null, "users");
                    }
                    // Reports the store's raw token, which can be non-empty even when the value
                    // returned below was cleared because the page was empty.
                    _log.LogInformation($"MarkEntityAsSoftDeleteWithContinuation : Returned from this method with Continuation token has value = {!string.IsNullOrEmpty(token)} for Mark User as Soft Deleted");
                    break;
                // Same read, rewrite and merge steps as the users case, run against the persona
                // store; each record is logged by its persona name.
                case "persona":
                    _log.LogInformation($"MarkEntityAsSoftDeleteWithContinuation : Mark UserPersona as Soft Delete is started");
                    var (returnResult3, token3) = await _storage.UserPersona.GetMatchedObjectsWithContinuationToken($"SELECT * FROM c WHERE c['{queryColumn}'] = '{queryValue}' ", continuation);
                    continuation = returnResult3.Count > 0 ? token3 : string.Empty;
                    _log.LogInformation($"MarkEntityAsSoftDeleteWithContinuation : Response count is {returnResult3.Count} and Continuation token has value = {!string.IsNullOrEmpty(token3)} for Mark UserPersona as Soft Deleted");

                    foreach (Dictionary<string, dynamic> item in returnResult3)
                    {
                        // Besides the row key, this case requires each returned record to carry
                        // the persona name field.
                        _log.LogInformation($"SoftDelete UserPersona {item[fields.RowKey]} - {item[fields.PersonaName]}.");
                        if (item.ContainsKey(_environmentConfig.StorageConfiguration.Fields.PartitionKey))
                        {
                            item.Remove(_environmentConfig.StorageConfiguration.Fields.PartitionKey);
                        }
                        if (item.ContainsKey(_environmentConfig.StorageConfiguration.Fields.SoftDeleted))
                        {
                            item.Remove(_environmentConfig.StorageConfiguration.Fields.SoftDeleted);
                        }
                        if (item.ContainsKey(_environmentConfig.StorageConfiguration.Fields.SoftDeleteOn))
                        {
                            item.Remove(_environmentConfig.StorageConfiguration.Fields.SoftDeleteOn);
                        }
                        item.Add(_environmentConfig.StorageConfiguration.Fields.PartitionKey, _tenantConfig.TenantId);
                        item.Add(_environmentConfig.StorageConfiguration.Fields.SoftDeleted, "true");
                        item.Add(_environmentConfig.StorageConfiguration.Fields.SoftDeleteOn, DateTime.Now);
                        list.Add(item);
                    }
                    if (list.Count > 0)
                    {
                        await _storage.UserPersona.MergeBatchDataAsync(list, null, "persona");
                    }
                    _log.LogInformation($"MarkEntityAsSoftDeleteWithContinuation : Returned from this method with Continuation token has value = {!string.IsNullOrEmpty(token3)} for Mark Userpersona as Soft Deleted");
                    break;
                // Same steps against the group store.
                case "groups":
                    _log.LogInformation($"MarkEntityAsSoftDeleteWithContinuation : Mark Group as Soft Delete is started");
                    var (returnResult1, token1) = await _storage.Group.GetMatchedObjectsWithContinuationToken($"SELECT * FROM c WHERE c['{queryColumn}'] = '{queryValue}' ", continuation);
                    continuation = returnResult1.Count > 0 ? token1 : string.Empty;
                    _log.LogInformation($"MarkEntityAsSoftDeleteWithContinuation : Response count is {returnResult1.Count} and Continuation token has value = {!string.IsNullOrEmpty(token1)} for Mark Group as Soft Deleted");
                    foreach (Dictionary<string, dynamic> item in returnResult1)
                    {
                        // Logs the matched value under the raw, unescaped column name passed in,
                        // not a fixed configured field.
                        _log.LogInformation($"SoftDelete Group {item[fields.RowKey]} - {item[column]}.");

                        if (item.ContainsKey(_environmentConfig.StorageConfiguration.Fields.PartitionKey))
                        {
                            item.Remove(_environmentConfig.StorageConfiguration.Fields.PartitionKey);
                        }
                        if (item.ContainsKey(_environmentConfig.StorageConfiguration.Fields.SoftDeleted))
                        {
                            item.Remove(_environmentConfig.StorageConfiguration.Fields.SoftDeleted);
                        }
                        if (item.ContainsKey(_environmentConfig.StorageConfiguration.Fields.SoftDeleteOn))
                        {
                            item.Remove(_environmentConfig.StorageConfiguration.Fields.SoftDeleteOn);
                        }
                        item.Add(_environmentConfig.StorageConfiguration.Fields.PartitionKey, _tenantConfig.TenantId);
                        item.Add(_environmentConfig.StorageConfiguration.Fields.SoftDeleted, "true");
                        item.Add(_environmentConfig.StorageConfiguration.Fields.SoftDeleteOn, DateTime.Now);
                        list.Add(item);
                    }

                    // Merges only when at least one group record was collected from this page.
                    if (list.Count > 0)
                    {
                        await _storage.Group.MergeBatchDataAsync(list, null, "groups");
                    }
                    _log.LogInformation($"MarkEntityAsSoftDeleteWithContinuation : Returned from this method with Continuation token has value = {!string.IsNullOrEmpty(token1)} for Mark Group as Soft Deleted");
                    break;
                // Same steps against the user-group store; records are logged by their group id.
                case "usergroups":
                    _log.LogInformation($"MarkEntityAsSoftDeleteWithContinuation : Mark UserGroup as Soft Delete is started");
                    var (returnResult2, token2) = await _storage.UserGroup.GetMatchedObjectsWithContinuationToken($"SELECT * FROM c WHERE c['{queryColumn}'] = '{queryValue}' ", continuation);
                    continuation = returnResult2.Count > 0 ? token2 : string.Empty;
                    _log.LogInformation($"MarkEntityAsSoftDeleteWithContinuation : Response count is {returnResult2.Count} and Continuation token has value = {!string.IsNullOrEmpty(token2)} for Mark UserGroup as Soft Deleted");

                    foreach (Dictionary<string, dynamic> item in returnResult2)
                    {
                        _log.LogInformation($"SoftDelete UserGroup {item[fields.RowKey]} - {item[fields.GroupId]}.");

                        if (item.ContainsKey(_environmentConfig.StorageConfiguration.Fields.PartitionKey))
                        {
                            item.Remove(_environmentConfig.StorageConfiguration.Fields.PartitionKey);
                        }
                        if (item.ContainsKey(_environmentConfig.StorageConfiguration.Fields.SoftDeleted))
                        {
                            item.Remove(_environmentConfig.StorageConfiguration.Fields.SoftDeleted);
                        }
                        if (item.ContainsKey(_environmentConfig.StorageConfiguration.Fields.SoftDeleteOn))
                        {
                            item.Remove(_environmentConfig.StorageConfiguration.Fields.SoftDeleteOn);
                        }
                        item.Add(_environmentConfig.StorageConfiguration.Fields.PartitionKey, _tenantConfig.TenantId);
                        item.Add(_environmentConfig.StorageConfiguration.Fields.SoftDeleted, "true");
                        item.Add(_environmentConfig.StorageConfiguration.Fields.SoftDeleteOn, DateTime.Now);
                        list.Add(item);
                    }

                    // Merges only when at least one user-group record was collected from this
                    // page.
                    if (list.Count > 0)
                    {
                        await _storage.UserGroup.MergeBatchDataAsync(list, null, "usergroups");
                    }
                    _log.LogInformation($"MarkEntityAsSoftDeleteWithContinuation : Returned from this method with Continuation token has value = {!string.IsNullOrEmpty(token2)} for Mark UserGroup as Soft Deleted");
                    break;
            }
            // Holds the value chosen in the case that ran, or the caller's own token if no case
            // matched.
            return continuation;
        }

        #endregion
    }
}
