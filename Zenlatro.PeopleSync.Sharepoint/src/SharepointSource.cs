/*
 * Adapts the SharePoint user-profile connection to the sync source interface so the sync pipeline
 * can read users from SharePoint. Construction builds a SharepointConnection, which runs a query
 * against the site right away, so a bad endpoint or bad credentials throw before any sync query.
 * QueryUsers blocks on QueryUsersAsync, which takes every profile from the connection in one call
 * and wraps them in a single QueryResult with no next link. Groups come from the connection's
 * empty list, and the per-object lookups each return an empty dictionary, byte array or result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Enums;
using Zenlatro.PeopleSync.Core.Implementation;
using Zenlatro.PeopleSync.Core.Interfaces;
using static Zenlatro.PeopleSync.Core.SyncTask;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zenlatro.PeopleSync.Sharepoint
{
    /// <summary>
    /// Responsible for fetching user profiles from Sharepoint
    /// </summary>
    public class SharepointSource : SyncBase, ISyncSource
    {
        /// <summary>
        /// Built once in the constructor and shared by QueryUsers and QueryGroups, so one
        /// ClientContext and its credentials serve every query on this instance.
        /// </summary>
        private readonly SharepointConnection _spConnection;

        public SharepointSource(SyncRequest syncRequest)
        {
            // The null check runs before the connection is built, so a null request never reaches
            // SharepointConnection.
            Configuration = syncRequest ?? throw new ArgumentNullException(nameof(syncRequest));
            // The connection constructor loads the site web and executes the query; on any failure
            // it logs the exception and throws a generic Exception, which makes this constructor
            // fail too.
            _spConnection = new SharepointConnection(syncRequest);
        }

        #region Public Functions
#pragma warning disable CA1822 // Mark members as static; Given members are are neccessary for the current instance of the class
#pragma warning disable CA1849
        /// <summary>
        /// Gives back an empty link whatever the targets and extension list hold.
        /// </summary>
        public string FetchGroupExtensions(string? lastExtensionLink, GroupExtensionTarget targets, List<KeyValuePair<string, (string?, string?, string?, string?)>> groupExtensions)
        {
            return string.Empty;
        }

        public Task<Dictionary<string, string>> GetAppRoleAssignments(string objectId)
        {
            return Task.Run(() =>
            {
                return new Dictionary<string, string>();
            });
        }

        public Task<Dictionary<string, string>> GetAssignedLicenses(string objectId)
        {
            return Task.Run(() =>
            {
                return new Dictionary<string, string>();
            });
        }

        /// <summary>
        /// Runs the callback on a thread-pool task and blocks until it finishes; if the callback
        /// throws, Wait rethrows it wrapped in an AggregateException and values is not returned.
        /// </summary>
        public Dictionary<string, string> GetData(string objectId, ProcessTask callback)
        {
            Dictionary<string, string> values = [];
            Task.Run(async () =>
            {
                values = await callback(objectId);
            }).Wait();

            return values;
        }

        public Task<Dictionary<string, string>> GetDirectReports(string objectId)
        {
            return Task.Run(() =>
            {
                return new Dictionary<string, string>();
            });
        }

        public Task<Dictionary<string, string>> GetExtendedProperties(string objectId)
        {
            return Task.Run(() =>
            {
                return new Dictionary<string, string>();
            });
        }

        public Task<Dictionary<string, string>> DelveProperties(string objectId)
        {
            return Task.Run(() =>
            {
                return new Dictionary<string, string>();
            });
        }

        public Task<Dictionary<string, string>> GetExtendedPropertiesForGroup(string objectId)
        {
            return Task.Run(() =>
            {
                return new Dictionary<string, string>();
            });
        }

        /// <summary>
        /// Hands the incoming nextLink back unchanged with an empty member set, a false flag and a
        /// count of 0.
        /// </summary>
        public Task<QueryResult> GetGroupMembers(string objectId, string? nextLink)
        {
            return Task.Run(() =>
            {
                return new QueryResult(new Dictionary<string, string>(), false, nextLink, 0);
            });
        }

        public Task<Dictionary<string, string>> GetGroupParentGroups(string objectId)
        {
            return Task.Run(() =>
            {
                return new Dictionary<string, string>();
            });
        }

        public Task<Dictionary<string, string>> GetGroupChildGroups(string objectId)
        {
            return Task.Run(() =>
            {
                return new Dictionary<string, string>();
            });
        }

        /// <summary>
        /// resourceSet is not used; the result holds an empty JArray, an empty link and a count of
        /// 0.
        /// </summary>
        public QueryResult GetLatestDeltaLink(string resourceSet)
        {
            List<Dictionary<string, string>> results = [];

            return new QueryResult(JArray.FromObject(results), false, string.Empty, results.Count);

        }

        public Task<Dictionary<string, string>> GetManager(string objectId)
        {
            return Task.Run(() =>
            {
                return new Dictionary<string, string>();
            });
        }

        public Task<Dictionary<string, string>> GetOwnedDevices(string objectId)
        {
            return Task.Run(() =>
            {
                return new Dictionary<string, string>();
            });
        }

        public Task<Dictionary<string, string>> GetRegisteredDevices(string objectId)
        {
            return Task.Run(() =>
            {
                return new Dictionary<string, string>();
            });
        }

        public Task<Dictionary<string, string>> GetUserGroups(string objectId)
        {
            return Task.Run(() =>
            {
                return new Dictionary<string, string>();
            });
        }

        public Task<byte[]> GetUserProfilePicture(string objectId)
        {
            return Task.Run(() =>
            {
                return new byte[] { };
            });
        }

        public Task<Dictionary<string, string>> OnPremisesExtensionAttributes(string objectId)
        {
            return Task.Run(() =>
            {
                return new Dictionary<string, string>();
            });
        }

        /// <summary>
        /// Passes straight through to QueryGroupsAsync, which runs synchronously despite its name.
        /// </summary>
        public QueryResult QueryGroups(string resourceSet, string? nextLink, ICollection<string>? objectClassList, ICollection<string>? propertyList)
        {
            return QueryGroupsAsync(resourceSet, nextLink, objectClassList, propertyList);
        }

        /// <summary>
        /// Task.Run moves the async work onto the thread pool before Wait blocks, so its awaits do
        /// not need to resume on the caller's context. The null-forgiving return relies on Wait
        /// having completed; a failure surfaces from Wait instead of as a null.
        /// </summary>
        public QueryResult QueryUsers(string? resourceSet, string? nextLink, ICollection<string>? objectClassList, ICollection<string>? propertyList)
        {
            QueryResult? qUsers = null;
            Task.Run(async () =>
            {
                qUsers = await QueryUsersAsync(resourceSet, nextLink, objectClassList, propertyList);
            }).Wait();
            return qUsers!;
        }

        #region Private functions

        private QueryResult QueryGroupsAsync(string? resourceSet, string? nextLink, ICollection<string>? objectClassList, ICollection<string>? propertyList)
        {
            // The connection's GetGroupsAsync creates and returns an empty list, so this result
            // always reports zero groups.
            List<Dictionary<string, string>> groups = _spConnection.GetGroupsAsync();
            return new QueryResult(JArray.FromObject(groups), false, string.Empty, groups.Count);
        }

        /// <summary>
        /// None of the parameters reach the connection. It pages through the search results itself,
        /// 200 rows per request, loads every profile, skips null ones, maps fields and fills
        /// ObjectType, OdataType and UserType defaults when missing. All users come back at once,
        /// so the result has an empty next link and its count equals the number of mapped profiles.
        /// </summary>
        private async Task<QueryResult> QueryUsersAsync(string? resourceSet, string? nextLink, ICollection<string>? objectClassList, ICollection<string>? propertyList)
        {
            // Get result from sharepoint user profile connection
            List<Dictionary<string, string>> users = await _spConnection.GetUsersAsync();

            // Return users results
            return new QueryResult(JArray.FromObject(users), false, string.Empty, users.Count);
        }
#pragma warning restore CA1822
#pragma warning restore CA1849
        #endregion
        #endregion
    }
}
