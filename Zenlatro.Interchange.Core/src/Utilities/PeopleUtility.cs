/*
 * Builds LinqKit filter expressions over people directory entries, sorts results by a property,
 * and keeps a list of deleted workspace ids in an XML bookmark file. BuildFilterExpression walks a
 * GroupRule tree recursively. Each rule's operator text becomes a FilterOperator through
 * GetFilterOperator, and FilterPeopleDirectoryObjects then sends it to a per-operator builder.
 * Those builders OR one clause per value, except NotEquals, which ANDs them. The three bookmark
 * methods share one file path: SetDeleteWorkspaceBookmark adds an id and uploads the file,
 * GetDeletedWorkspaceBookmarks reads the ids back, and ExcludeDeletedWorkspaces drops groups whose
 * ids appear there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Xml;
using Zenlatro.Common;
using Zenlatro.Common.Utilities;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Interfaces;
using static Zenlatro.Logging.TraceEvents;
using LinqKit;
using Newtonsoft.Json.Linq;

namespace Zenlatro.Interchange.Core.Utilities
{
    public static class PeopleUtility
    {
        /// <summary>
        /// Built once when the class is first used, and shared by the reader and the writer of the
        /// bookmark file, so both always touch the same file.
        /// </summary>
        private static readonly string _deletedWorkspaceFilePath = CommonUtility.CombinePathWithTempUploadPath("deletedworkspacesbookmark.xml", true);



        /// <summary>
        /// Each call ANDs or ORs one group into the predicate passed in and returns that same
        /// predicate. Each sub-group is built on a fresh starter of its own and then combined into
        /// its parent group.
        /// An op other than "and" or "or" (case-insensitive) leaves the predicate unchanged, and a
        /// null op throws.
        /// </summary>
        public static Expression<Func<IPeopleDirectoryQueryable, bool>> BuildFilterExpression(ExpressionStarter<IPeopleDirectoryQueryable> predicate, GroupRule groupRule, List<IPeopleDirectoryQueryable> groups)
        {
            if (groupRule.op.ToLower().Equals("and"))
            {
                // Starting from x => true lets each rule be ANDed on directly. An "and" group with
                // no rules and no sub-groups therefore adds a plain true to the parent.
                var nestedPredicate = PredicateBuilder.New<IPeopleDirectoryQueryable>(x => true);

                if (groupRule.rules != null)
                {
                    foreach (var rule in groupRule.rules)
                    {
                        nestedPredicate.And(FilterPeopleDirectoryObjects(rule.Property, new List<string>() { rule.Value }, GetFilterOperator(rule.Operator)));
                    }
                }
                if (groupRule.groups != null)
                {
                    foreach (var subGroup in groupRule.groups)
                    {
                        // Each sub-group gets its own empty starter, and the method returns that
                        // starter as an expression. The sub-group's whole AND/OR tree is therefore
                        // folded in as a single clause.
                        nestedPredicate.And(BuildFilterExpression(PredicateBuilder.New<IPeopleDirectoryQueryable>(), subGroup, groups));
                    }
                }
                // The finished group is combined into the caller's predicate, not returned on its
                // own. The same starter object comes back from the method.
                predicate.And(nestedPredicate);

            }
            else if (groupRule.op.ToLower().Equals("or"))
            {
                // Unlike the "and" branch, this starter has no initial expression, so the first
                // rule or sub-group becomes the start of the OR chain.
                var nestedPredicate = PredicateBuilder.New<IPeopleDirectoryQueryable>();
                if(groupRule.rules != null)
                {
                    foreach (var rule in groupRule.rules)
                    {
                        nestedPredicate.Or(FilterPeopleDirectoryObjects(rule.Property, new List<string>() { rule.Value }, GetFilterOperator(rule.Operator)));
                    }
                }
                if (groupRule.groups != null)
                {
                    foreach (var subGroup in groupRule.groups)
                    {
                        nestedPredicate.Or(BuildFilterExpression(PredicateBuilder.New<IPeopleDirectoryQueryable>(), subGroup, groups));
                    }
                }

                predicate.Or(nestedPredicate);

            }
            return predicate;
        }

        public static FilterOperator GetFilterOperator(string operatorValue)
        {
            // Matching ignores case, so "Starts-With" gives StartsWith. A null operatorValue fails
            // here with a NullReferenceException before the switch is reached.
            switch (operatorValue.ToLower())
            {
                case "equals":
                    return FilterOperator.Equals;
                case "starts-with":
                    return FilterOperator.StartsWith;
                case "ends-with":
                    return FilterOperator.EndsWith;
                case "contains":
                    return FilterOperator.Contains;
                case "jsonpath":
                    return FilterOperator.JsonPath;
                case "not-equals":
                    return FilterOperator.NotEquals;
                case "index-of":
                    return FilterOperator.IndexOf;
                default:
                    // Any text outside the seven listed names ends up here, so an unknown operator
                    // in a rule stops the whole filter build.
                    throw new InvalidDataException("Specify supported operator 'equals/not-equals/starts-with/ends-with/contains/jsonpath/index-of'");
            }
        }

        //Checks EQUAL/STARTSWITH/ENDSWITH/CONTAINS/NOTEQUALS on all users property
        public static Expression<Func<IPeopleDirectoryQueryable, bool>> FilterPeopleDirectoryObjectsOnAllProperties(List<String> propertyValues, FilterOperator op)
        {
            // Matches a user when any of its property values, turned to text with ToString,
            // satisfies the operator. The property name does not matter.
            var filteredUsers = PredicateBuilder.New<IPeopleDirectoryQueryable>();

            switch (op)
            {
                case FilterOperator.Equals:

                    // Since C# 5 each foreach iteration has its own propVal, so every lambda
                    // captures its own value and not the last one.
                    foreach (string propVal in propertyValues)
                    {
                        // Both the property text and propVal are lowercased, so "Smith" and
                        // "smith" both match.
                        filteredUsers.Or(user => user.Properties.Values.Any(p => p.ToString().ToLower().Equals(propVal.ToLower())));
                    }

                    break;
                case FilterOperator.StartsWith:
                    foreach (string propVal in propertyValues)
                    {
                        filteredUsers.Or(user => user.Properties.Values.Any(p => p.ToString().ToLower().StartsWith(propVal.ToLower())));
                    }

                    break;
                case FilterOperator.EndsWith:
                    foreach (string propVal in propertyValues)
                    {
                        filteredUsers.Or(user => user.Properties.Values.Any(p => p.ToString().ToLower().EndsWith(propVal.ToLower())));
                    }

                    break;
                case FilterOperator.Contains:
                    foreach (string propVal in propertyValues)
                    {
                        filteredUsers.Or(user => user.Properties.Values.Any(p => p.ToString().ToLower().Contains(propVal.ToLower())));
                    }

                    break;
                case FilterOperator.NotEquals:
                    foreach (string propVal in propertyValues)
                    {
                        // Values are ANDed, so with "a" and "b" a user passes only if both are
                        // missing. A user holding either value fails.
                        filteredUsers.And(user => !user.Properties.Values.Any(p => p.ToString().ToLower().Equals(propVal.ToLower())));
                    }

                    break;
                // JsonPath and IndexOf fall here and add no clause, so the starter comes back with
                // nothing set.
                default:

                    break;
            }

            return filteredUsers;
        }

        public static Expression<Func<IPeopleDirectoryQueryable, bool>> FilterPeopleDirectoryObjects(string propertyName, List<string> propertyValues,
            FilterOperator op)
        {
            // The switch has no default case. A FilterOperator value outside the seven handled
            // ones returns this empty starter.
            var filteredUsers = PredicateBuilder.New<IPeopleDirectoryQueryable>();

            switch (op)
            {

                case FilterOperator.Equals:
                    filteredUsers = EqualsOnProperty(propertyName, propertyValues);
                    break;
                case FilterOperator.StartsWith:
                    filteredUsers = StartsWithOnProperty(propertyName, propertyValues);
                    break;
                case FilterOperator.EndsWith:
                    filteredUsers = EndsWithOnProperty(propertyName, propertyValues);
                    break;
                case FilterOperator.Contains:
                    filteredUsers = ContainsInProperty(propertyName, propertyValues);
                    break;
                case FilterOperator.JsonPath:
                    // Only the property name is used here, as a JSONPath query. propertyValues is
                    // not consulted for this operator.
                    filteredUsers = JsonPathProperty(propertyName);
                    break;
                case FilterOperator.NotEquals:
                    filteredUsers = NotEqualsOnProperty(propertyName, propertyValues);
                    break;
                case FilterOperator.IndexOf:
                    filteredUsers = IndexOfArrayProperty(propertyName, propertyValues);
                    break;
            }

            return filteredUsers;
        }

        public static Expression<Func<IPeopleDirectoryQueryable, bool>> JsonPathProperty(string propertyName)
        {

            var filteredUsers = PredicateBuilder.New<IPeopleDirectoryQueryable>();

            // Each time the predicate runs, the user's "allproperties" text is parsed as JSON and
            // queried with propertyName as a JSONPath. For example, "$.department" matches when
            // that token exists. If the text is not valid JSON, JObject.Parse throws while the
            // filter is evaluated, not while it is built.
            filteredUsers.Or(user => JObject.Parse(user.GetValueForProperty("allproperties")).SelectTokens(propertyName).ToList().Count > 0);

            return filteredUsers;
        }

        public static Expression<Func<IPeopleDirectoryQueryable, bool>> ContainsInProperty(string propertyName, List<String> propertyValues)
        {
            // Case-insensitive substring test, ORed across values: with values "ann" and "bob",
            // "Joanne" passes through "ann".
            var filteredUsers = PredicateBuilder.New<IPeopleDirectoryQueryable>();

            foreach (String propVal in propertyValues)
            {
                // GetValueForProperty's result is lowercased directly, so it must not be null for
                // any user the predicate is run against.
                filteredUsers.Or(user => user.GetValueForProperty(propertyName).ToLower().Contains(propVal.ToLower()));

            }

            return filteredUsers;
        }

        public static Expression<Func<IPeopleDirectoryQueryable, bool>> IndexOfArrayProperty(string propertyName, List<string> propertyValues)
        {
            var filteredUsers = PredicateBuilder.New<IPeopleDirectoryQueryable>();
            foreach (string propVal in propertyValues)
            {
                // The property value is read as a comma-separated list, and the lowercased value
                // must equal one whole entry. For "Sales,HR", the value "hr" matches but "h" does
                // not. Entries are not trimmed, so in "Sales, HR" the second entry is " hr" and
                // "hr" does not match it.
                filteredUsers.Or(user =>
                    (user.GetValueForProperty(propertyName).ToLower().Split(new char[1] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                     ).Contains(propVal.ToLower()));
            }

            return filteredUsers;
        }

        public static Expression<Func<IPeopleDirectoryQueryable, bool>> EndsWithOnProperty(string propertyName, List<String> propertyValues)
        {

            var filteredUsers = PredicateBuilder.New<IPeopleDirectoryQueryable>();

            foreach (String propVal in propertyValues)
            {
                // Suffix test on the lowercased property value, ORed across values, so a match on
                // any one value is enough.
                filteredUsers.Or(user => user.GetValueForProperty(propertyName).ToLower().EndsWith(propVal.ToLower()));

            }

            return filteredUsers;
        }

        public static Expression<Func<IPeopleDirectoryQueryable, bool>> StartsWithOnProperty(string propertyName, List<String> propertyValues)
        {

            var filteredUsers = PredicateBuilder.New<IPeopleDirectoryQueryable>();

            foreach (String propVal in propertyValues)
            {
                // Prefix test, ORed across values. For example, "Mar" matches both "Mark" and
                // "Maria".
                filteredUsers.Or(user => user.GetValueForProperty(propertyName).ToLower().StartsWith(propVal.ToLower()));
            }

            return filteredUsers;
        }

        public static Expression<Func<IPeopleDirectoryQueryable, bool>> EqualsOnProperty(string propertyName, List<String> propertyValues)
        {
            var filteredUsers = PredicateBuilder.New<IPeopleDirectoryQueryable>();

            foreach (String propVal in propertyValues)
            {
                // Whole-value match ignoring case, ORed across values, so a list of values acts
                // like an "in" test.
                filteredUsers.Or(user => user.GetValueForProperty(propertyName).ToLower().Equals(propVal.ToLower()));

            }

            return filteredUsers;
        }

        public static Expression<Func<IPeopleDirectoryQueryable, bool>> NotEqualsOnProperty(string propertyName, List<String> propertyValues)
        {
            var filteredUsers = PredicateBuilder.New<IPeopleDirectoryQueryable>();

            foreach (String propVal in propertyValues)
            {
                // The values are ANDed. With two or more values, a user has to differ from every
                // one of them.
                filteredUsers.And(user => !user.GetValueForProperty(propertyName).ToLower().Equals(propVal.ToLower()));

            }

            return filteredUsers;
        }

        public static IOrderedEnumerable<IPeopleDirectoryQueryable> OrderPeopleDirectoryResults(List<IPeopleDirectoryQueryable> peopleDirectoryResults, string orderBy, bool sortAsc = true)
        {
            // Sorts by the raw property text with the default string comparer, so numbers stored
            // as text sort as strings ("10" before "9"). The result is deferred and can be refined
            // further with ThenBy.
            return sortAsc ? peopleDirectoryResults.OrderBy(user => user.GetValueForProperty(orderBy))
                : peopleDirectoryResults.OrderByDescending(user => user.GetValueForProperty(orderBy));
        }


        /// <summary>
        /// Returning the deleted workspace ids
        /// </summary>
        /// <returns></returns>
        public static List<string> GetDeletedWorkspaceBookmarks()
        {
            // Returned as-is when the file is missing or cannot be read, so callers always get a
            // list and never null.
            List<string> deletedWorkspaces = new List<string>();
            try
            {
                XmlDocument bookmarkDoc = new XmlDocument();
                // Existence is checked through FileService, but the XML is loaded from the same
                // local path with XmlDocument.Load.
                if (AppManager.FileService.Exists(_deletedWorkspaceFilePath))
                {
                    bookmarkDoc.Load(_deletedWorkspaceFilePath);
                    XmlNodeList workspaceNodes = bookmarkDoc.SelectNodes("//Workspace");
                    foreach (XmlNode workspaceNode in workspaceNodes)
                    {
                        // A Workspace element with no id attribute throws here. The catch then
                        // returns only the ids read before it.
                        deletedWorkspaces.Add(workspaceNode.Attributes["id"].Value);
                    }
                }

            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so an unreadable file looks the same to callers
                // as an empty bookmark list.
                Log.Error("Error detail: " + ex.Message);
            }
            return deletedWorkspaces;
        }

        /// <summary>
        /// Wrting deleted workspace bookmarks to xml file
        /// </summary>
        /// <param name="workspaceId"></param>
        /// <returns></returns>
        public static bool SetDeleteWorkspaceBookmark(string workspaceId)
        {
            Log.Debug("SetDeleteWorkspaceBookmark - workspaceId => " + workspaceId);
            bool success = false;
            try
            {
                XmlDocument bookmarkDoc = new XmlDocument();
                XmlNode root;
                // When no file exists, a fresh document with a deletebookmarks root is created.
                // Otherwise the loaded document's first child is used as the root that new entries
                // go under.
                if (!AppManager.FileService.Exists(_deletedWorkspaceFilePath))
                {
                    Log.Debug("SetDeleteWorkspaceBookmark - File does not exists, creating new");
                    bookmarkDoc = new XmlDocument();
                    root = bookmarkDoc.CreateElement("deletebookmarks");
                    bookmarkDoc.AppendChild(root);
                }
                else
                {
                    Log.Debug("SetDeleteWorkspaceBookmark - File found, updating");
                    bookmarkDoc.Load(_deletedWorkspaceFilePath);
                    root = bookmarkDoc.FirstChild;
                }

                // Ids are compared with ==, which is exact and case-sensitive. Adding "ABC" when
                // "abc" is already stored creates a second entry.
                bool workspaceExists = bookmarkDoc.SelectNodes("//Workspace").Cast<XmlNode>()
                    .Any(node => node.Attributes?["id"]?.Value == workspaceId);
                // An id that is already present is not appended again, but the file is still saved
                // and uploaded below and the method still returns true.
                if (!workspaceExists)
                {
                    XmlElement ndAppend = bookmarkDoc.CreateElement("Workspace");
                    ndAppend.SetAttribute("id", workspaceId);
                    root.AppendChild(ndAppend);
                }

                // The local save has to come first, because the upload on the next step sends this
                // same path.
                bookmarkDoc.Save(_deletedWorkspaceFilePath);

                //upload the file to AppManager.FileService
                AppManager.FileService.Upload(_deletedWorkspaceFilePath, _deletedWorkspaceFilePath);

                // Set only after both save and upload finish. Any exception leaves it false, and
                // the exception itself is only logged.
                success = true;
                Log.Debug("SetDeleteWorkspaceBookmark - success");
            }
            catch (Exception ex)
            {
                Log.Error("Error detail: " + ex.Message);
            }
            return success;
        }

        /// <summary>
        /// Removing deleted workspaces from list of workspaces
        /// </summary>
        /// <param name="aadGroupList"></param>
        /// <returns></returns>
        public static async Task<List<PeopleDirectoryGroup>> ExcludeDeletedWorkspaces(List<PeopleDirectoryGroup> aadGroupList)
        {
            // The synchronous file read runs on a thread-pool thread, so the caller's thread is
            // not blocked while the XML is loaded.
            List<string> deletedWorkspaces = await Task.Run(() =>
            {
                return GetDeletedWorkspaceBookmarks();
            });

            Log.Debug("PeopleUtility - Deleted Workspaces - " + string.Join(",", deletedWorkspaces));
            // A group is dropped if either its groupId or its objectid is in the bookmark list,
            // compared exactly and case-sensitively. For example, with deleted ["g1"], a group
            // whose objectid is "g1" is removed. A new list is built, so the caller's list is left
            // unchanged. An empty bookmark list keeps every group.
            aadGroupList = aadGroupList.Where(g => !deletedWorkspaces.Contains(g.GetValueForProperty("groupId")) &&
            !deletedWorkspaces.Contains(g.GetValueForProperty("objectid"))).ToList();
            return aadGroupList;
        }
    }
}
