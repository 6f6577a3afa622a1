using System.Diagnostics;
using System.Text.RegularExpressions;
using Azure;
using Azure.AI.OpenAI;
using Azure.Storage.Blobs;
using Zenlatro.PeopleSync.AzureFunctions.Core.Implementation.AzureActiveDirectory;
using Zenlatro.Portal.Common;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Entities.AzureFunctionEntities;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Enums;
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Portal.Common.Utilities;
using Zenlatro.Ai.Embedding;
using Zenlatro.Ai.Common;
using Zenlatro.Common.Entities.PeopleSync;
using Microsoft.Azure.Cosmos.Linq;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Zenlatro.Common;
using Zenlatro.PeopleSync.AzureFunctions.Core.Implementation.AzureStorage;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation;

public partial class PeopleSyncManager : IPeopleSyncManager
{
    #region Fields

    private readonly EnvironmentConfiguration _environmentConfig;
    private readonly FetchPropertyList _fetchPropertyList;
    private readonly VectorPropertyList _vectorPropertyList;
    private readonly AzureOpenAIClient _openAiClient;
    private readonly bool _isInitialSync;
    private readonly bool _isAiCredentialsConfigured;
    private readonly ILogger _log;
    private readonly QueueManager _queueManager;
    private readonly QueueNames _queues;
    private readonly QueueData _request;
    private readonly StorageManager _storage;
    private readonly TenantConfig _tenantConfig;
    private readonly QueueManager _userChangeQueue;
    private readonly QueueManager _vectorQueue;
    private readonly IUserPreference _userPreference;

    private ICustomFilter _customFilter;
    private ISyncSource _syncSource;

    private readonly List<string> _clearUserCache = [];
    private readonly Dictionary<string, Dictionary<string, object>> _groupPropertiesCache = [];

    private readonly List<KeyValuePair<string, (string createdDate, string visibility, string tags,
        string types)>> _groupTagExtension = [];

    private readonly List<KeyValuePair<string, (string createdDate, string visibility, string tags,
        string types)>> _groupTypeExtension = [];

    private readonly string[] _ignoreForTableSchema = "searchsuffix,IsDeleted,IsDeletedOn,SoftDeleted,SoftDeleteOn"
        .Split(",", StringSplitOptions.None);

    private readonly List<string> _processedIds = [];

    private readonly List<string> _processedTenants = [];

    private readonly List<PersonaInfo> _personas = [];
    private readonly IPeopleSyncProfilePictureStorage _profilePictureStorage;
    private readonly byte[] _defaultProfilePicture;

    private string _lastGroupTagExtensionLink = "";
    private string _lastGroupTypeExtensionLink = "";
    private int _userMessageVisibilityInterval;

    #endregion Fields

    public PeopleSyncManager(
        EnvironmentConfiguration environment,
        TenantConfig tenant,
        List<PersonaSettings> personas,
        bool isInitialSync,
        string region,
        ILogger log,
        QueueData request = null)
    {
        _queues = new QueueNames(region, tenant.PeopleSyncQueue, tenant.VectorQueue);
        _log = log;
        _request = request;
        _isInitialSync = isInitialSync;
        _environmentConfig = environment;
        _tenantConfig = tenant;
        _userPreference = new UserPreference(environment.StorageConfiguration.AzureStorageConnectionString, tenant,
            "akuserpreferences", _environmentConfig.StorageConfiguration.Fields, log);
        _fetchPropertyList = new FetchPropertyList(tenant.FetchProperties);
        _vectorPropertyList = new VectorPropertyList(tenant.VectorProperties);

        if (request is not null)
            _storage = new StorageManager(environment, _tenantConfig, _fetchPropertyList, _log);

        if (!string.IsNullOrEmpty(tenant.FrontEndStorageConnection))
        {
            _profilePictureStorage = new ProfileStorage(tenant.FrontEndStorageConnection, Constants.ProfilePictureContainerName, _log);
        }
        _queueManager =
            new QueueManager(environment.StorageConfiguration.AzureStorageConnectionString,
                _queues.SyncTaskQueueName);

        if (tenant.FetchOptions.TrackUserGroupChange)
            _userChangeQueue =
                new QueueManager(environment.StorageConfiguration.AzureStorageConnectionString,
                    _queues.UserChangesQueueName);

        _defaultProfilePicture = GetDefultProfilePicture();

        if (!string.IsNullOrEmpty(tenant.VectorProperties.PeopleProperties))
        {
            try
            {
                Embedding _embeddingClient = new Embedding(_log, request!.TenantId);
                _isAiCredentialsConfigured = _embeddingClient.IsTextEmbeddingConfigured;
                if (_isAiCredentialsConfigured)
                {
                    _vectorQueue =
                        new QueueManager(environment.StorageConfiguration.AzureStorageConnectionString,
                            _queues.VectorTaskQueueName);
                }
            }
            catch (Exception e)
            {
                _log.LogError($"Tenant Id: {request?.TenantId}, Error: {e.Message}");
            }
        }

        if (personas.Count > 0)
        {
            List<PersonaInfo> notDeletedPersonas = [];

            foreach (var personaSettings in personas.Where(p => !p.IsDeleted).ToList())
            {
                PersonaInfo personaDetails = GetPersonaDetails(personaSettings, _environmentConfig.StorageConfiguration.Fields, _fetchPropertyList);

                if (personaDetails is not null)
                    notDeletedPersonas.Add(personaDetails);
            }
            _personas = notDeletedPersonas;
        }
    }

    public async Task Initialize(string environment)
    {
        _syncSource = new SyncSource(_environmentConfig, _tenantConfig, _log);
        await _syncSource.Initialize();
        _lastGroupTagExtensionLink =
            await _syncSource.FetchGroupExtensions(_lastGroupTagExtensionLink, GroupExtensionTarget.Tags, _groupTagExtension);
        _lastGroupTypeExtensionLink =
            await _syncSource.FetchGroupExtensions(_lastGroupTypeExtensionLink, GroupExtensionTarget.Types, _groupTypeExtension);
        _customFilter = GetCustomFilter(_tenantConfig, _tenantConfig.CustomFilterAssembly, environment, _log);
    }

    public async Task<SyncBookmarks> GetInitialBookmarks()
    {
        _log.LogInformation("GetInitialBookmarks: method invoked");
        SyncBookmarks syncBookmarks = new();
        syncBookmarks.UserDeltaBookmark = (await _syncSource.GetLatestDeltaLink("users", _fetchPropertyList.AcceptUsersList)).Link;
        syncBookmarks.GroupDeltaBookmark = (await _syncSource.GetLatestDeltaLink("groups", _fetchPropertyList.AcceptGroupsList)).Link;
        syncBookmarks.UserLastSyncedOn = DateTime.UtcNow;
        syncBookmarks.UserDataChangedOn = DateTime.UtcNow;
        syncBookmarks.GroupLastSyncedOn = DateTime.UtcNow;
        syncBookmarks.GroupDataChangedOn = DateTime.UtcNow;
        return syncBookmarks;
    }

#if OTHER_DESIGN // a Graph SDK design: its source (GetGroups, GetUsers, GetUsersStatus, ...) and request fields stand nowhere; PeopleSyncManager.GroupSyncData and PeopleSyncManager.UserSyncData hold the ones that fit
    public async Task<QueryResult> GetGroupSyncData(string nextLink, bool resetProcessedIds,
        int cosmosDbTTLInSecs)
    {
        if (resetProcessedIds)
        {
            _processedIds.Clear();
            _processedTenants.Clear();
        }

        _groupTagExtension.Clear();
        _groupTypeExtension.Clear();

        var result = await _syncSource.GetGroups(nextLink, _fetchPropertyList.AcceptGroupsList);
        var groups = result.Data as List<AddOrUpdateGroupData>;

        _log.LogInformation("Extended group tags and types");
        _lastGroupTagExtensionLink = await _syncSource.FetchGroupExtensions(_lastGroupTagExtensionLink,
            GroupExtensionTarget.Tags, _groupTagExtension);
        _lastGroupTypeExtensionLink = await _syncSource.FetchGroupExtensions(_lastGroupTypeExtensionLink,
            GroupExtensionTarget.Types, _groupTypeExtension);

        foreach (var group in groups!)
        {
            try
            {

                if (group.OperationType == OperationType.Delete)
                {
                    _log.LogInformation($"Removing group: {group.AadObjectId}");
                    continue;
                }

                if (_customFilter != null && !await _customFilter.ShouldIncludeGroup(group.AadObjectId, CustomFilterSource.Microsoft_Graph_API, _syncSource.GetGraphClient, _processedIds))
                {
                    _processedIds.Add(group.AadObjectId);
                    group.Action = "Skipped because CustomFilter rejected.";
                    continue;
                }

                if (_request.TenantId.ToLower() != _tenantConfig.Id.ToLower())
                {
                    _processedTenants.Add(group.AadObjectId);
                    group.Action = "Skipped because group belongs to another Tenant";
                    continue;
                }

                if (!Guid.TryParse(group.AadObjectId, out _))
                {
                    _processedIds.Add(group.AadObjectId);
                    group.Action = "Skipped because Id is not a valid GUID";
                    continue;
                }

                if (!_isInitialSync)
                {
                    _clearUserCache.Add(group.AadObjectId);

                    if (group.OperationType == OperationType.Delete)
                        continue;

                    var groupMembers = await _syncSource.GetGroupMembers(group.AadObjectId);
                    _groupPropertiesCache[group.AadObjectId] = new();

                    _groupPropertiesCache[group.AadObjectId]["@odata.type"] = "#microsoft.graph.group";
                    _groupPropertiesCache[group.AadObjectId]["members"] = groupMembers;

                    try
                    {
                        var userCoverage = (int)(((double)groupMembers.Count / _tenantConfig.MaxUserCount) * 10);
                        await _queueManager.Enqueue(new QueueData
                        {
                            RequestType = Constants.SyncTasks.CheckGroupUserCoverage,
                            TenantId = _request.TenantId,
                            TenantDocumentId = _request.TenantDocumentId,
                            PrincipalProvider = _request.PrincipalProvider,
                            PrincipalType = _request.PrincipalType,
                            AnniversaryMonth = _request.AnniversaryMonth,
                            AnniversaryDate = _request.AnniversaryDate,
                            Config = _request.Config,
                            RequestBy = _request.RequestBy,
                            PrincipalId = group.AadObjectId,
                            CalledFromSyncGroup = true,
                            Value = new Dictionary<string, object>
                            {
                                {
                                    nameof(group.AadObjectId),
                                    group.AadObjectId
                                },
                                {
                                    nameof(group.IsDeleted),
                                    group.IsDeleted
                                },
                                {
                                    "UserCount",
                                    groupMembers.Count
                                },
                                {
                                    "UserCountRange",
                                    userCoverage < 10
                                        ? $"{userCoverage}0-{userCoverage + 1}0"
                                        : $"{userCoverage}0+"
                                },
                            },
                        });
                    }
                    catch (Exception ex)
                    {
                        _log.LogError($"{group.AadObjectId} - UserCountRange error: {ex}");
                    }
                }

                var groupPropertiesFromGraph =
                    await _syncSource.GetGroup(group.AadObjectId, _fetchPropertyList.SelectedGroupsList);

                if (group.IsDeleted)
                {
                    _log.LogInformation($"Removing group: {group.AadObjectId}");
                    continue;
                }

                if (groupPropertiesFromGraph != null)
                {
                    var dyn = JObject.FromObject(groupPropertiesFromGraph);

                    var memberData = new JObject { { "DataAttachedOn", DateTime.UtcNow } };

                    _fetchPropertyList.SelectedGroupsList.ForEach(x =>
                    {
                        memberData[x] = dyn.ContainsKey(x)
                            ? dyn[x]
                            : null;
                    });

                    _fetchPropertyList.SelectedGroupsList.ForEach(x =>
                    {
                        if (dyn.ContainsKey(x))
                            dyn[x] = null;
                    });

                    await ToTable(_tenantConfig.Id, group.AadObjectId, memberData, Constants.PocGroups,
                        cosmosDbTTLInSecs);
                }

                if (_vectorPropertyList.HasGroupProperties && _isAiCredentialsConfigured)
                {
                    SyncTask request = new()
                        { RequestType = Constants.SyncTasks.VectorGroups, Value = group.AadObjectId };

                    await _vectorQueue.Enqueue(request);
                }

                if (_tenantConfig.TransferProfileImage)
                {
                    try
                    {
                        _log.LogInformation($"GROUP PHOTO TRANSFER START {group.AadObjectId}");
                        var requestMessage = new HttpRequestMessage
                        {
                            Method = HttpMethod.Get,
                            RequestUri = new Uri(
                                Constants.MicrosoftGraphBaseUrl +
                                $"/groups/{group.AadObjectId}/photo/$value"),
                        };

                        var profileImageStorageUrl = await _syncSource.GetProfilePhotoUrlForGroups(group.AadObjectId);
                        if (profileImageStorageUrl != null)
                        {
                            if (_isInitialSync)
                            {
                                await _storage.UploadProfilePic(profileImageStorageUrl, requestMessage);
                            }
                            else
                            {
                                //Generate Profile Pic Url

                                var blobUrl = profileImageStorageUrl.Replace(
                                    Constants.DirectProfileStorageUrlPrefix,
                                    _tenantConfig.FetchOptions.ImageUrlPrefix);

                                var groupData = await _syncSource.GetGroup(group.AadObjectId,
                                    _fetchPropertyList.AcceptGroupsList);
                                var grpDisplayName = (string)groupData["DisplayName"];
                                var groupKeyValues = new Dictionary<string, object>
                                {
                                    {
                                        Constants.ProfilePictureUrlParam, blobUrl
                                    },
                                    {
                                        Constants.GroupNameParam, grpDisplayName
                                    },
                                    {
                                        nameof(group.OperationType), group.OperationType
                                    },
                                };
                                if (Validator.IsValidUrl(blobUrl))
                                {
                                    await _storage.UploadProfilePic(profileImageStorageUrl, requestMessage);
                                    _processedIds.Add(group.AadObjectId);
                                }
                                else
                                {
                                    await _storage.AddToQueue(Constants.SyncTasks.GroupProfilePicture,
                                        group.AadObjectId, nameof(PeopleSyncManager), groupKeyValues,
                                        _groupPropertiesCache);
                                }
                            }
                        }
                        else
                        {
                            _log.LogWarning($"GROUP PHOTO {group.AadObjectId} - profile image URL not found");
                            group.Action = "Did not transfer process is Invalid";
                        }

                        _log.LogInformation($"GROUP PHOTO TRANSFER END {group.AadObjectId}");
                    }
                    catch (Exception ex)
                    {
                        _log.LogError($"GROUP PHOTO {group.AadObjectId} - {ex}");
                        _log.LogWarning($"GROUP PHOTO TRANSFER INVALID {group.AadObjectId} - error accessing image");
                        group.Action = "Error Transfering Image";
                    }
                }

                _log.LogInformation($"GROUPS END {group.AadObjectId}");
            }
            catch (Exception ex)
            {
                _processedIds.Add(group.AadObjectId);
                group.Action = "Process has an error";
                _log.LogError($"Unhandled error for GroupId: {group.AadObjectId}. Error - {ex}");
            }
        }

        return new QueryResult { Link = result.Link, Data = groups };
    }

    public async Task<QueryResult> GetUserSyncData(string nextLink, bool resetProcessedIds,
        int cosmosDbTTLInSecs)
    {
        if (resetProcessedIds)
        {
            _processedIds.Clear();
            _processedTenants.Clear();
        }

        var _userStatusCompleted = 0;
        int.TryParse(_environmentConfig.FeatureToggle.ToggleVariables["UserStatusCompleted"],
            out _userStatusCompleted);

        Regex specialCharactersForGroup = new("^[_0-9a-zA-Z-]+$");
        Regex shortUserName = new(@"""onPremisesSamAccountName"":\s*""([a-zA-Z0-9_-]{21})""");
        var hasSetFilter = new AppGetSet<Guid?, UserStatus?, List<string>>(_userStatusCompleted,
            _personas,
            _tenantConfig.PrincipalType,
            true, _log);

        var userDeltaResult =
            await _syncSource.GetUsers(nextLink, _fetchPropertyList.AcceptUsersList, _groupPropertiesCache);
        var userProfiles = userDeltaResult.Data as List<AddOrUpdateUserData>;
        List<VectorData> userVectorData = [];
        List<List<string>> userChunks = [];

        try
        {
            if (userProfiles != null && userProfiles.Count != 0)
            {
                var userDeleteCheckSw = Stopwatch.StartNew();
                var adIds = userProfiles.Where(x => x.User != null)
                    .Select(x => (string)x.User[Constants.IdParam])
                    .ToList();
                var deleteResult = await _syncSource.GetUsersStatus(adIds);
                userDeleteCheckSw.Stop();

                var deleteDict =
                    deleteResult.DistinctBy(x => x.AadObjectId).ToDictionary(x => x.AadObjectId,
                        x => x.IsDeleted);
                _log.LogInformation(
                    $"User Count: {userProfiles.Count}. Time to get graph API Delete Check in sec:{userDeleteCheckSw.ElapsedMilliseconds / 1000}");
                foreach (var userProfile in userProfiles)
                {
                    try
                    {
                        var userObject = userProfile.User;
                        var operationType = userProfile.OperationType;

                        var id = (string)userObject?[Constants.IdParam];

                        if (_processedIds.Contains(id))
                        {
                            _log.LogInformation($"USER PROCESS COMPLETE {id}");
                            continue;
                        }

                        //UseCase #1 for queuing Updated and Deleted 
                        ToDeleteConditionResult combinedRemovalResults = new();
                        List<ILogDetail> logList = new List<ILogDetail>();

                        if (_customFilter != null)
                        {
                            combinedRemovalResults.Sources.Add(
                                await _customFilter.ShouldIncludeUser(id, CustomFilterSource.Microsoft_Graph_API,
                                    _syncSource.GetGraphClient, _processedIds));
                        }
                        else
                        {
                            combinedRemovalResults.Sources.Add(hasSetFilter.ExecuteOnUser(userProfile.GroupInfo));
                        }

                        if (userToGroupCanBeRemoved(userProfile, logList))
                        {
                            combinedRemovalResults.Sources.Add(new()
                            {
                                ActionType = DeleteActionType.Deactivate,
                                ErrorMessage =
                                    $"UserId: {id}, Graph API Resource Tenant Organization UserId does not match.",
                            });
                        }

                        if (userData_MaxUserCountExceeded(userProfiles, deleteDict, userProfile, logList,
                                hasSetFilter.IsMemberOfSet,
                                out var userMetaDataDelete))
                        {
                            combinedRemovalResults.Sources.Add(userMetaDataDelete);
                        }

                        if (operationType == OperationType.Delete ||
                            deleteDict.TryGetValue(id, out var value) && value)
                        {
                            combinedRemovalResults.Sources.Add(new()
                            {
                                ActionType = DeleteActionType.Remove,
                                ErrorMessage = $"Did not transfer because OperationType in Delete.",
                            });
                        }

                        if (shortUserName.IsMatch((userObject ?? []).ToString()!))
                        {
                            combinedRemovalResults.Sources.Add(new()
                            {
                                ActionType = DeleteActionType.Deactivate,
                                ErrorMessage = $"UserName ({shortUserName.Match((userObject ?? []).ToString()!)}) has a logon length of 21 characters, please remove from Portal Audiences if added there.",
                            });
                        }


                        if (combinedRemovalResults.IsMarkedForRemoval())
                        {
                            if (combinedRemovalResults.HasDelete)
                                _log.LogInformation($"{id}: {combinedRemovalResults.ErrorMessage}");

                            if (combinedRemovalResults.ActionType == DeleteActionType.None)
                                _log.LogInformation($"{id}: {DeleteActionType.Deactivate.ToString()}");

                            await QueueDelete(nextLink, userDeltaResult, userProfile.GroupInfo, combinedRemovalResults);
                            continue;
                        }

                        if (_request.TenantId.ToLower() != _tenantConfig.Id.ToLower())
                            continue;

                        //UseCase #2 for adding and or update
                        var mandatoryData = JObject.FromObject(userObject);

                        if (_isInitialSync)
                        {
                            var license = "";
                            var manager = "";
                            try
                            {
                                using var lsCall =
                                    await _syncSource.GetUserRelatedProperty(id,
                                        _fetchPropertyList.LicensePropertiesList);
                                if (_fetchPropertyList.LicensePropertiesList.Count > 0)
                                    license = await lsCall.Content.ReadAsStringAsync();
                            }
                            catch (Exception ex)
                            {
                                _log.LogError($"{id} LicenseDetails Error {ex}");
                            }

                            try
                            {
                                using var managerCall =
                                    await _syncSource.GetUserRelatedProperty(id,
                                        _fetchPropertyList.ManagerPropertiesList, RelatedProperty.Manager);
                                if (_fetchPropertyList.ManagerPropertiesList.Count > 0)
                                    manager = await managerCall.Content.ReadAsStringAsync();
                            }
                            catch (Exception ex)
                            {
                                _log.LogError($"{id} ManagerDetails Error {ex}");
                            }

                            mandatoryData = new JObject
                            {
                                { Constants.LicenseDetailsObject, license },
                                { Constants.ManagerObject, manager }
                            }.Concat(JObject.FromObject(userObject))
                                .JsonObjectMerger();
                        }
                        else
                        {
                            var tempProperty =
                                hasSetFilter.IsMemberOfSet.Intersect(GetFilterableProperties(_tenantConfig))
                                    .ToList();
                            var customFilterType = _customFilter is not null
                                ? _customFilter.GetType().Name
                                : "None";
                            JObject user = new()
                            {
                                { Constants.Version, _tenantConfig.Version },
                                { Constants.CustomFilterType, customFilterType },
                                { Constants.IndexedProperties, tempProperty.ToDelimitedString() }
                            }.JsonObjectMerger(mandatoryData);

                            if (hasSetFilter.IsMemberOfSet.Count > 0)
                            {
                                for (var i = 0; i < hasSetFilter.IsMemberOfSet.Count; i++)
                                {
                                    var filterset = hasSetFilter.IsMemberOfSet[i];
                                    var key = nameof(filterset)[1..] + _tenantConfig.Version + (i > 0 ? i.ToString() : "");

                                    if (user.ContainsKey(key))
                                    {
                                        user[key] = filterset;
                                    }
                                    else
                                    {
                                        user.Add(new KeyValuePair<string, JToken>(key, filterset));
                                    }
                                }
                            }

                            _fetchPropertyList.SelectedUsersList.ForEach(x =>
                            {
                                if (user.ContainsKey(x))
                                    user[x] = null;
                            });

                            mandatoryData = user;
                        }

                        var operationName = operationType.ToString().ToLower();

                        var groupsData = GetUserGroupsInformation(_groupPropertiesCache, userProfile, _isInitialSync);
                        if (_isInitialSync)
                            await ToTable(_tenantConfig.Id, id, groupsData.groupsTableData,
                                Constants.PocGroupMembership, cosmosDbTTLInSecs);

                        logList.Add(new LogDetail
                            { Name = "IsInitialSync", Value = _isInitialSync.ToString() });
                        _log.LogInformation(logList, Constants.LoggingTemplates.LogError, "0_1",
                            "Group Membership Process");

                        var operationtype = userProfile.UserStatus switch
                        {
                            UserStatus.New => "add",
                            UserStatus.Removed => "deactivate",
                            _ => operationName
                        };
                        var data = new JObject { { "operation", operationtype } }.JsonObjectMerger(mandatoryData);

                        JObject profileData = new()
                        {
                            { Constants.Version, _tenantConfig.Version },
                            { Constants.FeedData, data },
                            { Constants.Metadata, groupsData.userMetaData },
                            { Constants.AccessTypes, groupsData.userAccessTypes },
                            { Constants.AnniversaryMonth, _request.AnniversaryMonth },
                            { Constants.AnniversaryDate, _request.AnniversaryDate },
                        };

                        var jsonObjectMerge = JObject.FromObject(userObject)
                            .JsonObjectMerger(profileData);
                        _log.LogInformation($"USER PROCESS END {id}");
                        var queued = await Queue(jsonObjectMerge);
                        _log.LogInformation(queued.message);
                        if (_tenantConfig.TransferProfileImage && (queued.code == 201 || queued.code == 202))
                        {
                            try
                            {
                                _log.LogInformation($"TRANSFER PROFILE PIC START {id}");
                                HttpRequestMessage requestMessage = new()
                                {
                                    Method = HttpMethod.Get,
                                    RequestUri = new Uri(
                                        Constants.MicrosoftGraphBaseUrl + $"/users/{id}/photo/$value")
                                };

                                var profileImageStorageUrl = await _syncSource.GetProfilePhotoUrlFromStorage(id);
                                if (profileImageStorageUrl != null)
                                {
                                    if (_isInitialSync)
                                    {
                                        await UploadProfilePicture(profileImageStorageUrl, requestMessage);
                                        _processedIds.Add(id);
                                    }
                                    else
                                    {
                                        var blobUrl = profileImageStorageUrl.Replace(
                                            Constants.DirectProfileStorageUrlPrefix,
                                            _tenantConfig.FetchOptions.ImageUrlPrefix);
                                        Dictionary<string, object> userKeyValues = new()
                                        {
                                            {
                                                Constants.ProfilePictureUrlParam, blobUrl
                                            },
                                            {
                                                Constants.GroupNameParam, ""
                                            },
                                        };
                                        if (Validator.IsValidUrl(blobUrl))
                                        {
                                            await UploadProfilePicture(profileImageStorageUrl, requestMessage);
                                            _processedIds.Add(id);
                                        }
                                        else
                                        {
                                            await AddToQueue(Constants.SyncTasks.UserProfilePicture,
                                                id, nameof(PeopleSyncManager), userKeyValues);
                                        }
                                    }
                                }
                                else
                                {
                                    _log.LogWarning($"USER PHOTO {id} - profile image URL not found");
                                }

                                _log.LogInformation($"TRANSFER PROFILE PIC END {id}");
                            }
                            catch (Exception ex)
                            {
                                _log.LogError($"USER PHOTO {id} - {ex}");
                                _log.LogWarning($"USER PHOTO INVALID {id} - error accessing image");
                            }
                        }

                        if (_vectorPropertyList.HasProperties && _isAiCredentialsConfigured)
                        {
                            //add vector request for this user 
                            var request = new SyncTask
                            {
                                RequestType = Constants.SyncTasks.VectorChunkUsers,
                                Value = new List<object> { userObject }
                            };
                            await _vectorQueue.Enqueue(request);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.LogError($"Unknown Error with NextLink page: {nextLink}. Message: {ex.Message}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogError($"Unhandled error for nextLink page: {nextLink}. Error - {ex}");
            // Rethrown so the caller keeps its bookmark and the page is read again, rather than
            // moving on to the new link past users that were never processed.
            throw;
        }

        return new QueryResult
        {
            Link = userDeltaResult.Link,
            Data = userProfiles,
            VectorData = userVectorData,
            Chunks = userChunks
        };
    }
#endif
}
