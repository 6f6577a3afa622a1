/*
 * Handles per-user maintenance for the sync task. It flags transport errors that should halt work,
 * deletes users together with their pictures, group links and personas, and caches mapped group
 * properties. It also matches persona rules against a user's merged data and moves oversized
 * attribute values out of table storage into a per-tenant JSON blob. That blob is a JObject keyed
 * by user row key and then by attribute name; GetUserData and PutUserData read and rewrite it
 * whole. State is shared through fields: _userChangeQueues and _blobContainers keyed by tenant,
 * _attributesExceededUsers by object id, and _groupPropertiesCache by group id.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Json;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Azure;
using Azure.Search.Documents;
using Azure.Search.Documents.Indexes;
using Azure.Search.Documents.Indexes.Models;
using Azure.Search.Documents.Models;
using Azure.Storage.Queues;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.Core
{
    public partial class SyncTask
    {
        private static bool SystemHaltException(string message)
        {
            // Lower-casing the message lets the lower-case fragments below match regardless of the
            // casing in the original exception text.
            message = message.ToLower();
            if (message.Contains("an operation on a socket could not be performed because the system lacked sufficient buffer space or because a queue was full"))
                return true;

            if (message.Contains("response status code does not indicate success: serviceunavailable (503)"))
                return true;

            if (message.Contains("only one usage of each socket address (protocol/network address/port) is normally permitted."))
                return true;
            return false;
        }

        private async Task DeleteUserPersonas(string tenantId, IPeopleSyncStorage userPersonaTable, SyncRequest syncRequest, string objectId, long deleteTimeStamp)
        {
            // Tenants without a change queue skip the whole method, so none of their personas are
            // deleted here either.
            if (_userChangeQueues.ContainsKey(tenantId))
            {
                ConsoleLogger.ShowInfo($"Deleting Detached User Persona's for the user - {objectId}.");
                // Returns persona rows whose user id field equals objectId, narrowed by
                // deleteTimeStamp as the storage implementation applies it.
                var personas = await userPersonaTable.GetMatchedObjects(tenantId, syncRequest.StorageConfiguration.Fields.UserId, objectId, deleteTimeStamp, syncRequest);
                foreach (var persona in personas)
                {
                    var personaName = persona[syncRequest.StorageConfiguration.Fields.PersonaName].ToString();
                    ConsoleLogger.ShowInfo($"Deleting Persona {persona[syncRequest.StorageConfiguration.Fields.RowKey]} - {persona[syncRequest.StorageConfiguration.Fields.UserId]} - {personaName}.");
                    // When change tracking is on, the change message is queued before the row is
                    // removed.
                    if (syncRequest.TenantConfiguration.FetchOptions.TrackUserPersonaChange)
                    {
                        var userChangeMessage = new UserChangeQueueMessage
                        {
                            TenantId = tenantId,
                            UserId = persona[syncRequest.StorageConfiguration.Fields.UserId].ToString(),
                            ChangeType = "UP",
                            ChangeAction = "DELETE",
                            SiteId = persona[syncRequest.StorageConfiguration.Fields.SiteId].ToString(),
                            PreviousValue = persona[syncRequest.StorageConfiguration.Fields.PersonaName].ToString()
                        };
                        _userChangeQueues[tenantId].AddMessage(JsonConvert.SerializeObject(userChangeMessage));
                    }
                    // Deletes the persona row by its row key within the tenant partition.
                    userPersonaTable.DeleteEntity(tenantId, persona[syncRequest.StorageConfiguration.Fields.RowKey].ToString(), "persona", syncRequest);
                }
            }
        }

        private async Task<Dictionary<string, object>> MergeDataWithLimit(bool isAzureTableStorage, string partitionKey, string exceededAttributes, string objectId, Dictionary<string, object> mergeData, string key, object value)
        {
            // Values longer than 32000 characters go only to table storage's overflow blob. For
            // example, a 40000-character value is written to blob[partitionKey][objectId][key],
            // the entity gets an empty string, and objectId is recorded.
            if (isAzureTableStorage && value.ToString().Length > 32000)
            {
                await UpdateUserData(exceededAttributes, partitionKey, objectId, key, value);
                // Dictionary.Add throws if mergeData already holds this key, in both branches.
                mergeData.Add(key, string.Empty);
                // Only the first partition key recorded for a user is kept.
                if (!_attributesExceededUsers.ContainsKey(objectId))
                    _attributesExceededUsers.Add(objectId, partitionKey);
            }
            else
                mergeData.Add(key, value);
            return mergeData;
        }

        private async Task RemoveUserAsync(string exceededAttributes, string tenantId, string rowKey)
        {
            // A missing or empty blob comes back as "{}", so parsing never sees empty text.
            var json = await GetUserData(exceededAttributes, tenantId);
            var users = JObject.Parse(json);
            // Nothing is rewritten when the user has no overflow entry.
            if (users[rowKey] == null) return;
            users.Remove(rowKey);
            await PutUserData(exceededAttributes, tenantId, JsonConvert.SerializeObject(users, Formatting.Indented));
        }

        private async Task UpdateUserData(string exceededAttributes, string tenantId, string rowKey, string key, object value)
        {
            // The stored overflow value is the trimmed string form, not the original object.
            var updateValue = value.ToString().Trim();
            var json = await GetUserData(exceededAttributes, tenantId);
            var obj = JObject.Parse(json);
            // Creates an empty object for a user's first overflow attribute so the key lookup
            // below can succeed.
            if (obj[rowKey] == null) obj.Add(rowKey, JObject.Parse("{}"));
            // A new attribute is appended to the user's object, while an existing one is
            // overwritten in place.
            if (obj[rowKey][key] == null)
            {
                var replace = obj[rowKey] as JObject;
                replace.Add(new JProperty(key, updateValue));
                obj[rowKey] = replace;
            }
            else
                obj[rowKey][key] = updateValue;
            await PutUserData(exceededAttributes, tenantId, JsonConvert.SerializeObject(obj, Formatting.Indented));
        }

        public async Task PutUserData(string exceededAttributes, string tenantId, string content)
        {
            await _blobContainers[tenantId].WriteText(tenantId, exceededAttributes, content);
        }

        private async Task<string> GetUserData(string exceededAttributes, string tenantId, string objectId = null)
        {
            // Reads the blob named by exceededAttributes from the tenant's container; the tenant
            // must already have an entry in _blobContainers.
            var content = await _blobContainers[tenantId].ReadText(tenantId, exceededAttributes);
            var result = string.IsNullOrEmpty(content) ? "{}" : content;
            // Without objectId the whole document is returned; with one, only that user's object,
            // or "{}" if the user has none.
            if (string.IsNullOrEmpty(objectId)) return result;
            var obj = JObject.Parse(result);
            return obj[objectId] == null ? "{}" : obj[objectId].ToString();
        }

        private Dictionary<string, object> GetGroupProperties(SyncRequest syncRequest, IPeopleSyncStorage groupTable, string partitionKey, string groupId)
        {
            // A cache hit returns the same dictionary instance that was cached, so callers share
            // it.
            if (_groupPropertiesCache.ContainsKey(groupId))
                return _groupPropertiesCache[groupId];

            // Property names compare case-insensitively for whoever reads the result.
            var properties = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
            dynamic groupInfo = groupTable.GetData(partitionKey, groupId, syncRequest);
            // A missing group yields an empty dictionary that is not cached, so the next call
            // queries storage again.
            if (groupInfo == null || groupInfo.Count == 0)
            {
                ConsoleLogger.ShowWarning($"Group {groupId} does not exists or deleted.");
                return properties;
            }
            var attributes = new Dictionary<string, string>();
            // Table storage returns a collection of entities, each enumerated as key/value pairs,
            // while other storage returns one flat set of pairs. Duplicate keys across entities
            // make Add throw.
            if (groupTable.IsAzureTableStorage())
            {
                foreach (var entry in groupInfo)
                {
                    foreach (KeyValuePair<string, object> attribute in entry)
                        attributes.Add(attribute.Key, attribute.Value.ToString());
                }
            }
            else
            {
                foreach (var entry in groupInfo)
                    attributes.Add(entry.Key, entry.Value.ToString());
            }
            // Keeps only the fields listed in UserGroupSyncFields, then renames them through the
            // field map with the configured prefix and its exclusions.
            attributes = Utility.FieldMapping(Utility.FilterData(attributes, syncRequest.SyncFields.UserGroupSyncFields.Keys.ToArray()), syncRequest.SyncFields.UserGroupSyncFields, syncRequest.SyncFields.SyncFieldPrefix, syncRequest.SyncFields.SyncFieldPrefixExcludes, syncRequest.StorageConfiguration.Fields);
            foreach (var attribute in attributes)
                properties.Add(attribute.Key, attribute.Value);
            if (!_groupPropertiesCache.ContainsKey(groupId))
                _groupPropertiesCache.Add(groupId, properties);
            return properties;
        }

        private async Task UpdateProfilePictureAsync(IPeopleSyncProfilePictureStorage storage, Dictionary<string, object> userData, List<string> savePictureAsList, byte[] profilePicture)
        {
            // Does nothing when there is no picture storage or no fields are configured to name
            // picture files.
            if (storage != null && savePictureAsList.Count > 0)
            {
                foreach (var name in savePictureAsList)
                {
                    // Writes the picture once for each listed field present in userData, using a
                    // file name derived from that field's value.
                    if (userData.ContainsKey(name))
                        await storage.AddOrUpdateProfilePicture(Utility.GetProfilePictureFileName(userData[name].ToString()), profilePicture != Array.Empty<byte>() ? profilePicture : _defaultProfilePicture);
                }
            }
        }

        private async Task DeleteProfilePictureAsync(IPeopleSyncProfilePictureStorage storage, IPeopleSyncStorage userTable, string partitionKey, string objectId, List<string> savePictureAsList, SyncRequest syncRequest)
        {
            if (storage != null && savePictureAsList.Count > 0)
            {
                // Reads the stored user row so the file names can come from its saved field
                // values.
                dynamic data = userTable.GetData(partitionKey, objectId, syncRequest);
                if (data is IEnumerable<dynamic> && userTable.IsAzureTableStorage())
                {
                    foreach (var info in data)
                    {
                        foreach (var row in info)
                        {
                            // Stops after the first listed field found in each entity, so at most
                            // one picture is deleted per entity.
                            if (savePictureAsList.Contains(row.Key) && row.Value != null)
                            {
                                await storage.DeleteProfilePicture(Utility.GetProfilePictureFileName(row.Value.ToString()));
                                break;
                            }
                        }
                    }
                }
                else if (data is Dictionary<string, string>)
                {
                    // Non-table storage returns a flat string dictionary; the same first-match
                    // rule applies.
                    foreach (var row in (Dictionary<string, string>)data)
                    {
                        if (savePictureAsList.Contains(row.Key) && row.Value != null)
                        {
                            await storage.DeleteProfilePicture(Utility.GetProfilePictureFileName(row.Value.ToString()));
                            break;
                        }
                    }
                }
            }
        }

        private async Task DeleteUser(SyncRequest syncRequest, IPeopleSyncProfilePictureStorage userProfilePictureStorage, IPeopleSyncStorage userTable, IPeopleSyncStorage userGroupTable, IPeopleSyncStorage userPersonaTable, string partitionKey, string rowKey)
        {
            // The picture goes first because it needs the user row, which is deleted a few steps
            // later.
            await DeleteProfilePictureAsync(userProfilePictureStorage, userTable, partitionKey, rowKey, syncRequest.TenantConfiguration.FetchPropertyList.SavePeoplePictureAsList, syncRequest);
            // Passes a timestamp of 0 when removing the user's group links; the personas below get
            // the same.
            userGroupTable.DeleteUserGroups(partitionKey, syncRequest.StorageConfiguration.Fields.UserId, rowKey, 0, syncRequest);
            userTable.DeleteEntity(partitionKey, rowKey, "users", syncRequest);
            userPersonaTable.DeleteUserPersonas(partitionKey, syncRequest.StorageConfiguration.Fields.UserId, rowKey, 0, syncRequest);
        }

        private GenericPropertyQueryResponse<List<Dictionary<string, object>>> GetUserPersonas(string tenantId, string objectId, string title, PeopleDataKeyFields keyFields, FetchPropertyList fetchPropertyList, List<PersonaInfo> personas, Dictionary<string, object> mergeData)
        {
            var personaCollection = new List<Dictionary<string, object>>();
            var jsonExpressionEvaluator = new JsonExpressionEvaluator();
            // User data passes through Utility.ReplaceData with the DateTimeOffset property list
            // before conversion, so persona expressions evaluate against the replaced values.
            var jsonObject = JObject.FromObject(Utility.ReplaceData(tenantId, mergeData, fetchPropertyList.DateTimeOffsetPropertiesList));
            foreach (var persona in personas)
            {
                try
                {
                    // Each persona whose expression is true for this user becomes one output row.
                    if (jsonExpressionEvaluator.Evaluate(persona.Expression, jsonObject))
                    {
                        // Key fields are filled first, so selected columns cannot overwrite them.
                        // The row key joins site id, lower-cased space-free name and object id;
                        // for example site "s1", name "Sales Lead" and object "abc" give
                        // "s1-saleslead-abc".
                        var collection = new Dictionary<string, object>
                        {
                            { keyFields.PartitionKey, tenantId },
                            { keyFields.UserId, objectId },
                            { "TenantId", tenantId },
                            { keyFields.SiteId, persona.SiteId },
                            { keyFields.PersonaName, persona.Name },
                            { keyFields.SoftDeleted, "false" },
                            { keyFields.IsDeleted, "false" },
                            { keyFields.RowKey, $"{persona.SiteId}-{persona.Name.ToLower().Replace(" ", "")}-{mergeData[keyFields.ObjectId]}" }
                        };
                        foreach (var column in persona.SelectedColumns)
                        {
                            // Copies only selected columns that exist in the user's data and are
                            // not already set.
                            if (!collection.ContainsKey(column) && mergeData.ContainsKey(column))
                                collection.Add(column, mergeData[column]);
                        }
                        personaCollection.Add(collection);
                        ConsoleLogger.ShowInfo($"User's Persona {persona.Name} ({persona.SiteId} - {tenantId}) included for title : {title} and object id : {objectId}");
                    }
                }
                catch (Exception e)
                {
                    // An error in one persona is logged and the loop continues with the rest.
                    ConsoleLogger.ShowError($"Error while processing Persona {persona.Name} ({persona.SiteId} - {tenantId}) to validate User {title} ({objectId}) -  {e.Message} - {e.StackTrace}");
                }
            }
            // The count passed in equals the number of matched personas.
            var response = new GenericPropertyQueryResponse<List<Dictionary<string, object>>>(personaCollection, personaCollection.Count, 0);
            ConsoleLogger.ShowInfo($"User's Persona processed for title : {title} and object id : {objectId} - Count : {personaCollection.Count}");
            return response;
        }
    }
}
