/*
 * Queues removal work for one tenant, either for listed groups or for users. The constructor
 * builds the user source and the queue from the SyncRequest. Run then either queues one
 * "groupsdelete" message per group id, or queries guest users and then disabled accounts. Each
 * query is paged by RunProcess through Sync, and Insert queues one serialized ActionData per user.
 * Ids already queued by this instance are skipped.
 */
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Zenlatro.PeopleSync.Core.Implementation
{
    public class SyncUserClientForRemoval : SyncBase, ISyncClient
    {
        private readonly string _environment;
        private readonly List<string> _sources = new();
        private readonly List<string> _groupIds = new();
        private readonly bool _removeUserGroupOnly;
        private IPeopleSyncQueue _syncQueue;
        private readonly ISyncSource _syncSource;
        private IPeopleSyncStorage _syncStorage;
        /// <summary>
        /// Shared by every RunProcess call on this instance. A user returned by both the guest
        /// query and the disabled-account query is therefore queued only once.
        /// </summary>
        private List<string> _processedIds = new();
        private bool _isUserUpdated;
        public SyncUserClientForRemoval(SyncRequest configuration, string sources, string groupIds,
            bool removeUserGroupOnly, string environment)
        {
            // Split on commas without trimming. A null or empty string gives an empty list, which
            // sends Run down the user-query path.
            _groupIds = string.IsNullOrEmpty(groupIds) ? new List<string>() : groupIds.Split(',').ToList();
            _removeUserGroupOnly = removeUserGroupOnly;
            _environment = environment;
            _syncSource = Utility.GetSyncSource(configuration);
            _syncQueue = Utility.GetQueueSource(configuration.SyncConfiguration,
                Utility.GetQueueProperties(configuration.StorageConfiguration.AzureStorageConnectionString,
                    configuration.SyncConfiguration.QueueItemVisibilityTimeoutInMin,
                    configuration.StorageConfiguration.QueueName));
            _syncStorage = Utility.GetStorageSource(configuration.SyncConfiguration, configuration,
                configuration.StorageConfiguration.TableName.Users,
                configuration.StorageConfiguration.TableIdentity.Users);
            if (!string.IsNullOrEmpty(sources))
            {
                // Lowercased before the split, so "AD,Hr" becomes ["ad", "hr"].
                _sources = sources.ToLower().Split(",").ToList();
            }

            Configuration = configuration;
        }
        
        public void Run()
        {
            // With any group ids present, only group deletions are queued and no users are
            // queried.
            if (_groupIds.Count > 0)
            {
                foreach (var gId in _groupIds)
                {
                    var actionData = new ActionData(Configuration.TenantConfiguration.TenantId, gId, "groupsdelete", gId, "delta");
                    _syncQueue.AddMessage(JsonConvert.SerializeObject(actionData));
                }
            }
            else
            {
                // Guests first, then disabled accounts. Both passes share _processedIds.
                var link = GetGraphUri("users?$filter=userType eq 'Guest'", null);
                RunProcess(link);

                link = GetGraphUri("users?$filter=accountEnabled eq false", null);
                RunProcess(link);
            }
        }
        
        public void RunProcess(string link)
        {
            var totalCount = 0;
            QueryResult result = Sync(link);
            totalCount = result.Count;
            // Follows each page's Link until HasMore is false. For pages of 100, 100 and 37,
            // totalCount ends at 237, and that count still includes users that Insert skipped as
            // duplicates.
            while (result.HasMore)
            {
                result = Sync(result.Link);
                totalCount += result.Count;
            }

            ConsoleLogger.ShowInfo($"User Removal process for {Configuration.Environment} - {Configuration.TenantConfiguration.TenantId} is completed. Total Count: {totalCount}");
        }

        private dynamic Sync(string nextLink)
        {
            var queryResult = _syncSource.QueryUsers("users", nextLink, [], Configuration.TenantConfiguration.FetchPropertyList.UserProperties);
            Insert(queryResult.Changes);
            return queryResult;
        }

        public void Insert(dynamic items)
        {
            // Changes must be a JArray, or the cast throws.
            foreach (var item in (JArray)items)
            {
                // Stays empty when the user-principal-name field is absent.
                var emailAddress = "";
                var id = item[Configuration.StorageConfiguration.Fields.ObjectId]?.ToString();

                if (item[Configuration.StorageConfiguration.Fields.UserPrincipalName] != null)
                {
                    emailAddress = item[Configuration.StorageConfiguration.Fields.UserPrincipalName].ToString();
                }

                if (_processedIds.Contains(id)) continue;
                {
                    // Chooses "usergroupdelete" when only group membership is to be removed,
                    // otherwise "users".
                    var actionData = new ActionData(Configuration.TenantConfiguration.TenantId, id,
                        _removeUserGroupOnly ? "usergroupdelete" : "users", emailAddress, "delta");
                    
                    _syncQueue.AddMessage(JsonConvert.SerializeObject(actionData));
                    ConsoleLogger.ShowSuccess("Queued for Processing: users-" + id);
                    _processedIds.Add(id);
                }
            }
        }
    }
}
