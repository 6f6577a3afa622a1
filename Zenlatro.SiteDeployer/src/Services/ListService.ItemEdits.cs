/*
 * Adds, deletes and rewrites SharePoint list items through the client object model. Changes are
 * queued on a ClientContext until ExecuteQuery sends them. AddItemToList writes string column
 * values into a new item. DeleteListContent finds a list by title with GetList, then
 * DeleteItemsFromList queries matching items through a CAML filter built by the two-argument
 * CreateFilterQuery and deletes them. UpdateJsonPropertyInList parses a column as JSON, applies
 * each property change through UpdateProperty and stores the serialized result. Failures are
 * written to the console and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Zenlatro.SiteDeployer.Common;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Zenlatro.Interchange.Core;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Entities.Query.Caml;

namespace Zenlatro.SiteDeployer.Services
{
    public partial class ListService : SPWrapperBase
    {
        public void AddItemToList(string listName, Dictionary<string, string> columnValues, bool useRootWeb = false)
        {
            try
            {
                using (ClientContext ctx = GetConsoleClientContext())
                {
                    var web = useRootWeb ? GetRootWeb(ctx) : GetWeb(ctx);
                    var existingList = web.Lists.GetByTitle(listName);
                    if (existingList != null)
                    {
                        var item = existingList.AddItem(new ListItemCreationInformation());
                        // Each key names a column, and its value is stored as a string. The
                        // assignments stay queued in the context until ExecuteQuery sends the new
                        // item and its values in one request.
                        foreach (string key in columnValues.Keys)
                        {
                            item[key] = columnValues[key];
                        }
                        item.Update();
                        ctx.ExecuteQuery(string.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown, so the caller learns that the item was not
                // added.
                Console.WriteLine(ex);
                throw;
            }
        }

        #region Filter query list

        /// <summary>
        /// Builds one expression per selector and joins them with And. An empty or null value
        /// becomes an IsNull test; any other value is trimmed and compared for equality. For
        /// example, {"Status": " Open ", "Owner": ""} yields Status = "Open" And Owner is null.
        /// </summary>
        private CamlQueryCriteria CreateFilterQuery(Dictionary<string, string> selectors)
        {
            var criteria = new CamlQueryCriteria();
            var expressions = new List<Expression>();
            if (selectors != null)
            {
                foreach (string key in selectors.Keys)
                {
                    if (string.IsNullOrEmpty(selectors[key]))
                    {
                        expressions.Add(new StringPropertyExpression(key).IsNull());
                        continue;
                    }
                    expressions.Add(new StringPropertyExpression(key).EqualTo(selectors[key].Trim()));
                }
            }
            criteria.Filter = Expression.And(expressions);
            return criteria;
        }

        #endregion Filter query list

        public void DeleteListContent(string listName, string selectorName, string selectorValue, bool useRootWeb = false)
        {
            try
            {
                // Connect to the Site
                using (ClientContext ctx = GetConsoleClientContext())
                {
                    var web = GetWeb(ctx);
                    // Check if the List exists
                    var existingList = GetList(ctx, listName, useRootWeb);

                    DeleteItemsFromList(ctx, existingList, selectorName, selectorValue);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error Deleting List " + listName, e);
                // As in AddItemToList, the error is rethrown after logging.
                throw;
            }
        }

        #region Get List

        /// <summary>
        /// Loads every list of the chosen web in one round trip, then matches titles in memory
        /// ignoring case, so "tasks" finds "Tasks". Returns null when no title matches.
        /// </summary>
        private List GetList(ClientContext ctx, string listName, bool useRootWeb = false)
        {
            // Get reference to Host Web
            var web = useRootWeb == true ? GetRootWeb(ctx) : GetWeb(ctx);
            var lists = web.Lists;
            var q = ctx.LoadQuery(lists);
            ctx.ExecuteQuery(string.Empty);

            return q.FirstOrDefault(folder => folder.Title.Equals(listName, StringComparison.InvariantCultureIgnoreCase));
        }

        #endregion Get List

        #region Delete Items

        private void DeleteItemsFromList(ClientContext ctx, List existingList, string selectorName, string selectorValue)
        {
            var camlQuery = new CamlQuery();
            var criteria = CreateFilterQuery(selectorName, selectorValue);
            CamlQueryRequest request = CamlQueryRequestBuilder.Build(criteria, 1000);
            camlQuery.ViewXml = request.QueryText;
            ListItemCollection existingItems = existingList.GetItems(camlQuery);

            ctx.Load(existingItems);
            ctx.ExecuteQuery(string.Empty);

            // The count is captured before the loop, and index 0 is deleted on every pass.
            // DeleteObject removes the item from the loaded collection, so the next item moves to
            // the front. With three matches, the loop runs three times.
            var itemCount = existingItems.Count;
            for (int i = 0; i < itemCount; i++)
            {
                existingItems[0].DeleteObject();
            }
            // The queued deletions reach the server together with this final ExecuteQuery.
            existingList.Update();
            ctx.ExecuteQuery(string.Empty);
        }

        private CamlQueryCriteria CreateFilterQuery(string selectorName, string selectorValue)
        {
            var criteria = new CamlQueryCriteria();
            var expressions = new List<Expression>();
            // With no selector name, no expression is added. When a name is given, selectorValue
            // is trimmed, so it must not be null.
            if (!string.IsNullOrEmpty(selectorName))
                expressions.Add(new StringPropertyExpression(selectorName).EqualTo(selectorValue.Trim()));

            criteria.Filter = Expression.And(expressions);
            return criteria;
        }

        #endregion Delete Items

        #region Update Json

        public void UpdateJsonPropertyInList(ClientContext ctx, Microsoft.SharePoint.Client.List list, ListItem listItem, string columnName, UpdateJsonItem itemToUpdate)
        {
            try
            {
                // Nothing is changed or sent when the column is empty.
                var val = listItem[columnName];
                if (val != null)
                {
                    bool isJson = true;
                    dynamic jsonObject = null;
                    //try parse the string into a json obect
                    try
                    {
                        // The expected JSON shape comes from itemToUpdate.type. A value that does
                        // not parse as that shape sets isJson to false, and the item is left
                        // unchanged instead of raising an error.
                        if (itemToUpdate.type == JsonType.Array)
                        {
                            jsonObject = JArray.Parse(val.ToString());
                        }
                        else
                        {
                            jsonObject = JObject.Parse(val.ToString());
                        }
                    }
                    catch (Exception)
                    {
                        isJson = false;
                    }

                    if (isJson)
                    {
                        // Each property is applied to the object returned by the previous step, so
                        // later properties see earlier changes. The column is reassigned after
                        // every step, and one ExecuteQuery after the loop saves the final text.
                        foreach (JsonProperty property in itemToUpdate.JsonProperties)
                        {
                            jsonObject = UpdateProperty(listItem, columnName, jsonObject, property);
                            listItem[columnName] = JsonConvert.SerializeObject(jsonObject).ToString();
                            listItem.Update();
                        }

                        list.Update();
                        ctx.ExecuteQuery(string.Empty);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("Error Updating Json property"), e);
                throw;
            }
        }

        #endregion Update Json
    }
}
