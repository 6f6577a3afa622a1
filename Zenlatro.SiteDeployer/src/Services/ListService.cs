/*
 * Creates, upgrades and deletes SharePoint lists through the client object model, using XML
 * definition files found under EnvironmentPath, SiteDefinitions and AssetDirectory. CreateLists
 * reads Lists.xml and creates every named list, then calls UpdateDocumentsList. AddLists,
 * UpdateLists and DeleteLists each read one version section of Upgrade.xml to add lists, add or
 * remove columns and update items, or delete lists. Most operations open their own context through
 * GetConsoleClientContext, queue loads and updates on it, and send them with an ExecuteQuery call.
 * ReplaceTokens fills placeholders such as {SiteUrl} from the current web, the root web and the
 * site collection.
 */
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.SiteDeployer.Common;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Publishing;
using Microsoft.SharePoint.Client.Taxonomy;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Zenlatro.SiteDeployer.Services
{
    public partial class ListService : SPWrapperBase
    {
        public ListService() { }
        /// <summary>
        /// Hands the deployer settings to SPWrapperBase, which supplies the context, web and path
        /// helpers used throughout this class.
        /// </summary>
        public ListService(SiteDeployerProperties properties) : base(properties) { }

        /// <summary>
        /// Folder name placed between "SiteDefinitions\" and "\ListDefinitions\" in every
        /// definition path built here. If it is unset, concatenation leaves that segment empty.
        /// </summary>
        public string AssetDirectory { get; set; }

        /// <summary>
        /// Returns true when contentTypeName is blank, because there is nothing to do. It also
        /// returns true after a successful pass, including the case where no web content type has
        /// that name. Any failure is printed and rethrown wrapped with the list and content type
        /// names. siteId is only passed on to ListExists.
        /// </summary>
        public bool AssociateContentTypeWithList(string listName, string contentTypeName, string siteId, bool makeDefault = true)
        {
            var retVal = false;
            var contentTypeAdded = false;
            // Filled by GetWeb, the same call that later supplies web, so the content types
            // searched belong to that web.
            Web rootWeb;
            if (!String.IsNullOrWhiteSpace(contentTypeName))
            {
                try
                {
                    using (var ctx = GetConsoleClientContext())
                    {
                        rootWeb = GetWeb(ctx);

                        // Checking first turns a missing list into a readable exception, which the
                        // catch below then wraps.
                        var listExists = ListExists(listName, ctx, siteId);
                        if (!listExists)
                        {
                            throw new Exception("List " + listName + " does not exist.");
                        }

                        var web = GetWeb(ctx);
                        var spList = web.Lists.GetByTitle(listName);
                        // Despite its name, this holds the list's own content types, reached
                        // through a second GetByTitle on the same list.
                        var siteContentTypes = web.Lists.GetByTitle(listName).ContentTypes;
                        ctx.Load(web);
                        ctx.Load(spList);
                        ctx.Load(siteContentTypes);
                        ctx.Load(rootWeb.ContentTypes);
                        // Every Load above is queued and only filled by this single ExecuteQuery
                        // call, so the loops below can read Name values.
                        ctx.ExecuteQuery(string.Empty);

                        // A case-insensitive name match means the content type is already
                        // attached, and the add step is skipped. It can still be made the default.
                        foreach (var ct in siteContentTypes)
                        {
                            if (contentTypeName.Equals(ct.Name, StringComparison.InvariantCultureIgnoreCase))
                            {
                                contentTypeAdded = true;
                                break;
                            }
                        }

                        // Picks the first web content type whose name matches, ignoring case. If
                        // none matches, nothing is added or reordered.
                        var newCT = rootWeb.ContentTypes.FirstOrDefault(hd => hd.Name.Equals(contentTypeName, StringComparison.InvariantCultureIgnoreCase));
                        if (newCT != null)
                        {
                            if (!contentTypeAdded)
                            {
                                // Content type management is switched on before the add so the
                                // list accepts more than its template's content types.
                                spList.ContentTypesEnabled = true;
                                spList.ContentTypes.AddExistingContentType(newCT);
                                spList.Update();
                                ctx.ExecuteQuery(string.Empty);
                            }
                            // Reloads the list's content types so that a newly added one appears,
                            // with its Id, before the order is rebuilt.
                            ctx.Load(siteContentTypes);
                            ctx.ExecuteQuery(string.Empty);

                            if (makeDefault)
                            {
                                SetDefaultContentType(spList, contentTypeName, ctx, siteContentTypes);
                            }
                        }
                        retVal = true;
                    }
                }
                catch (Exception ex)
                {
                    // The full exception is printed first, then rethrown wrapped with the names,
                    // keeping the original as the inner exception.
                    Console.WriteLine(ex);
                    throw new Exception("Error associating content type " + contentTypeName + " with list " + listName + ".", ex);
                }
            }
            else
            {
                retVal = true;
            }
            return retVal;
        }

        /// <summary>
        /// Uses the caller's context when one is given and creates its own otherwise. A using block
        /// accepts null, so a caller's context is never disposed here. The lookup is a server-side
        /// LoadQuery on an exact Title match, and the first result, if any, decides the answer.
        /// </summary>
        public bool ListExists(string listTitle, ClientContext ctx = null, string siteId = "")
        {
            bool retVal = false;
            using (var ownedContext = ctx == null ? GetConsoleClientContext() : null)
            {
                var clientContext = ctx ?? ownedContext;
                var web = GetWeb(clientContext);
                ListCollection collList = web.Lists;
                var newLists = web.Context.LoadQuery(collList.Where(list => list.Title == listTitle));
                web.Context.ExecuteQuery(string.Empty);
                var spList = newLists.FirstOrDefault();
                if (spList != null)
                {
                    retVal = true;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Builds the list's new-item content type order. The named type goes first, the rest keep
        /// their collection order, and "Folder" is left out. In SharePoint the first entry of
        /// UniqueContentTypeOrder is the default. For example, the collection [Item, Folder,
        /// Document, Report] with name "Report" gives [Report, Item, Document].
        /// </summary>
        private void SetDefaultContentType(List list, string contentTypeName, ClientContext ctx, ContentTypeCollection contentTypeColl)
        {
            try
            {
                var idCts = new List<ContentTypeId>();
                foreach (var ct in contentTypeColl)
                {
                    if (!ct.Name.Equals("Folder", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (contentTypeName.Equals(ct.Name, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Inserting at index 0 puts the match at the front no matter where it
                            // sits in the collection.
                            idCts.Insert(0, ct.Id);
                        }
                        else
                        {
                            idCts.Add(ct.Id);
                        }
                    }
                }
                list.RootFolder.UniqueContentTypeOrder = idCts;
                list.RootFolder.Update();
                list.Update();
                ctx.ExecuteQuery(string.Empty);
            }
            catch (Exception)
            {
                // Rethrowing with a bare throw leaves the exception and its stack unchanged for
                // AssociateContentTypeWithList.
                throw;
            }
        }

        /// <summary>
        /// Reads Lists.xml under EnvironmentPath and creates one list per /lists/list element,
        /// identified only by its name attribute. A list element without a name attribute makes
        /// Value throw, which stops the loop. Errors inside CreateList are printed and do not stop
        /// it.
        /// </summary>
        public void CreateLists()
        {
            string filePath = EnvironmentPath + @"SiteDefinitions\" + AssetDirectory + "\\ListDefinitions\\Lists.xml";
            ListCreationInformation listCreation = new ListCreationInformation();

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(System.IO.File.ReadAllText(filePath));

            var nodes = doc.SelectNodes("/lists/list");
            string listName = "";
            foreach (XmlNode node in nodes)
            {
                listName = node.Attributes["name"].Value;
                // The one-argument overload looks the definition up again by name through
                // GetListXml, instead of using this node.
                CreateList(listName);
            }

            // Runs once, after all lists have been attempted.
            UpdateDocumentsList();
        }

        public void AddLists(string versionNumber)
        {
            string filePath = EnvironmentPath + @"SiteDefinitions\" + AssetDirectory + "\\ListDefinitions\\Upgrade.xml";
            ListCreationInformation listCreation = new ListCreationInformation();

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(System.IO.File.ReadAllText(filePath));

            var nodes = doc.SelectNodes("/upgrade/version[@value='" + versionNumber + "']/add/list");
            string listName = "";
            foreach (XmlNode node in nodes)
            {
                listName = node.Attributes["name"].Value;
                // Passes the upgrade node itself, so the attributes on this add entry drive
                // template, flags and data.
                CreateList(listName, node);
            }
        }

        /// <summary>
        /// For each list under the version's update section, four steps run in order, each opening
        /// its own context. First it finds which Add columns already exist, then adds the rest,
        /// then removes the Remove columns, then updates items.
        /// </summary>
        public void UpdateLists(string versionNumber)
        {
            string filePath = EnvironmentPath + @"SiteDefinitions\" + AssetDirectory + "\\ListDefinitions\\Upgrade.xml";
            ListCreationInformation listCreation = new ListCreationInformation();

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(System.IO.File.ReadAllText(filePath));

            var nodes = doc.SelectNodes("/upgrade/version[@value='" + versionNumber + "']/update/list");
            string listName = "";
            foreach (XmlNode node in nodes)
            {
                // updateRootSiteList defaults to false. When present, Convert.ToBoolean accepts
                // "true" or "false" in any case and throws FormatException on other text.
                var updateRootSiteList = node.Attributes["updateRootSiteList"] != null ? Convert.ToBoolean(node.Attributes["updateRootSiteList"].Value) : false;
                listName = node.Attributes["name"].Value;
                // The Add and Remove sets are selected again from the whole document by list name.
                // For list "Tasks" in version "3", this is
                // /upgrade/version[@value='3']/update/list[@name='Tasks']/Column/Add.
                var addCoulmnsXMLNodeList = doc.SelectNodes("/upgrade/version[@value='" + versionNumber + "']/update/list[@name='" + listName + "']/Column/Add");
                var removeCoulmnsXMLNodeList = doc.SelectNodes("/upgrade/version[@value='" + versionNumber + "']/update/list[@name='" + listName + "']/Column/Remove");
                //Compare and be sure fields which need to be added doesnot exist/have match of internal name
                var ignoredColumns = IgnoreExistingColumns(listName, addCoulmnsXMLNodeList, updateRootSiteList);
                // Columns returned by IgnoreExistingColumns are skipped, so rerunning an update
                // does not try to add a field that is already on the list.
                AddColumns(listName, addCoulmnsXMLNodeList, ignoredColumns, updateRootSiteList);
                RemoveColumns(listName, removeCoulmnsXMLNodeList, updateRootSiteList);
                UpdateListItems(listName, node, updateRootSiteList);
            }
        }

        /// <summary>
        /// Null or empty input is returned unchanged without contacting the server. Otherwise the
        /// site Id and Url, both webs and their AllProperties are loaded in one ExecuteQuery call
        /// before the private overload replaces the tokens.
        /// </summary>
        public string ReplaceTokens(string data, string siteId = "")
        {
            if (!String.IsNullOrEmpty(data))
            {
                using (var ctx = GetConsoleClientContext())
                {
                    var rootWeb = GetRootWeb(ctx);
                    ctx.Load(ctx.Site, s => s.Id, s => s.Url);
                    var web = GetWeb(ctx);
                    ctx.Load(rootWeb);
                    ctx.Load(rootWeb.AllProperties);
                    ctx.Load(web);
                    ctx.Load(web.AllProperties);
                    ctx.ExecuteQuery(string.Empty);

                    return ReplaceTokens(data, rootWeb, web, ctx.Site);
                }
            }
            return data;
        }

        /// <summary>
        /// Replacement order matters only for the GUID tokens. Every {NewGuid} gets the same new
        /// GUID, while each {NewUniqueGuid} gets its own. For example, "{NewGuid}/{NewGuid}"
        /// becomes one GUID written twice, and "{NewUniqueGuid}/{NewUniqueGuid}" becomes two
        /// different ones. Tokens with no value here stay in the text.
        /// </summary>
        private string ReplaceTokens(string data, Web rootWeb, Web web, Site site)
        {
            data = data.Replace("{NewGuid}", Guid.NewGuid().ToString());
            // Caps the loop at 40 unique GUIDs. A 41st {NewUniqueGuid} stays as literal text.
            var count = 40; //controlling runaway
            for (var i = 0; i < count; i++)
            {
                if (data.IndexOf("{NewUniqueGuid}") > -1)
                {
                    data = ReplaceFirst(data, "{NewUniqueGuid}", Guid.NewGuid().ToString());
                }
                else
                    break;
            }
            data = data.Replace("{SiteId}", web.Id.ToString().ToLower());
            data = data.Replace("{SiteTitle}", web.Title);
            data = data.Replace("{SiteUrl}", web.Url);
            data = data.Replace("{RootWebId}", rootWeb.Id.ToString().ToLower());
            data = data.Replace("{RootWebTitle}", rootWeb.Title);
            data = data.Replace("{RootWebUrl}", rootWeb.Url);
            // Without a site object, {SiteCollectionId} and {SiteCollectionUrl} are left
            // untouched.
            if (site != null)
            {
                data = data.Replace("{SiteCollectionId}", site.Id.ToString().ToLower());
                data = data.Replace("{SiteCollectionUrl}", site.Url);
            }
            // Unlike the other title tokens, this one is lowercased and comes from the root web's
            // title.
            data = data.Replace("{SiteCollectionTitle}", rootWeb.Title.ToLower());
            data = data.Replace("{ProductVersion}", CoreUtility.GetVersions()["ProductVersion"]);
            return data;
        }

        /// <summary>
        /// Returns the lowercased internal names from the Add definitions that already exist on the
        /// list. Both sides are lowercased, so "MyField" matches "myfield". An empty node list
        /// returns an empty result without opening a context.
        /// </summary>
        private List<string> IgnoreExistingColumns(string listName, XmlNodeList xmlNodeList, bool useRootWeb = false)
        {
            var ignoredColumns = new List<string>();

            if (xmlNodeList.Count > 0)
            {
                using (var ctx = GetConsoleClientContext())
                {
                    var web = GetWeb(ctx);
                    var list = GetList(ctx, listName, useRootWeb);

                    //Load all existing fields
                    ctx.Load(list.Fields);
                    ctx.ExecuteQuery(string.Empty);
                    // Internal names are lowercased once so that each Contains check below is
                    // case-insensitive.
                    var existingColumns = list.Fields.Select(f => f.InternalName.ToLower()).ToList();

                    foreach (XmlNode node in xmlNodeList.Cast<XmlNode>())
                    {
                        // Filtering on Attributes drops children such as text or comment nodes,
                        // whose Attributes is null.
                        foreach (XmlNode subNode in node.Cast<XmlNode>().Where(subNode => subNode.Attributes != null))
                        {
                            // A field element without a Name attribute becomes an empty string,
                            // which the next check skips.
                            string listFieldName = (subNode.Attributes["Name"] != null ? subNode.Attributes["Name"].Value : "").ToLower();

                            //Dont process if column name is empty
                            if (!string.IsNullOrEmpty(listFieldName))
                            {
                                //Add if column already exist then ignore from create as it already exist
                                if (existingColumns.Contains(listFieldName))
                                {
                                    ignoredColumns.Add(listFieldName);
                                }
                            }
                        }
                    }
                };
            }
            return ignoredColumns;
        }

        /// <summary>
        /// Queues every field from the Add definitions that is not in ignoredColumns, then sends
        /// them all in one ExecuteQuery call. Taxonomy fields are bound to their term sets
        /// afterwards. Each field element's full OuterXml is used as the schema after token
        /// replacement.
        /// </summary>
        private void AddColumns(string listName, XmlNodeList xmlNodeList, List<string> ignoredColumns, bool useRootWeb = false)
        {

            using (var ctx = GetConsoleClientContext())
            {
                var web = GetWeb(ctx);
                var list = GetList(ctx, listName, useRootWeb);

                //To add lookups to termsetlist with filter item field
                var lookUpFilterList = new Dictionary<string, string>();

                foreach (XmlNode node in xmlNodeList.Cast<XmlNode>())
                {
                    foreach (XmlNode subNode in node.Cast<XmlNode>().Where(subNode => subNode.Attributes != null))
                    {
                        string fieldType = subNode.Attributes["Type"] != null ? subNode.Attributes["Type"].Value : "";
                        // Lowercased to match the lowercase names in ignoredColumns.
                        string internalName = (subNode.Attributes["Name"] != null ? subNode.Attributes["Name"].Value : "").ToLower();
                        string listFieldXmlDefinition = subNode.OuterXml;

                        //dont process if column name is already exist in list
                        if (ignoredColumns.Contains(internalName))
                        {
                            continue;
                        }

                        if (fieldType.Equals("Lookup", StringComparison.InvariantCultureIgnoreCase)
                            || fieldType.Equals("LookupMulti", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Only lookup fields get list ID tokens replaced, before the general
                            // web tokens.
                            listFieldXmlDefinition = ReplaceListIdTokens(listFieldXmlDefinition);
                        }

                        //Replace tokens
                        listFieldXmlDefinition = ReplaceTokensForWeb(listFieldXmlDefinition, web);

                        //Create column
                        Field oField = list.Fields.AddFieldAsXml(listFieldXmlDefinition, true, AddFieldOptions.AddFieldToDefaultView);
                        // Loading the new field lets the single ExecuteQuery call below create it
                        // and return its properties.
                        ctx.Load(oField);

                        if (fieldType.Equals("TaxonomyFieldType", StringComparison.InvariantCultureIgnoreCase)
                            || fieldType.Equals("TaxonomyFieldTypeMulti", StringComparison.InvariantCultureIgnoreCase))
                        {
                            //Can not set term store mapping before created as it will required term store information
                            string displayName = subNode.Attributes["DisplayName"] != null ? subNode.Attributes["DisplayName"].Value : "";
                            string termSetName = subNode.Attributes["TermSet"] != null ? subNode.Attributes["TermSet"].Value : "";
                            // The binding is deferred because the field must exist on the server
                            // before its term set mapping can be set.
                            lookUpFilterList.Add(displayName, termSetName);
                        }
                    }
                }
                //As we need loaded field ctx execution
                ctx.ExecuteQuery(string.Empty);

                if (lookUpFilterList.Count > 0)
                {
                    foreach (var field in lookUpFilterList)
                    {
                        // Each recorded field is bound by display name to its term set on the same
                        // list and context.
                        ConnectToTermSet(list, field.Key, field.Value, ctx);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes each field named in the Remove definitions with its own ExecuteQuery call. A
        /// field that is missing or cannot be deleted is printed, and the remaining fields still
        /// run. The Name value is used as written and matched as either internal name or title.
        /// </summary>
        private void RemoveColumns(string listName, XmlNodeList xmlNodeList, bool useRootWeb = false)
        {
            using (var ctx = GetConsoleClientContext())
            {
                var web = GetWeb(ctx);
                var list = GetList(ctx, listName, useRootWeb);

                foreach (XmlNode node in xmlNodeList.Cast<XmlNode>())
                {
                    foreach (XmlNode subNode in node.Cast<XmlNode>().Where(subNode => subNode.Attributes != null))
                    {
                        string fieldType = subNode.Attributes["Type"] != null ? subNode.Attributes["Type"].Value : "";
                        string internalName = subNode.Attributes["Name"] != null ? subNode.Attributes["Name"].Value : "";

                        var field = list.Fields.GetByInternalNameOrTitle(internalName);
                        try
                        {
                            field.DeleteObject();
                            ctx.ExecuteQuery(string.Empty);
                        }
                        catch (Exception exc)
                        {
                            Console.WriteLine(exc);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects every list name under the version's delete section and deletes them all through
        /// the list-based overload in one call.
        /// </summary>
        public void DeleteLists(string versionNumber)
        {
            string filePath = EnvironmentPath + @"SiteDefinitions\" + AssetDirectory + "\\ListDefinitions\\Upgrade.xml";
            ListCreationInformation listCreation = new ListCreationInformation();

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(System.IO.File.ReadAllText(filePath));

            var nodes = doc.SelectNodes("/upgrade/version[@value='" + versionNumber + "']/delete/list");
            var deleteLists = new List<string>();
            foreach (XmlNode node in nodes)
            {
                deleteLists.Add(node.Attributes["name"].Value);
            }

            DeleteLists(deleteLists);
        }

        /// <summary>
        /// Queues a delete only for lists that ListExist reports, so absent names are skipped. All
        /// deletes are then sent in one ExecuteQuery call. Any error is printed and rethrown.
        /// </summary>
        public void DeleteLists(List<string> lists)
        {
            try
            {
                using (var ctx = GetConsoleClientContext())
                {
                    var web = GetWeb(ctx);

                    foreach (var listName in lists)
                    {
                        if (ListExist(listName, ctx))
                        {
                            var list = web.Lists.GetByTitle(listName);
                            list.DeleteObject();
                        }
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

        public void CreateList(string listName)
        {
            // This path has no EnvironmentPath prefix, unlike the one CreateLists reads.
            string listsConfigPath = @"SiteDefinitions\" + AssetDirectory + "\\ListDefinitions\\Lists.xml";
            CreateList(listName, listsConfigPath);
        }

        /// <summary>
        /// Finds the list's definition node through GetListXml and creates it. Any error is printed
        /// and swallowed, so callers never see a failure.
        /// </summary>
        public void CreateList(string listName, string xmlfilePath)
        {
            try
            {
                XmlNode node = GetListXml(listName, null, xmlfilePath);
                CreateList(listName, node);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Creates one list from its definition node, or refreshes an existing root-site list.
        /// Errors are printed and swallowed, so a loop over many lists keeps going after one fails.
        /// </summary>
        public void CreateList(string listName, XmlNode listXml)
        {
            try
            {
                var updateRootSiteList = listXml.Attributes["updateRootSiteList"] != null ? Convert.ToBoolean(listXml.Attributes["updateRootSiteList"].Value) : false;

                using (var ctx = GetConsoleClientContext())
                {
                    var web = GetWeb(ctx);

                    // With no templateID attribute, 100 is used, SharePoint's generic custom list
                    // template. A non-numeric value throws.
                    int listTemplate = listXml.Attributes["templateID"] != null ? Int32.Parse(listXml.Attributes["templateID"].Value) : 100;

                    ListCreationInformation listInfo = new ListCreationInformation();
                    listInfo.Title = listXml.Attributes["name"].Value;
                    listInfo.TemplateType = listTemplate;
                    // The asset library template also needs a fixed feature ID set on the creation
                    // info.
                    if (listTemplate == (int)ListTemplateType.AssetLibrary)
                        listInfo.TemplateFeatureId = new Guid("4BCCCD62-DCAF-46dc-A7D4-E38277EF33F4");

                    bool noCrawl = false;
                    // Defaults: Title required, with no uniqueness, versioning, content approval
                    // or crawl exclusion unless the definition says otherwise.
                    bool Required = true;
                    bool Enforce = false;
                    bool Versioning = false;
                    bool ContentApproval = false;
                    if (listXml.Attributes["noCrawl"] != null)
                    {
                        noCrawl = Convert.ToBoolean(listXml.Attributes["noCrawl"].Value);
                    }
                    if (listXml.Attributes["Required"] != null)
                    {
                        Required = Convert.ToBoolean(listXml.Attributes["Required"].Value);
                    }
                    if (listXml.Attributes["Enforce"] != null)
                    {
                        Enforce = Convert.ToBoolean(listXml.Attributes["Enforce"].Value);
                    }
                    if (listXml.Attributes["Versioning"] != null)
                    {
                        Versioning = Convert.ToBoolean(listXml.Attributes["Versioning"].Value);
                    }
                    if (listXml.Attributes["ContentApproval"] != null)
                    {
                        ContentApproval = Convert.ToBoolean(listXml.Attributes["ContentApproval"].Value);
                    }

                    string filesUpload = "";
                    filesUpload = listXml.Attributes["filesUpload"] != null ? listXml.Attributes["filesUpload"].Value : "";

                    bool ListExist = false;
                    // With updateRootSiteList set, existence is checked on the root web, otherwise
                    // on the current web.
                    if (updateRootSiteList)
                    {
                        ListExist = this.ListExist(listName, ctx, GetRootWeb(ctx));
                    }
                    else
                    {
                        ListExist = this.ListExist(listName, ctx);
                    }

                    // An existing root-site list is refreshed instead of created. Rows matching
                    // this deployment's SiteId are passed to DeleteListContent, then ratings and
                    // definition data are applied again. An existing list without the flag is left
                    // untouched.
                    if (updateRootSiteList && ListExist)
                    {
                        //Delete data created from siteDeployer from the list
                        DeleteListContent(listName, "SiteId", SiteId, true);

                        var ExistingList = GetList(ctx, listName, true);
                        EnableRatingsOnList(ctx, ExistingList, listXml);
                        AddDataToList(listXml, ExistingList, ctx);
                    }
                    // A missing list is created on the web from GetWeb in either mode.
                    if (!ListExist)
                    {
                        List oList = web.Lists.Add(listInfo);
                        //Update Version and moderation approval on list
                        oList.EnableVersioning = Versioning;
                        oList.EnableModeration = ContentApproval;
                        oList.Description = listName;

                        oList.EnableAttachments = false;

                        EnableRatingsOnList(ctx, oList, listXml);
                        
                        oList.Update();
                        ctx.ExecuteQuery(string.Empty);

                        //Create List Fields
                        CreateListFields(oList, listXml, ctx);

                        //Required and Enforce enabled
                        if (Required || Enforce)
                        {
                            ctx.Load(oList.Fields);
                            ctx.ExecuteQuery(string.Empty);

                            Field fTitle = oList.Fields.GetByInternalNameOrTitle("Title");
                            fTitle.Required = Required;
                            fTitle.Indexed = Enforce;
                            fTitle.EnforceUniqueValues = Enforce;
                            fTitle.Update();
                            oList.Update();
                            ctx.ExecuteQuery(string.Empty);
                        }

                        if (noCrawl)
                        {
                            oList.NoCrawl = noCrawl;
                            oList.Update();
                            ctx.ExecuteQuery(string.Empty);
                        }
                        // Data is added last, after fields and Title rules exist on the new list.
                        AddDataToList(listXml, oList, ctx);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        #region Ratings


        /// <summary>
        /// Acts only when EnableRating equals "true", ignoring case, and a Rating attribute exists.
        /// "likes" or "ratings" sets the root folder's Ratings_VotingExperience property. Any other
        /// value skips that property, still ensures the fields, and then fails in AddViewFields.
        /// All errors are logged through TraceEvents and not rethrown.
        /// </summary>
        public void EnableRatingsOnList(ClientContext ctx, List list, XmlNode listXml)
        {
            try
            {
                if (listXml.Attributes["EnableRating"] != null && listXml.Attributes["EnableRating"].Value.ToLower() == "true")
                {
                    string ratingType = listXml.Attributes["Rating"]?.Value.ToLower();
                    if (ratingType != null)
                    {
                        switch (ratingType)
                        {
                            case "likes":
                                // The root folder's property bag must be loaded before one of its
                                // entries can be set.
                                ctx.Load(list.RootFolder, p => p.Properties);
                                ctx.ExecuteQuery(string.Empty);
                                // Ratings_VotingExperience
                                list.RootFolder.Properties["Ratings_VotingExperience"] = "Likes";
                                list.RootFolder.Update();
                                ctx.ExecuteQuery(string.Empty);
                                break;
                            case "ratings":
                                ctx.Load(list.RootFolder, p => p.Properties);
                                ctx.ExecuteQuery(string.Empty);
                                list.RootFolder.Properties["Ratings_VotingExperience"] = "Ratings";
                                list.RootFolder.Update();
                                ctx.ExecuteQuery(string.Empty);
                                break;
                        }
                        // Each fixed field ID is passed to EnsureField on this list, whatever the
                        // voting mode.
                        var averageRatingFieldId = new Guid("5a14d1ab-1513-48c7-97b3-657a5ba6c742");
                        var likesFieldId = new Guid("b1996002-9167-45e5-a4df-b2c41c6723c7");
                        var ratingCountFieldId = new Guid("4D64B067-08C3-43DC-A87B-8B8E01673313");
                        var ratingUserCountFieldId = new Guid("434F51FB-FFD2-4A0E-A03B-CA3131AC67BA");
                        var ratingsWebId = new Guid("2cdcd5eb-846d-4f4d-9aaf-73e8e73c7312");
                        var ratingViewFieldId = new Guid("6e4d832b-f610-41a8-b3e0-239608efda41");
                        EnsureField(list, likesFieldId, ctx);
                        EnsureField(list, ratingCountFieldId, ctx);
                        EnsureField(list, ratingUserCountFieldId, ctx);
                        EnsureField(list, averageRatingFieldId, ctx);
                        EnsureField(list, ratingsWebId, ctx);
                        EnsureField(list, ratingViewFieldId, ctx);

                        list.Update();
                        ctx.ExecuteQuery(string.Empty);
                        // The switch above has lowercased the rating value already, so only the
                        // two known values get through without an exception.
                        AddViewFields(ctx, list, ratingType);
                    }
                }
            }
            catch (Exception ex)
            {
                Zenlatro.Logging.TraceEvents.Log.Error(ex);
            }
        }

        /// <summary>
        /// Loads the default view's fields, then swaps the column for the other mode. For "likes",
        /// AverageRating is removed if present and LikesCount is added. For "ratings", it is the
        /// other way round. Any other value throws before the view is changed.
        /// </summary>
        private void AddViewFields(ClientContext ctx, List list, string ratingType)
        {
            ctx.Load(list.DefaultView, p => p.ViewFields);
            ctx.ExecuteQuery(string.Empty);
            var view = list.DefaultView;
            switch (ratingType.ToLower())
            {
                case "ratings":
                    if (view.ViewFields.Contains("LikesCount"))
                        view.ViewFields.Remove("LikesCount");
                    view.ViewFields.Add("AverageRating");
                    break;
                case "likes":
                    if (view.ViewFields.Contains("AverageRating"))
                        view.ViewFields.Remove("AverageRating");
                    view.ViewFields.Add("LikesCount");
                    break;
                default:
                    throw new ArgumentOutOfRangeException("experience");
            }
            // The view change is saved with its own Update and ExecuteQuery call.
            view.Update();
            ctx.ExecuteQuery(string.Empty);
        }

        #endregion
    }
}
