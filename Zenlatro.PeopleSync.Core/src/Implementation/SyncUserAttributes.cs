/*
 * Reads a per-tenant JSON document from persona storage and queues one action message for each
 * top-level property it holds, using the action type "usermergeexceedattribute". Run does this
 * only when both the search service API key and name are set, and it blocks until every message
 * has been added. If the document is missing or empty, it is treated as "{}" and nothing is
 * queued.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace Zenlatro.PeopleSync.Core.Implementation
{
    public class SyncUserAttributes
    {
        private readonly IPeopleSyncQueue _action;
        private readonly IPeopleSyncPersona _blobContainer;
        private readonly string _exceededAttributes;
        private readonly SyncRequest _syncRequest;

        public SyncUserAttributes(SyncRequest syncRequest,string environment)
        {
            Log.Logger.Information("Environment:" + environment);
            _syncRequest = syncRequest;

            QueueProperties queueProperty =
                Utility.GetQueueProperties(_syncRequest.StorageConfiguration.AzureStorageConnectionString,
                                           _syncRequest.SyncConfiguration.QueueItemVisibilityTimeoutInMin,
                                           _syncRequest.StorageConfiguration.QueueName);

            _action =
                Utility.GetQueueSource(_syncRequest.SyncConfiguration, queueProperty);

            _blobContainer = Utility.GetPersonaSource(_syncRequest.SyncConfiguration, syncRequest.StorageConfiguration);

            // The blob name is the resolved users table name, a backslash, then the tenant id with
            // ".json" appended; for example, table "tbl" and tenant "t1" give "tbl\t1.json".
            _exceededAttributes = Utility.GetTableName(_syncRequest.StorageConfiguration.TableName.Users, _syncRequest.StorageConfiguration)
                                            + "\\" + _syncRequest.TenantConfiguration.TenantId + ".json";
        }

        public void Run()
        {
            if (!string.IsNullOrEmpty(_syncRequest.StorageConfiguration.AzureSearchServiceApiKey) && !string.IsNullOrEmpty(_syncRequest.StorageConfiguration.AzureSearchServiceName))
                Task.Run(GenerateQueue).Wait();
        }

        private async Task GenerateQueue()
        {            
            JObject jsonData = JObject.Parse(await GetUserData(_exceededAttributes));
            // Only the property names are used: each one becomes the message id and also appears
            // in the key "tenantId:name". The property values are ignored.
            foreach (KeyValuePair<string, JToken?> field in jsonData)
            {
                _action.AddMessage(JsonConvert.SerializeObject(new ActionData(_syncRequest.TenantConfiguration.TenantId, field.Key, "usermergeexceedattribute", _syncRequest.TenantConfiguration.TenantId + ":" + field.Key, "delta")));
            }
        }
        private async Task<string> GetUserData(string exceededAttributes)
        {
            // The read is scoped by tenant id as well as by the blob name, which already contains
            // that id.
            string data= await _blobContainer.ReadText(_syncRequest.TenantConfiguration.TenantId, exceededAttributes);
            if (string.IsNullOrEmpty(data))
            {
                return "{}";
            }
            return data;
        }
    }
}
