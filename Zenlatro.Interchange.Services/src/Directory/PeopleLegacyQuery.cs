/*
 * Serves people-directory queries (users, groups, group membership, personas, facets and paging)
 * from Azure Table storage instead of a search index. Full user and group lists are loaded once
 * into the shared PeopleData holder by Users() and Groups(). After that, they are filtered in
 * memory with LinqKit predicates built by PeopleUtility. Targeted lookups go through the two
 * QueryTableField overloads, which page through a table with continuation tokens and cache their
 * string results under keys prefixed "zenlatro:psv2:legacyquery:". ResetData clears those cache
 * entries and forces both lists to reload. Work run on thread-pool threads via Task.Run first
 * calls SetHttpContext, so code that reads HttpContext.Current still sees the request's context.
 */
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using LinqKit;
using Microsoft.Azure.Cosmos.Table;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using OfficeDevPnP.Core.Enums;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace Zenlatro.Interchange.Services.Directory
{
    public class PeopleLegacyQuery : IPeopleQuery
    {
        /// <summary>
        /// The four table references are static, so every instance shares them; the static
        /// constructor resolves them once per application domain.
        /// </summary>
        private static readonly CloudTable UserGroupsTable;
        private static readonly CloudTable UsersTable;
        private static readonly CloudTable GroupsTable;
        private static readonly CloudTable PersonaTable;
        /// <summary>
        /// Holds the configured table names; QueryTableField also compares table.Name against its
        /// Persona name to decide whether to remap objectid.
        /// </summary>
        private static readonly PeopleDataEntity peopleDataEntity;
        /// <summary>
        /// Shared in-memory snapshot of users and groups; Users() and Groups() fill it and every
        /// instance reads it, so a reload by one instance is seen by all.
        /// </summary>
        private static readonly PeopleOfflineData PeopleData;
        /// <summary>
        /// Captured when the instance is constructed, normally on the request thread, so
        /// SetHttpContext can put it back on worker threads where HttpContext.Current is null.
        /// </summary>
        private HttpContext ThreadContext = HttpContext.Current;
        /// <summary>
        /// Lock objects for the double-checked reloads in Users() and Groups(); they are separate
        /// so a user reload does not wait on a group reload.
        /// </summary>
        private readonly object _userObject = new object();
        private readonly object _groupObject = new object();

        /// <summary>
        /// Runs once before first use: reads the table names, builds one table client from the
        /// remote storage connection string and creates any missing table. If any step throws, the
        /// type fails to initialize and every later use of the class throws
        /// TypeInitializationException.
        /// </summary>
        static PeopleLegacyQuery()
        {
            peopleDataEntity = AppSettings.GetPeopleDataEntity();
            PeopleData = new PeopleOfflineData();
            CloudTableClient cloudTableClient = CloudStorageAccount.Parse(AppSettings.RemoteStorageConnection).CreateCloudTableClient();

            UserGroupsTable = cloudTableClient.GetTableReference(peopleDataEntity.UserGroups);
            UserGroupsTable.CreateIfNotExists();

            UsersTable = cloudTableClient.GetTableReference(peopleDataEntity.Users);
            UsersTable.CreateIfNotExists();

            GroupsTable = cloudTableClient.GetTableReference(peopleDataEntity.Groups);
            GroupsTable.CreateIfNotExists();

            PersonaTable = cloudTableClient.GetTableReference(peopleDataEntity.Persona);
            PersonaTable.CreateIfNotExists();
        }

        /// <summary>
        /// Returns the first user whose objectId, or else userPrincipalName, equals the given
        /// value, with every property key lower-cased; an unmatched value yields an empty
        /// dictionary.
        /// </summary>
        public async Task<Dictionary<string, object>> GetUserPropertiesAsync(string objectId, string properties)
        {
            var result = new Dictionary<string, object>();
            // Loaded on the calling thread before Task.Run, so the first load or a reload happens
            // with the request context still in place.
            var users = Users();

            await Task.Run(() =>
            {
                SetHttpContext();

                // prepare the filter
                var filter = PredicateBuilder.New<IPeopleDirectoryQueryable>(x => true);
                var values = new List<string> { objectId };

                // A value that parses as a GUID, such as "0f8fad5b-d9cb-469f-a165-70867728950e",
                // is matched against objectId; anything else, such as a sign-in name, is matched
                // against userPrincipalName.
                Guid guid;

                // see if objectid is valid guid (meaning that is an object id and not UPN)
                filter = Guid.TryParse(objectId, out guid) ? filter.And(PeopleUtility.FilterPeopleDirectoryObjects("objectId", values, PeopleUtility.GetFilterOperator("equals"))) : filter.And(PeopleUtility.FilterPeopleDirectoryObjects("userPrincipalName", values, PeopleUtility.GetFilterOperator("equals")));

                // Reassigns the local variable only; the shared list in PeopleData is not changed
                // by the filtering.
                users = users.Where(filter).ToList();

                if (users.Count > 0)
                {
                    var user = users[0];
                    foreach (var pair in user.Properties)
                    {
                        // Keys are lower-cased before Add, so two properties whose names differ
                        // only by case would make Add throw, and the exception surfaces through
                        // the await.
                        result.Add(pair.Key.ToLower(), pair.Value);
                    }
                }
            });

            return result;
        }

        /// <summary>
        /// Filters the cached user list with the JSON filters, orders it, and cuts out one page.
        /// pageNumber is 1-based: pageSize 10 and pageNumber 3 skips 20 users and takes the next
        /// 10.
        /// </summary>
        public async Task<PeopleDirectoryUserQueryResult> GetUsersAsync(JObject filters, int pageSize, int pageNumber, string orderBy, bool sortAsc = true)
        {
            var result = new PeopleDirectoryUserQueryResult();
            var users = Users();

            await Task.Run(() =>
            {
                SetHttpContext();

                // With no filters object, or a filters object whose Filters list is null, every
                // cached user goes on to ordering and paging.
                if (filters != null)
                {
                    var filterObjects = JsonConvert.DeserializeObject<PeopleDirectoryQueryFilters>(filters.ToString());

                    if (filterObjects.Filters != null)
                    {
                        // A compounded expression combines each individual expression represeinting one property query filter with respective logical operator.
                        // Apply the 'And' logical operator by initializing the compounded expression to true.
                        var predicateCompoundedExpression = PredicateBuilder.New<IPeopleDirectoryQueryable>(x => true); // for 'AND'

                        // Each filter entry is ANDed onto the compound predicate, so a user must
                        // pass all of them. For example, a department filter plus an "__akquery__"
                        // filter keeps only users in that department who also match the free-text
                        // values on some property.
                        foreach (var queryFilter in filterObjects.Filters)
                        {
                            if (queryFilter.Property == "__akquery__") // verify if it is a akquery type
                            {
                                // The free-text predicate starts as false so that Or-ing in one
                                // test per property keeps a user when any single property matches.
                                var akqueryExpression = PredicateBuilder.New<IPeopleDirectoryQueryable>(x => false); // for 'OR'

                                // The set of searchable properties is taken from the property keys
                                // of the first cached user, minus the fields excluded in settings,
                                // so this path needs at least one user in the list.
                                foreach (var propertyName in GetSearchProperties(users[0]))
                                {
                                    // ExpressionStarter.Or updates the starter in place, which is
                                    // why the return value is not reassigned here.
                                    akqueryExpression.Or(PeopleUtility.FilterPeopleDirectoryObjects(
                                        propertyName,
                                        queryFilter.Values,
                                        PeopleUtility.GetFilterOperator(queryFilter.Operator)
                                    ));
                                }

                                predicateCompoundedExpression.And(akqueryExpression);
                                Zenlatro.Logging.TraceEvents.Log.Debug("PeopleLegacyQuery => GetUsersAsync() => akquery");
                            }
                            else
                            {
                                predicateCompoundedExpression.And(PeopleUtility.FilterPeopleDirectoryObjects(
                                    queryFilter.Property,
                                    queryFilter.Values,
                                    PeopleUtility.GetFilterOperator(queryFilter.Operator)
                                ));
                            }
                        }
                        users = users.Where(predicateCompoundedExpression).ToList();
                    }
                }

                // Ordering runs on the filtered list before Skip and Take, so each page is a slice
                // of the whole sorted result and not of one storage segment.
                var usersPage = PeopleUtility.OrderPeopleDirectoryResults(
                    users.ConvertAll(user => user as IPeopleDirectoryQueryable),
                    orderBy,
                    sortAsc
                ).Skip(pageSize * (pageNumber - 1)).Take(pageSize).ToList();

                result.CurrentPage = pageNumber;
                // Compares the filtered count with the end of the requested page: 25 users with
                // pageSize 10 gives IsLastPage true for page 3 (25 < 30) and false for page 2 (25
                // < 20 is false).
                result.IsLastPage = users.Count < pageNumber * pageSize;
                result.TotalCount = users.Count;
                result.Users = usersPage;
            });

            return result;
        }

        /// <summary>
        /// Looks up group values for one member row in the UserGroups table. All three arguments
        /// must be non-empty, otherwise ArgumentNullException is thrown before any storage call.
        /// </summary>
        public async Task<List<string>> GetGroupsAsync(string emailFieldName, string emailFieldValue, string groupsFieldName)
        {
            if (string.IsNullOrEmpty(emailFieldName))
            {
                throw new ArgumentNullException(nameof(emailFieldName));
            }

            if (string.IsNullOrEmpty(emailFieldValue))
            {
                throw new ArgumentNullException(nameof(emailFieldValue));
            }

            if (string.IsNullOrEmpty(groupsFieldName))
            {
                throw new ArgumentNullException(nameof(groupsFieldName));
            }

            // Callers may ask for "memberOf"; in this table the group name column is used in its
            // place.
            if (groupsFieldName.ToLower() == "memberof")
                groupsFieldName = "groupName";

            // An objectId lookup is rewritten to the table's userId column. QueryTableField would
            // also apply this mapping for any table other than Persona.
            if (emailFieldName.ToLower() == "objectid")
            {
                emailFieldName = "userId";
                Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => GetGroupsAsync() => transformed emailFieldName (objectId) => (userId)");
            }

            var groups = await QueryTableField(UserGroupsTable, emailFieldName, emailFieldValue, groupsFieldName);
            Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery.GetGroupsAsync Task.Run:SetHttpContext");
            return groups;
        }

        /// <summary>
        /// Builds, for each comma-separated facet name taken in alphabetical order, the distinct
        /// non-empty values that users hold for it, also sorted alphabetically.
        /// </summary>
        public async Task<Dictionary<string, List<string>>> GetFacetsAsync(string facetNames)
        {
            var facets = new Dictionary<string, List<string>>();
            var users = Users();

            await Task.Run(() =>
            {
                SetHttpContext();
                // Any exception is logged and swallowed, so the caller gets whatever facets were
                // added before it. For example, "title,title" adds "title" once, then the second
                // Add throws and only the first entry is returned; a null facetNames returns an
                // empty dictionary.
                try
                {
                    foreach (var facet in facetNames.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(f => f))
                    {
                        facets.Add(facet, users.Where(user => !string.IsNullOrEmpty(user.GetValueForProperty(facet))).Select(user => user.GetValueForProperty(facet)).Distinct().OrderBy(fv => fv).ToList());
                    }
                }
                catch (Exception e)
                {
                    Zenlatro.Logging.TraceEvents.Log.Error(e);
                }
            });

            return facets;
        }

        /// <summary>
        /// Returns the cached users whose objectid appears in the comma-separated list and whose
        /// assignedlicenses value is longer than two characters, so a value such as "[]" does not
        /// count.
        /// </summary>
        public async Task<List<PeopleDirectoryUser>> CheckAssignedLicensesAsync(string userIds)
        {
            var aadUserList = new List<PeopleDirectoryUser>();
            var users = Users();

            await Task.Run(() =>
            {
                SetHttpContext();
                var selectedUsers = userIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                // Matching uses string equality on each id, so ids in the list must be written
                // exactly as stored, and empty entries from doubled commas are dropped by the
                // split.
                aadUserList = users.Where(u => selectedUsers.Contains(u.GetValueForProperty("objectid")) && u.GetValueForProperty("assignedlicenses").Length > 2).ToList();
            });

            return aadUserList;
        }

        /// <summary>
        /// Filters, restricts by visibility, drops deleted workspaces and pages the cached group
        /// list. The result is pre-filled as an empty last page, but every path that returns
        /// overwrites those values.
        /// </summary>
        public async Task<PeopleDirectoryGroupQueryResult> GetWorkspacesAsync(JObject filters, int pageSize, int pageNumber, string orderBy, bool sortAsc, bool includePrivate)
        {
            var result = new PeopleDirectoryGroupQueryResult
            {
                CurrentPage = pageNumber,
                IsLastPage = true,
                TotalCount = 0,
                Groups = new List<IPeopleDirectoryQueryable>()
            };

            var aadGroupList = Groups();

            // Groups in storage carry their creation time as creationdate, so a sort key given as
            // createddatetime:datetime is renamed before ordering.
            if (orderBy.ToLower() == "createddatetime:datetime")
            {
                orderBy = "creationdate:datetime";
            }

            if (filters != null)
            {
                var filterObjects = JsonConvert.DeserializeObject<GroupRule>(filters.ToString());
                // The starting value depends on the rule's operator: "and" starts from true so
                // each AND-ed clause narrows the result; any other operator keeps LinqKit's
                // default starter, which Or-ed clauses build on.
                ExpressionStarter<IPeopleDirectoryQueryable> predicate = PredicateBuilder.New<IPeopleDirectoryQueryable>();

                if (filterObjects.op.ToLower().Equals("and"))
                    predicate = PredicateBuilder.New<IPeopleDirectoryQueryable>(x => true);

                //Build the filter expression and use in the query
                predicate = PeopleUtility.BuildFilterExpression(predicate,
                    filterObjects, aadGroupList.ConvertAll(group => group as IPeopleDirectoryQueryable));

                // Applying the predicate replaces the local list; the shared PeopleData.Groups is
                // not changed.
                aadGroupList = aadGroupList.Where<PeopleDirectoryGroup>(predicate).ToList<PeopleDirectoryGroup>();
            }

            // filter by search visibility
            if (!includePrivate)
                aadGroupList = aadGroupList.Where(g => g.GetValueForProperty("visibility").Equals("public", StringComparison.CurrentCultureIgnoreCase)).ToList();
            else
                aadGroupList = aadGroupList.Where(g => g.GetValueForProperty("visibility").Equals("public", StringComparison.CurrentCultureIgnoreCase) || g.GetValueForProperty("visibility").Equals("private", StringComparison.CurrentCultureIgnoreCase)).ToList();

            // Deleted workspaces are removed before counting and paging, so TotalCount and
            // IsLastPage reflect only groups that can be shown.
            aadGroupList = await PeopleUtility.ExcludeDeletedWorkspaces(aadGroupList);

            // GetTypedValueForProperty supplies the sort key, so a suffix such as ":datetime" in
            // orderBy sorts as a date rather than as text.
            var groupsPage = sortAsc
                ? aadGroupList.OrderBy(g => g.GetTypedValueForProperty(orderBy)).Skip(pageSize * (pageNumber - 1)).Take(pageSize).ToList()
                : aadGroupList.OrderByDescending(g => g.GetTypedValueForProperty(orderBy)).Skip(pageSize * (pageNumber - 1)).Take(pageSize).ToList();

            result.CurrentPage = pageNumber;
            result.Groups = groupsPage.ConvertAll(group => group as IPeopleDirectoryQueryable);
            result.IsLastPage = aadGroupList.Count < pageNumber * pageSize;
            result.TotalCount = aadGroupList.Count;

            return result;
        }

        /// <summary>
        /// Pages the workspaces the given user belongs to. The user must exist in the cached user
        /// list, matched without regard to case on upnFieldName, and their group ids come from the
        /// UserGroups table.
        /// </summary>
        public async Task<PeopleDirectoryGroupQueryResult> GetMyWorkspacesAsync(JObject filters, string upnFieldName, string upnValue, int pageSize, int pageNumber, string orderBy, bool includePrivate)
        {
            if (upnFieldName.ToLower() == "objectid")
            {
                upnFieldName = "objectid";
                Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => GetMyWorkspacesAsync() => transformed upnFieldName (objectId) => (objectid)");
            }

            var result = new PeopleDirectoryGroupQueryResult
            {
                CurrentPage = pageNumber,
                IsLastPage = true,
                TotalCount = 0,
                Groups = new List<IPeopleDirectoryQueryable>()
            };

            Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => GetMyWorkspacesAsync() => Querying for {upnFieldName}  == {upnValue}");
            var me = Users().FirstOrDefault(user => user.GetValueForProperty(upnFieldName).ToLower().Equals(upnValue.ToLower()));
            Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => GetMyWorkspacesAsync() => (me == null) => {me == null}");
            // An unknown user gets the pre-filled empty result: page pageNumber, IsLastPage true,
            // TotalCount 0 and no groups.
            if (me == null) return result;

            // An objectid value is looked up in the userId column; any other field name is treated
            // as a mail value and looked up in the mail column, whatever name was passed.
            var groupIds = (upnFieldName.ToLower() == "objectid") ? await QueryTableField(UserGroupsTable, "userId", upnValue, "groupId") : await QueryTableField(UserGroupsTable, "mail", upnValue, "groupId");

            Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => GetMyWorkspacesAsync() => groupIds.count == {groupIds?.Count}");

            var aadGroupList = new List<PeopleDirectoryGroup>();

            // Each group id is matched with Contains, a substring test on the objectid text, and
            // the matches for every id are appended in turn.
            foreach (var groupId in groupIds)
            {
                aadGroupList.AddRange(Groups().Where(p => p.Properties["objectid"].Contains(groupId)));
            }

            Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => GetMyWorkspacesAsync() => aadGroupList.count == {aadGroupList?.Count}");
            Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => GetMyWorkspacesAsync() => (filters != null) == {filters != null}");
            if (filters != null)
            {
                // Built the same way as in GetWorkspacesAsync, with the full group list passed to
                // BuildFilterExpression, and then applied only to this user's groups.
                var filterObjects = JsonConvert.DeserializeObject<GroupRule>(filters.ToString());
                Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => GetMyWorkspacesAsync() => filters == {filters}");
                ExpressionStarter<IPeopleDirectoryQueryable> predicate = PredicateBuilder.New<IPeopleDirectoryQueryable>();

                if (filterObjects.op.ToLower().Equals("and"))
                    predicate = PredicateBuilder.New<IPeopleDirectoryQueryable>(x => true);

                //Build the filter expression and use in the query
                predicate = PeopleUtility.BuildFilterExpression(predicate,
                    filterObjects, Groups().ConvertAll(group => group as IPeopleDirectoryQueryable));

                aadGroupList = aadGroupList.Where<PeopleDirectoryGroup>(predicate).ToList<PeopleDirectoryGroup>();
            }

            Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => GetMyWorkspacesAsync() => includePrivate == {includePrivate}");
            // filter by search visibility
            if (!includePrivate)
                aadGroupList = aadGroupList.Where(g => g.GetValueForProperty("visibility").Equals("public", StringComparison.CurrentCultureIgnoreCase)).ToList();
            else
                aadGroupList = aadGroupList.Where(g => g.GetValueForProperty("visibility").Equals("public", StringComparison.CurrentCultureIgnoreCase) || g.GetValueForProperty("visibility").Equals("private", StringComparison.CurrentCultureIgnoreCase)).ToList();

            aadGroupList = await PeopleUtility.ExcludeDeletedWorkspaces(aadGroupList);

            // This listing has no sort-direction parameter and is always sorted ascending by the
            // typed value of orderBy; paging follows the same 1-based rule as the other listings.
            var groupsPage = aadGroupList.OrderBy(g => g.GetTypedValueForProperty(orderBy)).Skip(pageSize * (pageNumber - 1)).Take(pageSize).ToList();

            result.CurrentPage = pageNumber;
            result.Groups = groupsPage.ConvertAll(group => group as IPeopleDirectoryQueryable);
            result.IsLastPage = aadGroupList.Count < pageNumber * pageSize;
            result.TotalCount = aadGroupList.Count;

            Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => GetMyWorkspacesAsync() => result.CurrentPage == {result.CurrentPage}");
            Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => GetMyWorkspacesAsync() => result.Groups == {result.Groups?.Count}");
            Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => GetMyWorkspacesAsync() => result.IsLastPage == {result.IsLastPage}");
            Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => GetMyWorkspacesAsync() => result.TotalCount == {result.TotalCount}");

            return result;
        }

        /// <summary>
        /// Collects each distinct non-empty Department value from the cached users, in the order
        /// first seen, without sorting.
        /// </summary>
        public async Task<List<string>> GetDepartmentsAsync()
        {
            var departments = new List<string>();
            var users = Users();

            await Task.Run(() =>
            {
                SetHttpContext();
                departments = users.Where(user => !string.IsNullOrEmpty(user.GetValueForProperty("Department"))).Select(user => user.GetValueForProperty("Department")).Distinct().ToList();
            });

            return departments;
        }

        /// <summary>
        /// Reads persona names for a user on a site from the Persona table, filtering on both
        /// objectId and siteid with AND.
        /// </summary>
        public async Task<List<string>> GetUserPersonas(string userId, string siteId = null)
        {
            var userPersonaFilters = new Dictionary<string, string>
            {
                { "objectId", userId },
                { "siteid", siteId }
            };
            // Because the table is Persona, QueryTableField keeps the objectId column name as
            // given instead of mapping it to userId.
            return await QueryTableField(PersonaTable, userPersonaFilters, "personaname");
        }

        /// <summary>
        /// An empty filter name makes QueryTableField read the whole Users table, selecting only
        /// returnField; duplicates are then removed here, after the cached list is fetched.
        /// </summary>
        public async Task<List<string>> SelectUserFieldDistinct(string returnField)
        {
            var response = await QueryTableField(UsersTable, "", "", returnField);
            return response.Distinct().ToList();
        }

        /// <summary>
        /// Clears the table query caches, then forces both in-memory lists to reload from storage,
        /// so the next reads see current data.
        /// </summary>
        public void ResetData()
        {
            // before resetting data, remove all legacyquery: caches
            AppManager.Caching.RemoveAll(new[] { "zenlatro:psv2:legacyquery:" });

            // force bypasses the early return in Users() and Groups() and replaces PeopleData's
            // lists under their locks.
            Users(true);
            Groups(true);
        }

        /// <summary>
        /// This table-backed implementation has no search settings to check, so the call always
        /// throws.
        /// </summary>
        public void ValidateSearchSettings()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Delegates to PeopleUtility on a worker thread after restoring the request context.
        /// </summary>
        public async Task<List<string>> GetDeletedWorkspaceBookmarks()
        {
            return await Task.Run(() =>
            {
                SetHttpContext();
                return PeopleUtility.GetDeletedWorkspaceBookmarks();
            });
        }

        /// <summary>
        /// Same pattern as GetDeletedWorkspaceBookmarks, passing the workspace id through and
        /// returning the helper's success flag.
        /// </summary>
        public async Task<bool> SetDeleteWorkspaceBookmark(string workspaceId)
        {
            return await Task.Run(() =>
            {
                SetHttpContext();
                return PeopleUtility.SetDeleteWorkspaceBookmark(workspaceId);
            });
        }

        /// <summary>
        /// Only fills HttpContext.Current when it is null, so a worker thread that already has a
        /// context keeps it.
        /// </summary>
        private void SetHttpContext()
        {
            HttpContext.Current = HttpContext.Current ?? ThreadContext;
        }

        /// <summary>
        /// Returns one column's values from every row where filterName equals filterValue, or from
        /// every row when filterName is empty, and caches the list. A cached list is used only if
        /// it is non-empty, so lookups that found nothing go back to storage each time.
        /// </summary>
        private static async Task<List<string>> QueryTableField(CloudTable table, string filterName, string filterValue, string returnField)
        {
            // Outside the Persona table, member rows key users by userId, so an objectid filter in
            // any letter case is mapped to it before the key and the query are built.
            if (table.Name != peopleDataEntity.Persona && filterName.Equals("objectid", StringComparison.CurrentCultureIgnoreCase))
            {
                filterName = "userId";
                Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => QueryTableField() => transformed filterName (objectId) => (userId)");
            }

            Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => QueryTableField() => tableName = {table.Name}");
            Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => QueryTableField() => filterName = {filterName}");
            Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => QueryTableField() => filterValue = {filterValue}");
            Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => QueryTableField() => returnField = {returnField}");

            // The key holds the table, the filter name after any objectid mapping, the value and
            // the return field. ResetData clears every key with the "zenlatro:psv2:legacyquery:"
            // prefix.
            var key = $"zenlatro:psv2:legacyquery:{table.Name}:{filterName}:{filterValue}:{returnField}";
            var result = AppManager.Caching.Get<List<string>>(key);

            Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => QueryTableField() => (cached) result != null = {result != null}");
            Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => QueryTableField() => (cached) result.Count = {result?.Count}");

            // Callers receive the list through Clone instead of the cached instance.
            if (result != null && result.Count > 0) return result.Clone() as List<string>;

            result = new List<string>();

            TableQuery<DynamicTableEntity> query;

            // With no filter name, the query has no Where and scans the whole table.
            if (!string.IsNullOrEmpty(filterName))
            {
                var filter = TableQuery.GenerateFilterCondition(filterName, QueryComparisons.Equal, filterValue);
                query = new TableQuery<DynamicTableEntity>().Where(filter);
            }
            else
            {
                query = new TableQuery<DynamicTableEntity>();
            }

            // Only the requested column is fetched from storage, which keeps each segment small.
            query.SelectColumns = new List<string> { returnField };

            TableContinuationToken token = null;

            // Table queries return results in segments; the loop keeps requesting with the
            // returned continuation token until it comes back null, so every matching row is read.
            do
            {
                var queryResult = await table.ExecuteQuerySegmentedAsync(query, token);
                token = queryResult.ContinuationToken;
                List<DynamicTableEntity> entities = queryResult.Results;

                foreach (var entity in entities)
                {
                    // A return field of "*" flattens every property of each row into its own JSON
                    // string "key:value", so one row adds several entries to the list.
                    if (returnField == "*")
                    {
                        foreach (var entityProp in entity.Properties)
                        {
                            // DateTime properties are written from their DateTime value, because
                            // their StringValue would not hold the date.
                            if (entityProp.Value.PropertyType.ToString().Contains("DateTime")) //if we have a date property we need to handle differently
                            {
                                result.Add(JsonConvert.SerializeObject($"{entityProp.Key}:{entityProp.Value.DateTime}"));
                            }
                            else
                            {
                                result.Add(JsonConvert.SerializeObject($"{entityProp.Key}:{entityProp.Value.StringValue}"));
                            }
                        }
                    }
                    else
                    {
                        // Rows whose requested field is missing or empty are skipped, so the result holds
                        // only non-empty values.
                        if (entity.Properties.TryGetValue(returnField, out var fieldProp) && fieldProp != null && !string.IsNullOrEmpty(fieldProp.StringValue))
                            result.Add(entity[returnField].StringValue);
                    }
                }
            } while (token != null);


            Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => QueryTableField() => (uncached) result != null = {result != null}");
            Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => QueryTableField() => (uncached) result.Count = {result?.Count}");

            //add to the cache
            AppManager.Caching.Add(key, result);

            // The freshly built list is stored first and then passed out through Clone, matching
            // the cached path above.
            return result.Clone() as List<string>;
        }

        /// <summary>
        /// Multi-filter variant: every name/value pair in the dictionary is ANDed into one filter,
        /// and the cache key lists each pair in the dictionary's enumeration order.
        /// </summary>
        private static async Task<List<string>> QueryTableField(CloudTable table, Dictionary<string, string> filters, string returnField)
        {
            var filter = string.Empty;
            var cacheKeyTokens = string.Empty;

            foreach (var filterName in filters.Keys)
            {
                var updatedFilterName = filterName;
                // The objectid-to-userId mapping applies to each filter name for tables other than
                // Persona, the same way as in the single-filter overload.
                if (table.Name != peopleDataEntity.Persona && filterName.Equals("objectid", StringComparison.CurrentCultureIgnoreCase))
                {
                    updatedFilterName = "userId";
                    Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => QueryTableField() => transformed filterName (objectId) => (userId)");
                }

                Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => QueryTableField() => tableName = {table.Name}");
                Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => QueryTableField() => filterName = {updatedFilterName}");
                Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => QueryTableField() => filterValue = {filters[filterName]}");
                Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => QueryTableField() => returnField = {returnField}");

                // Tokens start with a colon, so for Persona with objectId 42 and siteid 7 the key
                // becomes "zenlatro:psv2:legacyquery:<table>::objectId:42:siteid:7:personaname".
                cacheKeyTokens = $"{cacheKeyTokens}:{updatedFilterName}:{filters[filterName]}";

                // The first pair becomes the filter on its own; each later pair is wrapped into it
                // with TableOperators.And.
                if (string.IsNullOrEmpty(filter))
                {
                    filter = TableQuery.GenerateFilterCondition(filterName, QueryComparisons.Equal, filters[filterName]);
                }
                else
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition(filterName, QueryComparisons.Equal, filters[filterName]));
                }
            }

            var key = $"zenlatro:psv2:legacyquery:{table.Name}:{cacheKeyTokens}:{returnField}";
            Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => QueryTableField() => (cachekey) = {key}");
            var result = AppManager.Caching.Get<List<string>>(key);

            Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => QueryTableField() => (cached) result != null = {result != null}");
            Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => QueryTableField() => (cached) result.Count = {result?.Count}");

            // As in the other overload, only a non-empty cached list is used, and it is handed out
            // through Clone.
            if (result != null && result.Count > 0) return result.Clone() as List<string>;

            result = new List<string>();

            // An empty dictionary leaves the filter empty, which reads the whole table.
            var query = string.IsNullOrEmpty(filter) ? new TableQuery<DynamicTableEntity>() : new TableQuery<DynamicTableEntity>().Where(filter);
            query.SelectColumns = new List<string> { returnField };

            TableContinuationToken token = null;

            do
            {
                var queryResult = await table.ExecuteQuerySegmentedAsync(query, token);
                token = queryResult.ContinuationToken;
                List<DynamicTableEntity> entities = queryResult.Results;

                foreach (var entity in entities)
                {
                    // Same "*" flattening and column extraction as the single-filter overload, so
                    // both return lists of the same shape.
                    if (returnField == "*")
                    {
                        foreach (var entityProp in entity.Properties)
                        {
                            if (entityProp.Value.PropertyType.ToString().Contains("DateTime")) //if we have a date property we need to handle differently
                            {
                                result.Add(JsonConvert.SerializeObject($"{entityProp.Key}:{entityProp.Value.DateTime}"));
                            }
                            else
                            {
                                result.Add(JsonConvert.SerializeObject($"{entityProp.Key}:{entityProp.Value.StringValue}"));
                            }
                        }
                    }
                    else
                    {
                        if (entity.Properties.TryGetValue(returnField, out var fieldProp) && fieldProp != null && !string.IsNullOrEmpty(fieldProp.StringValue))
                            result.Add(entity[returnField].StringValue);
                    }
                }
            } while (token != null);


            Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => QueryTableField() => (uncached) result != null = {result != null}");
            Zenlatro.Logging.TraceEvents.Log.Debug($"PeopleLegacyQuery => QueryTableField() => (uncached) result.Count = {result?.Count}");

            //add to the cache
            AppManager.Caching.Add(key, result);

            return result.Clone() as List<string>;
        }

        /// <summary>
        /// Lists the user's property keys that may be searched by free text. A key is excluded when
        /// its lower-case name, or the part before its first underscore, is in the comma-separated
        /// exclude setting; excluding "phone" therefore also drops "phone_mobile".
        /// </summary>
        private static List<string> GetSearchProperties(PeopleDirectoryUser user)
        {
            var properties = new List<string>();

            // The setting is lower-cased once here, and each key is lower-cased before comparison,
            // so matching ignores case.
            var searchExcludeProps = AppSettings.AzureSearchExcludeFieldsFromSearch.ToLower();
            var excludeFields = searchExcludeProps.Split(',');

            Zenlatro.Logging.TraceEvents.Log.Debug("Fields excluded from search - " + searchExcludeProps);

            foreach (var pair in user.Properties)
            {
                if (((excludeFields.Length == 0) || (!excludeFields.Contains(pair.Key.ToLower()) && !excludeFields.Contains(pair.Key.ToLower().Split('_')[0]))) || excludeFields.Length == 0)
                {
                    properties.Add(pair.Key);
                }
            }

            return properties;
        }

        /// <summary>
        /// Returns the shared user list, loading it from the Users table when it is empty or when
        /// force is set. The check is repeated inside the lock, so concurrent callers that were
        /// waiting return the list another caller just built instead of reloading it.
        /// </summary>
        private List<PeopleDirectoryUser> Users(bool force = false)
        {
            if (!force && PeopleData.Users != null && PeopleData.Users.Count > 0) return PeopleData.Users;
            lock (_userObject)
            {
                if (!force && PeopleData.Users != null && PeopleData.Users.Count > 0) return PeopleData.Users;
                var users = new List<PeopleDirectoryUser>();
                var query = new TableQuery<DynamicTableEntity>();

                // A per-tenant JSON file keyed by row key supplies values for user properties;
                // missing or empty text is treated as "{}", so no values are filled in.
                var profileText = AppManager.FileService.ReadAllText(peopleDataEntity.Users + "\\" + AppSettings.GetTenantId() + ".json");
                var profileJson = JObject.Parse(string.IsNullOrEmpty(profileText) ? "{}" : profileText);

                TableContinuationToken token = null;

                do
                {
                    var queryResult = UsersTable.ExecuteQuerySegmented(query, token);
                    token = queryResult.ContinuationToken;
                    List<DynamicTableEntity> entities = queryResult.Results;

                    foreach (var entity in entities)
                    {
                        // A file value is used only for a property the row already has and whose
                        // stored string is empty, so stored non-empty values always win and no new
                        // properties are added.
                        if (profileJson.ContainsKey(entity.RowKey))
                        {
                            var props = JObject.Parse(profileJson[entity.RowKey].ToString());
                            foreach (var prop in props)
                            {
                                if (entity.Properties.ContainsKey(prop.Key) && string.IsNullOrEmpty(entity.Properties[prop.Key].StringValue))
                                    entity.Properties[prop.Key] = new EntityProperty(prop.Value.ToString());
                            }
                        }
                        // Each row becomes a user built from its properties as name/string pairs.
                        users.Add(new PeopleDirectoryUser(entity.Properties.Select(property => new KeyValuePair<string, string>(property.Key, property.Value.StringValue)).ToArray()));
                    }
                } while (token != null);

                // The new list replaces the old one in a single assignment, so readers see either
                // the previous list or the complete new one.
                PeopleData.Users = users;
                PeopleData.UsersLastUpdated = DateTime.Now;
            }
            return PeopleData.Users;
        }

        /// <summary>
        /// Same lazy, double-checked load as Users(), for the Groups table, with no per-tenant file
        /// step.
        /// </summary>
        private List<PeopleDirectoryGroup> Groups(bool force = false)
        {
            if (!force && PeopleData.Groups != null && PeopleData.Groups.Count > 0) return PeopleData.Groups;
            lock (_groupObject)
            {
                if (!force && PeopleData.Groups != null && PeopleData.Groups.Count > 0) return PeopleData.Groups;
                var groups = new List<PeopleDirectoryGroup>();
                var query = new TableQuery<DynamicTableEntity>();
                TableContinuationToken token = null;

                do
                {
                    var queryResult = GroupsTable.ExecuteQuerySegmented(query, token);
                    token = queryResult.ContinuationToken;
                    List<DynamicTableEntity> entities = queryResult.Results;

                    foreach (var entity in entities)
                    {
                        // DateTime properties are turned into text through DateTime.ToString,
                        // because StringValue would not hold the date; this text is what later
                        // date sorting and filtering parse.
                        groups.Add(new PeopleDirectoryGroup(entity.Properties.Select(property => new KeyValuePair<string, string>(property.Key, property.Value.PropertyType.ToString() == "DateTime" ? property.Value.DateTime.ToString() : property.Value.StringValue)).ToArray()));
                    }
                } while (token != null);

                PeopleData.Groups = groups;
                PeopleData.GroupsLastUpdated = DateTime.Now;
            }
            return PeopleData.Groups;
        }

        /// <summary>
        /// Routes a "name:value" search to the table whose configured name equals indexName,
        /// ignoring case; any other index name falls back to the Users table.
        /// </summary>
        public async Task<List<string>> CustomSearch(string indexName, string searchValue, string selectField, Paging paging)
        {
            // Only the first two colon-separated parts are used, so a value that itself contains a
            // colon is cut at that colon; a searchValue without any colon makes filterData[1]
            // throw IndexOutOfRangeException.
            var filterData = searchValue.Split(':');

            if (indexName.Equals(peopleDataEntity.UserGroups, StringComparison.CurrentCultureIgnoreCase))
            {
                return await QueryTableField(UserGroupsTable, filterData[0], filterData[1], selectField);
            }
            if (indexName.Equals(peopleDataEntity.Users, StringComparison.CurrentCultureIgnoreCase))
            {
                return await QueryTableField(UsersTable, filterData[0], filterData[1], selectField);
            }
            if (indexName.Equals(peopleDataEntity.Groups, StringComparison.CurrentCultureIgnoreCase))
            {
                return await QueryTableField(GroupsTable, filterData[0], filterData[1], selectField);
            }
            if (indexName.Equals(peopleDataEntity.Persona, StringComparison.CurrentCultureIgnoreCase))
            {
                return await QueryTableField(PersonaTable, filterData[0], filterData[1], selectField);
            }

            //default to users search
            return await QueryTableField(UsersTable, filterData[0], filterData[1], selectField);
        }
    }
}
