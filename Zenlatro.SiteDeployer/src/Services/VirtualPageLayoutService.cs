/*
 * Reads JSON layout definitions from a folder on disk, maps each one to a VirtualPageLayoutModel
 * and writes them into the "SavedLayouts_AK" SharePoint list. ProvisionLayouts drives the flow:
 * GetLayoutFiles loads and maps the files, then DeployVirtualPageLayouts opens one client context
 * and finds the list. For each model it turns every public property into a column-name/value pair.
 * A CAML filter on PageLayoutId then decides whether the first matching item is updated in place
 * or a new item is added through a separate context. AssetDirectory has to be set first, because
 * Path.Combine throws on a null segment.
 */
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Caml;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Models;
using Zenlatro.SiteDeployer.Models.Helpers;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Zenlatro.SiteDeployer.Services
{
    public class VirtualPageLayoutService : SPWrapperBase
    {
        private const string _contentDirectory = "SiteDefinitions";
        /// <summary>
        /// Root directory for assets
        /// </summary>
        public string AssetDirectory { get; set; }
        private const string _layoutDirectory = "VirtualPageLayouts";


        public void ProvisionLayouts()
        {
            IEnumerable<VirtualPageLayoutModel> layouts = GetLayoutFiles();

            DeployVirtualPageLayouts(layouts);
        }

        private IEnumerable<VirtualPageLayoutModel> GetLayoutFiles()
        {
            // The folder is EnvironmentPath\SiteDefinitions\<AssetDirectory>\VirtualPageLayouts,
            // and only *.json files directly inside it are read, not those in subfolders.
            string layoutDir = Path.Combine(EnvironmentPath, _contentDirectory, AssetDirectory, _layoutDirectory);
            string[] files = Directory.GetFiles(layoutDir, "*.json", SearchOption.TopDirectoryOnly);

            WriteMessage("Reading Path: " + layoutDir);
            List<VirtualPageLayoutModel> layouts = new List<VirtualPageLayoutModel>();
            foreach (string file in files)
            {
                string fileName = Path.GetFileNameWithoutExtension(file);

                WriteMessage("Layout Found: " + fileName);
                if (System.IO.File.Exists(file))
                {
                    string fileContents = System.IO.File.ReadAllText(file);

                    // Strips real tab, newline and carriage-return characters, including any
                    // inside JSON string values, so a file holding only whitespace of those kinds
                    // becomes empty and is skipped.
                    fileContents = Regex.Replace(fileContents, @"\t|\n|\r", String.Empty);
                    if (!String.IsNullOrEmpty(fileContents))
                    {
                        var layoutModel = JsonConvert.DeserializeObject<Layout>(fileContents);

                        // The deserialized Layout is converted by ModelMapper, and the mapped
                        // model's properties later become list columns.
                        VirtualPageLayoutModel layout = ModelMapper.MapLayoutModelToSharepoint(layoutModel);
                        layouts.Add(layout);
                    }
                }
            }
            return layouts;
        }

        private void DeployVirtualPageLayouts(IEnumerable<VirtualPageLayoutModel> layouts)
        {
            // One dictionary is reused for every model and cleared at the start of each pass;
            // without the clear, Dictionary.Add would throw on the second model's first property
            // name.
            Dictionary<string, string> columnValues = new Dictionary<string, string>();
            using (ClientContext ctx = GetConsoleClientContext())
            {
                Web web = GetWeb(ctx);
                // GetList matches the title case-insensitively and returns null when no list has
                // that title.
                List list = GetList(ctx, "SavedLayouts_AK");

                Web rootWeb = ctx.Site.RootWeb;
                ctx.Load(rootWeb, r => r.Id, r => r.Title, r => r.Url);
                ctx.Load(list);
                // Sends the pending loads of the root web fields and the list in a single round
                // trip.
                ctx.ExecuteQuery(string.Empty);


                foreach (VirtualPageLayoutModel model in layouts)
                {
                    columnValues.Clear();
                    foreach (PropertyInfo prop in model.GetType().GetProperties())
                    {
                        // Each property name is written as a column name, so it must match an
                        // internal field name in the list; every value is stored as its ToString
                        // form.
                        columnValues.Add(prop.Name, prop.GetValue(model).ToString());
                    }
                    // The lookup and the later update each run their own query, so updating an
                    // item costs two round trips.
                    bool exist = ListItemExists("PageLayoutId", model.PageLayoutId, list, ctx);
                    if (exist)
                        UpdateListItem("PageLayoutId", model.PageLayoutId, list, ctx, columnValues);
                    else
                        AddListItem("SavedLayouts_AK", columnValues, true);
                }                 
            }
        }

        /// <summary>
        /// Repeats the PageLayoutId query from ListItemExists and changes only the first returned
        /// item; an empty field name or value leaves the list untouched.
        /// </summary>
        private void UpdateListItem(string fieldName, string fieldValue, List list, ClientContext ctx, Dictionary<string, string> columns)
        {
            if (!string.IsNullOrEmpty(fieldName) && !string.IsNullOrEmpty(fieldValue))
            {
                Dictionary<string, string> selectors = new Dictionary<string, string>();
                selectors.Add(fieldName, fieldValue);

                CamlQuery caml = new CamlQuery();
                CamlQueryCriteria camlQueryCriteria = CreateFilterQuery(selectors);
                CamlQueryRequest camlQueryRequest = CamlQueryRequestBuilder.Build(camlQueryCriteria, 1000);
                caml.ViewXml = camlQueryRequest.QueryText;

                ListItemCollection items = list.GetItems(caml);
                ctx.Load(items);
                ctx.ExecuteQuery(string.Empty);

                if (items.Count > 0)
                {
                    // Every dictionary entry is written back, including PageLayoutId itself, so
                    // the key column is rewritten with the same value.
                    foreach (string key in columns.Keys)
                    {
                        items[0][key] = columns[key];
                    }

                    items[0].Update();
                    ctx.ExecuteQuery(string.Empty);
                }
            }
        }

        /// <summary>
        /// Any exception, including a missing list or an unknown column, is printed to the console
        /// and swallowed, so one failed add does not stop the loop over layouts.
        /// </summary>
        public void AddListItem(string listName, Dictionary<string, string> columnValues, bool useRootWeb = false)
        {
            try
            {
                using (ClientContext ctx = GetConsoleClientContext())
                {
                    Web web = GetWeb(ctx);
                    List list = web.Lists.GetByTitle(listName);

                    if (list != null)
                    {
                        ListItem newItem = list.AddItem(new ListItemCreationInformation());
                        foreach (string key in columnValues.Keys)
                        {
                            newItem[key] = columnValues[key];
                        }

                        newItem.Update();
                        ctx.ExecuteQuery(string.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }


        /// <summary>
        /// Loads all lists of the web in one query and filters them in memory by title.
        /// </summary>
        private List GetList(ClientContext ctx, string listName, bool useRootWeb = false)
        {
            Web web = GetWeb(ctx);
            var query = ctx.LoadQuery<List>(web.Lists);
            ctx.ExecuteQuery(string.Empty);

            return query.FirstOrDefault(folder => folder.Title.Equals(listName, StringComparison.InvariantCultureIgnoreCase));
        }


        /// <summary>
        /// True only when both arguments are non-empty and the CAML query returns at least one
        /// item.
        /// </summary>
        private bool ListItemExists(string fieldName, string fieldValue, List list, ClientContext ctx)
        {
            Boolean exist = false;

            if (!string.IsNullOrEmpty(fieldName) && !string.IsNullOrEmpty(fieldValue))
            {
                Dictionary<string, string> selectors = new Dictionary<string, string>();
                selectors.Add(fieldName, fieldValue);

                CamlQuery caml = new CamlQuery();
                CamlQueryCriteria camlQueryCriteria = CreateFilterQuery(selectors);
                CamlQueryRequest camlQueryRequest = CamlQueryRequestBuilder.Build(camlQueryCriteria, 1000);
                caml.ViewXml = camlQueryRequest.QueryText;

                ListItemCollection items = list.GetItems(caml);
                ctx.Load(items);
                ctx.ExecuteQuery(string.Empty);

                if (items.Count > 0)
                {
                    exist = true;
                }
            }
            return exist;
        }


        /// <summary>
        /// Each selector becomes one condition, and the conditions are joined with And. For
        /// example, {"PageLayoutId": " L1 "} gives PageLayoutId equal to "L1" after trimming, while
        /// an empty or null value gives an IsNull test instead.
        /// </summary>
        private CamlQueryCriteria CreateFilterQuery(Dictionary<string, string> selectors)
        {
            var query = new CamlQueryCriteria();
            var expressionList = new List<Expression>();
            if (selectors != null)
            {
                foreach (string key in selectors.Keys)
                {
                    if (string.IsNullOrEmpty(selectors[key]))
                    {
                        expressionList.Add(new StringPropertyExpression(key).IsNull());
                    }
                    else
                    {
                        expressionList.Add(new StringPropertyExpression(key).EqualTo(selectors[key].Trim()));
                    }

                }
            }
            query.Filter = Expression.And(expressionList);

            return query;
        }

        /// <summary>
        /// Removes the two-character sequences backslash-n and backslash-r, because the verbatim
        /// strings match those literal characters and not real line breaks.
        /// </summary>
        private string CleanContents(string m)
        {
            return m.Replace(@"\n", String.Empty)
                  .Replace(@"\r", String.Empty);
        }

        /// <summary>
        /// Prefixes every console message so this service's output can be told apart from other
        /// output.
        /// </summary>
        private void WriteMessage(string m)
        {
            Console.WriteLine("Virtual Page Layout: " + m);
        }
    }
}
