/*
 * Answers people-directory questions by building filter expressions over configured field names
 * and running them through AzureSearchService: single-user lookups, paged user and workspace
 * listings, group memberships, facet values, personas and licence checks. Each query method
 * creates its own search service and fills a GenericPropertyQueryCriteria with a source index,
 * paging, filter and optional sort. It then flattens every returned entity into string key/value
 * pairs, turning null values into empty strings. All calls share two static settings objects: one
 * maps logical property names to index fields, the other names the index for each entity kind. The
 * bookmark methods run PeopleUtility work on a pool thread and first restore the HttpContext
 * captured when the instance was built.
 */
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Enums;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using static Zenlatro.Logging.TraceEvents;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace Zenlatro.Interchange.Services.Directory
{
    /// <summary>
    /// Implements IPeopleQuery over search indexes. Its only per-instance state is the HttpContext
    /// captured at construction. Everything else is the two shared static settings objects.
    /// </summary>
    public class PeopleSearchQuery : IPeopleQuery
    {
        /// <summary>
        /// Loaded once, on first use of the type. Get(name) turns a logical property name such as
        /// "mail", "department" or an orderBy value into the index field name. ObjectId, UserId,
        /// Visibility, GroupName and similar members name fixed fields directly.
        /// </summary>
        static readonly PeopleDataKeyFields peopleDataKeyFields = AppSettings.GetPeopleDataKeyFields();
        /// <summary>
        /// Supplies the index names used as SourceName: Users, UserGroups, Groups and Persona.
        /// </summary>
        static readonly PeopleDataEntity peopleDataEntity = AppSettings.GetSearchIndexEntity();
        /// <summary>
        /// Returns every field of one user as strings. A GUID-shaped objectId is matched only on
        /// the object-id field. Any other string is matched on either the user principal name or
        /// the mapped "mail" field, so an address finds the user through either one. A page size of
        /// 1 limits the lookup to one entity, and no match gives an empty dictionary.
        /// </summary>
        public async Task<Dictionary<string, object>> GetUserPropertiesAsync(string objectId, string properties)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            List<Expression> expressions = new List<Expression>();
            if (Guid.TryParse(objectId, out Guid userId))
            {
                expressions.Add(
                    new StringPropertyExpression(peopleDataKeyFields.ObjectId).EqualTo(objectId)
                    );
            }
            else
            {
                expressions.Add(
                    new StringPropertyExpression(peopleDataKeyFields.UserPrincipalName).EqualTo(objectId)
                    );
                expressions.Add(
                    new StringPropertyExpression(peopleDataKeyFields.Get("mail")).EqualTo(objectId)
                    );
            }
            // The collected expressions are OR'ed together. In the GUID branch the list holds a
            // single expression.
            GenericPropertyQueryCriteria queryCriteria = new GenericPropertyQueryCriteria()
            {
                Paging = new Paging()
                {
                    PageIndex = 1,
                    PageSize = 1
                },
                SourceName = peopleDataEntity.Users,
                Filter = Expression.Or(expressions)
            };

            AzureSearchService searchService = new AzureSearchService();
            var entities = await searchService.SearchAsync(queryCriteria);

            // With PageSize 1 only one entity is expected here. If more than one came back,
            // Dictionary.Add would throw on the repeated keys.
            foreach (var entity in entities.RelevantResults)
            {
                foreach (var key in entity.Keys)
                {
                    result.Add(key, entity[key] == null ? "" : entity[key].ToString());
                }
            }

            return result;
        }
        /// <summary>
        /// Returns one page of users. The filters JSON is read as PeopleDirectoryQueryFilters. The
        /// values of each filter are OR'ed on that filter's field, and the separate filters are
        /// AND'ed together. pageNumber is passed straight through as a 1-based PageIndex and also
        /// drives IsLastPage.
        /// </summary>
        public async Task<PeopleDirectoryUserQueryResult> GetUsersAsync(JObject filters, int pageSize, int pageNumber, string orderBy, bool sortAsc = true)
        {
            PeopleDirectoryUserQueryResult result = new PeopleDirectoryUserQueryResult();

            GenericPropertyQueryCriteria queryCriteria = new GenericPropertyQueryCriteria()
            {
                Paging = new Paging()
                {
                    PageIndex = pageNumber,
                    PageSize = pageSize
                },
                SourceName = peopleDataEntity.Users
            };
            var users = new List<PeopleDirectoryUser>();

            if (filters != null)
            {
                var filterObjects = JsonConvert.DeserializeObject<PeopleDirectoryQueryFilters>(filters.ToString());

                if (filterObjects.Filters != null)
                {
                    var filterExpressions = new List<Expression>();
                    foreach (var filter in filterObjects.Filters)
                    {
                        // The "__akquery__" pseudo-property is not a field filter. Its first value
                        // becomes the free-text QueryText, and any further values are ignored. An
                        // empty Values list would throw here.
                        if (filter.Property == "__akquery__")
                        {
                            queryCriteria.QueryText = filter.Values[0];
                        }
                        else
                        {
                            // BuildOr produces one OR group per filter. For example, department
                            // with values A and B matches users in either department.
                            filterExpressions.Add(
                            LogicalUtility.BuildOr(peopleDataKeyFields.Get(filter.Property), filter.Values, PeopleUtility.GetFilterOperator(filter.Operator))
                            );
                        }
                    }

                    // All field filters are AND'ed into the criteria. When every entry was
                    // "__akquery__", the And is built from an empty list.
                    queryCriteria.Filter = queryCriteria.Filter.BuildAndExpression(Expression.And(filterExpressions));
                }
            }

            if (!string.IsNullOrEmpty(orderBy))
            {
                // orderBy is a logical name and is mapped through Get. Only one sort key is ever
                // applied.
                queryCriteria.OrderBy = new List<SortOrder>
                {
                    new SortOrder(new StringPropertyExpression(peopleDataKeyFields.Get(orderBy)),
                        sortAsc ? SortDirection.Ascending : SortDirection.Descending)
                };
            }

            AzureSearchService searchService = new AzureSearchService();
            var entities = await searchService.SearchAsync(queryCriteria);

            foreach (var entity in entities.RelevantResults)
            {
                var kvp = new List<KeyValuePair<string, string>>();
                foreach (var key in entity.Keys)
                {
                    kvp.Add(new KeyValuePair<string, string>(key, entity[key] == null ? "" : entity[key].ToString()));
                }
                users.Add(new PeopleDirectoryUser(kvp.ToArray()));
            }

            result.CurrentPage = pageNumber;
            // ResultRowsCount is the total match count, not the size of this page. For example,
            // with 45 rows and pageSize 20, page 2 gives 45 < 40, which is false, and page 3 gives
            // 45 < 60, which is true.
            result.IsLastPage = entities.ResultRowsCount < (pageNumber) * pageSize;
            result.TotalCount = entities.ResultRowsCount;
            // ConvertAll only upcasts each user to the interface type the result exposes.
            result.Users = users.ConvertAll<IPeopleDirectoryQueryable>(user => user);

            return result;
        }

        /// <summary>
        /// Returns the group values linked to one user from the UserGroups index. "memberof"
        /// becomes "groupName" and "objectid" becomes "userId", both compared case-insensitively.
        /// The empty-argument checks run only after this renaming.
        /// </summary>
        public async Task<List<string>> GetGroupsAsync(string emailFieldName, string emailFieldValue, string groupsFieldName)
        {
            if (groupsFieldName.ToLower() == "memberof") groupsFieldName = "groupName";
            if (emailFieldName.ToLower() == "objectid")
            {
                emailFieldName = "userId";
                Log.Debug("PeopleSearchQuery => GetGroupsAsync() => transformed emailFieldName (objectId) => (userId)");
            }

            if (string.IsNullOrEmpty(emailFieldName)) throw new ArgumentNullException(nameof(emailFieldName));
            if (string.IsNullOrEmpty(emailFieldValue)) throw new ArgumentNullException(nameof(emailFieldValue));
            if (string.IsNullOrEmpty(groupsFieldName)) throw new ArgumentNullException(nameof(groupsFieldName));
            // A single page of at most 1000 membership rows is read. Rows past that are not
            // returned.
            var paging = new Paging { PageIndex = 1, PageSize = 1000 };
            // Search builds both a prefix text query and an exact filter from emailFieldValue. It
            // returns the groupsFieldName values, with the field name mapped through Get.
            return await Search(peopleDataEntity.UserGroups, emailFieldName, emailFieldValue, groupsFieldName, paging);
        }
        /// <summary>
        /// facetNames is a comma-separated list of logical names. Empty entries are dropped, so
        /// "department,,title," yields two names. Each name is mapped through Get before the facet
        /// request. Any exception is logged and turned into an empty dictionary, so callers never
        /// see the error.
        /// </summary>
        public async Task<Dictionary<string, List<string>>> GetFacetsAsync(string facetNames)
        {
            try
            {
                // No sorting happens here: the order of the names follows the input string.
                var alphabetizedFacetNames = facetNames.Split(',')
                            .Where(f => !string.IsNullOrEmpty(f))
                            .Select(f => peopleDataKeyFields.Get(f))
                            .ToArray();

                AzureSearchService searchService = new AzureSearchService();
                return await searchService.GetFacetsAsync(
                    AppSettings.GetSearchIndexEntity().Users, alphabetizedFacetNames, 1000);
            }
            catch (Exception e)
            {
                Log.Error(e);
                return new Dictionary<string, List<string>>();
            }
        }
        /// <summary>
        /// Reads the department facet list under the mapped field name. If GetFacetsAsync caught an
        /// error and returned an empty dictionary, this indexer throws KeyNotFoundException.
        /// </summary>
        public async Task<List<string>> GetDepartmentsAsync()
        {
            var departmentField = peopleDataKeyFields.Get("department");
            var response = await GetFacetsAsync(departmentField);
            return response[departmentField];
        }
        /// <summary>
        /// userIds is a comma-separated list of object ids. The index is queried for those ids, and
        /// the results are then filtered again in memory. A user is kept only if their object id is
        /// in the list and their mapped assignedlicenses value is longer than two characters.
        /// </summary>
        public async Task<List<PeopleDirectoryUser>> CheckAssignedLicensesAsync(string userIds)
        {
            GenericPropertyQueryCriteria queryCriteria = new GenericPropertyQueryCriteria()
            {
                Paging = new Paging()
                {
                    PageIndex = 1,
                    PageSize = 1000
                },
                SourceName = AppSettings.GetSearchIndexEntity().Users
            };

            // Trailing commas are removed before the list is handed to In, so "a,b," is sent as
            // "a,b".
            userIds = userIds.TrimEnd(',');
            var users = new List<PeopleDirectoryUser>();

            var objectIdExpr = new StringPropertyExpression(peopleDataKeyFields.ObjectId).In(userIds);
            queryCriteria.Filter = queryCriteria.Filter.BuildAndExpression(objectIdExpr);

            var searchService = new AzureSearchService();
            var entities = await searchService.SearchAsync(queryCriteria);

            foreach (var entity in entities.RelevantResults)
            {
                var kvp = new List<KeyValuePair<string, string>>();
                foreach (var key in entity.Keys)
                {
                    kvp.Add(new KeyValuePair<string, string>(key, entity[key] == null ? "" : entity[key].ToString()));
                }
                users.Add(new PeopleDirectoryUser(kvp.ToArray()));
            }

            // The same list is split again, dropping empty pieces. Contains compares exact,
            // case-sensitive strings against each user's object id.
            string[] selectedUsers = userIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<PeopleDirectoryUser> aadUserList = users.Where(u =>
                selectedUsers.Contains(u.GetValueForProperty(peopleDataKeyFields.ObjectId)) &&
                u.GetValueForProperty(peopleDataKeyFields.Get("assignedlicenses")).Length > 2
            ).ToList();

            return aadUserList;
        }

        /// <summary>
        /// Returns one page from the Groups index. The filters JSON is read as a GroupRule whose
        /// rules each give a field, value and operator. Its op decides whether the rules are
        /// combined with OR or AND. A visibility condition is then always AND'ed on, followed by
        /// the optional sort. Deleted workspaces are removed only after the page has been fetched.
        /// </summary>
        public async Task<PeopleDirectoryGroupQueryResult> GetWorkspacesAsync(JObject filters, int pageSize, int pageNumber, string orderBy, bool sortAsc, bool includePrivate)
        {
            var result = new PeopleDirectoryGroupQueryResult();

            var queryCriteria = new GenericPropertyQueryCriteria()
            {
                Paging = new Paging()
                {
                    PageIndex = pageNumber,
                    PageSize = pageSize
                },
                SourceName = peopleDataEntity.Groups
            };

            List<PeopleDirectoryGroup> groups = new List<PeopleDirectoryGroup>();

            Log.Debug($"PeopleSearchQuery => GetWorkspacesAsync() => (filters != NULL) => {filters != null}");
            if (filters != null)
            {
                Log.Debug($"PeopleSearchQuery => GetWorkspacesAsync() => filters = {filters}");
                var filterObjects = JsonConvert.DeserializeObject<GroupRule>(filters.ToString());

                if (filterObjects != null)
                {
                    var filterExpressions = new List<Expression>();
                    // Each rule becomes a single-value condition through LogicalUtility.Build.
                    // This differs from GetUsersAsync, where each filter takes a list of values.
                    foreach (var filter in filterObjects.rules)
                    {
                        Log.Debug("PeopleSearchQuery => GetWorkspacesAsync() => filter.Property = " + filter.Property);
                        Log.Debug("PeopleSearchQuery => GetWorkspacesAsync() => filter.Value = " + filter.Value);
                        Log.Debug("PeopleSearchQuery => GetWorkspacesAsync() => filter.Operator = " + filter.Operator);
                        filterExpressions.Add(
                        LogicalUtility.Build(peopleDataKeyFields.Get(filter.Property), filter.Value, PeopleUtility.GetFilterOperator(filter.Operator))
                    );
                    }
                    // Only an exact, lower-case "or" selects OR. Any other op value, including
                    // "OR" or none, combines the rules with AND.
                    queryCriteria.Filter = filterObjects.op == "or"
                        ? queryCriteria.Filter.BuildAndExpression(Expression.Or(filterExpressions))
                        : queryCriteria.Filter.BuildAndExpression(Expression.And(filterExpressions));
                }
            }

            // Without includePrivate only groups whose visibility is "public" match.
            if (!includePrivate)
            {
                queryCriteria.Filter = queryCriteria.Filter.BuildAndExpression(new StringPropertyExpression(peopleDataKeyFields.Visibility).EqualTo("public"));
            }
            else
            {
                // With includePrivate the condition widens to "public" or "private". Groups with
                // any other visibility value stay excluded in both cases.
                queryCriteria.Filter =
                    queryCriteria.Filter.BuildAndExpression(
                        ExpressionUtility.BuildOrExpression(
                            new StringPropertyExpression(peopleDataKeyFields.Visibility).EqualTo("public"),
                            new StringPropertyExpression(peopleDataKeyFields.Visibility).EqualTo("private")
                        )
                    );

            }

            if (!string.IsNullOrEmpty(orderBy))
            {
                queryCriteria.OrderBy = new List<SortOrder>
                {
                    new SortOrder(new StringPropertyExpression(peopleDataKeyFields.Get(orderBy)),
                        sortAsc ? SortDirection.Ascending : SortDirection.Descending)
                };
            }

            var searchService = new AzureSearchService();
            var entities = await searchService.SearchAsync(queryCriteria);


            foreach (var entity in entities.RelevantResults)
            {
                var kvp = new List<KeyValuePair<string, string>>();
                foreach (var key in entity.Keys)
                {
                    kvp.Add(new KeyValuePair<string, string>(key, entity[key] == null ? "" : entity[key].ToString()));
                }
                groups.Add(new PeopleDirectoryGroup(kvp.ToArray()));
            }

            // Deleted workspaces are removed after paging. A page can therefore hold fewer than
            // pageSize groups while TotalCount and IsLastPage still use the raw search count.
            groups = await PeopleUtility.ExcludeDeletedWorkspaces(groups);

            result.TotalCount = entities.ResultRowsCount;
            result.CurrentPage = pageNumber;
            result.IsLastPage = entities.ResultRowsCount < (pageNumber) * pageSize;
            result.Groups = groups.ConvertAll<IPeopleDirectoryQueryable>(user => user);
            return result;
        }
        /// <summary>
        /// Lists the workspaces linked to one user by querying membership rows in the UserGroups
        /// index, where upnFieldName equals upnValue. User-facing names are translated to that
        /// index's fields first. The same rule filters, visibility condition and deleted-workspace
        /// removal as GetWorkspacesAsync then apply. Sorting is always ascending.
        /// </summary>
        public async Task<PeopleDirectoryGroupQueryResult> GetMyWorkspacesAsync(JObject filters, string upnFieldName, string upnValue, int pageSize, int pageNumber, string orderBy, bool includePrivate)
        {
            var result = new PeopleDirectoryGroupQueryResult();

            AzureSearchService searchService = new AzureSearchService();

            var groups = new List<PeopleDirectoryGroup>();

            // An object-id field name is compared case-insensitively and replaced by the UserId
            // field of the membership rows.
            if (upnFieldName.ToLower() == peopleDataKeyFields.ObjectId.ToLower())
            {
                upnFieldName = peopleDataKeyFields.UserId;
                Log.Debug("PeopleSearchQuery => GetMyWorkspacesAsync() => transformed upnFieldName (objectId) => (userId)");
            }

            // orderBy carries a type suffix. "displayname:string" becomes the GroupName field plus
            // ":string", and the whole string is then mapped through Get.
            if (orderBy.Equals("displayname:string", StringComparison.InvariantCultureIgnoreCase))
            {
                orderBy = peopleDataKeyFields.GroupName + ":string";
                Log.Debug("PeopleSearchQuery => GetMyWorkspacesAsync() => transformed orderBy (displayname) => (groupName)");
            }

            // The filter starts as the single user match, so every later BuildAndExpression
            // narrows the results to this user's rows.
            var queryCriteria = new GenericPropertyQueryCriteria()
            {
                Paging = new Paging()
                {
                    PageIndex = pageNumber,
                    PageSize = pageSize
                },
                Filter = ExpressionUtility.BuildAndExpression(null,
                    new StringPropertyExpression(peopleDataKeyFields.Get(upnFieldName)).EqualTo(upnValue)
                    ),
                SourceName = peopleDataEntity.UserGroups
            };

            if (filters != null)
            {
                Log.Debug($"PeopleSearchQuery => GetMyWorkspacesAsync() => (filters != NULL) => {filters != null}");
                var filterObjects = JsonConvert.DeserializeObject<GroupRule>(filters.ToString());
                if (filterObjects != null)
                {
                    Log.Debug($"PeopleSearchQuery => GetMyWorkspacesAsync() => filters = => {filters}");
                    var filterExpressions = new List<Expression>();
                    foreach (var filter in filterObjects.rules)
                    {
                        Log.Debug("PeopleSearchQuery => GetMyWorkspacesAsync() => filter.Property = " + filter.Property + " / filter.Operator = " + filter.Operator + " / filter.Value = " + filter.Value + " / ");
                        if (filter.Property.Equals("displayname", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The deserialized rule is changed in place. The rule object is local
                            // to this call, so the change goes no further.
                            filter.Property = peopleDataKeyFields.GroupName;
                            Log.Debug("PeopleSearchQuery => GetMyWorkspacesAsync() => transformed filter.Property (displayname) => (groupName)");
                        }

                        filterExpressions.Add(
                        LogicalUtility.Build(peopleDataKeyFields.Get(filter.Property), filter.Value, PeopleUtility.GetFilterOperator(filter.Operator))
                    );
                    }
                    queryCriteria.Filter = filterObjects.op == "or"
                        ? queryCriteria.Filter.BuildAndExpression(Expression.Or(filterExpressions))
                        : queryCriteria.Filter.BuildAndExpression(Expression.And(filterExpressions));
                }
            }

            if (!includePrivate)
            {
                queryCriteria.Filter = queryCriteria.Filter.BuildAndExpression(new StringPropertyExpression(peopleDataKeyFields.Visibility).EqualTo("public"));
            }
            else
            {
                queryCriteria.Filter =
                    queryCriteria.Filter.BuildAndExpression(
                        ExpressionUtility.BuildOrExpression(
                            new StringPropertyExpression(peopleDataKeyFields.Visibility).EqualTo("public"),
                            new StringPropertyExpression(peopleDataKeyFields.Visibility).EqualTo("private")
                        )
                    );

            }

            if (!string.IsNullOrEmpty(orderBy))
            {
                // There is no sortAsc parameter, so the sort direction is fixed.
                queryCriteria.OrderBy = new List<SortOrder>
                {
                    new SortOrder(new StringPropertyExpression(peopleDataKeyFields.Get(orderBy)),
                        SortDirection.Ascending)
                };
            }

            var entities = await searchService.SearchAsync(queryCriteria);

            foreach (var entity in entities.RelevantResults)
            {
                var kvp = new List<KeyValuePair<string, string>>();
                foreach (var key in entity.Keys)
                {
                    kvp.Add(new KeyValuePair<string, string>(key, entity[key] == null ? "" : entity[key].ToString()));
                }
                groups.Add(new PeopleDirectoryGroup(kvp.ToArray()));
            }

            groups = await PeopleUtility.ExcludeDeletedWorkspaces(groups);

            Log.Debug($"PeopleSearchQuery => GetMyWorkspacesAsync() => entities.RelevantResults.Count = {entities.RelevantResults.Count}");
            result.TotalCount = entities.ResultRowsCount;
            result.CurrentPage = pageNumber;
            result.IsLastPage = entities.ResultRowsCount < (pageNumber) * pageSize;
            result.Groups = groups.ConvertAll<IPeopleDirectoryQueryable>(group => group);

            return result;
        }
        /// <summary>
        /// Returns the persona names recorded for a user in the Persona index. Only the PersonaName
        /// field is requested. When siteId is given, the results are also restricted to that site.
        /// </summary>
        public async Task<List<string>> GetUserPersonas(string userId, string siteId = null)
        {
            var response = new List<string>();

            AzureSearchService searchService = new AzureSearchService();

            GenericPropertyQueryCriteria criteria = new GenericPropertyQueryCriteria()
            {
                SourceName = peopleDataEntity.Persona,
                SelectFields = new HashSet<PropertyExpression>() { new StringPropertyExpression(peopleDataKeyFields.PersonaName) },
                Filter = new StringPropertyExpression(peopleDataKeyFields.UserId).EqualTo(userId)
            };

            if (!string.IsNullOrEmpty(siteId))
            {
                // Filter is already set to the user match here, so And can be called on it
                // directly.
                criteria.Filter = criteria.Filter.And(new StringPropertyExpression(peopleDataKeyFields.SiteId).EqualTo(siteId));
            }

            var entities = await searchService.SearchAsync(criteria);

            foreach (var entity in entities.RelevantResults)
            {
                response.Add(entity[peopleDataKeyFields.PersonaName].ToString());
            }

            return response;
        }
        /// <summary>
        /// Returns the values of the first facet in the response. With a single field name there is
        /// at most one entry. A field with no facet data, or a facet request that failed, gives an
        /// empty list.
        /// </summary>
        public async Task<List<string>> SelectUserFieldDistinct(string returnField)
        {
            var response = await GetFacetsAsync(returnField);
            if (response.Count > 0)
            {
                return response.First().Value;
            }
            else
            {
                return new List<string>();
            }
        }
        public async Task<List<string>> CustomSearch(string indexName, string searchValue, string selectField, Paging paging)
        {
            var response = new List<string>();

            AzureSearchService azureSearch = new AzureSearchService();
            var searchKeyword = searchValue.Split('@');

            GenericPropertyQueryCriteria criteria = new GenericPropertyQueryCriteria()
            {
                QueryText = $"{searchKeyword[0]}*",
                Filter = null,
                SourceName = indexName,
                Paging = paging
            };
            criteria.SelectFields.Add(GenericListPropertyExpression.GetStringProperty(selectField));

            var searchResponse = await azureSearch.SearchAsync(criteria);

            if (searchResponse != null)
            {
                foreach (var item in searchResponse.RelevantResults)
                {
                    if (selectField == "*")
                    {
                        response.Add(JsonConvert.SerializeObject(item));
                    }
                    else
                    {
                        response.Add(item[selectField].ToString());
                    }
                }
            }

            return response;
        }
        /// <summary>
        /// Delegates the settings check to the search service, using the Users index.
        /// </summary>
        public void ValidateSearchSettings()
        {
            AzureSearchService azureSearchService = new AzureSearchService();
            azureSearchService.ValidateSearchSettings(peopleDataEntity.Users);
        }
        public void ResetData()
        {
            //NOTE: No need for ResetData        
        }
        /// <summary>
        /// Field initializer, so it holds HttpContext.Current from the moment the instance was
        /// created. It is null when the instance was created outside a request.
        /// </summary>
        private HttpContext ThreadContext = HttpContext.Current;
        /// <summary>
        /// The synchronous PeopleUtility call runs on a pool thread, where HttpContext.Current is
        /// normally empty. The context is therefore restored first.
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
        /// Same pattern as GetDeletedWorkspaceBookmarks: restore the context on the pool thread,
        /// then run the PeopleUtility call.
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
        /// Keeps a context that is already present and falls back to the captured one only when the
        /// current thread has none.
        /// </summary>
        private void SetHttpContext()
        {
            HttpContext.Current = HttpContext.Current ?? ThreadContext;
        }
        private static async Task<List<string>> Search(string indexName, string searchField, string searchValue, string selectField, Paging paging)
        {
            var response = new List<string>();

            AzureSearchService azureSearch = new AzureSearchService();

            var searchKeyword = searchValue.Split('@')[0] + "*";
            // Without this reset, "*" would become "**" after the '@' split and suffix. "*" alone
            // means match everything.
            if (searchValue == "*")
            {
                searchKeyword = "*";
            };

            Expression filter;
            // A "*" value also drops the equality filter, so every row in the index, up to the
            // page size, is returned.
            if (searchValue == "*")
            {
                filter = null;
            }
            else
            {
                filter = new StringPropertyExpression(peopleDataKeyFields.Get(searchField)).EqualTo(searchValue);
            }

            GenericPropertyQueryCriteria criteria = new GenericPropertyQueryCriteria()
            {
                QueryText = searchKeyword,
                Filter = filter,
                SourceName = indexName,
                Paging = paging,
            };
            // Unlike CustomSearch, the select field is mapped through Get, matching the name the
            // results are read by below.
            criteria.SelectFields.Add(GenericListPropertyExpression.GetStringProperty(peopleDataKeyFields.Get(selectField)));

            var searchResponse = await azureSearch.SearchAsync(criteria);

            if (searchResponse != null)
            {

                foreach (var item in searchResponse.RelevantResults)
                {
                    // The result is read by the mapped field name selected above; a null value
                    // is stored as an empty string.
                    response.Add(item[peopleDataKeyFields.Get(selectField)] == null ? string.Empty : item[peopleDataKeyFields.Get(selectField)].ToString());
                }
            }

            return response;
        }
    }
}
