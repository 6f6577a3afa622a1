/*
 * Answers people-directory queries for users, groups, workspaces, facets and personas by reading
 * JSON array files from a temp upload folder. The static constructor fixes the four table file
 * paths once. Users and Groups load the users and groups files into a shared static
 * PeopleOfflineData store on first use or when forced, and most public methods filter those
 * in-memory lists with LinqKit predicates built through PeopleUtility. The user-group and persona
 * tables are instead queried through QueryTableField, which runs a JSONPath filter over the raw
 * file and caches the string results under prefixed keys that ResetData clears. Code running
 * inside Task.Run calls SetHttpContext first, so the request context captured at construction is
 * present on the worker thread.
 */
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using static Zenlatro.Logging.TraceEvents;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Zenlatro.Interchange.Core;
using LinqKit;

namespace Zenlatro.Interchange.Services.Directory
{
    public class PeopleLegacyFileQuery : IPeopleQuery
    {
        /// <summary>
        /// Guards the reload inside Users; Groups has its own lock, so a user load and a group load
        /// don't wait on each other.
        /// </summary>
        private readonly object _userObject = new object();
        private readonly object _groupObject = new object();
        /// <summary>
        /// Full file paths of the four JSON tables, set once in the static constructor. The
        /// matching peopleDataEntity names serve as table identifiers in cache keys and in
        /// CustomSearch's index-name matching.
        /// </summary>
        private static readonly string UserGroupsTable;
        private static readonly string UsersTable;
        private static readonly string GroupsTable;
        private static readonly string PersonaTable;
        /// <summary>
        /// Holds the configured file names of the four tables; its members are compared against
        /// table and index names throughout.
        /// </summary>
        private static readonly PeopleDataEntity peopleDataEntity;
        /// <summary>
        /// Captured on the thread that builds the instance (its request). Work inside Task.Run has
        /// no HttpContext.Current, so SetHttpContext puts this value back on the worker thread.
        /// </summary>
        private HttpContext ThreadContext = HttpContext.Current;
        /// <summary>
        /// Process-wide store for the parsed users and groups lists and their load times; it is
        /// static, so a reload through one instance is seen by every instance.
        /// </summary>
        private static readonly PeopleOfflineData PeopleData;


        static PeopleLegacyFileQuery()
        {
            peopleDataEntity = AppSettings.GetPeopleDataEntity();
            PeopleData = new PeopleOfflineData();

            string pathToTemp = AppSettings.TempUploadPath;
            UsersTable = pathToTemp + "\\" + peopleDataEntity.Users;
            GroupsTable = pathToTemp + "\\" + peopleDataEntity.Groups;
            PersonaTable = pathToTemp + "\\" + peopleDataEntity.Persona;
            UserGroupsTable = pathToTemp + "\\" + peopleDataEntity.UserGroups;
        }

        /// <summary>
        /// Finds one user by identifier and returns its properties with lower-cased keys, or an
        /// empty dictionary when no user matches.
        /// </summary>
        public async Task<Dictionary<string, object>> GetUserPropertiesAsync(string objectId, string properties)
        {
            Dictionary<string, object> properties_result = new Dictionary<string, object>();
            await Task.Run(() =>
            {
                // Done first inside the task so any later step that reads HttpContext.Current on
                // this worker thread finds the captured request context.
                SetHttpContext();
                // Starts from an always-true predicate, so And-ing the chosen clause leaves just
                // that clause in force.
                var pkb = LinqKit.PredicateBuilder.New<IPeopleDirectoryQueryable>(x => true);
                var fieldValue = new List<string>() { objectId };

                // A value that parses as a Guid is matched against objectId only; anything else is
                // matched against userPrincipalName or AccountName.
                if (Guid.TryParse(objectId, out Guid doesObjectIdFieldValueContainGuid))
                {
                    pkb.And(PeopleUtility.FilterPeopleDirectoryObjects("objectId", fieldValue, PeopleUtility.GetFilterOperator("equals")));
                }
                else
                {
                    // Created with no starting expression so the two Or clauses make up the whole
                    // alternative before it is And-ed onto pkb.
                    var cpkb = LinqKit.PredicateBuilder.New<IPeopleDirectoryQueryable>();
                    pkb.And(cpkb.Or(PeopleUtility.FilterPeopleDirectoryObjects("userPrincipalName", fieldValue, PeopleUtility.GetFilterOperator("equals")))
                        .Or(PeopleUtility.FilterPeopleDirectoryObjects("AccountName", fieldValue, PeopleUtility.GetFilterOperator("equals"))));
                }
                // Only the first match is used when several users share the identifier.
                var queryResult = Users().Where(pkb).ToList();
                if (queryResult.Count > 0)
                {
                    PeopleDirectoryUser user = queryResult[0];
                    foreach (var y in user.Properties)
                    {
                        // Dictionary.Add throws if two property keys differ only by case, since
                        // both lower to the same key; the exception surfaces through the awaited
                        // task.
                        properties_result.Add(y.Key.ToLower(), y.Value);
                    }
                }
            });
            return properties_result;
        }

        /// <summary>
        /// Filters the cached users with the JSON filter list, orders them through PeopleUtility
        /// and returns one page. With no filters, or a null Filters list, the whole user list is
        /// paged.
        /// </summary>
        public async Task<PeopleDirectoryUserQueryResult> GetUsersAsync(JObject filters, int pageSize, int pageNumber, string orderBy, bool sortAsc = true)
        {
            PeopleDirectoryUserQueryResult result = new PeopleDirectoryUserQueryResult();
            await Task.Run(() =>
            {
                SetHttpContext();
                var aadUserList = Users();

                if (filters != null)
                {
                    // The JObject is turned back into text so it can be bound to
                    // PeopleDirectoryQueryFilters.
                    PeopleDirectoryQueryFilters filterObjects = Newtonsoft.Json.JsonConvert.DeserializeObject<PeopleDirectoryQueryFilters>(filters.ToString());
                    if (filterObjects.Filters != null)
                    {
                        var expression = LinqKit.PredicateBuilder.New<IPeopleDirectoryQueryable>(x => true);
                        foreach (var f in filterObjects.Filters)
                        {
                            // The __akquery__ pseudo-property matches the filter values against
                            // every searchable property, OR-ed together, instead of one named
                            // property.
                            if (f.Property == "__akquery__")
                            {
                                // Starts false, so this clause is true only when at least one
                                // property's Or clause matches.
                                var akqfilter = LinqKit.PredicateBuilder.New<IPeopleDirectoryQueryable>(x => false);
                                // The searchable property names are taken from the first user's
                                // keys, minus the configured exclusions.
                                foreach (var p in GetSearchProperties(aadUserList[0]))
                                {
                                    akqfilter.Or(PeopleUtility.FilterPeopleDirectoryObjects(p, f.Values, PeopleUtility.GetFilterOperator(f.Operator)));
                                }
                                expression.And(akqfilter);
                                Log.Debug("PeopleLegacyFileQuery => GetUsersAsync() => akquery");
                            }
                            else
                                expression.And(PeopleUtility.FilterPeopleDirectoryObjects(f.Property, f.Values, PeopleUtility.GetFilterOperator(f.Operator)));
                        }
                        // Each filter is And-ed, so a user must satisfy all of them.
                        aadUserList = Users().Where(expression).ToList();
                    }
                }
                // The page number is 1-based: pageSize 20 and pageNumber 3 skip 40 users and take
                // users 41 to 60.
                var pagedResults = PeopleUtility.OrderPeopleDirectoryResults(aadUserList.ConvertAll(user => (IPeopleDirectoryQueryable)user), orderBy, sortAsc).Skip(pageSize * (pageNumber - 1)).Take(pageSize).ToList();

                result.CurrentPage = pageNumber;
                // With 45 users and pageSize 20, page 2 gives 45 < 40, false, and page 3 gives 45
                // < 60, true.
                result.IsLastPage = aadUserList.Count < (pageNumber * pageSize);
                result.TotalCount = aadUserList.Count;
                result.Users = pagedResults;
            });
            return result;
        }

        /// <summary>
        /// Returns the groupsFieldName column from user-group rows whose emailFieldName column
        /// equals emailFieldValue. Before the query, memberof is mapped to groupName and objectid
        /// to userId, both ignoring case.
        /// </summary>
        public async Task<List<string>> GetGroupsAsync(string emailFieldName, string emailFieldValue, string groupsFieldName)
        {
            // All three arguments are required, and an empty string is rejected the same way as
            // null.
            if (string.IsNullOrEmpty(emailFieldName))
            {
                throw new ArgumentNullException("emailFieldName");
            }
            if (string.IsNullOrEmpty(emailFieldValue))
            {
                throw new ArgumentNullException("emailFieldValue");
            }
            if (string.IsNullOrEmpty(groupsFieldName))
            {
                throw new ArgumentNullException("groupsFieldName");
            }
            if (groupsFieldName.ToLower() == "memberof") groupsFieldName = "groupName";
            if (emailFieldName.ToLower() == "objectid")
            {
                emailFieldName = "userId";
                Log.Debug("PeopleLegacyFileQuery => GetGroupsAsync() => transformed emailFieldName (objectId) => (userId)");
            }
            return await QueryTableField(peopleDataEntity.UserGroups, emailFieldName, emailFieldValue, groupsFieldName, UserGroupsTable);
        }

        /// <summary>
        /// For each comma-separated facet name, collects the distinct non-empty values users hold
        /// for it, sorted.
        /// </summary>
        public async Task<Dictionary<string, List<string>>> GetFacetsAsync(string facetNames)
        {
            Dictionary<string, List<string>> facets = new Dictionary<string, List<string>>();
            await Task.Run(() =>
            {
                SetHttpContext();
                try
                {
                    // Names are sorted and empty entries dropped, so "title,,dept" yields keys
                    // dept then title.
                    var facetsWithData = facetNames.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(f => f);
                    var allusers = Users();
                    foreach (var facet in facetsWithData)
                    {
                        facets.Add(facet, allusers.Where(user => !string.IsNullOrEmpty(user.GetValueForProperty(facet))).Select(user => user.GetValueForProperty(facet)).Distinct().OrderBy(fv => fv).ToList());
                    }
                }
                catch (Exception e)
                {
                    // Any exception, such as a repeated facet name hitting Dictionary.Add, is only
                    // logged, and the facets gathered so far are returned.
                    Log.Error(e);
                }
            });
            return facets;
        }

        /// <summary>
        /// Returns the users whose objectid is one of the comma-separated ids and whose
        /// assignedlicenses text is longer than two characters.
        /// </summary>
        public async Task<List<PeopleDirectoryUser>> CheckAssignedLicensesAsync(string userIds)
        {
            List<PeopleDirectoryUser> aadUserList = new List<PeopleDirectoryUser>();
            await Task.Run(() =>
            {
                SetHttpContext();
                var selectedUsers = userIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                // The id test is an exact, case-sensitive string match. A value of "[]" has length
                // 2 and is excluded.
                aadUserList = Users().Where(u => selectedUsers.Contains(u.GetValueForProperty("objectid")) && u.GetValueForProperty("assignedlicenses").Length > 2).ToList();
            });

            return aadUserList;
        }

        /// <summary>
        /// Filters groups by a GroupRule tree, by visibility and through ExcludeDeletedWorkspaces,
        /// then sorts on orderBy and returns one page.
        /// </summary>
        public async Task<PeopleDirectoryGroupQueryResult> GetWorkspacesAsync(JObject filters, int pageSize, int pageNumber, string orderBy, bool sortAsc, bool includePrivate)
        {
            PeopleDirectoryGroupQueryResult result = new PeopleDirectoryGroupQueryResult()
            {
                CurrentPage = pageNumber,
                IsLastPage = true,
                TotalCount = 0,
                Groups = new List<IPeopleDirectoryQueryable>()
            };
            var aadGroupList = Groups();

            // The createdDateTime sort key, in any casing, is mapped to creationdate:datetime
            // before sorting.
            if (orderBy.ToLower() == "createddatetime:datetime")
            {
                orderBy = "creationdate:datetime";
            }

            if (filters != null)
            {
                // The JObject is turned back into text so it can be bound to a GroupRule.
                GroupRule filterObjects = Newtonsoft.Json.JsonConvert.DeserializeObject<GroupRule>(filters.ToString());

                // A top-level op of and starts from true so clauses narrow the set; any other op
                // keeps LinqKit's default false start so Or clauses widen it.
                var predicate = LinqKit.PredicateBuilder.New<IPeopleDirectoryQueryable>();
                if (filterObjects.op.ToLower().Equals("and"))
                    predicate = LinqKit.PredicateBuilder.New<IPeopleDirectoryQueryable>(x => true);

                // The full group list is passed to BuildFilterExpression along with the rule.
                predicate = PeopleUtility.BuildFilterExpression(predicate, filterObjects, Groups().ConvertAll(group => (IPeopleDirectoryQueryable)group));
                aadGroupList = Groups().Where(predicate).ToList();
            }
            // Without includePrivate only public groups remain; with it, public and private groups
            // remain. Any other visibility value is dropped either way.
            if (!includePrivate)
                aadGroupList = aadGroupList.Where(g => g.GetValueForProperty("visibility").Equals("public", StringComparison.CurrentCultureIgnoreCase)).ToList();
            else
                aadGroupList = aadGroupList.Where(g => g.GetValueForProperty("visibility").Equals("public", StringComparison.CurrentCultureIgnoreCase) || g.GetValueForProperty("visibility").Equals("private", StringComparison.CurrentCultureIgnoreCase)).ToList();
            // Removal happens before counting, so TotalCount and IsLastPage reflect only the
            // workspaces that remain.
            aadGroupList = await PeopleUtility.ExcludeDeletedWorkspaces(aadGroupList);
            // sortAsc chooses OrderBy or OrderByDescending; the same 1-based Skip and Take paging
            // as in GetUsersAsync follows.
            var groupsPage = sortAsc ? aadGroupList.OrderBy(g => g.GetTypedValueForProperty(orderBy)).Skip(pageSize * (pageNumber - 1)).Take(pageSize).ToList() : aadGroupList.OrderByDescending(g => g.GetTypedValueForProperty(orderBy)).Skip(pageSize * (pageNumber - 1)).Take(pageSize).ToList();

            result.CurrentPage = pageNumber;
            result.Groups = groupsPage.ConvertAll(group => (IPeopleDirectoryQueryable)group);
            result.IsLastPage = aadGroupList.Count < (pageNumber * pageSize);
            result.TotalCount = aadGroupList.Count;
            return result;
        }
        /// <summary>
        /// Returns the workspaces one user belongs to. It finds the user, reads that user's group
        /// ids from the user-group table and collects the matching groups. It then applies the same
        /// filter, visibility, deletion and paging steps as GetWorkspacesAsync, always sorting
        /// ascending.
        /// </summary>
        public async Task<PeopleDirectoryGroupQueryResult> GetMyWorkspacesAsync(JObject filters, string upnFieldName, string upnValue, int pageSize, int pageNumber, string orderBy, bool includePrivate)
        {
            // Lower-cases any casing of objectid so the group-id lookup below chooses the userId
            // column.
            if (upnFieldName.ToLower() == "objectid")
            {
                upnFieldName = "objectid";
                Log.Debug("PeopleLegacyFileQuery => GetMyWorkspacesAsync() => transformed upnFieldName (objectId) => (objectid)");
            }

            PeopleDirectoryGroupQueryResult result = new PeopleDirectoryGroupQueryResult()
            {
                CurrentPage = pageNumber,
                IsLastPage = true,
                TotalCount = 0,
                Groups = new List<IPeopleDirectoryQueryable>()
            };
            Log.Debug("PeopleLegacyFileQuery => GetMyWorkspacesAsync() => Querying for " + upnFieldName + "  == " + upnValue);
            // Both sides are lower-cased before comparing. If no user matches, the empty result
            // built above is returned.
            var me = Users().FirstOrDefault(user => user.GetValueForProperty(upnFieldName).ToLower().Equals(upnValue.ToLower()));
            Log.Debug($"PeopleLegacyFileQuery => GetMyWorkspacesAsync() => (me == null) => {me == null}");
            if (me == null)
                return result;

            // An objectid key queries the userId column; any other key queries the mail column
            // with upnValue.
            var groupIds = upnFieldName.ToLower() == "objectid" ? await QueryTableField(peopleDataEntity.UserGroups, "userId", upnValue, "groupId", UserGroupsTable) : await QueryTableField(peopleDataEntity.UserGroups, "mail", upnValue, "groupId", UserGroupsTable);
            Log.Debug($"PeopleLegacyFileQuery => GetMyWorkspacesAsync() => groupIds.count == {groupIds?.Count}");
            List<PeopleDirectoryGroup> aadGroupList = new List<PeopleDirectoryGroup>();
            foreach (var groupId in groupIds)
            {
                // Matching is a substring test on each group's objectid text, and each id adds
                // every group it matches.
                aadGroupList.AddRange(Groups().Where(p => p.Properties["objectid"].Contains(groupId)));
            }
            Log.Debug($"PeopleLegacyFileQuery => GetMyWorkspacesAsync() => aadGroupList.count == {aadGroupList?.Count}");
            Log.Debug($"PeopleLegacyFileQuery => GetMyWorkspacesAsync() => (filters != null) == {filters != null}");
            if (filters != null)
            {
                GroupRule filterObjects = Newtonsoft.Json.JsonConvert.DeserializeObject<GroupRule>(filters.ToString());
                Log.Debug($"PeopleLegacyFileQuery => GetMyWorkspacesAsync() => filters == {filters}");
                var predicate = LinqKit.PredicateBuilder.New<IPeopleDirectoryQueryable>();
                if (filterObjects.op.ToLower().Equals("and"))
                    predicate = LinqKit.PredicateBuilder.New<IPeopleDirectoryQueryable>(x => true);

                // The rule is built against the full group list but applied only to this user's
                // groups.
                predicate = PeopleUtility.BuildFilterExpression(predicate, filterObjects, Groups().ConvertAll(group => (IPeopleDirectoryQueryable)group));
                aadGroupList = aadGroupList.Where(predicate).ToList();
            }
            Log.Debug($"PeopleLegacyFileQuery => GetMyWorkspacesAsync() => includePrivate == {includePrivate}");
            if (!includePrivate)
                aadGroupList = aadGroupList.Where(g => g.GetValueForProperty("visibility").Equals("public", StringComparison.CurrentCultureIgnoreCase)).ToList();
            else
                aadGroupList = aadGroupList.Where(g => g.GetValueForProperty("visibility").Equals("public", StringComparison.CurrentCultureIgnoreCase) || g.GetValueForProperty("visibility").Equals("private", StringComparison.CurrentCultureIgnoreCase)).ToList();
            aadGroupList = await PeopleUtility.ExcludeDeletedWorkspaces(aadGroupList);
            // Unlike GetWorkspacesAsync, there is no descending option here.
            var groupsPage = aadGroupList.OrderBy(g => g.GetTypedValueForProperty(orderBy)).Skip(pageSize * (pageNumber - 1)).Take(pageSize).ToList();

            result.CurrentPage = pageNumber;
            result.Groups = groupsPage.ConvertAll(group => (IPeopleDirectoryQueryable)group);
            result.IsLastPage = aadGroupList.Count < (pageNumber * pageSize);
            result.TotalCount = aadGroupList.Count;
            Log.Debug($"PeopleLegacyFileQuery => GetMyWorkspacesAsync() => result.CurrentPage == {result.CurrentPage}");
            Log.Debug($"PeopleLegacyFileQuery => GetMyWorkspacesAsync() => result.Groups == {result.Groups?.Count}");
            Log.Debug($"PeopleLegacyFileQuery => GetMyWorkspacesAsync() => result.IsLastPage == {result.IsLastPage}");
            Log.Debug($"PeopleLegacyFileQuery => GetMyWorkspacesAsync() => result.TotalCount == {result.TotalCount}");
            return result;
        }

        /// <summary>
        /// Returns the distinct non-empty Department values across users, in first-seen order since
        /// no sort is applied.
        /// </summary>
        public async Task<List<string>> GetDepartmentsAsync()
        {
            List<string> departments = new List<string>();
            await Task.Run(() =>
            {
                SetHttpContext();
                departments = Users().Where(user => !string.IsNullOrEmpty(user.GetValueForProperty("Department"))).Select(user => user.GetValueForProperty("Department")).Distinct().ToList();
            });
            return departments;
        }

        /// <summary>
        /// Reads personaname values from persona rows that match both objectId and siteid. A null
        /// siteId becomes the literal '' in the filter.
        /// </summary>
        public async Task<List<string>> GetUserPersonas(string userId, string siteId = null)
        {
            var userPersonaFilters = new Dictionary<string, string>() {
                {"objectId", userId },
                {"siteid", siteId }
            };

            // The persona table keeps the objectId filter name, since QueryTableField maps
            // objectid to userId only for other tables.
            return await QueryTableField(peopleDataEntity.Persona, userPersonaFilters, "personaname", PersonaTable);
        }

        /// <summary>
        /// An empty filter name makes QueryTableField return returnField from every user row;
        /// duplicates are removed here.
        /// </summary>
        public async Task<List<string>> SelectUserFieldDistinct(string returnField)
        {
            var response = await QueryTableField(peopleDataEntity.Users, string.Empty, string.Empty, returnField, UsersTable);
            return response.Distinct().ToList();
        }

        public void ResetData()
        {
            // Only query entries under the "legacyquery" and "legacyfilequery" prefixes are dropped. The users and groups
            // lists are then reloaded with force, which replaces them even when they are already
            // loaded.
            AppManager.Caching.RemoveAll(new[] { "zenlatro:psv2:legacyquery:", "zenlatro:psv2:legacyfilequery:" });
            // refresh cache
            Users(true);
            // Each forced reload re-reads its file from disk and replaces the shared list.
            Groups(true);
        }
        public void ValidateSearchSettings()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Runs the PeopleUtility call on a worker thread after restoring the request context.
        /// </summary>
        public async Task<List<string>> GetDeletedWorkspaceBookmarks()
        {
            return await Task.Run(() =>
            {
                SetHttpContext();
                return PeopleUtility.GetDeletedWorkspaceBookmarks();
            });
        }

        public async Task<bool> SetDeleteWorkspaceBookmark(string workspaceId)
        {
            return await Task.Run(() =>
            {
                SetHttpContext();
                return PeopleUtility.SetDeleteWorkspaceBookmark(workspaceId);
            });
        }

        #region helpers

        private void SetHttpContext()
        {
            // Task.Run threads have no HttpContext. The context captured when the instance was
            // built is put back only when the current one is null, so a live request context
            // always wins.
            HttpContext.Current = HttpContext.Current ?? ThreadContext;
        }
        /// <summary>
        /// Returns returnField from each row of the JSON file at filepath whose filterName matches
        /// filterValue, or from every row when filterName is empty. Results are cached under the
        /// legacyfilequery prefix.
        /// </summary>
        private async Task<List<string>> QueryTableField(string table, string filterName, string filterValue, string returnField, string filepath)
        {
            // determine if this needs to be transformed.
            if (table != peopleDataEntity.Persona && filterName.Equals("objectid", StringComparison.CurrentCultureIgnoreCase))
            {
                filterName = "userId";
                Log.Debug("PeopleLegacyFileQuery => QueryTableField() => transformed filterName (objectId) => (userId)");
            }
            Log.Debug(string.Concat("PeopleLegacyFileQuery => QueryTableField() => tableName = ", table
                              , " | filterName = ", filterName
                              , " | filterValue = ", filterValue
                              , " | returnField = ", returnField
                ));
            // The key holds the mapped filter name, so table usergroups, filter objectid with
            // value u1 and field groupId give
            // zenlatro:psv2:legacyfilequery:usergroups:userId:u1:groupId.
            string key = "zenlatro:psv2:legacyfilequery:" + table + ":" + filterName + ":" + filterValue + ":" + returnField;
            var result = AppManager.Caching.Get<List<string>>(key);
            Log.Debug($"PeopleLegacyFileQuery => QueryTableField() => (cached) result != null = {result != null} | result.Count = {result?.Count}");
            await Task.Run(() =>
            {
                SetHttpContext();
                // An empty cached list counts as a miss, so queries that matched nothing re-read
                // the file each time.
                if (result == null || result.Count == 0)
                {
                    result = new List<string>();
                    // Builds a predicate such as @..['mail'] == 'x'; @.. is recursive descent, so
                    // a match at any depth of the row counts.
                    string data = "@..[" + JsonPathLiteral(filterName) + "] == " + JsonPathLiteral(filterValue);

                    // The whole file is parsed on each uncached query, and GetData turns a blank
                    // file into an empty array.
                    var jsonObject = JArray.Parse(GetData(filepath));
                    // When the file holds an empty array, nothing is added to the cache and an
                    // empty list is returned.
                    if (jsonObject.Count > 0)
                    {
                        // With no filter name, every element of the array is used unfiltered.
                        var tokens = !string.IsNullOrEmpty(filterName) ? jsonObject.SelectTokens("$.[?(" + data + ")]") : jsonObject;

                        foreach (var t in tokens)
                        {
                            Dictionary<string, object> item = JObject.FromObject(t).ToObject<Dictionary<string, object>>();

                            // With returnField set to *, every key-value pair of each matching row
                            // is added as a JSON-encoded "key:value" string, so mail with value x
                            // gives "mail:x" including its quotes.
                            if (returnField == "*")
                            {
                                foreach (var v in item)
                                {
                                    result.Add(Newtonsoft.Json.JsonConvert.SerializeObject($"{v.Key}:{v.Value}"));
                                }
                            }
                            else
                            {
                                // Rows that lack the requested field, or hold a null value
                                // for it, are skipped.
                                if (item.TryGetValue(returnField, out object returnValue) && returnValue != null)
                                {
                                    result.Add(returnValue.ToString());
                                }
                            }
                        }
                        Log.Debug($"PeopleLegacyFileQuery => QueryTableField() => (uncached) result != null = {result != null}, result.Count = {result?.Count}");
                        AppManager.Caching.Add(key, result);
                    }
                }
            });
            return result.Clone() as List<string>;
        }
        /// <summary>
        /// Works like the other overload but joins several equality tests with &amp;&amp;, so a row
        /// must match all of them; entries are cached under the legacyquery prefix.
        /// </summary>
        private async Task<List<string>> QueryTableField(string table, Dictionary<string, string> filters, string returnField, string filepath)
        {
            string filter = string.Empty;
            string cacheKeyTokens = string.Empty;
            foreach (var filterName in filters.Keys)
            {
                string updatedFilterName = filterName;
                // determine if this needs to be transformed.
                if (table != peopleDataEntity.Persona && filterName.Equals("objectid", StringComparison.CurrentCultureIgnoreCase))
                {
                    updatedFilterName = "userId";
                    Log.Debug("PeopleLegacyFileQuery => QueryTableField() => transformed filterName (objectId) => (userId)");
                }
                Log.Debug(string.Concat("PeopleLegacyFileQuery => QueryTableField() => tableName = ", table
                                  , " | filterName = ", updatedFilterName
                                  , " | filterValue = ", filters[filterName]
                                  , " | returnField = ", returnField
                    ));
                // Tokens follow dictionary order: objectId u1 and siteid s1 give
                // :objectId:u1:siteid:s1, so the key has a doubled colon after the table name.
                cacheKeyTokens += ":" + updatedFilterName + ":" + filters[filterName];
                if (string.IsNullOrEmpty(filter))
                {
                    filter = "@..[" + JsonPathLiteral(updatedFilterName) + "] == " + JsonPathLiteral(filters[filterName]);
                }
                else
                {
                    filter += " && @..[" + JsonPathLiteral(updatedFilterName) + "] == " + JsonPathLiteral(filters[filterName]);
                }
            }


            string key = "zenlatro:psv2:legacyquery:" + table + ":" + cacheKeyTokens + ":" + returnField;

            Log.Debug("PeopleLegacyFileQuery => QueryTableField() => (cachekey) = " + key);

            var result = AppManager.Caching.Get<List<string>>(key);

            Log.Debug($"PeopleLegacyFileQuery => QueryTableField() => (cached) result != null = {result != null}, result.Count = {result?.Count}");
            await Task.Run(() =>
            {
                // Unlike the other overload, an empty file still reaches SelectTokens, and the
                // resulting empty list is cached.
                if (result == null || result.Count == 0)
                {
                    result = new List<string>();
                    // Here the context is restored only on a cache miss, just before the file is
                    // read.
                    SetHttpContext();
                    var jsonObject = JArray.Parse(GetData(filepath));
                    var tokens = jsonObject.SelectTokens("$.[?(" + filter + ")]");

                    foreach (var t in tokens)
                    {
                        Dictionary<string, object> item = JObject.FromObject(t).ToObject<Dictionary<string, object>>();

                        if (returnField == "*")
                        {
                            foreach (var v in item)
                            {
                                result.Add(Newtonsoft.Json.JsonConvert.SerializeObject($"{v.Key}:{v.Value}"));
                            }
                        }
                        else
                        {
                            if (item.TryGetValue(returnField, out object returnValue) && returnValue != null)
                            {
                                result.Add(returnValue.ToString());
                            }
                        }
                    }
                    Log.Debug($"PeopleLegacyFileQuery => QueryTableField() => (uncached) result != null = {result != null}, result.Count = {result?.Count}");
                    AppManager.Caching.Add(key, result);
                }
            });
            return result.Clone() as List<string>;
        }

        /// <summary>
        /// Quotes a value for a JSONPath filter. Backslashes are doubled first and single quotes
        /// escaped after, so the added escape backslashes aren't doubled: it's becomes 'it\'s'.
        /// Null becomes ''.
        /// </summary>
        private static string JsonPathLiteral(string value)
        {
            return "'" + (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'") + "'";
        }

        /// <summary>
        /// Returns the user's property names that are not in the comma-separated exclusion setting,
        /// comparing lower-cased. A setting of Mail,Phone excludes keys mail and PHONE.
        /// </summary>
        private static List<string> GetSearchProperties(PeopleDirectoryUser user)
        {
            List<string> searchProperties = new List<string>();
            string listToValidate = AppSettings.AzureSearchExcludeFieldsFromSearch.ToLower();
            var exceptionPropertyNames = listToValidate.Split(',');

            foreach (var item in user.Properties)
            {
                if ((!exceptionPropertyNames.Any() || (!exceptionPropertyNames.Contains(item.Key.ToLower()))))
                {
                    searchProperties.Add(item.Key);
                }
            }
            return searchProperties;
        }

        /// <summary>
        /// Returns the shared users list, loading the users file when forced or when the list is
        /// missing or empty.
        /// </summary>
        private List<PeopleDirectoryUser> Users(bool force = false)
        {
            if (force || PeopleData.Users == null || PeopleData.Users.Count <= 0)
            {
                lock (_userObject)
                {
                    // The check is repeated inside the lock, so threads that waited on it don't
                    // reload what the first thread just loaded.
                    if (force || PeopleData.Users == null || PeopleData.Users.Count <= 0)
                    {
                        List<PeopleDirectoryUser> users = new List<PeopleDirectoryUser>();
                        var data = GetAllData(UsersTable);
                        foreach (var item in data)
                        {
                            // Null JSON values become empty strings, and every other value is
                            // stored as its ToString text.
                            users.Add(new PeopleDirectoryUser(item.Select(property => new KeyValuePair<string, string>(property.Key, property.Value == null ? "" : property.Value.ToString())).ToArray()));
                        }
                        // The new list is built fully before it is assigned, so readers get either
                        // the old list or the complete new one.
                        PeopleData.Users = users;
                        PeopleData.UsersLastUpdated = DateTime.Now;
                    }
                }
            }
            return PeopleData.Users;
        }
        /// <summary>
        /// Uses the same load-once pattern as Users, for the groups file under its own lock.
        /// </summary>
        private List<PeopleDirectoryGroup> Groups(bool force = false)
        {
            if (force || PeopleData.Groups == null || PeopleData.Groups.Count <= 0)
            {
                lock (_groupObject)
                {
                    if (force || PeopleData.Groups == null || PeopleData.Groups.Count <= 0)
                    {
                        List<PeopleDirectoryGroup> groups = new List<PeopleDirectoryGroup>();
                        var data = GetAllData(GroupsTable);
                        foreach (var item in data)
                        {
                            groups.Add(new PeopleDirectoryGroup(item.Select(property => new KeyValuePair<string, string>(property.Key, property.Value == null ? "" : property.Value.ToString())).ToArray()));
                        }
                        PeopleData.Groups = groups;
                        PeopleData.GroupsLastUpdated = DateTime.Now;
                    }
                }
            }
            return PeopleData.Groups;
        }
        /// <summary>
        /// Turns each array element of the file into a property-name to value dictionary for the
        /// user and group constructors.
        /// </summary>
        private List<Dictionary<string, object>> GetAllData(string filepath)
        {
            string reader = GetData(filepath);
            return JArray.Parse(reader).ToObject<List<Dictionary<string, object>>>();
        }
        private static string GetData(string filepath)
        {
            string data = AppManager.FileService.ReadAllText(filepath);
            // A blank or whitespace-only file is read as an empty JSON array, so parsing yields no
            // rows.
            data = string.IsNullOrEmpty(data.Trim()) ? "[]" : data;
            return data;
        }
        /// <summary>
        /// Splits searchValue on ':' into a filter name and value and queries the table whose
        /// configured name equals indexName, ignoring case. An unmatched index name falls back to
        /// the users table.
        /// </summary>
        public async Task<List<string>> CustomSearch(string indexName, string searchValue, string selectField, Paging paging)
        {
            // Only the first two parts are used, so "mail:a:b" filters on mail equal to a.
            string[] filterData = searchValue.Split(':');
            if (indexName.Equals(peopleDataEntity.UserGroups, StringComparison.CurrentCultureIgnoreCase))
            {
                return await QueryTableField(peopleDataEntity.UserGroups, filterData[0], filterData[1], selectField, UserGroupsTable);
            }
            if (indexName.Equals(peopleDataEntity.Users, StringComparison.CurrentCultureIgnoreCase))
            {
                return await QueryTableField(peopleDataEntity.Users, filterData[0], filterData[1], selectField, UsersTable);
            }
            if (indexName.Equals(peopleDataEntity.Groups, StringComparison.CurrentCultureIgnoreCase))
            {
                return await QueryTableField(peopleDataEntity.Groups, filterData[0], filterData[1], selectField, GroupsTable);
            }
            if (indexName.Equals(peopleDataEntity.Persona, StringComparison.CurrentCultureIgnoreCase))
            {
                return await QueryTableField(peopleDataEntity.Persona, filterData[0], filterData[1], selectField, PersonaTable);
            }
            return await QueryTableField(peopleDataEntity.Users, filterData[0], filterData[1], selectField, UsersTable);
        }

        #endregion
    }
}
