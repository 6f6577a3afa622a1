/*
 * Decides, for each user entry in a JSON array, whether to remove that user or queue it for
 * processing, and separately decides whether a soft-deleted persona row may be deleted yet.
 * UserSyncTaskInsert relies on instance state shared with the rest of the class: _processedIds,
 * _userMessageVisibilityInterval, _isInitialSync, _request, _tenantConfig and _queueManager. Users
 * that are kept are queued with only their objectId and principal name, not the full JSON.
 * CanDeletePersona works only on the row dictionary it is given.
 */
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Constants;
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Portal.Common.Utilities;
using Microsoft.Azure.Cosmos.Linq;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zenlatro.Common.Entities;
using Zenlatro.Ai.Common;
using Zenlatro.Ai.Embedding;
using Zenlatro.Common.Enums.PeopleSync;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation
{
    public partial class PeopleSyncManager: IPeopleSyncManager
    {
        /// <summary>
        /// The cast on the next line throws if items is not a JArray; cosmosDbTTLInSecs is used
        /// only when a user is removed.
        /// </summary>
        private async Task UserSyncTaskInsert(dynamic items, int cosmosDbTTLInSecs)
        {
            JArray users = (JArray)items;
            foreach (JToken userObj in users)
            {
                String userPrincipalName = "";
                var users_delta_action_token = userObj["@removedreason"];
                // Only the presence of "@removedreason" counts, whatever its value.
                bool IsUserDeletedAction = users_delta_action_token != null;
                var objectId = userObj[_environmentConfig.StorageConfiguration.Fields.ObjectId]?.ToString();
                if (userObj[_environmentConfig.StorageConfiguration.Fields.UserPrincipalName] != null)
                {
                    userPrincipalName = userObj[_environmentConfig.StorageConfiguration.Fields.UserPrincipalName].ToString();
                }
                
                // Entries flagged as deleted pass even without an objectId or principal name;
                // other entries need both values.
                if ((objectId != "00000000-0000-0000-0000-000000000000" && !string.IsNullOrEmpty(objectId) && !string.IsNullOrEmpty(userPrincipalName)) || IsUserDeletedAction)
                {
                    // Ids are recorded only on the queueing path, so a user that is removed is not
                    // recorded here and is handled again if it appears again.
                    if (!_processedIds.Contains(objectId)) //Avoid processing duplicate user entries.
                    {
                        // A user matched by the skip list is turned into a removal rather than
                        // simply being ignored.
                        if (Utility.Skip(_fetchPropertyList.SkipUsersList, userObj, objectId))
                        {
                            IsUserDeletedAction = true;
                        }

                        // we need to ensure the "disabled" users
                        // (ie, "accountEnabled":false) are getting deleted as well
                        var disabledUser = userObj[_environmentConfig.StorageConfiguration.Fields.AccountEnabled] != null
                            && userObj[_environmentConfig.StorageConfiguration.Fields.AccountEnabled].ToString().ToLower() != "true";

                        // Removal covers deleted, disabled and not-accepted users alike.
                        if (IsUserDeletedAction || disabledUser || (!Utility.AcceptUser(_fetchPropertyList.AcceptUsersList, objectId, userPrincipalName)))
                        {
                            // During an initial sync such users are just dropped and nothing is
                            // removed.
                            if (!_isInitialSync)
                            {
                                await RemoveUserAsync(_request.TenantId, objectId, cosmosDbTTLInSecs);
                            }
                        }
                        else
                        {
                            //setting if user is external
                            userObj[_environmentConfig.StorageConfiguration.Fields.IsExternalUser] = userPrincipalName.ToLower().Contains("#ext#");

                            userObj[_environmentConfig.StorageConfiguration.Fields.DisplayName] = Utility.AssignValue(userObj[_environmentConfig.StorageConfiguration.Fields.DisplayName], userPrincipalName); //To ensure that displayName is not null

                            if (userObj["manager@delta"] != null)
                            {
                                if (!_isInitialSync) //Only when a delta sync is done, queue the managers
                                {
                                    // Each comma-separated entry is split on the pipe constant,
                                    // and only its first part is queued as the manager's id.
                                    string[] managerIds = userObj["manager@delta"].ToString().Split(Constant.Comma);
                                    foreach (string managerId in managerIds)
                                    {
                                        _queueManager.InsertEntity(new QueueData(_tenantConfig.PartitionKey, _tenantConfig.RowKey, _request.TenantId, QueueType.User, managerId.Split(Constant.Pipe)[0], userPrincipalName + "-Manager Delta", _isInitialSync));
                                        _log.LogInformation("UserSyncTaskInsert : Not an initial sync: queued user message on task queue for TenantId = " + _request.TenantId + "; Title = " + _request.Title);
                                    }
                                }
                                // The token's Parent is the JProperty, so the whole
                                // "manager@delta" property is removed from userObj, on initial and
                                // delta syncs alike.
                                userObj["manager@delta"].Parent.Remove();
                            }

                            // Staggers message visibility across all queued users, including
                            // across calls, because the value is a field. For example, starting at
                            // 0 the first user gets 60 and the second 120. After the value reaches
                            // 300000 and is used once, the next user gets 0.
                            if (_userMessageVisibilityInterval >= 300000)
                            {
                                _userMessageVisibilityInterval = 0; //Reset it to 0
                            }
                            else
                            {
                                _userMessageVisibilityInterval += 60;
                            }

                            _queueManager.InsertEntityWithVisibilityDelay(new QueueData(_tenantConfig.PartitionKey, _tenantConfig.RowKey, _request.TenantId, QueueType.User, objectId, userPrincipalName, _isInitialSync), _userMessageVisibilityInterval);
                            _log.LogInformation("Queued for Processing: users-" + objectId);
                            // The id is added after queueing so later duplicates in this or later
                            // batches are skipped.
                            _processedIds.Add(objectId);
                            _log.LogInformation("UserSyncTaskInsert : Queued User message for TenantId = " + _request.TenantId + "; Title = " + _request.Title);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false only when SoftDeleteOn is present, parses, and is later than now plus
        /// deleteDelayMins. A missing key or an unparsable value returns true.
        /// </summary>
        private bool CanDeletePersona(Dictionary<String, object> row, PeopleDataKeyFields fields, int deleteDelayMins)
        {
            // The dictionary indexer throws if SiteId or PersonaName is absent.
            _log.LogInformation($"CanDeletePersona : Site Id = {row[fields.SiteId]}; Persona Name = {row[fields.PersonaName]}; deleteDelayMins = {deleteDelayMins}");

            if (row.ContainsKey(fields.SoftDeleteOn))
            {
                try
                {
                    // Uses local time and the current culture. For example, with deleteDelayMins
                    // 30, now 10:00 and SoftDeleteOn 10:45, the value is later than 10:30, so
                    // deletion is delayed.
                    if (DateTime.Parse(row[fields.SoftDeleteOn].ToString()) > DateTime.Now.AddMinutes(deleteDelayMins))
                    {
                        _log.LogInformation($"Delay Deletion of Persona for {row[fields.RowKey]} - {row[fields.SiteId]} - {row[fields.UserId]} - {row[fields.SoftDeleteOn]} - {row[fields.PersonaName]}.");
                        return false;
                    }
                }
                catch
                {
                    // A parse failure falls through and allows deletion.
                    _log.LogInformation($"Invalid DateTime format for - {row[fields.UserId]}");
                }
            }
            return true;
        }
    }
}
