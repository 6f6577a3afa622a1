/*
 * Moves SharePoint list structure and content between XML definition files and a site through the
 * client object model, in both directions. ExportLists reads the configured lists, turns each row
 * into Field elements, swaps base site URLs for {SiteUrl} and writes Lists-Export.xml. The import
 * paths read Lists.xml, Upgrade.xml or Update.xml under
 * EnvironmentPath\SiteDefinitions\<AssetDirectory>\ListDefinitions and create lists, columns,
 * content types, term-set bindings and rows, expanding placeholders through ReplaceTokens. Entry
 * points open their own ClientContext from GetConsoleClientContext; helpers take a context, queue
 * work on it and commit with ExecuteQuery. A final group rewrites JSON stored in list columns with
 * Json.NET.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Caml;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.SiteDeployer.Common;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Microsoft.SharePoint.Client.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ClientContextExtensions = Zenlatro.SiteDeployer.Common.ClientContextExtensions;

namespace Zenlatro.SiteDeployer.Services
{
    public partial class ExportService : SPWrapperBase
    {
        /// <summary>
        /// Folder name inserted between SiteDefinitions and ListDefinitions or ContentTypes in
        /// every file path built here. The constructor does not set it, and a null value
        /// concatenates as an empty string, giving a path such as
        /// SiteDefinitions\\ListDefinitions\Lists.xml.
        /// </summary>
        public string AssetDirectory { get; set; }
        /// <summary>
        /// Base site URLs from the comma-separated InterChangeKeys.BaseSiteUrl setting;
        /// ReplaceBaseSite replaces each of them with {SiteUrl} in exported values. Entries are not
        /// trimmed, so a space after a comma stays part of the URL.
        /// </summary>
        public List<string> BaseSiteUrl { get; set; }
        /// <summary>
        /// Lowercased titles of the lists ExportLists writes out; list titles are lowercased before
        /// lookup, so the match ignores case.
        /// </summary>
        public List<string> IncludeLists { get; set; }
        /// <summary>
        /// Lowercased internal field names that ExportListData leaves out of every exported row,
        /// compared against the lowercased key of each field value.
        /// </summary>
        public List<string> ExcludeFields { get; set; }

        /// <summary>
        /// Reads the URL and list settings from InterChangeKeys once, copying them into the lists
        /// below, so the filters are fixed for the lifetime of this instance.
        /// </summary>
        public ExportService()
        {
            var baseSiteUrl = InterChangeKeys.BaseSiteUrl;
            var baseSiteUrlSplit = baseSiteUrl.Split(',');
            BaseSiteUrl = new List<string>(baseSiteUrlSplit);

            var excludeLists = InterChangeKeys.ExportLists;
            var excludeListsSplit = excludeLists.Split(',');
            IncludeLists = new List<string>(excludeListsSplit);
            for (var i = 0; i < IncludeLists.Count; i++)
            {
                // Lowercasing here pairs with the lowercased title in ExportLists; a setting of
                // "Tasks,News" yields "tasks" and "news", which match lists titled "TASKS" or
                // "News".
                IncludeLists[i] = IncludeLists[i].ToLower();
            }

            // Any field whose lowercased internal name appears here is skipped by ExportListData,
            // so it never appears as a Field element in Lists-Export.xml; names must be written
            // lowercase to take effect.
            ExcludeFields = new List<string>
            {
                "id",
                "taxcatchall",
                "_isrecord",
                "contentversion",
                "appauthor",
                "appeditor",
                "_moderationstatus",
                "_moderationcomments",
                "attachments",
                "syncclientid",
                "contenttype",
                "contenttypeid",
                "_copysource",
                "created",
                "created_x0020_date",
                "edit",
                "_editmenutableend",
                "_editmenutablestart",
                "_editmenutablestart2",
                "permmask",
                "encodedabsurl",
                "basename",
                "file_x0020_type",
                "folderchildcount",
                "guid",
                "_hascopydestinations",
                "html_x0020_file_x0020_type",
                "instanceid",
                "_iscurrentversion",
                "itemchildcount",
                "fsobjtype",
                "smlastmodifieddate",
                "_level",
                "modified",
                "last_x0020_modified",
                "editor",
                "fileleafref",
                "linkfilenamenomenu",
                "linkfilename",
                "linkfilename2",
                "noexecute",
                "order",
                "originatorid",
                "owshiddenversion",
                "filedirref",
                "progid",
                "metainfo",
                "restricted",
                "scopeid",
                "selecttitle",
                "serverurl",
                "sortbehavior",
                "linktitlenomenu",
                "linktitle",
                "linktitle2",
                "smtotalfilecount",
                "smtotalfilestreamsize",
                "smtotalsize",
                "docicon",
                "_uiversion",
                "uniqueid",
                "fileref",
                "_uiversionstring",
                "workflowinstanceid",
                "workflowversion",
                "complianceassetid",
                "author",
                "_complianceflags",
                "_compliancetag",
                "_compliancetagwrittentime",
                "_compliancetaguserid",
                "accesspolicy",
                "_virusstatus",
                "_virusvendorid",
                "_virusinfo"
            };
        }

        /// <summary>
        /// Loads every list of the web in one round trip, then for each list whose lowercased title
        /// is in IncludeLists builds a list element with its field definitions and up to 100 rows,
        /// and finally saves the whole document through SaveListXml. Lists not included produce an
        /// element that is never attached, so the output holds only included lists; with no match
        /// the file holds an empty lists element.
        /// </summary>
        public void ExportLists()
        {

            var doc = new XmlDocument();
            var lists = doc.CreateElement("lists");

            using (var ctx = GetConsoleClientContext())
            {
                var web = GetWeb(ctx);
                var collection = web.Lists;

                ctx.Load(collection);
                // This call must come before the loop, because the foreach enumerates the
                // collection that it loads.
                ctx.ExecuteQuery(string.Empty);
                foreach (var curList in collection)
                {
                    var listNode = doc.CreateElement("list");
                    listNode.SetAttribute("name", curList.Title);

                    var includeList = IncludeLists.Contains(curList.Title.ToLower());
                    if (includeList)
                    {
                        if (!curList.NoCrawl)
                        {
                            listNode.SetAttribute("noCrawl", "TRUE");
                        }

                        // ExportListFields and ExportListData each append children to the same
                        // element and return it, so field definitions come before the Data element
                        // in the output.
                        listNode = ExportListFields(listNode, doc, ctx, curList);
                        listNode = ExportListData(listNode, doc, ctx, curList);
                        lists.AppendChild(listNode);
                    }
                }
            }

            // The root is attached only after the loop, once every included list element has been
            // appended to it.
            doc.AppendChild(lists);
            SaveListXml(doc);
        }

        /// <summary>
        /// Reads up to 100 items of the list, highest ID first, and appends a Data/Rows element
        /// with one Row per item and one Field per non-excluded value, keyed by internal name.
        /// Lookup and user values export their display text, URL and plain values pass through
        /// ReplaceBaseSite, and null values give an empty Field element that is still written.
        /// Returns the same listNode it received.
        /// </summary>
        public XmlElement ExportListData(XmlElement listNode, XmlDocument doc, ClientContext ctx, List oList)
        {
            var rows = doc.CreateElement("Rows");
            // ID >= 0 matches every item, so only the descending order and RowLimit 100 shape the
            // result; a list holding IDs 1 to 250 exports IDs 250 down to 151.
            var camlQuery = new CamlQuery
            {
                ViewXml =
                    "<View><Query><OrderBy><FieldRef Name='ID' Ascending='FALSE'/></OrderBy><Where><Geq><FieldRef Name='ID'/><Value Type='Number'>0</Value></Geq></Where></Query><RowLimit>100</RowLimit></View>"
            };
            var collection = oList.GetItems(camlQuery);
            ctx.Load(collection);
            // One round trip per list; the FieldValues read below come from the items loaded here.
            ctx.ExecuteQuery(string.Empty);

            foreach (var item in collection)
            {
                var row = doc.CreateElement("Row");
                foreach (var listItem in item.FieldValues)
                {
                    var fieldName = listItem.Key;

                    // Names are compared lowercased, so "Author" and "author" are both dropped.
                    var existExcludeFields = ExcludeFields.Contains(fieldName.ToLower());
                    if (existExcludeFields)
                    {
                        continue;
                    }

                    var field = doc.CreateElement("Field");
                    field.SetAttribute("Name", fieldName);

                    var fieldValue = listItem.Value;
                    // A null value skips the switch and leaves the Field element with no text; it
                    // is still appended below, so the column appears with an empty value.
                    if (fieldValue != null)
                    {

                        // Dispatch is on the runtime type name as a string, so only these exact
                        // client types get special handling; an array of lookup values, for
                        // example, falls to the default branch and exports the array's ToString
                        // text.
                        var valueType = listItem.Value.GetType().Name;
                        switch (valueType)
                        {
                            case "FieldUrlValue":
                                FieldUrlValue fltUrl = (FieldUrlValue)listItem.Value;
                                if (fltUrl != null)
                                {
                                    // Only the Url part is exported, with base site URLs turned
                                    // into {SiteUrl}; the link description is not written.
                                    field.InnerText = ReplaceBaseSite(fltUrl.Url);
                                }
                                break;
                            case "FieldLookupValue":
                                FieldLookupValue fltLookup = (FieldLookupValue)listItem.Value;
                                // Lookup and user columns export LookupValue, the display text,
                                // not the numeric LookupId.
                                field.InnerText = fltLookup.LookupValue;
                                break;
                            case "FieldUserValue":
                                FieldUserValue fltUser = (FieldUserValue)listItem.Value;
                                field.InnerText = fltUser.LookupValue;
                                break;
                            default:
                                var value = "";
                                if (listItem.Value != null)
                                {
                                    value = listItem.Value.ToString();
                                }
                                // Other values, such as numbers, booleans and dates, are written
                                // with their current-culture ToString text after base site URLs
                                // are replaced.
                                field.InnerText = ReplaceBaseSite(value);
                                break;
                        }
                    }

                    row.AppendChild(field);
                }

                rows.AppendChild(row);
            }

            var data = doc.CreateElement("Data");
            data.AppendChild(rows);
            listNode.AppendChild(data);

            return listNode;
        }

        /// <summary>
        /// Writes the document to Lists-Export.xml in the asset's ListDefinitions folder, replacing
        /// any earlier export; the folder must already exist, or File.Create throws
        /// DirectoryNotFoundException.
        /// </summary>
        public void SaveListXml(XmlDocument doc)
        {
            var filePath = EnvironmentPath + "SiteDefinitions\\" + AssetDirectory + "\\ListDefinitions\\Lists-Export.xml";
            // Creates or truncates the file and closes the handle at once, before XmlTextWriter
            // opens the same path.
            using (System.IO.File.Create(filePath)) { }
            doc.PreserveWhitespace = true;

            // With a null encoding XmlTextWriter writes UTF-8 and leaves the encoding attribute
            // out of the XML declaration.
            using (var xtw = new XmlTextWriter(filePath, null))
            {
                xtw.Formatting = System.Xml.Formatting.Indented;
                doc.Save(xtw);
            }
        }

        /// <summary>
        /// Creates every list named in Lists.xml, in document order, then applies the fixed
        /// Documents library settings. Each name is resolved again by CreateList, which reloads
        /// Lists.xml and takes the first list element with that exact name, so duplicate names
        /// resolve to the first definition.
        /// </summary>
        public void CreateLists()
        {
            var filePath = EnvironmentPath + "SiteDefinitions\\" + AssetDirectory + "\\ListDefinitions\\Lists.xml";
            ListCreationInformation info = new ListCreationInformation();

            var doc = new XmlDocument();
            doc.LoadXml(System.IO.File.ReadAllText(filePath));
            var nodes = doc.SelectNodes("/lists/list");

            string listName = "";
            foreach (XmlNode node in nodes)
            {
                // A list element without a name attribute throws NullReferenceException here,
                // which ends the loop and is not caught in this method.
                listName = node.Attributes["name"].Value;
                CreateList(listName);
            }

            UpdateDocumentsList();
        }

        /// <summary>
        /// Creates the lists under add for the given version of Upgrade.xml, handing each list
        /// element itself to CreateList, so these definitions are read from Upgrade.xml rather than
        /// Lists.xml. A version with no matching element selects nothing and creates nothing.
        /// </summary>
        public void AddLists(string versionNumber)
        {
            var filePath = EnvironmentPath + "SiteDefinitions\\" + AssetDirectory + "\\ListDefinitions\\Upgrade.xml";
            ListCreationInformation info = new ListCreationInformation();

            var doc = new XmlDocument();
            doc.LoadXml(System.IO.File.ReadAllText(filePath));
            // The version string goes inside a quoted XPath predicate, so "2.1" selects
            // /upgrade/version[@value='2.1']/add/list; the comparison is on exact text, so "2.10"
            // and "2.1" are different versions.
            var nodes = doc.SelectNodes("/upgrade/version[@value='" + versionNumber + "']/add/list");

            string listName = "";
            foreach (XmlNode node in nodes)
            {
                listName = node.Attributes["name"].Value;
                CreateList(listName, node);
            }
        }

        /// <summary>
        /// Applies the update section of one version of Upgrade.xml: for each listed list it adds
        /// new columns, removes listed columns and then adds or updates rows from the element's
        /// Data/Rows. Each step opens its own client context, and a list marked
        /// updateRootSiteList="true" passes useRootWeb true to every step.
        /// </summary>
        public void UpdateLists(string versionNumber)
        {
            var filePath = EnvironmentPath + "SiteDefinitions\\" + AssetDirectory + "\\ListDefinitions\\Upgrade.xml";
            ListCreationInformation info = new ListCreationInformation();

            var doc = new XmlDocument();
            doc.LoadXml(System.IO.File.ReadAllText(filePath));
            var nodes = doc.SelectNodes("/upgrade/version[@value='" + versionNumber + "']/update/list");

            string listName = "";
            foreach (XmlNode node in nodes)
            {
                // An absent attribute means false; a present one must read true or false in any
                // case, since Convert.ToBoolean throws FormatException for text such as 1.
                var useRootWeb = node.Attributes["updateRootSiteList"] != null ? Convert.ToBoolean(node.Attributes["updateRootSiteList"].Value) : false;
                listName = node.Attributes["name"].Value;
                // Column/Add and Column/Remove are reselected from the document root by list name;
                // version 3 and list Tasks give
                // /upgrade/version[@value='3']/update/list[@name='Tasks']/Column/Add.
                var addNodes = doc.SelectNodes("/upgrade/version[@value='" + versionNumber + "']/update/list[@name='" + listName + "']/Column/Add");
                var removeNodes = doc.SelectNodes("/upgrade/version[@value='" + versionNumber + "']/update/list[@name='" + listName + "']/Column/Remove");
                // Existing columns are collected before AddColumns runs, so columns already on the
                // list are skipped rather than added twice; removals follow the additions, and row
                // updates come last, once the new columns exist.
                var ignoreColumns = IgnoreExistingColumns(listName, addNodes, useRootWeb);
                AddColumns(listName, addNodes, ignoreColumns, useRootWeb);
                RemoveColumns(listName, removeNodes, useRootWeb);
                UpdateListItems(listName, node, useRootWeb);

            }
        }

        /// <summary>
        /// Returns the lowercased Name attributes of Add definitions whose name already exists as
        /// an internal field name on the list, compared ignoring case. With no Add elements it
        /// returns an empty list without contacting the server; Add entries Status and Owner
        /// against a list with a field status return ["status"].
        /// </summary>
        List<string> IgnoreExistingColumns(string listName, XmlNodeList xmlNodeList, bool useRootWeb = false)
        {
            var ignoredColumns = new List<string>();
            if (xmlNodeList.Count > 0)
            {
                using (var ctx = GetConsoleClientContext())
                {
                    var web = GetWeb(ctx);
                    var existingList = GetList(ctx, listName, useRootWeb);
                    ctx.Load(existingList.Fields);
                    ctx.ExecuteQuery(string.Empty);
                    var fieldNames = existingList.Fields.Select(field => field.InternalName.ToLower()).ToList();

                    foreach (XmlNode node in xmlNodeList.Cast<XmlNode>())
                    {
                        // Children without attributes, such as text and comment nodes, are
                        // filtered out; a child whose Name is absent or empty is never marked as
                        // existing.
                        foreach (XmlNode subNode in node.Cast<XmlNode>().Where(subNode => subNode.Attributes != null))
                        {
                            var fieldName = subNode.Attributes["Name"] != null ? subNode.Attributes["Name"].Value.ToLower() : "";
                            if (string.IsNullOrEmpty(fieldName))
                                continue;
                            if (fieldNames.Contains(fieldName))
                            {
                                ignoredColumns.Add(fieldName);
                            }
                        }
                    }
                }
            }
            return ignoredColumns;
        }

        /// <summary>
        /// Queues one AddFieldAsXml per child of the Add elements, skipping names in
        /// ignoredColumns, commits them in a single ExecuteQuery, then binds each taxonomy column
        /// to its term set. Fields are added to the list's default view. ignoredColumns must hold
        /// lowercased names, because the Name attribute is lowercased before the lookup.
        /// </summary>
        void AddColumns(string listName, XmlNodeList xmlNodeList, List<string> ignoredColumns, bool useRootWeb = false)
        {
            using (var ctx = GetConsoleClientContext())
            {
                var web = GetWeb(ctx);
                // GetList returns null when no list has this title; the first field added then
                // throws NullReferenceException, which this method does not catch.
                var existingList = GetList(ctx, listName, useRootWeb);

                Dictionary<string, string> taxSets = new Dictionary<string, string>();
                foreach (XmlNode node in xmlNodeList.Cast<XmlNode>())
                {
                    foreach (XmlNode subNode in node.Cast<XmlNode>().Where(subNode => subNode.Attributes != null))
                    {
                        var type = subNode.Attributes["Type"] != null ? subNode.Attributes["Type"].Value : "";
                        var fieldName = subNode.Attributes["Name"] != null ? subNode.Attributes["Name"].Value.ToLower() : "";
                        var fieldXml = subNode.OuterXml;

                        //check for the field already exists
                        if (ignoredColumns.Contains(fieldName))
                        {
                            continue;
                        }

                        // Only Lookup and LookupMulti definitions pass through ReplaceListIdTokens
                        // before being sent; other types are sent exactly as written.
                        if (type.Equals("Lookup", StringComparison.InvariantCultureIgnoreCase) || type.Equals("LookupMulti", StringComparison.InvariantCultureIgnoreCase))
                        {
                            fieldXml = ReplaceListIdTokens(fieldXml);
                        }

                        // AddFieldAsXml only queues the request; nothing reaches the server until
                        // the ExecuteQuery after both loops.
                        Field newField = existingList.Fields.AddFieldAsXml(fieldXml, true, AddFieldOptions.AddFieldToDefaultView);
                        ctx.Load(newField);

                        // Binding to a term set needs the field to exist on the server, so the
                        // DisplayName and TermSet pairs are kept until after the commit.
                        if (type.Equals("TaxonomyFieldType", StringComparison.InvariantCultureIgnoreCase) || type.Equals("TaxonomyFieldTypeMulti", StringComparison.InvariantCultureIgnoreCase))
                        {
                            string displayName = subNode.Attributes["DisplayName"] != null ? subNode.Attributes["DisplayName"].Value : "";
                            string termSet = subNode.Attributes["TermSet"] != null ? subNode.Attributes["TermSet"].Value : "";
                            // Keyed by DisplayName because ConnectToTermSet finds the field by
                            // title; two taxonomy columns with the same DisplayName make
                            // Dictionary.Add throw ArgumentException.
                            taxSets.Add(displayName, termSet);
                        }
                    }
                }

                // Commits all queued field additions together; a server error on one definition
                // throws here and the term-set binding below does not run.
                ctx.ExecuteQuery(string.Empty);

                if (taxSets.Count > 0)
                {
                    foreach (var item in taxSets)
                    {
                        ConnectToTermSet(existingList, item.Key, item.Value, ctx);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes each field named in the Remove elements, one round trip per field, looked up by
        /// internal name or title with the Name exactly as written. A failure for one field, such
        /// as a name that does not exist, is printed and the loop moves on to the next.
        /// </summary>
        void RemoveColumns(string listName, XmlNodeList xmlNodeList, bool useRootWeb = false)
        {
            using (var ctx = GetConsoleClientContext())
            {
                var web = GetWeb(ctx);
                var existingList = GetList(ctx, listName, useRootWeb);

                foreach (XmlNode node in xmlNodeList.Cast<XmlNode>())
                {
                    foreach (XmlNode subNode in node.Cast<XmlNode>().Where(subNode => subNode.Attributes != null))
                    {
                        var type = subNode.Attributes["Type"] != null ? subNode.Attributes["Type"].Value : "";
                        var fieldName = subNode.Attributes["Name"] != null ? subNode.Attributes["Name"].Value : "";

                        var field = existingList.Fields.GetByInternalNameOrTitle(fieldName);
                        try
                        {
                            field.DeleteObject();
                            ctx.ExecuteQuery(string.Empty);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Collects the list names under delete for the given version of Upgrade.xml and deletes
        /// those that exist; names not present on the site are passed over.
        /// </summary>
        public void DeleteLists(string versionNumber)
        {
            var filePath = EnvironmentPath + "SiteDefinitions\\" + AssetDirectory + "\\ListDefinitions\\Upgrade.xml";
            var info = new ListCreationInformation();

            var doc = new XmlDocument();
            doc.LoadXml(System.IO.File.ReadAllText(filePath));
            var deleteNodes = doc.SelectNodes("/upgrade/version[@value='" + versionNumber + "']/delete/list");
            var lists = new List<string>();
            foreach (XmlNode node in deleteNodes)
            {
                lists.Add(node.Attributes["name"].Value);
            }

            DeleteLists(lists);
        }

        /// <summary>
        /// Checks each name with ListExist, one round trip each, queues the deletion of those found
        /// and commits them in a single ExecuteQuery. Any exception is printed and rethrown, so the
        /// caller sees the failure.
        /// </summary>
        private void DeleteLists(List<string> lists)
        {
            try
            {
                using (var ctx = GetConsoleClientContext())
                {
                    var web = GetWeb(ctx);
                    foreach (var listName in lists)
                    {
                        var isListExists = ListExist(listName, ctx);
                        if (!isListExists) continue;

                        var existingList = web.Lists.GetByTitle(listName);
                        existingList.DeleteObject();
                    }

                    ctx.ExecuteQuery(string.Empty);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error Deleting Lists " + string.Join(",", lists), ex);
                throw;
            }
        }

        /// <summary>
        /// Uses a path relative to EnvironmentPath because GetListXml prepends EnvironmentPath
        /// itself.
        /// </summary>
        public void CreateList(string listName)
        {
            var xmlfilePath = "SiteDefinitions\\" + AssetDirectory + "\\ListDefinitions\\Lists.xml";
            CreateList(listName, xmlfilePath);
        }

        /// <summary>
        /// Loads the named list's definition from the given file and creates it. A name absent from
        /// the file gives a null node, and the resulting exception is caught and printed inside the
        /// XmlNode overload.
        /// </summary>
        public void CreateList(string listName, string xmlfilePath)
        {
            try
            {
                var node = GetListXml(listName, null, xmlfilePath);
                CreateList(listName, node);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Creates one list from its XML definition: list settings from attributes, then fields or
        /// content types from child elements, Title column rules, crawl setting and initial rows
        /// from Data/Rows. A list that already exists in the checked web is not recreated; when it
        /// exists in the root web with updateRootSiteList true, its items whose SiteId column
        /// equals SiteId are deleted and the Data rows added again. Exceptions are printed, not
        /// rethrown.
        /// </summary>
        public void CreateList(string listName, XmlNode listXml)
        {
            try
            {
                var useRootWeb = listXml.Attributes["updateRootSiteList"] != null ? Convert.ToBoolean(listXml.Attributes["updateRootSiteList"].Value) : false; 
                using (var ctx = GetConsoleClientContext())
                {
                    var web = GetWeb(ctx);

                    // Without a templateID attribute the template type defaults to 100; a
                    // non-numeric value makes int.Parse throw, which ends this method through the
                    // catch below.
                    var templateID = listXml.Attributes["templateID"] != null ? int.Parse(listXml.Attributes["templateID"].Value) : 100;
                    ListCreationInformation info = new ListCreationInformation();
                    info.Title = listXml.Attributes["name"].Value;
                    info.TemplateType = templateID;

                    if (templateID == 851)
                    {
                       info.TemplateFeatureId = new Guid("4BCCCD62-DCAF-46dc-A7D4-E38277EF33F4");
                    }

                    // Defaults when the attributes are absent: Title required, no unique values,
                    // no versioning, no content approval, NoCrawl left unset.
                    var noCrawl = false;
                    var require = true;
                    var enforceUniqueValue = false;
                    var versioning = false;
                    var contentApproval = false;

                    if (listXml.Attributes["noCrawl"] != null)
                    {
                        // Convert.ToBoolean accepts only true or false, ignoring case and
                        // surrounding whitespace; other text throws FormatException and the list
                        // is not created.
                        noCrawl = Convert.ToBoolean(listXml.Attributes["noCrawl"].Value);
                    }

                    if (listXml.Attributes["Required"] != null)
                    {
                        require = Convert.ToBoolean(listXml.Attributes["Required"].Value);
                    }

                    if (listXml.Attributes["Enforce"] != null)
                    {
                        enforceUniqueValue = Convert.ToBoolean(listXml.Attributes["Enforce"].Value);
                    }

                    if (listXml.Attributes["Versioning"] != null)
                    {
                        versioning = Convert.ToBoolean(listXml.Attributes["Versioning"].Value);
                    }

                    if (listXml.Attributes["ContentApproval"] != null)
                    {
                        contentApproval = Convert.ToBoolean(listXml.Attributes["ContentApproval"].Value);
                    }

                    var filesUpload = "";

                    filesUpload = listXml.Attributes["filesUpload"] != null ? listXml.Attributes["filesUpload"].Value : "";

                    var existingList = false;

                    // With updateRootSiteList the existence check runs against the root web;
                    // otherwise against the web from GetWeb.
                    existingList = useRootWeb ? ListExist(listName, ctx, GetRootWeb(ctx)) : ListExist(listName, ctx);

                    if (useRootWeb && existingList)
                    {
                        DeleteListContent(listName, "SiteId", SiteId, true);

                        var oList = GetList(ctx, listName, true);
                        AddDataToList(listXml, oList, ctx);
                    }

                    if (!existingList)
                    {
                        // On creation attachments are turned off and the description is set to the
                        // list name.
                        var newList = web.Lists.Add(info);

                        newList.EnableVersioning = versioning;
                        newList.EnableModeration = contentApproval;
                        newList.Description = listName;
                        newList.EnableAttachments = false;
                        newList.Update();
                        // This commit has to come before CreateListFields, which adds fields and
                        // content types to a list that must already exist on the server.
                        ctx.ExecuteQuery(string.Empty);
                        CreateListFields(newList, listXml, ctx);

                        // The Title column is adjusted whenever it is required or must be unique,
                        // which holds with the defaults; Indexed follows enforceUniqueValue
                        // because SharePoint enforces unique values only on indexed columns.
                        if (require || enforceUniqueValue)
                        {
                            ctx.Load(newList.Fields);
                            ctx.ExecuteQuery(string.Empty);
                            var field = newList.Fields.GetByInternalNameOrTitle("Title");
                            field.Required = require;
                            field.Indexed = enforceUniqueValue;
                            field.EnforceUniqueValues = enforceUniqueValue;
                            field.Update();
                            newList.Update();
                            ctx.ExecuteQuery(string.Empty);
                        }

                        // NoCrawl is written only when it is true, so a list without the attribute
                        // keeps the server's default crawl setting.
                        if (noCrawl == true)
                        {
                            newList.NoCrawl = noCrawl;
                            newList.Update();
                            ctx.ExecuteQuery(string.Empty);
                        }

                        // Rows are added after fields and Title rules are in place, so row values
                        // can target the columns created above.
                        AddDataToList(listXml, newList, ctx);
                    }
                }
            }

            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Gives the new list its columns from the definition's child elements or, when a
        /// contentType attribute is present, deletes the list's first content type and attaches the
        /// named site content types instead. Field definitions are queued and committed together,
        /// then taxonomy columns are bound to their term sets by display name. Errors print only
        /// the exception message, and the list keeps whatever was already applied.
        /// </summary>
        public void CreateListFields(List list, XmlNode listXml, ClientContext ctx)
        {
            try
            {
                Dictionary<string, string> taxSets = new Dictionary<string, string>();
                var web = GetWeb(ctx);

                if (listXml.Attributes["contentType"] != null)
                {
                    ctx.Load(list.ContentTypes);
                    ctx.ExecuteQuery(string.Empty);

                    // Delete Item content type
                    var ict = list.ContentTypes[0];
                    ict.DeleteObject();
                    list.Update();
                    ctx.ExecuteQuery(string.Empty);

                    // Names are comma-separated with empty entries dropped, so "Article,,News"
                    // gives Article and News; spaces are not trimmed and become part of the name.
                    var contentTypeSet = listXml.Attributes["contentType"].Value;
                    var contentTypes = contentTypeSet.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string type in contentTypes)
                    {
                        var listName = listXml.Attributes["name"].Value;
                        // BuildContentType makes sure the content type exists on the root web with
                        // its field links before AddContentTypeToList attaches it to this list,
                        // which looks it up by name.
                        BuildContentType(type);
                        AddContentTypeToList(ctx, type, list);
                    }
                }
                else
                {
                    // Every attributed child element is treated as field XML except Data, which
                    // holds the rows for AddDataToList.
                    foreach (XmlNode node in listXml.Cast<XmlNode>().Where(subNode => subNode.Attributes != null))
                    {
                        if (node.Name != "Data")
                        {
                            var type = node.Attributes["Type"] != null ? node.Attributes["Type"].Value : "";
                            var fieldXml = node.OuterXml;

                            if (type.Equals("Lookup", StringComparison.InvariantCultureIgnoreCase) || type.Equals("LookupMulti", StringComparison.InvariantCultureIgnoreCase))
                            {
                                fieldXml = ReplaceListIdTokens(fieldXml);
                            }

                            Field newField = list.Fields.AddFieldAsXml(fieldXml, true, AddFieldOptions.AddFieldToDefaultView);
                            ctx.Load(newField);

                            if (type.Equals("TaxonomyFieldType", StringComparison.InvariantCultureIgnoreCase) || type.Equals("TaxonomyFieldTypeMulti", StringComparison.InvariantCultureIgnoreCase))
                            {
                                string displayName = node.Attributes["DisplayName"] != null ? node.Attributes["DisplayName"].Value : "";
                                string termSet = node.Attributes["TermSet"] != null ? node.Attributes["TermSet"].Value : "";

                                taxSets.Add(displayName, termSet);
                            }
                        }
                    }
                }

                // Commits the queued field additions, or whatever is still queued on the context
                // after the content-type path.
                ctx.ExecuteQuery(string.Empty);

                if (taxSets.Count > 0)
                {
                    foreach (var item in taxSets)
                    {
                        ConnectToTermSet(list, item.Key, item.Value, ctx);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

        }

        /// <summary>
        /// Resolves the term set by name through TaxonomyService and, when found, points the list's
        /// taxonomy column titled fieldName at it, setting the term store id and term set id and
        /// clearing TargetTemplate and AnchorId. A term set that cannot be resolved leaves the
        /// column unbound without error. Two round trips when the term set is found.
        /// </summary>
        public void ConnectToTermSet(List list, string fieldName, string termSet, ClientContext ctx)
        {
            var termSetService = new TaxonomyService();
            Guid sspId = Guid.Empty;
            // sspId is filled through ref alongside the returned term set id, and both are written
            // to the field; Guid.Empty means no term set was found.
            var termSetId = termSetService.GetTermSetId(termSet, ref sspId);

            if (termSetId != Guid.Empty)
            {
                //wire up taxonomy field to term set
                var setField = list.Fields.GetByTitle(fieldName);
                ctx.Load(setField);
                ctx.ExecuteQuery(string.Empty);

                // CastTo reinterprets the loaded Field as a TaxonomyField so SspId, TermSetId and
                // AnchorId can be set on it.
                var field = ctx.CastTo<TaxonomyField>(setField);

                field.SspId = sspId;
                field.TermSetId = termSetId;
                field.TargetTemplate = string.Empty;
                field.AnchorId = Guid.Empty;
                field.Update();

                ctx.ExecuteQuery(string.Empty);
            }
        }

        /// <summary>
        /// Reads the XML file at EnvironmentPath plus xmlfilePath and returns the first list
        /// element whose name attribute equals listTitle exactly, case included. When listIndex is
        /// given, only list elements with that index are searched. Returns null when nothing
        /// matches or when reading or parsing the file fails, with the error printed.
        /// </summary>
        public XmlNode GetListXml(string listTitle, string listIndex, string xmlfilePath)
        {
            using (var ctx = GetConsoleClientContext())
            {
                var web = GetWeb(ctx);
                XmlNode nodeRequested = null;
                try
                {
                    var filePath = EnvironmentPath + xmlfilePath;
                    ListCreationInformation info = new ListCreationInformation();

                    var doc = new XmlDocument();
                    doc.LoadXml(System.IO.File.ReadAllText(filePath));
                    // The index is placed unquoted in the predicate, so listIndex "2" gives
                    // /lists/list[@index=2], a numeric comparison that also matches index="02".
                    var nodes = string.IsNullOrEmpty(listIndex) ? doc.SelectNodes("/lists/list") : doc.SelectNodes("/lists/list[@index=" + listIndex + "]");

                    foreach (XmlNode node in nodes)
                    {
                        info.Title = node.Attributes["name"].Value;
                        var index = node.Attributes["index"]?.Value;

                        if (info.Title == listTitle)
                        {
                            nodeRequested = node;
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }

                return nodeRequested;
            }

        }

        /// <summary>
        /// Adds one item per Data/Rows/Row of the definition, resolving placeholders, content type
        /// names and taxonomy terms in each Field value, and commits each row with its own
        /// ExecuteQuery, so a failing row is printed and the following rows are still added.
        /// </summary>
        private void AddDataToList(XmlNode node, List newList, ClientContext ctx)
        {
            var web = GetWeb(ctx);
            var rootWeb = ctx.Site.RootWeb;
            XmlNodeList nodes = node.SelectNodes("Data/Rows/Row");

            FieldCollection fields = newList.Fields;
            var contentTypes = newList.ContentTypes;
            ctx.Load(contentTypes);
            
            // ReplaceTokens reads web, root web, site and list properties, so they are loaded
            // together with the fields and content types in one round trip before any row is
            // processed.
            ctx.Load(rootWeb, r => r.Id, r => r.Title, r => r.Url);
            ctx.Load(ctx.Site, s => s.Id, s => s.Url);
            ctx.Load(newList);
            ctx.Load(fields);
            ctx.ExecuteQuery(string.Empty);

            foreach (var row in nodes.Cast<XmlNode>())
            {
                ListItemCreationInformation listItemCreationInformation = new ListItemCreationInformation();

                ListItem listItem = null;
                // Discussion boards take their items through Utility.CreateNewDiscussion with the
                // row's Title, and the Discussion content type is set on the new item; this needs
                // a Title field in every row and a list content type named Discussion, or a
                // NullReferenceException propagates out of this method.
                if (newList.BaseTemplate == (int)ListTemplateType.DiscussionBoard)
                {
                    var titleNode = row.SelectSingleNode("Field[@Name='Title']");
                    var title = titleNode.InnerText;
                    listItem = Utility.CreateNewDiscussion(ctx, newList, title);

                    string discussionContentTypeName = "Discussion";
                    ContentType ct = contentTypes.FirstOrDefault(x => x.Name.Equals(discussionContentTypeName, StringComparison.InvariantCultureIgnoreCase));
                    string ctId = ct.Id.ToString();
                    listItem["ContentTypeId"] = ctId;
                    listItem.Update();
                    newList.Update();
                    ctx.ExecuteQuery(string.Empty);
                }

                else
                {
                    listItem = newList.AddItem(listItemCreationInformation);
                }

                foreach (XmlNode subNode in row.Cast<XmlNode>().Where(subNode => subNode.Attributes != null))
                {
                    var fieldValue = subNode.InnerText;

                    var fieldName = subNode.Attributes["Name"].Value;
                    // "Start Date" is rewritten to the internal name StartDate; every other Name
                    // must already be an internal name, since it is used directly as the item's
                    // field key.
                    if (fieldName == "Start Date")
                    {
                        fieldName = "StartDate";
                    }
                    // Placeholders are resolved first, then list-id placeholders, so the value
                    // compared or parsed below is the final text.
                    fieldValue = ReplaceTokens(fieldValue, subNode, web, rootWeb, newList, ctx.Site);
                    fieldValue = ReplaceListIdTokens(fieldValue);
                    var taxSet = false;

                    if (fieldName.Equals("ContentTypeId", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // A ContentTypeId value names the content type, optionally wrapped in
                        // double braces; {{Article}} becomes Article and the item gets that list
                        // content type's id. A name not on the list throws NullReferenceException,
                        // which propagates out of this method.
                        var contentTypeName = fieldValue.Replace("{{", "").Replace("}}", "");
                        ContentType ct = contentTypes.FirstOrDefault(x => x.Name.Equals(contentTypeName, StringComparison.InvariantCultureIgnoreCase));
                        fieldValue = ct.Id.ToString();
                    }
                    else
                    {
                        // The field is matched by exact, case-sensitive internal name; when none
                        // matches, the value is still assigned below as plain text.
                        Field field = fields.FirstOrDefault(x => x.InternalName.Equals(fieldName));
                        if (field != null)
                        {
                            // TaxonomyFieldType and TaxonomyFieldTypeMulti both start with this
                            // prefix. Once matched, the plain assignment below is skipped even
                            // when no term resolves, so the column stays empty.
                            if (field.TypeAsString.ToLower().StartsWith("TaxonomyFieldType".ToLower()))
                            {
                                taxSet = true;
                                var taxonomyField = field as TaxonomyField;
                                if (taxonomyField != null)
                                {
                                    // Terms are separated by semicolons and trimmed, so "Red;
                                    // Blue;" gives Red and Blue; GetTermIds then maps the labels
                                    // to term ids within the column's term set.
                                    List<string> terms = fieldValue.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToList();
                                    var taxTermService = new TaxonomyService();
                                    Dictionary<string, Guid> taxTermDict = taxTermService.GetTermIds(terms, taxonomyField.TermSetId, taxonomyField.SspId);
                                    if (taxonomyField.AllowMultipleValues)
                                    {
                                        var taxValCollection = new List<string>();
                                        foreach (var item in taxTermDict)
                                        {
                                            // Each term becomes -1;#Label|TermGuid and the entries
                                            // are joined with ;#, so two terms give
                                            // -1;#Red|g1;#-1;#Blue|g2 as the collection text.
                                            taxValCollection.Add("-1;#" + item.Key + "|" + item.Value.ToString());
                                        }

                                        var taxVal = new TaxonomyFieldValueCollection(ctx, String.Join(";#", taxValCollection.ToArray()), taxonomyField);
                                        taxonomyField.SetFieldValueByValueCollection(listItem, taxVal);
                                    }

                                    else
                                    {
                                        // A single-value column takes only the first resolved
                                        // term; with none resolved nothing is written.
                                        if (taxTermDict.Count > 0)
                                        {
                                            var item = taxTermDict.First();

                                            TaxonomyFieldValue taxVal = new TaxonomyFieldValue()
                                            {
                                                Label = item.Key,
                                                TermGuid = item.Value.ToString(),
                                                WssId = -1
                                            };
                                            taxonomyField.SetFieldValueByValue(listItem, taxVal);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (!taxSet)
                    {
                        // Values are trimmed before assignment, so leading and trailing spaces in
                        // the XML never reach the item.
                        listItem[fieldName] = fieldValue != null ? fieldValue.ToString().Trim() : fieldValue;
                    }
                    listItem.Update();
                }
                // One commit per row: an error is printed and the next row is still added, so a
                // partial import keeps the earlier rows.
                try
                {
                    newList.Update();
                    ctx.ExecuteQuery(string.Empty);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// Passes no existing item to the main overload.
        /// </summary>
        private void UpdateListData(XmlNode row, List newList, ClientContext ctx, bool isUpdate)
        {
            UpdateListData(row, newList, ctx, null, isUpdate);
        }

        /// <summary>
        /// Writes one Data row to the list: as a new item when isUpdate is false, or onto
        /// oldListItem when it is true. In update mode, fields marked IsSelector="true" are not
        /// written; their token-resolved values go to GetItemsFromList and the AkId of the first
        /// item returned is copied onto the target. Value handling matches AddDataToList:
        /// placeholders, ContentTypeId by name, taxonomy terms and trimmed plain text.
        /// </summary>
        private void UpdateListData(XmlNode row, List newList, ClientContext ctx, ListItem oldListItem, bool isUpdate)
        {
            var web = GetWeb(ctx);
            var rootWeb = ctx.Site.RootWeb;

            FieldCollection fields = newList.Fields;
            var contentTypes = newList.ContentTypes;
            ctx.Load(contentTypes);

            ctx.Load(rootWeb, r => r.Id, r => r.Title, r => r.Url);
            ctx.Load(ctx.Site, s => s.Id, s => s.Url);
            ctx.Load(newList);
            ctx.Load(fields);
            // As in AddDataToList, web, root web, site and list are loaded before ReplaceTokens
            // reads them.
            ctx.ExecuteQuery(string.Empty);

            var listItemCreationInformation = new ListItemCreationInformation();
            ListItem listItem = null;
            // A discussion board always gets a new discussion from the row's Title, even in update
            // mode, so oldListItem is not used for discussion boards.
            if (newList.BaseTemplate == (int)ListTemplateType.DiscussionBoard)
            {
                var titleNode = row.SelectSingleNode("Field[@Name='Title']");
                var title = titleNode.InnerText; ;
                listItem = Utility.CreateNewDiscussion(ctx, newList, title);

                string discussionContentTypeName = "Discussion";
                ContentType ct = contentTypes.FirstOrDefault(x => x.Name.Equals(discussionContentTypeName, StringComparison.InvariantCultureIgnoreCase));
                string ctId = ct.Id.ToString();
                listItem["ContentTypeId"] = ctId;
                listItem.Update();
                newList.Update();
                ctx.ExecuteQuery(string.Empty);
            }
            else if (!isUpdate)
            {
                listItem = newList.AddItem(listItemCreationInformation);
            }
            else
            {
                listItem = oldListItem;
            }

            // Selectors are collected only in update mode and keyed by the Name attribute, so two
            // selector fields with the same Name make Dictionary.Add throw.
            var selectors = new Dictionary<string, string>();
            if (isUpdate)
            {
                foreach (XmlNode subNode in row.Cast<XmlNode>().Where(subNode => subNode.Attributes != null))
                {
                    if (subNode.Attributes["IsSelector"] != null)
                    {
                        if (subNode.Attributes["IsSelector"].Value.ToLower() == "true")
                        {
                            var selectorValue = subNode.InnerText;
                            selectorValue = ReplaceTokens(selectorValue, subNode, web, rootWeb, newList, ctx.Site);
                            selectors.Add(subNode.Attributes["Name"].Value, selectorValue != null ? selectorValue.Trim() : selectorValue);
                        }
                    }
                }
            }

            foreach (XmlNode subNode in row.Cast<XmlNode>().Where(subNode => subNode.Attributes != null))
            {
                if (isUpdate && subNode.Attributes["IsSelector"] != null)
                {
                    if (subNode.Attributes["IsSelector"].Value.ToLower() == "true")
                    {
                        continue;
                    }
                }

                var fieldValue = subNode.InnerText;
                var fieldName = subNode.Attributes["Name"].Value;

                // An empty value falls back to the existing item's current value only when an item
                // is passed without update mode.
                if (string.IsNullOrEmpty(fieldValue) && oldListItem != null && !isUpdate)
                {
                    fieldValue = oldListItem[fieldName].ToString();
                }

                if (fieldName == "Start Date")
                {
                    fieldName = "StartDate";
                }
                fieldValue = ReplaceTokens(fieldValue, subNode, web, rootWeb, newList, ctx.Site);
                fieldValue = ReplaceListIdTokens(fieldValue);
                var taxSet = false;

                if (fieldName.Equals("ContentTypeId", StringComparison.InvariantCultureIgnoreCase))
                {
                    var contentTypeName = fieldValue.Replace("{{", "").Replace("}}", "");
                    ContentType ct = contentTypes.FirstOrDefault(x => x.Name.Equals(contentTypeName, StringComparison.InvariantCultureIgnoreCase));
                    fieldValue = ct.Id.ToString();
                }
                else
                {
                    Field field = fields.FirstOrDefault(x => x.InternalName.Equals(fieldName));
                    if (field != null)
                    {
                        if (field.TypeAsString.ToLower().StartsWith("TaxonomyFieldType".ToLower()))
                        {
                            taxSet = true;
                            var taxonomyField = field as TaxonomyField;
                            if (taxonomyField != null)
                            {
                                List<string> terms = fieldValue.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToList();
                                var taxTermService = new TaxonomyService();
                                Dictionary<string, Guid> taxTermDict = taxTermService.GetTermIds(terms, taxonomyField.TermSetId, taxonomyField.SspId);
                                if (taxonomyField.AllowMultipleValues)
                                {
                                    var taxValCollection = new List<string>();
                                    foreach (var item in taxTermDict)
                                    {
                                        taxValCollection.Add("-1;#" + item.Key + "|" + item.Value.ToString());
                                    }

                                    var taxVal = new TaxonomyFieldValueCollection(ctx, String.Join(";#", taxValCollection.ToArray()), taxonomyField);
                                    taxonomyField.SetFieldValueByValueCollection(listItem, taxVal);
                                }

                                else
                                {
                                    if (taxTermDict.Count > 0)
                                    {
                                        KeyValuePair<string, Guid> item = taxTermDict.First();

                                        TaxonomyFieldValue taxVal = new TaxonomyFieldValue()
                                        {
                                            Label = item.Key,
                                            TermGuid = item.Value.ToString(),
                                            WssId = -1
                                        };
                                        taxonomyField.SetFieldValueByValue(listItem, taxVal);
                                    }
                                }
                            }
                        }
                    }
                }

                if (!taxSet)
                {
                    listItem[fieldName] = fieldValue != null ? fieldValue.Trim() : fieldValue;
                }

                listItem.Update();
            }

            try
            {
                // The AkId lookup runs only in update mode with selectors; an empty result makes
                // index 0 throw, which is printed and leaves AkId unchanged while the other field
                // changes are still committed below.
                if (isUpdate && selectors.Count > 0)
                {
                    var listItemCollection = GetItemsFromList(newList.Title, selectors, new List<string>() { "AkId" }, false);
                    listItem["AkId"] = listItemCollection[0]["AkId"];
                    listItem.Update();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            try
            {
                // Commits the queued item changes; a failure is printed and not rethrown, so the
                // caller continues with the next row.
                newList.Update();
                ctx.ExecuteQuery(string.Empty);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Expands placeholders in a row value using the loaded web, root web, site and list, and
        /// returns the new text. Single-brace tokens are replaced everywhere with one value each,
        /// while {{NewGuidN}} and {{Hex:44}} are handled in loops that generate a new value on each
        /// pass. data must not be null, or the first Contains call throws.
        /// </summary>
        private string ReplaceTokens(string data, XmlNode subNode, Web web, Web rootWeb, List newList, Site site)
        {
            var title = "";

            if (subNode.Attributes["Title"] != null)
            {
                title = subNode.Attributes["Title"].Value;
            }

            // {Token_SiteUrl} becomes "url, title" of the web, the url-comma-description text form
            // that a hyperlink column accepts.
            if (data.Contains("Token_"))
            {
                if (data.Contains("{Token_SiteUrl"))
                {
                    data = data.Replace("{Token_SiteUrl}", web.Url + ", " + web.Title);
                }
            }

            // When {0} is present, the web URL replaces it and ", " plus the Field's Title
            // attribute is appended to the end of the whole value; {0}/Pages/Home.aspx with
            // Title="Home" becomes <web url>/Pages/Home.aspx, Home.
            if (data.Contains("{0}"))
            {
                data = data.Replace("{0}", web.Url) + ", " + title;
            }

            var defaultLanguageId = 1033; // en-us
            var defaultLanguageCode = "en-us";


            // String.Replace substitutes every occurrence, so all {NewGuid} tokens in one value
            // share a single GUID.
            data = data.Replace("{NewGuid}", Guid.NewGuid().ToString());
            data = data.Replace("{ListId}", newList.Id.ToString().ToLower());
            data = data.Replace("{SiteId}", web.Id.ToString().ToLower());
            data = data.Replace("{SiteTitle}", web.Title);
            data = data.Replace("{SiteUrl}", web.Url);

            // These read rootWeb as passed in, so the caller decides which web the RootWeb tokens
            // describe.
            data = data.Replace("{RootWebId}", rootWeb.Id.ToString().ToLower());
            data = data.Replace("{RootWebTitle}", rootWeb.Title);
            data = data.Replace("{RootWebUrl}", rootWeb.Url);
            if (site != null)
            {
                data = data.Replace("{SiteCollectionId}", site.Id.ToString().ToLower());
                data = data.Replace("{SiteCollectionUrl}", site.Url);
            }
            // The site collection title is taken from the root web and lowercased, unlike
            // {RootWebTitle}.
            data = data.Replace("{SiteCollectionTitle}", rootWeb.Title.ToLower());

            data = data.Replace("{DefaultLanguageId}", defaultLanguageId.ToString());
            data = data.Replace("{DefaultLanguageCode}", defaultLanguageCode);

            // Each pass hands the value to ReplaceFirst with a newly generated GUID in N format,
            // 32 hex digits without hyphens, and searches again until IndexOf returns -1.
            int pos = data.IndexOf("{{NewGuidN}}");
            while (pos > -1)
            {
                data = ReplaceFirst(data, "{{NewGuidN}}", System.Guid.NewGuid().ToString("N"));
                pos = data.IndexOf("{{NewGuidN}}");
            }

            int hexPos = data.IndexOf("{{Hex:44}}");
            while (hexPos > -1)
            {
                data = ReplaceFirst(data, "{{Hex:44}}", SPWrapperBase.GetRandomHexNumber(44));
                hexPos = data.IndexOf("{{Hex:44}}");
            }

            // Dates use local time and the current culture's ToString format, so the text depends
            // on the machine running the deployment; the .Date forms give midnight of the day.
            data = data.Replace("{{DateTime.Now}}", DateTime.Now.ToString());
            data = data.Replace("{{DateTime.Now.Date}}", DateTime.Now.Date.ToString());
            data = data.Replace("{{DateTime.UtcNow.Date}}", DateTime.UtcNow.Date.ToString());

            return data;
        }

        public bool ListExist(string listName, ClientContext ctx)
        {
            return ListExist(listName, ctx, null);
        }

        /// <summary>
        /// Returns whether the given web, or GetWeb's web when null, has a list whose title equals
        /// listName; the filter is sent with LoadQuery so only matching lists come back, in one
        /// round trip.
        /// </summary>
        public bool ListExist(string listName, ClientContext ctx, Web web)
        {
            bool isListExist = false;
            if (web == null)
                web = GetWeb(ctx);

            ListCollection lists = web.Lists;

            IEnumerable<List> filteredLists = web.Context.LoadQuery(lists.Where(list => list.Title == listName));
            web.Context.ExecuteQuery(string.Empty);

            List newList = filteredLists.FirstOrDefault();

            if (newList != null)
                isListExist = true;

            return isListExist;
        }

        /// <summary>
        /// Enables content types on the list and, when no list content type already has this name,
        /// adds the site content type and makes it the default, committing in one ExecuteQuery.
        /// When the name is already present, the ContentTypesEnabled update stays queued on ctx and
        /// is sent by the caller's next ExecuteQuery. Errors are printed and not rethrown.
        /// </summary>
        private void AddContentTypeToList(ClientContext ctx, string contentTypeName, List newList)
        {
            var web = GetWeb(ctx);

            newList.ContentTypesEnabled = true;
            newList.Update();

            try
            {
                ContentType ct = ctx.Web.GetContentTypeByName(contentTypeName);
                // The check reads newList.ContentTypes as already loaded by the caller;
                // CreateListFields loads it before calling here.
                if (newList.ContentTypes.Where(i => i.Name == contentTypeName).Cast<ContentType>().Count() < 1)
                {
                    newList.ContentTypes.AddExistingContentType(ct);
                    newList.SetDefaultContentTypeToList(ct);
                    newList.Update();
                    ctx.ExecuteQuery(string.Empty);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Makes sure a site content type named contentTypeName exists on the root web, using the
        /// first matching ContentType element in each file of the asset's ContentTypes folder. When
        /// creating it, the ID, Group and ParentName attributes are applied; then each FieldRefs
        /// child is ensured as a root-web field and linked to the content type if not already.
        /// Errors are printed and not rethrown.
        /// </summary>
        public void BuildContentType(string contentTypeName)
        {
            string contentTypeId = "";
            using (ClientContext ctx = GetConsoleClientContext())
            {
                Web web = GetWeb(ctx);
                try
                {
                    // Every file in the folder is read, whatever its extension; a file that is not
                    // valid XML makes LoadXml throw and ends the method through the catch.
                    var files = Directory.GetFiles(EnvironmentPath + "SiteDefinitions\\" + AssetDirectory + "\\ContentTypes");
                    ContentTypeCreationInformation newCT = new ContentTypeCreationInformation();

                    foreach (string filePath in files)
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(System.IO.File.ReadAllText(filePath));

                        XmlNodeList nodes = doc.SelectNodes("/lists/ContentType");
                        if (nodes != null)
                        {
                            string contentTypeGUID = "";

                            foreach (XmlNode node in nodes.Cast<XmlNode>())
                            {
                                if (node.Attributes["Name"] != null)
                                {
                                    // Names are compared exactly, case included; the break at the
                                    // end of this block stops at the first match in a file, but
                                    // later files are still searched, so a name defined in two
                                    // files is processed twice.
                                    if (node.Attributes["Name"].Value == contentTypeName)
                                    {
                                        newCT.Name = contentTypeName;
                                        if (node.Attributes["ID"] != null)
                                        {
                                            contentTypeGUID = node.Attributes["ID"].Value;
                                            newCT.Id = contentTypeGUID;
                                            contentTypeId = contentTypeGUID;
                                        }

                                        Web rootWeb = ctx.Site.RootWeb;
                                        ContentType newContentType = null;
                                        // An existing content type keeps its ID, Group and parent;
                                        // only its field links are extended below.
                                        if (!rootWeb.ContentTypeExistsByName(contentTypeName))
                                        {
                                            if (node.Attributes["ParentName"] != null)
                                            {
                                                var parentContentTypeName = node.Attributes["ParentName"].Value;
                                                ContentTypeCollection contentTypes = rootWeb.ContentTypes;
                                                ctx.Load(contentTypes);
                                                ctx.ExecuteQuery(string.Empty);

                                                // A ParentName not found among the root web content
                                                // types leaves ParentContentType unset rather than
                                                // failing.
                                                ContentType parentContentType = contentTypes.FirstOrDefault(ct => ct.Name == parentContentTypeName);
                                                if (parentContentType != null)
                                                    newCT.ParentContentType = parentContentType;
                                            }

                                            if (node.Attributes["Group"] != null)
                                                newCT.Group = node.Attributes["Group"].Value;

                                            // The Add is committed at once so newContentType
                                            // exists on the server before field links are added to
                                            // it.
                                            newContentType = rootWeb.ContentTypes.Add(newCT);
                                            ctx.ExecuteQuery(string.Empty);
                                        }
                                        else
                                        {
                                            ContentTypeCollection contentTypes = rootWeb.ContentTypes;
                                            ctx.Load(contentTypes);
                                            ctx.ExecuteQuery(string.Empty);

                                            newContentType = contentTypes.FirstOrDefault(ct => ct.Name == contentTypeName);
                                        }


                                        XmlNodeList fieldRefsNodes = node.SelectNodes("FieldRefs");

                                        foreach (XmlNode subNode in fieldRefsNodes.Cast<XmlNode>())
                                        {
                                            foreach (XmlNode subNode2 in subNode.Cast<XmlNode>().Where(childNode => childNode.Attributes != null))
                                            {
                                                var fieldXml = subNode2.OuterXml;
                                                var fieldRefName = "";
                                                if (subNode2.Attributes["Name"] != null)
                                                {
                                                    fieldRefName = subNode2.Attributes["Name"].Value;
                                                }

                                                // rootWeb.Fields is reloaded for every FieldRef so a
                                                // field created in an earlier pass, already
                                                // committed, is found by the search below instead of
                                                // being added again.
                                                ctx.Load(rootWeb.Fields);
                                                ctx.ExecuteQuery(string.Empty);

                                                Field field = null;
                                                var fieldexists = false;
                                                for (int j = 0; j < rootWeb.Fields.Count; j++)
                                                {
                                                    if (rootWeb.Fields[j].InternalName.Equals(fieldRefName))
                                                    {
                                                        field = rootWeb.Fields[j];
                                                        fieldexists = true;
                                                        break;
                                                    }
                                                }

                                                // An unknown field is created on the root web from
                                                // the FieldRef element's own XML, so a FieldRef must
                                                // carry a full field definition when the field does
                                                // not exist yet.
                                                if (!fieldexists)
                                                {
                                                    field = rootWeb.Fields.AddFieldAsXml(fieldXml, true, AddFieldOptions.AddFieldToDefaultView);
                                                }

                                                ctx.Load(newContentType.Fields);
                                                ctx.ExecuteQuery(string.Empty);

                                                var fieldLinked = false;
                                                for (int j = 0; j < newContentType.Fields.Count; j++)
                                                {
                                                    if (newContentType.Fields[j].InternalName.Equals(fieldRefName))
                                                    {
                                                        fieldLinked = true;
                                                        break;
                                                    }
                                                }

                                                // Update(true) pushes the new link down to content
                                                // types that inherit from this one, including their
                                                // copies on lists.
                                                if (!fieldLinked)
                                                {
                                                    newContentType.FieldLinks.Add(new FieldLinkCreationInformation { Field = field });
                                                    newContentType.Update(true);
                                                    ctx.ExecuteQuery(string.Empty);
                                                }
                                            }
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
        }

        /// <summary>
        /// Applies fixed settings to the web's Documents library: minor versions on, 5 major and 10
        /// major-with-minor versions kept, crawled, draft visibility Author, and checkout required.
        /// GetByTitle returns a client proxy without a round trip, so a library with a different
        /// title is only reported by ExecuteQuery, which throws out of this method.
        /// </summary>
        private void UpdateDocumentsList()
        {
            using (ClientContext ctx = GetConsoleClientContext())
            {
                Web web = GetWeb(ctx);

                var docList = web.Lists.GetByTitle("Documents");
                if (docList != null)
                {
                    docList.EnableMinorVersions = true;
                    docList.MajorVersionLimit = 5;
                    docList.MajorWithMinorVersionsLimit = 10;
                    docList.NoCrawl = false;
                    docList.DraftVersionVisibility = DraftVisibilityType.Author;
                    docList.ForceCheckout = true;
                    docList.Update();
                    ctx.ExecuteQuery(string.Empty);
                }
            }
        }


        /// <summary>
        /// Adds or updates rows for each list in Update.xml, read from a languageId subfolder when
        /// one is given: "de" reads ListDefinitions\de\Update.xml, while null or empty reads
        /// ListDefinitions\Update.xml. A list's index attribute, when present, narrows the lookup
        /// in GetListXml. All lists are handled in the current web.
        /// </summary>
        public void UpdateListItems(string languageId = null)
        {
            string xmlfilePath = "SiteDefinitions\\" + AssetDirectory + "\\ListDefinitions\\" + (string.IsNullOrEmpty(languageId) ? "" : (languageId + "\\")) + "Update.xml";

            string contentPath = EnvironmentPath + xmlfilePath;

            var doc = new XmlDocument();
            doc.LoadXml(System.IO.File.ReadAllText(contentPath));
            var nodes = doc.SelectNodes("/lists/list");

            string listName = "";
            string listIndex = "";
            foreach (XmlNode node in nodes)
            {
                listName = node.Attributes["name"].Value;
                listIndex = node.Attributes["index"]?.Value;
                // The file is read again for each list through GetListXml with the relative path,
                // which is why EnvironmentPath is left off xmlfilePath.
                UpdateListItems(listName, listIndex, xmlfilePath);
            }
        }

        /// <summary>
        /// A name not found in the file gives a null node, and SelectNodes on it in the next
        /// overload throws NullReferenceException.
        /// </summary>
        private void UpdateListItems(string listName, string listIndex, string xmlFilePath)
        {
            UpdateListItems(listName, GetListXml(listName, listIndex, xmlFilePath), false);
        }

        /// <summary>
        /// For each Row, finds the row's plain Title value, resolves its tokens and checks for an
        /// item with that title: an existing item is updated only when the row's Update attribute
        /// is true, and an absent one is added. Each row that matches an existing item must carry
        /// an Update attribute, or reading it throws.
        /// </summary>
        private void UpdateListItems(string listName, XmlNode node, bool useRootWeb)
        {
            using (var ctx = GetConsoleClientContext())
            {
                var web = useRootWeb ? GetRootWeb(ctx) : GetWeb(ctx);
                // rootWeb is the same object as web, so {RootWeb*} tokens resolve to the chosen
                // web here, unlike in AddDataToList.
                var rootWeb = web;
                ctx.Load(ctx.Site, s => s.Id, s => s.Url);

                List list = web.Lists.GetByTitle(listName);
                ctx.Load(list);
                ctx.ExecuteQuery(string.Empty);
                XmlNodeList nodes = node.SelectNodes("Data/Rows/Row");

                var exist = false;
                string itemName = "";
                foreach (XmlNode subNode in nodes.Cast<XmlNode>())
                {
                    foreach (XmlNode subNode1 in subNode.Cast<XmlNode>().Where(childNode => childNode.Attributes != null))
                    {
                        // The first Title field without an IsSelector attribute names the item; a
                        // Title carrying IsSelector, even IsSelector="false", is not used for the
                        // match.
                        if (subNode1.Attributes["Name"].Value == "Title" && subNode1.Attributes["IsSelector"] == null)
                        {
                            itemName = subNode1.InnerText;
                            itemName = ReplaceTokens(itemName, subNode1, web, rootWeb, list, ctx.Site);
                            itemName = ReplaceListIdTokens(itemName);
                            break;
                        }
                    }

                    // Loads every item of the list for each row and compares Title text exactly.
                    exist = ListItemExists(itemName, list, ctx);
                    if (exist == true)
                    {
                        var canUpdate = Convert.ToBoolean(subNode.Attributes["Update"].Value);
                        if (canUpdate)
                        {
                            // SecurityElement.Escape turns characters such as & and < into XML
                            // entities so the title can sit inside the CAML text; only the first
                            // item with that title is updated.
                            var camlQuery = new CamlQuery
                            {
                                ViewXml = "<View><Query><Where><Eq><FieldRef Name=\"Title\" /><Value Type=\"Text\">" + System.Security.SecurityElement.Escape(itemName) + "</Value></Eq></Where></Query><RowLimit>1</RowLimit></View>"
                            };

                            var itemCollection = list.GetItems(camlQuery);
                            ctx.Load(itemCollection);
                            ctx.ExecuteQuery(string.Empty);
                            UpdateListData(subNode, list, ctx, itemCollection[0], true);
                            list.Update();
                            ctx.ExecuteQuery(string.Empty);
                        }
                    }
                    else
                    {
                        UpdateListData(subNode, list, ctx, false);
                    }
                }
            }
        }

        /// <summary>
        /// Returns whether any item matches all selectors combined with AND, as built by
        /// CreateFilterQuery; an empty dictionary returns false without querying.
        /// </summary>
        private bool ListItemExists(Dictionary<string, string> selectors, List list, ClientContext ctx)
        {
            var exists = false;
            if (selectors.Count > 0)
            {
                var camlQuery = new CamlQuery();
                CamlQueryCriteria criteria = CreateFilterQuery(selectors);

                CamlQueryRequest request = CamlQueryRequestBuilder.Build(criteria, 1000);
                camlQuery.ViewXml = request.QueryText;
                var listItemCollection = list.GetItems(camlQuery);
                ctx.Load(listItemCollection);
                ctx.ExecuteQuery(string.Empty);
                if (listItemCollection.Count > 0)
                    exists = true;
            }

            return exists;
        }

        /// <summary>
        /// Loads all items and compares each Title with a case-sensitive Equals; items with a null
        /// Title never match. Every call loads the whole list.
        /// </summary>
        private bool ListItemExists(string itemName, List list, ClientContext ctx)
        {
            var exists = false;
            ListItemCollection items = list.GetItems(CamlQuery.CreateAllItemsQuery());
            ctx.Load(items);
            ctx.ExecuteQuery(string.Empty);

            foreach (ListItem item in items)
            {
                if (item["Title"] != null && item["Title"].ToString().Equals(itemName))
                {
                    exists = true;
                    break;
                }
            }

            return exists;
        }

        /// <summary>
        /// Returns the id of the first list whose title matches ignoring case, as a lowercase
        /// hyphenated GUID string, or an empty string when there is none.
        /// </summary>
        public string GetListIdByListName(string listName)
        {
            var retVal = "";
            using (var ctx = GetConsoleClientContext())
            {
                var web = GetWeb(ctx);
                var listCollection = web.Lists;
                var lists = ctx.LoadQuery(listCollection);
                ctx.ExecuteQuery(string.Empty);
                var list = lists.FirstOrDefault(folder => folder.Title.Equals(listName, StringComparison.InvariantCultureIgnoreCase));
                if(list == null)
                {
                    return "";
                }
                retVal = list.Id.ToString();
            }
            return retVal;
        }

        /// <summary>
        /// Adds one item with the given values, assigned as strings by internal column name, to a
        /// list in the current web or the root web. Errors, including an unknown list title
        /// surfacing at ExecuteQuery, are printed and not rethrown, so callers get no signal of
        /// failure.
        /// </summary>
        public void AddItemToList(string listName, Dictionary<string, string> columnValues, bool useRootWeb = false)
        {
            try
            {
                using (var ctx = GetConsoleClientContext())
                {
                    var web = useRootWeb ? GetRootWeb(ctx) : GetWeb(ctx);
                    var existingList = web.Lists.GetByTitle(listName);
                    if (existingList != null)
                    {
                        var listItem = existingList.AddItem(new ListItemCreationInformation());

                        foreach (var columnName in columnValues.Keys)
                        {
                            listItem[columnName] = columnValues[columnName];
                        }

                        listItem.Update();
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
        /// Builds an AND of one expression per selector: an empty or null value becomes an IsNull
        /// test and any other value an equality on the trimmed text. {Title: "A ", Code: ""} gives
        /// Title = "A" AND Code is null. A null dictionary leaves the expression list empty.
        /// </summary>
        private CamlQueryCriteria CreateFilterQuery(Dictionary<string, string> selectors)
        {
            var criteria = new CamlQueryCriteria();
            var exp = new List<Expression>();

            if (selectors != null)
            {
                foreach (var selector in selectors.Keys)
                {
                    if (string.IsNullOrEmpty(selectors[selector]))
                    {
                        exp.Add(new StringPropertyExpression(selector).IsNull());
                    }

                    else
                    {
                        exp.Add(new StringPropertyExpression(selector).EqualTo(selectors[selector].Trim()));
                    }
                }
            }

            criteria.Filter = Expression.And(exp);
            return criteria;
        }

        /// <summary>
        /// Deletes the items whose selectorName column equals selectorValue; errors are printed and
        /// rethrown.
        /// </summary>
        public void DeleteListContent(string listName, string selectorName, string selectorValue, bool useRootWeb = false)
        {
            try
            {
                using (var ctx = GetConsoleClientContext())
                {
                    var web = GetWeb(ctx);
                    var existingList = GetList(ctx, listName, useRootWeb);
                    DeleteItemsFromList(ctx, existingList, selectorName, selectorValue);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error Deleting List " + listName, ex);
                throw;
            }
        }

        /// <summary>
        /// Loads the web's lists and returns the first whose title matches ignoring case, or null;
        /// each call costs one round trip.
        /// </summary>
        private List GetList(ClientContext ctx, string listName, bool useRootWeb = false)
        {
            var web = GetWeb(ctx);
            var listCollection = web.Lists;
            var existingLists = ctx.LoadQuery(listCollection);
            ctx.ExecuteQuery(string.Empty);
            return existingLists.FirstOrDefault(folder => folder.Title.Equals(listName, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Queries items where selectorName equals the trimmed selectorValue, passing 1000 to the
        /// CAML builder, then queues a delete for each item found and commits them with the list
        /// update in one ExecuteQuery.
        /// </summary>
        private void DeleteItemsFromList(ClientContext ctx, List existingList, string selectorName, string selectorValue)
        {
            var camlQuery = new CamlQuery();
            CamlQueryCriteria criteria = CreateFilterQuery(selectorName, selectorValue);

            CamlQueryRequest request = CamlQueryRequestBuilder.Build(criteria, 1000);
            camlQuery.ViewXml = request.QueryText;

            var itemCollection = existingList.GetItems(camlQuery);
            ctx.Load(itemCollection);
            ctx.ExecuteQuery(string.Empty);

            // DeleteObject also removes the item from the loaded client collection, so index 0
            // refers to the next remaining item on each pass; counting down from the loaded Count
            // queues one delete per item.
            for (var i = itemCollection.Count; i > 0; i--)
            {
                itemCollection[0].DeleteObject();
            }

            existingList.Update();
            ctx.ExecuteQuery(string.Empty);
        }

        /// <summary>
        /// An empty selectorName adds no expression; a non-empty one needs a non-null
        /// selectorValue, since it is trimmed.
        /// </summary>
        private CamlQueryCriteria CreateFilterQuery(string selectorName, string selectorValue)
        {
            var criteria = new CamlQueryCriteria();
            var exp = new List<Expression>();
            if (!string.IsNullOrEmpty(selectorName))
                exp.Add(new StringPropertyExpression(selectorName).EqualTo(selectorValue.Trim()));

            criteria.Filter = Expression.And(exp);
            return criteria;
        }

        /// <summary>
        /// Parses the JSON text in columnName as an array or object according to itemToUpdate.type,
        /// applies each JsonProperty in order through UpdateProperty, writes the serialized result
        /// back to the column and commits once. Text that does not parse, or a null column value,
        /// leaves the item untouched without error. Other exceptions are printed and rethrown.
        /// </summary>
        public void UpdateJsonPropertyInList(ClientContext ctx, List list, ListItem listItem, string columnName, UpdateJsonItem itemToUpdate)
        {
            try
            {
                var jsonData = listItem[columnName];
                if (jsonData != null)
                {
                    bool isJsonData = true;
                    dynamic json = null;

                    try
                    {
                        if (itemToUpdate.type == JsonType.Array)
                        {
                            json = JArray.Parse(jsonData.ToString());
                        }
                        else
                        {
                            json = JObject.Parse(jsonData.ToString());
                        }
                    }
                    catch (Exception)
                    {
                        isJsonData = false;
                    }

                    if (isJsonData)
                    {
                        foreach (var property in itemToUpdate.JsonProperties)
                        {
                            // Each property works on the result of the previous one, so later
                            // steps see earlier additions and removals; the column is rewritten
                            // each time, and the final text is what the item holds after the
                            // single ExecuteQuery.
                            json = UpdateProperty(listItem, columnName, json, property);
                            listItem[columnName] = JsonConvert.SerializeObject(json);
                            listItem.Update();
                        }
                        list.Update();
                        ctx.ExecuteQuery(string.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("Error Updating Json property"), ex);
                throw;
            }
        }

        /// <summary>
        /// Applies one change to a parsed JSON token and returns the resulting token: Add and
        /// Remove properties go to their helpers, anything else is treated as an
        /// UpdateJsonProperty. A Root-level update recurses with its ChildProperty into the token
        /// at JsonPath and then writes the changed token back; a Leaf-level update replaces the
        /// value at JsonPath only when the current value matches OldValue.
        /// </summary>
        private dynamic UpdateProperty(ListItem listItem, string columnName, dynamic jsonData, JsonProperty property)
        {
            if (property is AddJsonProperty addJsonProperty)
            {
                if (jsonData != null)
                {
                    jsonData = AddJsonProperty(jsonData, addJsonProperty);
                }
            }
            else if (property is RemoveJsonProperty removeJsonProperty)
            {
                if (jsonData != null)
                {
                    jsonData = RemoveJsonProperty(jsonData, removeJsonProperty);
                }
            }
            else
            {
                var replaceJsonProperty = property as UpdateJsonProperty;
                var currentValue = jsonData.SelectToken(replaceJsonProperty.JsonPath);
                UpdateJsonProperty newProperty;
                switch (replaceJsonProperty.NodeLevel)
                {
                    case JsonNodeLevel.Root:
                        if (currentValue == null)
                        {
                            return jsonData;
                        }

                        // The clone is taken before recursing because the child change can modify
                        // currentValue in place, so OldValue records the text from before the
                        // change. Both the token at JsonPath and the child result must be JSON
                        // objects, or the casts throw InvalidCastException.
                        var clonedJsonObject = ((JObject)currentValue).DeepClone();
                        var updatedJson = UpdateProperty(listItem, columnName, currentValue, replaceJsonProperty.ChildProperty);
                        var clonedUpdatedJsonObject = ((JObject)updatedJson).DeepClone();
                        // The write-back is expressed as a Leaf update whose NewValue is the
                        // changed object's JSON text; with ValueType Object ReplaceJsonProperty
                        // parses it back into an object, while the default type writes it as a
                        // string.
                        newProperty = new UpdateJsonProperty()
                        {
                            JsonPath = replaceJsonProperty.JsonPath,
                            OldValue = clonedJsonObject.ToString(),
                            NewValue = clonedUpdatedJsonObject.ToString(),
                            NodeLevel = JsonNodeLevel.Leaf,
                            ValueType = replaceJsonProperty.ValueType
                        };
                        jsonData = ReplaceJsonProperty(jsonData, newProperty);
                        break;
                    default:
                        // The comparison is on text ignoring case, so a current value true matches
                        // OldValue "True"; a path that selects nothing leaves the data unchanged.
                        if (currentValue != null && currentValue.Value.ToString().ToLower() == replaceJsonProperty.OldValue.ToLower())
                        {
                            jsonData = ReplaceJsonProperty(jsonData, replaceJsonProperty);
                        }
                        break;
                }
            }
            return jsonData;
        }

        /// <summary>
        /// Converts NewValue to the declared type before writing it at JsonPath through
        /// JSONHelper.ReplacePath: Integer through Convert.ToInt32, Boolean through
        /// Convert.ToBoolean, Array and Object by parsing, anything else as a string. A NewValue
        /// that does not convert throws FormatException or a Json.NET parse exception.
        /// </summary>
        private JToken ReplaceJsonProperty(dynamic jsonData, UpdateJsonProperty property)
        {
            switch (property.ValueType)
            {
                case JsonType.Integer:
                    return (JToken)JSONHelper.ReplacePath(jsonData, property.JsonPath, Convert.ToInt32(property.NewValue));
                case JsonType.Boolean:
                    return (JToken)JSONHelper.ReplacePath(jsonData, property.JsonPath, Convert.ToBoolean(property.NewValue));
                case JsonType.Array:
                    return (JToken)JSONHelper.ReplacePath(jsonData, property.JsonPath, JArray.Parse(property.NewValue));
                case JsonType.Object:
                    return (JToken)JSONHelper.ReplacePath(jsonData, property.JsonPath, JObject.Parse(property.NewValue));
                default:
                    return (JToken)JSONHelper.ReplacePath(jsonData, property.JsonPath, property.NewValue);
            }
        }

        /// <summary>
        /// On an object, each listed property is added directly; on an array, the properties are
        /// gathered into one new object appended as a single element, so [{"a":1}] with b = 2 as
        /// Integer becomes [{"a":1},{"b":2}]. A property that cannot be added, such as a name
        /// already on the object, is printed and skipped while the rest are still added.
        /// </summary>
        private JToken AddJsonProperty(dynamic jsonData, AddJsonProperty property)
        {
            dynamic currentItem = jsonData;
            if (jsonData is JArray)
            {
                currentItem = new JObject();
            }

            foreach (var jsonProperty in property.Properties)
            {
                try
                {
                    switch (jsonProperty.ValueType)
                    {
                        case JsonType.Integer:
                            currentItem.Add(jsonProperty.PropertyName, Convert.ToInt32(jsonProperty.Value));
                            break;
                        case JsonType.Boolean:
                            currentItem.Add(jsonProperty.PropertyName, Convert.ToBoolean(jsonProperty.Value));
                            break;
                        case JsonType.Array:
                            currentItem.Add(jsonProperty.PropertyName, JArray.Parse(jsonProperty.Value));
                            break;
                        case JsonType.Object:
                            currentItem.Add(jsonProperty.PropertyName, JObject.Parse(jsonProperty.Value));
                            break;
                        default:
                            currentItem.Add(jsonProperty.PropertyName, jsonProperty.Value);
                            break;
                    }
                }
                catch (Exception ex)
                {

                    Console.WriteLine(string.Format("Error Adding Json property"), ex);
                }
            }

            if (jsonData is JArray)
            {
                ((JArray)jsonData).Add(currentItem);
            }

            return (JToken)jsonData;
        }

        /// <summary>
        /// Integer, Boolean and untyped properties are removed by PropertyName from the top level
        /// of the object. Array and Object properties are found by JsonPath; when the token is a
        /// property value, its whole JProperty is removed, otherwise the token itself, such as an
        /// array element. Path $.items on {"items":[1],"x":1} leaves {"x":1}. A JsonPath that
        /// selects nothing throws NullReferenceException.
        /// </summary>
        private JToken RemoveJsonProperty(dynamic jsonData, RemoveJsonProperty property)
        {
            switch (property.ValueType)
            {
                case JsonType.Integer:
                    jsonData.Remove(property.PropertyName);
                    break;
                case JsonType.Boolean:
                    jsonData.Remove(property.PropertyName);
                    break;
                case JsonType.Array:
                    JToken parentToken = jsonData.SelectToken(property.JsonPath);
                    (parentToken.Parent as JProperty ?? parentToken).Remove();
                    break;
                case JsonType.Object:
                    JToken parentToken1 = jsonData.SelectToken(property.JsonPath);
                    (parentToken1.Parent as JProperty ?? parentToken1).Remove();
                    break;
                default:
                    jsonData.Remove(property.PropertyName);
                    break;
            }
            return (JToken)jsonData;
        }

        /// <summary>
        /// Loads the list's items with the given columns once, then for each update item applies it
        /// to every loaded item whose SelectorName column text equals SelectorValue exactly and
        /// whose IsModified text reads false in any case. SelectorName, IsModified and
        /// ColumnToUpdate are read from the loaded items, and a null selector or IsModified value
        /// throws.
        /// </summary>
        public void UpdateJsonProperties(string listName, List<UpdateJsonItem> itemsToUpdate, List<string> columnNames, bool useRootWeb = false)
        {
            using (var ctx = GetConsoleClientContext())
            {
                var list = GetList(ctx, listName, useRootWeb);
                var itemCollection = GetItemsFromList(ctx, list, columnNames);
                foreach (var itemToUpdate in itemsToUpdate)
                {
                    foreach (var listItem in itemCollection)
                    {
                        if (listItem[itemToUpdate.SelectorName].ToString() == itemToUpdate.SelectorValue)
                        {
                            if (listItem["IsModified"].ToString().ToLower() == "false")
                            {
                                UpdateJsonPropertyInList(ctx, list, listItem, itemToUpdate.ColumnToUpdate, itemToUpdate);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gives every item of Rail_AK without a RailItemId a new GUID and sets IsSystemShipped and
        /// IsModified to "0"; all changes go in one ExecuteQuery, and an empty list sends nothing.
        /// Items that already have an id are left as they are, so a second run changes nothing
        /// further.
        /// </summary>
        public void UpdateRailItems()
        {
            using (var ctx = GetConsoleClientContext())
            {
                var columnNames = new List<string>() { "RailItemId", "IsSystemShipped", "IsModified" };
                var list = GetList(ctx, "Rail_AK", true);
                var listItemCollection = GetItemsFromList(ctx, list, columnNames);
                if (listItemCollection.Count > 0)
                {
                    foreach (var listItem in listItemCollection)
                    {
                        var railItemId = listItem["RailItemId"] != null ? listItem["RailItemId"].ToString() : null;
                        if (string.IsNullOrEmpty(railItemId))
                        {
                            listItem["RailItemId"] = Guid.NewGuid();
                            listItem["IsSystemShipped"] = "0";
                            listItem["IsModified"] = "0";
                            listItem.Update();
                        }
                    }

                    list.Update();
                    ctx.ExecuteQuery(string.Empty);
                }
            }
        }

        /// <summary>
        /// Assigns a new GUID to every item of WidgetViews_AK whose ViewId is empty, committing
        /// them together; items that have a ViewId keep it, so running again changes nothing.
        /// </summary>
        public void UpdateWidgetView()
        {
            using (var ctx = GetConsoleClientContext())
            {
                var columnNames = new List<string>() { "ViewId" };
                var list = GetList(ctx, "WidgetViews_AK", true);
                var listItemCollection = GetItemsFromList(ctx, list, columnNames);
                if (listItemCollection.Count > 0)
                {
                    foreach (var listItem in listItemCollection)
                    {
                        var railItemId = listItem["ViewId"] != null ? listItem["ViewId"].ToString() : null;
                        if (string.IsNullOrEmpty(railItemId))
                        {
                            listItem["ViewId"] = Guid.NewGuid();
                            listItem.Update();
                        }
                    }

                    list.Update();
                    ctx.ExecuteQuery(string.Empty);
                }
            }
        }

        /// <summary>
        /// Loads the list with this id from the current web; the context is disposed on return, so
        /// only the loaded properties of the returned List can be read. An unknown id makes
        /// ExecuteQuery throw.
        /// </summary>
        public List GetListByListId(Guid listId)
        {
            List list=null;
            using (var ctx = GetConsoleClientContext())
            {
                var web = GetWeb(ctx);
                list = web.Lists.GetById(listId);
                ctx.Load(list);
                ctx.ExecuteQuery(string.Empty);
            }

            return list;
        }

        /// <summary>
        /// Sets the given column values on every item GetItemsFromList returns for the selectors
        /// and columns, committing all items in one ExecuteQuery. With no matching items nothing
        /// changes; errors are printed and rethrown.
        /// </summary>
        public void UpdateListContent(string listName, Dictionary<string, string> selectors, Dictionary<string, string> columns, bool useRootWeb = false)
        {
            try
            {
                using (var ctx = GetConsoleClientContext())
                {
                    var list = GetList(ctx, listName, useRootWeb);
                    var listItems = GetItemsFromList(ctx, list, selectors, columns);
                    foreach (var listItem in listItems)
                    {
                        foreach (var columnName in columns.Keys)
                        {
                            listItem[columnName] = columns[columnName];
                        }

                        listItem.Update();
                    }

                    ctx.ExecuteQuery(string.Empty);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error Updating List " + listName, ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the Url of the web from GetWeb after loading it in one round trip.
        /// </summary>
        public string GetSiteUrl(string siteId)
        {
            var retUrl = string.Empty;
            using (var ctx = GetConsoleClientContext())
            {
                var web = GetWeb(ctx);
                ctx.Load(web);
                ctx.ExecuteQuery(string.Empty);
                retUrl = web.Url;
            }

            return retUrl;
        }

        /// <summary>
        /// Loads the web from GetWeb and returns its Url, as GetSiteUrl does.
        /// </summary>
        public string GetSiteCollectionUrl()
        {
            var retUrl = string.Empty;
            using (var ctx = GetConsoleClientContext())
            {
                var web = GetWeb(ctx);
                ctx.Load(web);
                ctx.ExecuteQuery(string.Empty);
                retUrl = web.Url;
            }

            return retUrl;
        }

        /// <summary>
        /// For each named list found in the current web, stops permission inheritance and grants
        /// the group named after the web title plus " Visitors" the Editor and Contributor roles.
        /// Names that match no list are skipped; each list found takes two round trips after its
        /// lookup.
        /// </summary>
        public void UpdateListsPermissions(List<string> listNames)
        {
            using (var ctx = GetConsoleClientContext())
            {
                var web = GetWeb(ctx);

                for (var i = 0; i < listNames.Count; i++)
                {
                    var existingList = GetList(ctx, listNames[i]);
                    if (existingList != null)
                    {
                        // The arguments true, true copy the inherited role assignments onto the
                        // list and clear unique permissions below it, so existing access is kept
                        // before the grants are added.
                        existingList.BreakRoleInheritance(true, true);
                        ctx.ExecuteQuery(string.Empty);

                        existingList.AddPermissionLevelToGroup(web.Title + " Visitors", RoleType.Editor);
                        existingList.AddPermissionLevelToGroup(web.Title + " Visitors", RoleType.Contributor);
                        ctx.ExecuteQuery(string.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Reads a local file, replaces each token key with its value and uploads the result as
        /// UTF-8 into the list's root folder at listFilePath, overwriting any file there. An
        /// existing file has any checkout undone and is checked out again before the upload, and
        /// the uploaded file is checked in as a major version with the comment "token replaced".
        /// </summary>
        public void ReplaceTokensInMemory(string filePath, string listName, string listFilePath, Dictionary<string, string> tokens)
        {
            using (var ctx = GetConsoleClientContext())
            {
                var web = GetWeb(ctx);
                var existingList = web.Lists.GetByTitle(listName);
                ctx.Load(existingList.RootFolder);
                ctx.ExecuteQuery(string.Empty);

                string filedata = System.IO.File.ReadAllText(filePath);
                // Tokens are applied in dictionary enumeration order, so when one key's value
                // contains another key, the later key is replaced inside it too.
                foreach (var token in tokens.Keys)
                {
                    filedata = filedata.Replace(token, tokens[token]);
                }

                byte[] filedatabytes = System.Text.Encoding.UTF8.GetBytes(filedata);
                // Path.Combine joins the server-relative folder with the relative file path and
                // backslashes become slashes: /sites/a/SiteAssets and js\app.js give
                // /sites/a/SiteAssets/js/app.js. A rooted listFilePath replaces the folder part
                // entirely.
                string path = System.IO.Path.Combine(existingList.RootFolder.ServerRelativeUrl, listFilePath).Replace("\\", "/");

                if (ctx.HasPendingRequest)
                    ctx.ExecuteQuery(string.Empty);

                FileCreationInformation fileInfo = new FileCreationInformation
                {
                    Content = filedatabytes,
                    Url = path,
                    Overwrite = true
                };

                Microsoft.SharePoint.Client.File file = web.GetFileByServerRelativeUrl(path);
                file.Context.Load(file, f => f.Exists);
                file.Context.ExecuteQuery(string.Empty);

                // Any current checkout is undone and a fresh one taken, so the upload can replace
                // the file and the check-in below applies to it.
                if (file.Exists)
                {
                    file.Context.Load(file, f => f.CheckOutType);
                    file.Context.ExecuteQuery(string.Empty);

                    if (file.CheckOutType != CheckOutType.None)
                    {
                        file.UndoCheckOut();
                    }

                    file.CheckOut();
                    file.Context.ExecuteQuery(string.Empty);
                }

                // Files.Add with Overwrite true replaces the content at that URL before the major
                // check-in.
                Microsoft.SharePoint.Client.File uploadFile = existingList.RootFolder.Files.Add(fileInfo);
                ctx.Load(uploadFile);
                ctx.ExecuteQuery(string.Empty);

                uploadFile.CheckIn("token replaced", CheckinType.MajorCheckIn);
                ctx.ExecuteQuery(string.Empty);
            }
        }

        /// <summary>
        /// Adds one item with the given column values when no item matches the selectors,
        /// committing it at once. An existing match or an unknown list title throws
        /// InvalidOperationException, which, like any server error, is printed and rethrown.
        /// </summary>
        public void AddListContent(string listName, Dictionary<string, string> selectors, Dictionary<string, string> columns, bool useRootWeb = false)
        {
            try
            {
                using (var ctx = GetConsoleClientContext())
                {
                    var existingList = GetList(ctx, listName, useRootWeb);
                    if (existingList != null)
                    {
                        var items = GetItemsFromList(ctx, existingList, selectors, columns);
                        if (items.Count == 0)
                        {
                            var item = existingList.AddItem(new ListItemCreationInformation());
                            foreach (var columnName in columns.Keys)
                            {
                                item[columnName] = columns[columnName];
                            }

                            item.Update();
                            ctx.ExecuteQuery(string.Empty);
                        }
                        else
                        {
                            throw (new InvalidOperationException("List Item already exists in List " + listName));
                        }
                    }
                    else
                    {
                        throw (new InvalidOperationException("List " + listName + " does not exist"));
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error Adding to List " + listName, ex);
                throw;
            }
        }

        /// <summary>
        /// Replaces each configured base site URL in val with {SiteUrl}, in BaseSiteUrl order, and
        /// trims the result; null or empty input is returned as is, and empty entries are skipped.
        /// With a base URL X, the text X/Lists/News becomes {SiteUrl}/Lists/News. When an earlier
        /// entry is a prefix of a later one, the earlier replaces its part first and the later
        /// entry no longer matches.
        /// </summary>
        public string ReplaceBaseSite(string val)
        {
            var retVal = val;
            if (!string.IsNullOrEmpty(val))
            {
                foreach (var siteUrl in BaseSiteUrl)
                {
                    if (!string.IsNullOrEmpty(siteUrl))
                    {
                        val = val.Replace(siteUrl, "{SiteUrl}");
                    }
                }

                val = val?.Trim();
            }

            return val;
        }
    }
}
