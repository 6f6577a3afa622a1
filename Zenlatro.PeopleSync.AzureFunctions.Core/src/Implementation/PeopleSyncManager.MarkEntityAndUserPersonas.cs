/*
 * Marks stored person or persona records as soft- or hard-deleted one page at a time, builds
 * per-site persona rows for a user, and fills a tenant text template with user values. MarkEntity
 * reads a page of matches, sets the delete flags, a ttl and the tenant partition key on each
 * record, and merges them back in one batch. It returns the next continuation token so a caller
 * can keep calling until an empty string comes back. GetUserPersonas keeps only the personas whose
 * expression matches the user's merged data. GetPeopleText swaps {{property}} placeholders for
 * values from the user's data.
 */
using Zenlatro.Ai.Common;
using Zenlatro.Ai.Embedding;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Json;
using Zenlatro.PeopleSync.AzureFunctions.Core.Implementation.Cosmos;
using Zenlatro.Portal.Common.Entities.AzureFunctionEntities;
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Portal.Common.Utilities;
using Azure.AI.OpenAI;
using Azure.Core;
using Azure.Data.Tables;
using Azure.Search.Documents;
using Azure.Search.Documents.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics.Metrics;
using System.Linq.Expressions;
using MethodCallExpression = System.Linq.Expressions.MethodCallExpression;
using MethodInfo = System.Reflection.MethodInfo;
using UnaryExpression = System.Linq.Expressions.UnaryExpression;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation
{
    public partial class PeopleSyncManager : IPeopleSyncManager
    {
        private async Task<String?> MarkEntity(Storage storage, PeopleDataKeyFields fields, string tenantId, string sql, string type, string? continuationToken, int cosmosDbTTLInSecs, bool isSoftDelete)
        {
            _log.LogInformation($"MarkEntity : Mark {type} as {(isSoftDelete ? "Soft" : "")}Deleted for tenant : {tenantId}");
            var storageResult = await storage.GetMatchedObjectsWithContinuationToken(sql, continuationToken);
            var result = storageResult.Item1;
            var updateBatch = new List<Dictionary<string, object>>();

            foreach (var data in result)
            {
                _log.LogInformation($"Mark {type} as {(isSoftDelete ? "Soft" : "")}Deleted for {data[fields.RowKey]} - {data[fields.Id]}.");
                // Dictionary.Add throws on a duplicate key, so any existing partition key is
                // removed first; the record is then always written under tenantId.
                if (data.ContainsKey(_environmentConfig.StorageConfiguration.Fields.PartitionKey))
                {
                    data.Remove(_environmentConfig.StorageConfiguration.Fields.PartitionKey);
                }

                data.Add(_environmentConfig.StorageConfiguration.Fields.PartitionKey, tenantId);

               
                if (isSoftDelete)
                {
                    data[_environmentConfig.StorageConfiguration.Fields.SoftDeleted] = "true";
                    // Existing SoftDeleted, SoftDeleteOn, IsDeleted or ttl values on the record
                    // are overwritten, so rows that already carry these keys are marked as well.
                    data[_environmentConfig.StorageConfiguration.Fields.SoftDeleteOn] = DateTime.Now; 
                    data[_environmentConfig.StorageConfiguration.Fields.IsDeleted] = "false";
                    // A ttl of -1 keeps a soft-deleted item from expiring in Cosmos DB. A hard
                    // delete instead sets cosmosDbTTLInSecs, so the item expires after that many
                    // seconds.
                    data["ttl"] = -1;
                }
                else
                {
                    data[_environmentConfig.StorageConfiguration.Fields.SoftDeleted] = "false";
                    data[_environmentConfig.StorageConfiguration.Fields.SoftDeleteOn] = DateTime.Now;
                    data[_environmentConfig.StorageConfiguration.Fields.IsDeleted] = "true";
                    data["ttl"] = cosmosDbTTLInSecs;
                }

                updateBatch.Add(data);

                // Only hard-deleted persona records that carry a user id queue a DELETE change,
                // and only when the tenant tracks persona changes. The persona name is sent as
                // PreviousValue.
                if (type == "persona"
                    && !isSoftDelete
                    && data.ContainsKey(fields.UserId)
                    && _tenantConfig.FetchOptions.TrackUserPersonaChange)
                {
                    var queueMessage = new UserChangeQueueMessage
                    {
                        TenantId = _tenantConfig.TenantId,
                        UserId = data[fields.UserId].ToString(),
                        ChangeType = "UP",
                        ChangeAction = "DELETE",
                        SiteId = data[fields.SiteId].ToString(),
                        PreviousValue = data[fields.PersonaName].ToString()
                    };

                    _userChangeQueue.AddQueueMessage(JsonConvert.SerializeObject(queueMessage), 0);
                    _log.LogInformation($"MarkUserPersonaAsDeleted : queued message on user change queue for TenantId = {queueMessage.TenantId}; UserId = {queueMessage.UserId} and SiteId = {queueMessage.SiteId}");
                }
               
            }

            // An empty page skips the merge call entirely.
            if (updateBatch.Count > 0)
            {
                await storage.MergeBatchDataAsync(updateBatch, null, "groups");
            }

            _log.LogInformation($"MarkEntity : Mark {type} as {(isSoftDelete ? "Soft" : "")}Deleted for tenant : {tenantId} - Count : {storageResult.Item1.Count} - ContinuationToken : {!String.IsNullOrEmpty(storageResult.Item2)}");
            // A page with no rows returns an empty string even if storage gave a token, which ends
            // paging. Otherwise the token is passed through and may itself be empty on the last
            // page.
            return storageResult.Item1.Count > 0 ? storageResult.Item2 : String.Empty;
        }
        private GenericPropertyQueryResponse<List<Dictionary<string, object>>> GetUserPersonas(QueueData request, List<PersonaInfo> personas, Dictionary<string, object> mergeData, TenantConfig tenant)
        {
            var fields = _environmentConfig.StorageConfiguration.Fields;
            List<Dictionary<string, object>> csvModel = new List<Dictionary<string, object>>();
            JsonExpressionEvaluator jsonExpressionEvaluator = new JsonExpressionEvaluator();

            foreach (var persona in personas)
            {
                // The merged user data goes through Utility.ReplaceData with the date-time-offset
                // property list. It is then wrapped as a JObject, the form each persona expression
                // is evaluated against.
                var dataWithDateTimeOffSet = Utility.ReplaceData(request.TenantId, mergeData, _fetchPropertyList.DateTimeOffsetPropertiesList);

                if (jsonExpressionEvaluator.Evaluate(persona.Expression, JObject.FromObject(dataWithDateTimeOffSet)) == true)
                {
                    // One row is built per matching persona. RowKey combines the site id, the
                    // lower-cased persona name with spaces removed, and the object id from
                    // mergeData. For example, site "s1", persona "Sales Team" and object "abc"
                    // give "s1-salesteam-abc".
                    var siteUserPersonaData = new Dictionary<string, object>
                {
                    { fields.SearchIndexSuffix, tenant.SearchIndexSuffix },//Suffix for Search Index
                    {fields.PartitionKey, tenant.TenantId },//PK
                    {fields.UserId,request.ObjectId },
                    { "TenantId", tenant.TenantId },//TenantId

                    {fields.SiteId,persona.SiteId },
                    { fields.PersonaName,persona.Name},
                    { fields.SoftDeleted,"false" },
                    {fields.IsDeleted, "false" },
                    { fields.RowKey,$"{persona.SiteId}-{persona.Name.ToLower().Replace(" ","")}-{mergeData[fields.ObjectId]}" }
                };

                    // Selected columns are copied from mergeData only when the row lacks that key,
                    // so fixed keys such as PartitionKey and RowKey keep their values. Columns
                    // missing from mergeData are skipped.
                    foreach (var column in persona.SelectedColumns)
                    {
                        if (!siteUserPersonaData.ContainsKey(column) && mergeData.ContainsKey(column))
                        {
                            siteUserPersonaData.Add(column, mergeData[column]);
                        }
                    }

                    csvModel.Add(siteUserPersonaData);
                    _log.LogInformation($"User's Persona {persona.Name} ({persona.SiteId} - {tenant.TenantId}) included for title : {request.Title} and object id : {request.ObjectId}");
                }
            }

            // The response carries the matched rows and their count. When no persona matches, both
            // the list and the count are empty or zero.
            var result = new GenericPropertyQueryResponse<List<Dictionary<string, object>>>(csvModel, csvModel.Count, 0);
            _log.LogInformation($"User's Persona processed for title : {request.Title} and object id : {request.ObjectId} - Count : {csvModel.Count}");
            return result;
        }
        private string GetPeopleText(Dictionary<string, object> userData)
        {
            // The template comes from tenant configuration, and every property in the vector list
            // replaces its own {{property}} placeholder. Placeholders for properties not in the
            // list stay in the text unchanged.
            string peopleText = _tenantConfig.VectorProperties.PeopleProperties;
            foreach (var property in _vectorPropertyList.PeopleProperties)
            {
                // A dotted property reads JSON stored in the user's data. For "department.name"
                // with userData["department"] = {"name":"Sales"}, the placeholder becomes "Sales".
                // Only the first two parts are used, and a missing or empty value, or a missing
                // key, gives an empty string.
                if (property.Contains('.'))
                {
                    var propertyParts = property.Split('.');
                    if (userData.TryGetValue(propertyParts[0], out var propertyValue) && !(string.IsNullOrEmpty(propertyValue?.ToString())))
                    {
                        var jsonObject = JObject.Parse(propertyValue.ToString());
                        peopleText = peopleText.Replace("{{" + property + "}}", jsonObject.ContainsKey(propertyParts[1]) ? jsonObject[propertyParts[1]]?.ToString() : string.Empty); 
                    }
                    else
                    {
                        peopleText = peopleText.Replace("{{" + property + "}}", string.Empty);
                    }
                }
                else
                {
                    // A missing key or a null value both remove the placeholder, since
                    // string.Replace treats a null replacement as empty.
                    peopleText = peopleText.Replace("{{" + property + "}}", userData.ContainsKey(property) ? userData[property]?.ToString() : string.Empty);
                }

            }
            return peopleText;
        }

    }
}
