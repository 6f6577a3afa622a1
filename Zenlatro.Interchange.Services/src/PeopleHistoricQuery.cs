/*
 * Answers people-directory queries (users, departments, facets, group memberships and workspaces)
 * in memory, filtering the snapshot that the storage handler's Read() returns with LINQ. Each
 * async method wraps its synchronous work in Task.Run and first calls SetHttpContext, so the
 * thread-pool thread sees the HttpContext captured when the instance was built. Both workspace
 * queries share one pipeline: choose candidate groups, apply an optional JSON GroupRule filter via
 * PeopleUtility.BuildFilterExpression, drop non-public groups unless private ones are requested,
 * remove workspaces bookmarked as deleted, then order and page.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Logging;
using LinqKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Web;

namespace Zenlatro.Interchange.Services
{
    public class PeopleHistoricQuery : IPeopleQuery
    {
        /// <summary>
        /// Set by the field initializer on the constructing thread, so it holds whatever request
        /// context was current at construction, which is null if the instance was created outside a
        /// request.
        /// </summary>
        private HttpContext ThreadContext = HttpContext.Current;
        public PeopleHistoricQuery(IPeopleDirectoryUserStorageHandler storageHandler)
        {
            PeopleStorageInstance = storageHandler;
        }

        public IPeopleDirectoryUserStorageHandler PeopleStorageInstance { get; }

        /// <summary>
        /// The comma-separated ids are matched exactly and case-sensitively against each user's
        /// objectid; empty entries are dropped, so "a,,b" yields ["a","b"].
        /// </summary>
        public async Task<List<PeopleDirectoryUser>> CheckAssignedLicensesAsync(string userIds)
        {
            return await Task.Run(() =>
            {
                SetHttpContext();
                var selectedUsers = userIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                TraceEvents.Log.Debug($"CheckAssignedLicenses - input users = ${string.Join(",", selectedUsers)}");
                var users = PeopleStorageInstance.Read().Users;
                TraceEvents.Log.Debug(string.Format("CheckAssignedLicenses - total users = ${0}", users.Count));
                // Only users whose assignedlicenses value is longer than two characters are kept,
                // so a two-character value such as "[]" counts as having no licenses.
                users = users.Where(u => selectedUsers.Contains(u.GetValueForProperty("objectid")) && u.GetValueForProperty("assignedlicenses").Length > 2).ToList();
                TraceEvents.Log.Debug(string.Format("CheckAssignedLicenses - Success- filtered users = ${0}", users.Count));
                return users;
            });
        }

        public Task<List<string>> CustomSearch(string indexName, string searchValue, string selectField, Paging paging)
        {
            throw new NotImplementedException();
        }


        /// <summary>
        /// Returns each non-empty Department value once; LINQ Distinct keeps first-seen order, so
        /// the list follows store order and is not sorted.
        /// </summary>
        public async Task<List<string>> GetDepartmentsAsync()
        {
            return await Task.Run(() =>
            {
                SetHttpContext();

                var users = PeopleStorageInstance.Read().Users;

                return users.Where(user => !string.IsNullOrEmpty(user.GetValueForProperty("Department")))
                            .Select(user => user.GetValueForProperty("Department"))
                            .Distinct().ToList();
            });
        }

        public async Task<Dictionary<string, List<string>>> GetFacetsAsync(string facetNames)
        {
            return await Task.Run(() =>
            {
                SetHttpContext();

                var facetValues = new Dictionary<string, List<string>>();
                var users = PeopleStorageInstance.Read().Users;

                // Facet names are sorted before insertion, and each facet's values are non-empty,
                // distinct and sorted. A name given twice, as in "City,City", makes Dictionary.Add
                // throw ArgumentException.
                foreach (var facet in facetNames.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(f => f))
                {
                    facetValues.Add(facet, users.Where(user => !string.IsNullOrEmpty(user.GetValueForProperty(facet))).Select(user => user.GetValueForProperty(facet)).Distinct().OrderBy(fv => fv).ToList());
                }

                return facetValues;
            });
        }


        /// <summary>
        /// Looks up the first user whose emailFieldName value matches emailFieldValue
        /// case-insensitively under the current culture, then parses that user's groupsFieldName
        /// value as a JSON string array.
        /// </summary>
        public async Task<List<string>> GetGroupsAsync(string emailFieldName, string emailFieldValue, string groupsFieldName)
        {
            return await Task.Run(() =>
            {
                SetHttpContext();
                var groupIds = new List<string>();
                try
                {
                    var emailExpression = PredicateBuilder.New<PeopleDirectoryUser>(user => user.GetValueForProperty(emailFieldName).Equals(emailFieldValue, StringComparison.CurrentCultureIgnoreCase));
                    var users = PeopleStorageInstance.Read().Users;
                    var user = users.Where(emailExpression).FirstOrDefault();
                    // With no matching user the method returns the empty list created above.
                    if (user != null)
                    {
                        groupIds = JsonConvert.DeserializeObject<List<string>>(user.GetValueForProperty(groupsFieldName));
                    }
                }
                catch (Exception ex)
                {
                    TraceEvents.Log.Error(ex);
                }
                
                return groupIds;
            });
        }

        /// <summary>
        /// The caller is found by comparing lowercased UPN values. If no user matches, the preset
        /// empty result (TotalCount 0, IsLastPage true) is returned; results are always sorted
        /// ascending.
        /// </summary>
        public async Task<PeopleDirectoryGroupQueryResult> GetMyWorkspacesAsync(JObject filters, string upnFieldName, string upnValue, int pageSize, int pageNumber, string orderBy, bool includePrivate)
        {
            return await Task.Run(() =>
            {
                SetHttpContext();
                var result = new PeopleDirectoryGroupQueryResult
                {
                    CurrentPage = pageNumber,
                    IsLastPage = true,
                    TotalCount = 0,
                    Groups = new List<IPeopleDirectoryQueryable>()
                };
                var peopleData = PeopleStorageInstance.Read();
                var me = peopleData.Users.FirstOrDefault(user => user.GetValueForProperty(upnFieldName).ToLower().Equals(upnValue.ToLower()));
                if (me != null)
                {
                    // A group is kept when the map entry keyed by the user's objectid contains the
                    // group's objectid; the map lookup is re-run for every group.
                    var data = peopleData.Groups.Where(group =>
                                       peopleData.UserGroupMap.Where(user => user.Key.Equals(me.GetValueForProperty("objectid"))).Any(g => g.Value.Contains(group.GetValueForProperty("objectid")))
                                    ).ToList();
                    List<PeopleDirectoryGroup> pagedData;
                    if (filters != null)
                    {
                        GroupRule rule = JsonConvert.DeserializeObject<GroupRule>(filters.ToString());
                        ExpressionStarter<IPeopleDirectoryQueryable> filterExp = PredicateBuilder.New<IPeopleDirectoryQueryable>();
                        // The op value is compared case-insensitively. For AND the starter is
                        // seeded with true so each AND-ed condition narrows it; any other op uses
                        // an unseeded starter, since a true seed would make every OR-ed condition
                        // pass.
                        if (rule.op.ToLower().Equals("and"))
                        {
                            filterExp = PredicateBuilder.New<IPeopleDirectoryQueryable>(x => true);
                        }
                        filterExp = PeopleUtility.BuildFilterExpression(filterExp, rule, peopleData.Groups.ConvertAll(group => (IPeopleDirectoryQueryable)group));
                        data = data.Where(filterExp).ToList();
                    }
                    if (!includePrivate)
                    {
                        //only show public groups
                        data = data.Where(g => g.GetValueForProperty("visibility").Equals("public", StringComparison.CurrentCultureIgnoreCase)).ToList();
                    }

                    //Exclude Deleted Workspaces just before the result page is returned
                    data = ExcludeDeletedWorkspaces(data);
                    TraceEvents.Log.Debug(string.Format("GetWorkspaces - Groups Count - Post Excluding Deleted Workspaces -  {0}", data.Count));

                    // Pages are 1-based: pageSize 10 and pageNumber 3 skip 20 and take 10. Skip
                    // treats a negative count as zero, so pageNumber 0 returns the first page.
                    pagedData = data.OrderBy(g => g.GetTypedValueForProperty(orderBy)).Skip(pageSize * (pageNumber - 1)).Take(pageSize).ToList();
                    result.CurrentPage = pageNumber;
                    result.Groups = pagedData.ConvertAll(group => (IPeopleDirectoryQueryable)group);
                    // IsLastPage compares the filtered count before paging with the end of the
                    // requested page: 25 groups at page 3 of size 10 give 25 < 30, so true.
                    result.IsLastPage = data.Count < pageNumber * pageSize ? true : false;
                    result.TotalCount = data.Count;
                }

                    return result;
            });
        }

        public Task<List<string>> GetUserPersonas(string userId, string siteId = null)
        {
            throw new NotImplementedException();
        }

        public Task<Dictionary<string, object>> GetUserPropertiesAsync(string objectId, string properties)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Each filter in the deserialized filter set is AND-ed onto a true seed, so a user must
        /// satisfy all of them; a null filters object or null Filters list returns every user.
        /// </summary>
        public async Task<PeopleDirectoryUserQueryResult> GetUsersAsync(JObject filters, int pageSize, int pageNumber, string orderBy, bool sortAsc = true)
        {
            return await Task.Run(() =>
            {
                SetHttpContext();
                var result = new PeopleDirectoryUserQueryResult();
                var users = PeopleStorageInstance.Read().Users;

                if (filters != null)
                {
                    var people_query_filters = JsonConvert.DeserializeObject<PeopleDirectoryQueryFilters>(filters.ToString());
                    if (people_query_filters.Filters != null)
                    {
                        var user_predicate = PredicateBuilder.New<IPeopleDirectoryQueryable>(x => true);

                        //Apply Filters
                        foreach (var filter in people_query_filters.Filters)
                        {
                            // The "__akquery__" pseudo-property matches the values against all
                            // properties of a user instead of one named property.
                            if (filter.Property.Equals("__akquery__"))
                            {
                                TraceEvents.Log.Debug("filter.Property = " + filter.Property + " / filter.Values = " + string.Join(",", filter.Values));
                                // LinqKit's ExpressionStarter.And updates the starter itself, so
                                // the returned expression does not need to be reassigned.
                                user_predicate.And(PeopleUtility.FilterPeopleDirectoryObjectsOnAllProperties(filter.Values, PeopleUtility.GetFilterOperator(filter.Operator)));
                            }
                            else
                            {
                                user_predicate.And(PeopleUtility.FilterPeopleDirectoryObjects(filter.Property, filter.Values, PeopleUtility.GetFilterOperator(filter.Operator)));
                            }
                        }

                        users = users.Where(user_predicate).ToList();
                    }
                }

                // Ordering and direction are delegated to
                // PeopleUtility.OrderPeopleDirectoryResults before the same 1-based skip/take
                // paging used for workspaces.
                var paged_data = PeopleUtility.OrderPeopleDirectoryResults(users.ConvertAll(user => (IPeopleDirectoryQueryable)user), orderBy, sortAsc).Skip(pageSize * (pageNumber - 1)).Take(pageSize)
                                                .ToList();


                result.CurrentPage = pageNumber;
                result.IsLastPage = users.Count < pageNumber * pageSize ? true : false;
                result.Users = paged_data;
                // TotalCount is the filtered count before paging, not the size of the returned
                // page.
                result.TotalCount = users.Count;
                return result;
            });
        }

        /// <summary>
        /// Runs the workspace pipeline over every group rather than the caller's memberships, and
        /// sortAsc picks the order direction.
        /// </summary>
        public async Task<PeopleDirectoryGroupQueryResult> GetWorkspacesAsync(JObject filters, int pageSize, int pageNumber, string orderBy, bool sortAsc, bool includePrivate)
        {
            return await Task.Run(() =>
            {
                SetHttpContext();
                var result = new PeopleDirectoryGroupQueryResult
                {
                    CurrentPage = pageNumber,
                    IsLastPage = true,
                    TotalCount = 0,
                    Groups = new List<IPeopleDirectoryQueryable>()
                };
            
                var peopleData = PeopleStorageInstance.Read();
                TraceEvents.Log.Debug("GetWorkspaces - Read All Data");

            // This first refers to the stored Groups list itself; every later step builds a new
            // list with ToList, so the stored list is never changed here.
            var data = peopleData.Groups;
                TraceEvents.Log.Debug(string.Format("GetWorkspaces - Groups Count - No Filters -  {0}", data.Count));
                List<PeopleDirectoryGroup> pagedData;

                if (filters != null)
                {
                    TraceEvents.Log.Debug("GetWorkspaces - Applying Filters - " + JsonConvert.SerializeObject(filters));
                    GroupRule rule = JsonConvert.DeserializeObject<GroupRule>(filters.ToString());
                ExpressionStarter<IPeopleDirectoryQueryable> workspace_filter_expression = PredicateBuilder.New<IPeopleDirectoryQueryable>();
                // As in GetMyWorkspacesAsync, AND rules start from a true seed and any other
                // operator from an unseeded starter.
                if (rule.op.ToLower().Equals("and"))
                {
                    workspace_filter_expression = PredicateBuilder.New<IPeopleDirectoryQueryable>(x => true);
                }
                workspace_filter_expression = PeopleUtility.BuildFilterExpression(workspace_filter_expression, rule, peopleData.Groups.ConvertAll(group => (IPeopleDirectoryQueryable)group));
                data = data.Where(workspace_filter_expression).ToList();
                    TraceEvents.Log.Debug(string.Format("GetWorkspaces - Groups Count - Post Filters -  {0}", data.Count));
                }

                if (!includePrivate)
                {
                TraceEvents.Log.Debug("GetWorkspaces - Excluding Private Workspaces");

                //only show public groups
                data = data.Where(g => g.GetValueForProperty("visibility").Equals("public", StringComparison.CurrentCultureIgnoreCase)).ToList();

                TraceEvents.Log.Debug(string.Format("GetWorkspaces - Groups Count - Post Excluding Private Workspaces -  {0}", data.Count));
            }

            //Exclude Deleted Workspaces just before the result page is returned
            data = ExcludeDeletedWorkspaces(data);
            TraceEvents.Log.Debug(string.Format("GetWorkspaces - Groups Count - Post Excluding Deleted Workspaces -  {0}", data.Count));


            // Both branches skip pageSize * (pageNumber - 1) and take pageSize; only the sort
            // direction on the typed property value differs.
            pagedData = sortAsc ? data.OrderBy(g => g.GetTypedValueForProperty(orderBy)).Skip(pageSize * (pageNumber - 1)).Take(pageSize).ToList() : data.OrderByDescending(g => g.GetTypedValueForProperty(orderBy)).Skip(pageSize * (pageNumber - 1)).Take(pageSize).ToList();

                TraceEvents.Log.Debug(string.Format("GetWorkspaces - Groups Page #{0} / sz={1} - {2}", pageNumber, pageSize, pagedData.Count));
                result.CurrentPage = pageNumber;
                    result.Groups = pagedData.ConvertAll(group =>(IPeopleDirectoryQueryable) group);
                    result.IsLastPage = data.Count < pageNumber * pageSize ? true : false;
                    result.TotalCount = data.Count;

                    return result;
            });
        }


        public void ResetData()
        {
            throw new NotImplementedException();
        }

        public Task<List<string>> SelectUserFieldDistinct(string returnField)
        {
            throw new NotImplementedException();
        }

        public void ValidateSearchSettings()
        {
            throw new NotImplementedException();
        }


        #region Workspace Bookmarking

        /// <summary>
        /// Get marked for delete workspaces from the Workspace Bookmark Store
        /// </summary>
        public async Task<List<string>> GetDeletedWorkspaceBookmarks()
        {
            // Delegates to the storage handler on a thread-pool thread once the captured request
            // context is restored.
            return await Task.Run(() =>
            {
                SetHttpContext();
                return PeopleStorageInstance.GetDeletedWorkspaceBookmarks();
            });
        }


        /// <summary>
        /// Mark a workspace for delete
        /// </summary>
        public async Task<bool> SetDeleteWorkspaceBookmark(string workspaceId)
        {
            // Returns the storage handler's boolean result unchanged; no check is made here on
            // whether the workspace exists.
            return await Task.Run(() =>
            {
                SetHttpContext();
                return PeopleStorageInstance.SetDeleteWorkspaceBookmark(workspaceId);
            });
        }

        /// <summary>
        /// Reads the bookmark list once per call and drops groups whose objectid appears in it by
        /// exact match. It runs synchronously, so callers must already be inside a task that has
        /// restored the HttpContext.
        /// </summary>
        private List<PeopleDirectoryGroup> ExcludeDeletedWorkspaces(List<PeopleDirectoryGroup> aadGroupList)
        {
            var DeletedWorkspaces = PeopleStorageInstance.GetDeletedWorkspaceBookmarks();
            TraceEvents.Log.Debug("GetWorkspaces - Deleted Workspaces - " + string.Join(",", DeletedWorkspaces));
            aadGroupList = aadGroupList.Where(g => !DeletedWorkspaces.Contains(g.GetValueForProperty("objectid"))).ToList();
            return aadGroupList;
        }
        #endregion

        private void SetHttpContext()
        {
            // An existing context on the thread is kept; only a thread without one, such as a
            // thread-pool thread, receives the captured context.
            HttpContext.Current = HttpContext.Current ?? ThreadContext;
        }
    }
}
