using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Query;
using Microsoft.SharePoint.Client.UserProfiles;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.Sharepoint
{
    /// <summary>
    /// Wraps one authenticated SharePoint client context built from the sync request's external
    /// connection settings, and reads user profiles through the search service and the user profile
    /// service.
    /// </summary>
    public class SharepointConnection
    {
        private readonly SyncRequest _configuration;
        private readonly ClientContext _context;

        public SharepointConnection(SyncRequest syncRequest)
        {
            // A null request is rejected up front, because every later step reads endpoint,
            // credentials and fetch options from it.
            _configuration = syncRequest ?? throw new ArgumentNullException(nameof(syncRequest));
            try
            {
                // Set Sharepoint context
                _context = new ClientContext(_configuration.StorageConfiguration.ExternalConnection.EndpointUrl)
                {
                    Credentials = new NetworkCredential(_configuration.StorageConfiguration.ExternalConnection.Username, _configuration.StorageConfiguration.ExternalConnection.Password, _configuration.StorageConfiguration.ExternalConnection.Domain)
                };

                // Connect and check Host endpoint and credentials
                Web web = _context.Web;
                // Loading the web and executing at once makes a bad endpoint or bad credentials
                // fail here, in the constructor, rather than on the first query.
                _context.Load(web);
                // The constructor cannot await, so the round trip runs on a pool thread and blocks
                // until it finishes; any failure arrives wrapped and is caught below.
                Task.Run(async () =>
                {
                    await _context.ExecuteQueryAsync();
                }).Wait();

                // If Sharepoint Resource Id is not set; set to default Sharepoint Resource Id
                if (string.IsNullOrEmpty(_configuration.StorageConfiguration.ExternalConnection.SharepointResourceId))
                {
                    // Search needs a result source id, so an empty setting is replaced with a
                    // fixed default. The value is written back into the shared configuration
                    // object.
                    _configuration.StorageConfiguration.ExternalConnection.SharepointResourceId = "b09a7990-05ea-4af9-81ef-edfab16c4e31";
                }
            }
            catch (Exception ex)
            {
                ConsoleLogger.ShowError($"Exception:Type-{ex.GetType()} - {ex}");
                // The original exception is only logged. Callers receive a generic message without
                // the inner exception.
                throw new Exception("Please provide Valid Sharepoint Endpoint and Credentials to continue.");
            }
        }

        #region Public
#pragma warning disable CA1849
        // Method to fetch user profiles
        internal async Task<List<Dictionary<string, string>>> GetUsersAsync()
        {
            // List to return user results
            var result = new List<Dictionary<string, string>>();

            // Profile requests are only queued during paging. A single ExecuteQueryAsync after the
            // loop fills all of them.
            List<PersonProperties> userProfilesResult = [];
            int startRow = 0;
            int totalUsersProcessed = 0;

            // Loop to fetch user profiles in batch of 200 users based on startRow variable
            do
            {
                // Construct a Sharepoint SearchQuery with User prifile Admin read cross tenant resources scope 
                KeywordQuery keywordQuery = new(_context)
                {
                    QueryText = "*",
                    RowsPerPage = 200,
                    RowLimit = 200,
                    EnableSorting = true,
                    TrimDuplicates = _configuration.FetchOptions.TrimDuplicates,
                    StartRow = startRow,
                    SourceId = Guid.Parse(_configuration.StorageConfiguration.ExternalConnection.SharepointResourceId)
                };

                // Get user profiles matching query
                var userProfileQuery = new SearchExecutor(_context).ExecuteQuery(keywordQuery);

                // Execute query
                _context.ExecuteQueryAsync().Wait();
                // Only the first result table is read; it is expected to hold the relevant people
                // rows.
                Microsoft.SharePoint.Client.Search.Query.ResultTable? results = userProfileQuery.Value[0];

                // get total number of users
                totalUsersProcessed += results.RowCount;
                // The log shows the running total, the size of this page, and the totals with and
                // without duplicates.
                ConsoleLogger.ShowInfo($"User profile(s) queued for processing : {totalUsersProcessed} ({results.RowCount}) / {results.TotalRows} ({results.TotalRowsIncludingDuplicates})");

                // Setup conditon for seraching user.search will not return an error if not setteup
                startRow = results.TotalRows > (startRow + results.RowCount) ? startRow + results.RowCount : -1;

                // Loop over results to fetch user properties and add to result
                foreach (var item in results.ResultRows)
                {
                    // Instantiate the PeopleManager object.
                    var peopleManager = new PeopleManager(this._context);

                    // Get properties of the user
                    var userProfile = peopleManager.GetPropertiesFor(item["AccountName"].ToString());

                    // Load User property
                    _context.Load(userProfile);

                    // This object stays unfilled until the batched execute after the loop. Reading
                    // its properties before then would fail.
                    userProfilesResult.Add(userProfile);
                }

            } while (startRow > 0);

            // One round trip loads every queued profile. For example, 450 search hits give three
            // pages (200, 200, 50) and then 450 profile loads in this single call.
            await this._context.ExecuteQueryAsync();

            // Loop over user profiles and add to result
            foreach (var item in userProfilesResult)
            {
                // Check if profile is not null
                if (item.ServerObjectIsNull.Value)
                {
                    // An account with no profile on the server comes back as a null server object,
                    // and it is skipped rather than mapped.
                    continue;
                }

                // Get user properties and field mapping
                var properties = Utility.FieldMapping(
                                    Utility.FilterData(GetProperties(item.UserProfileProperties),
                                        _configuration.TenantConfiguration.FetchProperties.UserProperties.Length > 0 ? _configuration.TenantConfiguration.FetchPropertyList.UserProperties : []),
                                    _configuration.SyncFields.UserSyncFields,
                                    _configuration.SyncFields.SyncFieldPrefix,
                                    _configuration.SyncFields.SyncFieldPrefixExcludes, _configuration.StorageConfiguration.Fields);

                // The default type values are added only when field mapping did not already
                // produce the key, so mapped source values win.
                if (!properties.ContainsKey(_configuration.StorageConfiguration.Fields.ObjectType))
                {
                    properties.Add(_configuration.StorageConfiguration.Fields.ObjectType, "User");
                }

                if (!properties.ContainsKey(_configuration.StorageConfiguration.Fields.OdataType))
                {
                    properties.Add(_configuration.StorageConfiguration.Fields.OdataType, "Microsoft.DirectoryServices.User");
                }

                if (!properties.ContainsKey(_configuration.StorageConfiguration.Fields.UserType))
                {
                    properties.Add(_configuration.StorageConfiguration.Fields.UserType, "Member");
                }

                result.Add(properties);
            }

            // The list keeps the order of the search results, minus any skipped null profiles.
            return result;
        }

        // Method to get group result; Sharepoint does not have a out of the box groups.
        internal List<Dictionary<string, string>> GetGroupsAsync()
        {
            // No groups are read from this source, so callers always get an empty list.
            var result = new List<Dictionary<string, string>>();


            return result;
        }
        #endregion

        #region Private
        // Method to get property as a dictionary;
        private Dictionary<string, string>? GetProperties(IDictionary<string, string> properties)
        {
            // Keys pass through GeneratePropertyKey, so two source keys that generate the same key
            // make Add throw.
            Dictionary<string, string> results = new();
            try
            {
                foreach (var item in properties)
                {
                    results.Add(Utility.GeneratePropertyKey(item.Key), item.Value);
                }
            }
            catch (Exception ex)
            {
                ConsoleLogger.ShowError($"Exception:Type-{ex.GetType()} - {ex}");
                // On any failure the whole profile's properties become null instead of a partial
                // set.
                return null;
            }

            return results;
        }
        #endregion
#pragma warning restore CA1849
    }
}
