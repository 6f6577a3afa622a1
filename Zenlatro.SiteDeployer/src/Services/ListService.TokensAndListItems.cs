/*
 * Deploys SharePoint list content and content types through the client object model. It resolves
 * placeholder tokens in definition XML, builds root web content types and their columns from XML
 * files, and creates or updates list items row by row. Item import starts at
 * AddListItemsFromListDataXml, which feeds each list node of a language-specific ListData.xml into
 * UpdateListItems, and on multilingual sites it then applies the Update.xml rows. UpdateListItems
 * finds each row's item by ID or Title, hands it to UpdateListData, and on creation may stamp an
 * AkId column. Methods such as BuildContentType, UpdateListItems and GetListIdByListName open
 * their own console client context, so no CSOM objects carry over between those calls, and queued
 * property changes take effect only when ExecuteQuery runs.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Caml;
using Zenlatro.SiteDeployer.Common;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Xml;
using static Microsoft.SharePoint.Client.FieldAndContentTypeExtensions;

namespace Zenlatro.SiteDeployer.Services
{
    public partial class ListService: SPWrapperBase
    {
        /// <summary>
        /// Expands placeholder tokens in one value from definition XML, using the target web, the
        /// root web, the list being filled and the site collection. subNode is read only for its
        /// Title attribute, which feeds the {0} rule. Replacement is literal and case-sensitive,
        /// and tokens that match no rule stay in the text. UpdateListItems passes the same web as
        /// both web and rootWeb, so the RootWeb tokens resolve to that web.
        /// </summary>
        string ReplaceTokens(string data, XmlNode subNode, Web web, Web rootWeb, List newList, Site site)
        {
            string title = "";
            // A missing Title attribute leaves title empty, so the {0} rule below then appends
            // only a trailing comma and space.
            if (subNode.Attributes["Title"] != null)
            {
                title = subNode.Attributes["Title"].Value;
            }

            if (data.Contains("Token_"))
            {
                // The check tests only the prefix, but the replacement needs the closing brace;
                // {Token_SiteUrl} becomes the web URL, a comma and a space, then the web title.
                if (data.Contains("{Token_SiteUrl"))
                    data = data.Replace("{Token_SiteUrl}", web.Url + ", " + web.Title);
            }
            
            // The title is appended to the end of the whole string, not put where {0} stood: with
            // title Home, the text {0} becomes the web URL followed by a comma, a space and Home.
            if (data.Contains("{0}"))
                data = data.Replace("{0}", web.Url) + ", " + title;

            // The language tokens are fixed at 1033 and en-us rather than read from the web.
            int defaultLanguageId = 1033;
            string defaultCultureLocal = "en-us";

            // Every {NewGuid} in the text gets the same GUID, so repeated uses within one value
            // refer to one identifier.
            data = data.Replace("{NewGuid}", Guid.NewGuid().ToString());
            // Each {NewUniqueGuid} gets its own GUID, one occurrence at a time; the loop stops
            // when none remain or after 40 replacements, so a 41st occurrence stays in the text.
            int maximumIterations = 40;
            for (int i = 0; i < maximumIterations; i++)
            {
                if (data.IndexOf("{NewUniqueGuid}") > -1)
                {
                    data = ReplaceFirst(data, "{NewUniqueGuid}", Guid.NewGuid().ToString());
                }
                else {
                    break;
                }
            }

            // GUID tokens are written lowercased; title and URL tokens are inserted as the server
            // returns them.
            data = data.Replace("{ListId}", newList.Id.ToString().ToLower());
            data = data.Replace("{SiteId}", web.Id.ToString().ToLower());
            data = data.Replace("{SiteTitle}", web.Title);
            data = data.Replace("{SiteUrl}", web.Url);

            data = data.Replace("{RootWebId}", rootWeb.Id.ToString().ToLower());
            data = data.Replace("{RootWebTitle}", rootWeb.Title);
            data = data.Replace("{RootWebUrl}", rootWeb.Url);

            // Without a site, the two SiteCollection ID and URL tokens stay unreplaced; the title
            // token below comes from the root web and is lowercased either way.
            if (site != null)
            {
                data = data.Replace("{SiteCollectionId}", site.Id.ToString().ToLower());
                data = data.Replace("{SiteCollectionUrl}", site.Url);
            }
            data = data.Replace("{SiteCollectionTitle}", rootWeb.Title.ToLower());
            data = data.Replace("{DefaultLanguageId}", defaultLanguageId.ToString());
            data = data.Replace("{DefaultLanguageCode}", defaultCultureLocal);

            // Each {{NewGuidN}} gets a fresh GUID in the N format, 32 hex digits without hyphens;
            // this loop has no cap and runs until no occurrence remains.
            int placeCount = data.IndexOf("{{NewGuidN}}");
            while( placeCount> -1)
            {
                data = ReplaceFirst(data, "{{NewGuidN}}", Guid.NewGuid().ToString("N"));
                placeCount = data.IndexOf("{{NewGuidN}}");
            }

            // Each {{Hex:44}} is replaced one at a time with its own 44-digit random hex string
            // from the base class.
            int tag = data.IndexOf("{{Hex:44}}");
            while( tag>-1)
            {
                data = ReplaceFirst(data, "{{Hex:44}}", SPWrapperBase.GetRandomHexNumber(44));
                tag = data.IndexOf("{{Hex:44}}");
            }
            
            // The dates are formatted with the current culture of the process, so the same
            // definition yields different text on machines with different regional settings; the
            // Date forms carry a midnight time part.
            data = data.Replace("{{DateTime.Now}}", DateTime.Now.ToString());
            data = data.Replace("{{DateTime.Now.Date}}", DateTime.Now.Date.ToString());
            data = data.Replace("{{DateTime.UtcNow.Date}}", DateTime.UtcNow.Date.ToString());

            return data;
        }

        

        /// <summary>
        /// Resolves only the four site tokens for a given web, including {SiteRelativeUrl}, which
        /// ReplaceTokens does not handle; null or empty input comes back unchanged.
        /// </summary>
        public string ReplaceTokensForWeb(string data, Web web)
        {
            if (!string.IsNullOrEmpty(data))
            {
                data = data.Replace("{SiteId}", web.Id.ToString().ToLower());
                data = data.Replace("{SiteTitle}", web.Title);
                data = data.Replace("{SiteUrl}", web.Url);
                data = data.Replace("{SiteRelativeUrl}", web.ServerRelativeUrl);
            }

            return data;
        }

        public bool ListExist(string listName, ClientContext ctx)
        {
            return ListExist(listName, ctx, null);
        }

        /// <summary>
        /// Returns true when the web has a list whose title equals listName exactly. The filter
        /// runs on the server through LoadQuery, so only matching lists come back in the single
        /// ExecuteQuery. A null web falls back to GetWeb on the given context.
        /// </summary>
        public bool ListExist(string listName, ClientContext ctx, Web web)
        {           

            bool itemExists = false;
            if (web == null)
            {
                web = GetWeb(ctx);
            }
                

            ListCollection collLists = web.Lists;
            var listDetails = web.Context.LoadQuery(collLists.Where(list => list.Title == listName));
            web.Context.ExecuteQuery(string.Empty);

            List list = listDetails.FirstOrDefault();

            if (list != null)
            {
                itemExists = true;
            }
            return itemExists;
        }


        

        /// <summary>
        /// Attaches a named content type to the list and makes it the list's default. The list's
        /// ContentTypes collection must already be loaded, because the duplicate check enumerates
        /// it. Any exception is written to the console and swallowed.
        /// </summary>
        private void AddContentTypeToList(ClientContext ctx, string contentTypeName, List newList)
        {
            Web web = GetWeb(ctx);
            // Enabling content types is only queued here and goes to the server with a later
            // ExecuteQuery on this context.
            newList.ContentTypesEnabled = true;
            newList.Update();
            try
            {
                // The content type is looked up in the context's web first and then, if absent, in
                // the root web after its content types are loaded.
                var newCt = ctx.Web.GetContentTypeByName(contentTypeName);
                if (newCt == null)
                {
                    var rootWeb = ctx.Site.RootWeb;
                    var webContentTypes = rootWeb.ContentTypes;
                    ctx.Load(webContentTypes);
                    ctx.ExecuteQuery(string.Empty);
                    newCt = rootWeb.GetContentTypeByName(contentTypeName);
                }

                // A content type found in neither web is only reported on the console.
                if (newCt == null)
                {
                    System.Console.WriteLine("Content Type: " + contentTypeName + " not found");
                }
                // The content type is added only when no list content type has the same name, so
                // repeated runs do not add duplicates.
                if (newCt != null && newList.ContentTypes.Cast<ContentType>().Where(i => i.Name == contentTypeName).Count() < 1)
                {
                    newList.ContentTypes.AddExistingContentType(newCt);
                    newList.SetDefaultContentTypeToList(newCt);
                    newList.Update();
                    ctx.ExecuteQuery(string.Empty);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex);
            }
            
        }

        /// <summary>
        /// Loads two root web fields, one by name and one by a fixed ID, each in its own round
        /// trip; nothing is returned, and a failure in either is printed and ends the method.
        /// </summary>
        public void GetFields()
        {
            using (var consoleClientContext = GetConsoleClientContext())
            {
                var web = GetWeb(consoleClientContext);
                try
                {
                    var rootWeb = consoleClientContext.Site.RootWeb;
                    var answerFieldId = Guid.Parse("f2053264-eb85-4db3-8a6a-949fa26b1f68");
                    var answerField = rootWeb.Fields.GetFieldByName("Answer");
                    consoleClientContext.Load(answerField);
                    consoleClientContext.ExecuteQuery(string.Empty);

                    var pollIsCloseField = Guid.Parse("25dc6081-e2b0-4acb-b6a7-a069a2138aa2");
                    var pollsIsCloseFieldById = rootWeb.Fields.GetById(pollIsCloseField);
                    consoleClientContext.Load(pollsIsCloseFieldById);
                    consoleClientContext.ExecuteQuery(string.Empty);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
            return;
        }

        /// <summary>
        /// Creates or completes one root web content type from the XML files in the asset's
        /// ContentTypes folder. Each file gets term set IDs set by TaxonomyService, and then its
        /// /lists/ContentType node with a matching Name is used. A content type that does not exist
        /// is created with the node's ID, parent and group. Each field reference is then made to
        /// exist both as a root web column and as a link on the content type. Running it again adds
        /// only what is missing.
        /// </summary>
        public void BuildContentType(string contentTypeName)
        {
            var syncKey = "";
            // strFieldName keeps the last field processed so that the error message can name it.
            string strFieldName = "";
            using (var consoleClientContext = GetConsoleClientContext())
            {
                Web web = GetWeb(consoleClientContext);
                try
                {
                    // All files in the folder are read, whatever their extension, and a file that
                    // is not well-formed XML throws into the outer catch, which stops processing
                    // of the remaining files.
                    string[] fileNames = System.IO.Directory.GetFiles(EnvironmentPath + "SiteDefinitions\\" + AssetDirectory + "\\ContentTypes");
                    ContentTypeCreationInformation newCtInfo = new ContentTypeCreationInformation();
                    foreach (string fileName in fileNames)
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(System.IO.File.ReadAllText(fileName));
                        TaxonomyService ts = new TaxonomyService();
                        doc = ts.SetTermSetId(doc);
                        var ctNodes = doc.SelectNodes("/lists/ContentType");
                        if (ctNodes != null)
                        {
                            string ctId = "";
                            foreach (XmlNode ctNode in ctNodes.Cast<XmlNode>())
                            {
                                // Nodes without a Name, or with a different one, are skipped; the
                                // match is case-sensitive.
                                if (ctNode.Attributes["Name"] == null)
                                {
                                    continue;
                                }
                                if (ctNode.Attributes["Name"].Value != contentTypeName)
                                {
                                    continue;
                                }
                                newCtInfo.Name = contentTypeName;
                                if (ctNode.Attributes["ID"] != null)
                                {
                                    ctId = ctNode.Attributes["ID"].Value;
                                    newCtInfo.Id = ctId;
                                    syncKey = ctId;
                                }
                                Web rootWeb = consoleClientContext.Site.RootWeb;

                                ContentType newCt = null;

                                // Existence is checked by name, so a content type with the same
                                // name but another ID counts as present and is reused.
                                if (!rootWeb.ContentTypeExistsByName(contentTypeName))
                                {
                                    // The parent is looked up by exact name among the root web's
                                    // content types; if none matches, no parent is assigned here.
                                    if (ctNode.Attributes["ParentName"] != null)
                                    {
                                        var parentContentTypeName = ctNode.Attributes["ParentName"].Value;

                                        var rootCts = rootWeb.ContentTypes;
                                        consoleClientContext.Load(rootCts);
                                        consoleClientContext.ExecuteQuery(string.Empty);

                                        var parContentType = rootCts.FirstOrDefault(ct => ct.Name == parentContentTypeName);

                                        if (parContentType != null)
                                        {
                                            newCtInfo.ParentContentType = parContentType;
                                            
                                        }
                                    }

                                    if (ctNode.Attributes["Group"] != null) newCtInfo.Group = ctNode.Attributes["Group"].Value;
                                    // The Add and the ExecuteQuery after it create the content
                                    // type on the server, and newCt then refers to it.
                                    newCt = rootWeb.ContentTypes.Add(newCtInfo);
                                    consoleClientContext.ExecuteQuery(string.Empty);
                                }
                                else
                                {
                                    // For an existing content type, the root web's content types
                                    // are loaded and the one with the same name is taken.
                                    ContentTypeCollection ctCol = rootWeb.ContentTypes;
                                    consoleClientContext.Load(ctCol);
                                    consoleClientContext.ExecuteQuery(string.Empty);
                                    newCt = ctCol.FirstOrDefault(ct => ct.Name == contentTypeName);
                                }
                                XmlNodeList fieldRefsNodesLst = ctNode.SelectNodes("FieldRefs");
                                foreach (XmlNode fieldRefsNode in fieldRefsNodesLst.Cast<XmlNode>())
                                {
                                    // Only child nodes that carry attributes are treated as field
                                    // definitions, which skips text and comment nodes; the node's
                                    // whole outer XML is the schema used if the column must be
                                    // created.
                                    foreach (XmlNode subNode in fieldRefsNode.Cast<XmlNode>().Where(subNode => subNode.Attributes != null))
                                    {
                                        string fieldXML = subNode.OuterXml;
                                        string fieldName = "";
                                        if (subNode.Attributes["Name"] != null)
                                        {
                                            fieldName = subNode.Attributes["Name"].Value;
                                        }

                                        strFieldName = fieldName;

                                        
                                        // The root web columns are reloaded for every field so
                                        // that a column added for an earlier field is seen; each
                                        // pass costs a round trip.
                                        consoleClientContext.Load(rootWeb.Fields);
                                        consoleClientContext.ExecuteQuery(string.Empty);
                                        Field oField = null;
                                        var bFound = false;
                                        for (int i = 0; i < rootWeb.Fields.Count; i++)
                                        {
                                            // Columns are matched by internal name,
                                            // case-sensitively, against the node's Name attribute.
                                            if (rootWeb.Fields[i].InternalName.Equals(fieldName))
                                            {
                                                oField = rootWeb.Fields[i];
                                                bFound = true;
                                                break;
                                            }
                                        }
                                        if (!bFound)
                                        {
                                            // The new column is added from the node's XML, and the
                                            // true argument also adds it to the default view. The
                                            // add is sent to the server by the ExecuteQuery that
                                            // loads the content type's fields.
                                            oField = rootWeb.Fields.AddFieldAsXml(fieldXML, true, AddFieldOptions.AddFieldToDefaultView);
                                            consoleClientContext.Load(oField);
                                            consoleClientContext.Load(rootWeb.Fields);
                                        }
                                        consoleClientContext.Load(newCt.Fields);
                                        consoleClientContext.ExecuteQuery(string.Empty);

                                        var found = false;
                                        // The content type's fields are checked by internal name
                                        // so that a column already linked is not linked twice.
                                        for (int i = 0; i < newCt.Fields.Count; i++)
                                        {
                                            if (newCt.Fields[i].InternalName.Equals(fieldName))
                                            {
                                                found = true;
                                                break;
                                            }
                                        }
                                        if (!found)
                                        {
                                            // Linking the column and calling Update(true) also
                                            // pushes the change down to content types that inherit
                                            // from this one.
                                            newCt.FieldLinks.Add(new FieldLinkCreationInformation { Field = oField });
                                            newCt.Update(true);
                                            consoleClientContext.ExecuteQuery(string.Empty);

                                            // The content type is fetched again by name after each
                                            // added link, so later fields work on a freshly loaded
                                            // object.
                                            ContentTypeCollection ctCol = rootWeb.ContentTypes;
                                            consoleClientContext.Load(ctCol);
                                            consoleClientContext.ExecuteQuery("ListService.BuildContentType:Not FieldExistsInContentType");
                                            newCt = ctCol.FirstOrDefault(ct => ct.Name == contentTypeName);
                                        }
                                    }
                                }
                                // Only the first matching node in a file is used; the other files
                                // are still searched.
                                break;
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    // One catch covers every file and field, so the first failure stops the whole
                    // build; the message names the content type and the last field reached.
                    System.Console.WriteLine("BuildContentType:" + contentTypeName + ":" + strFieldName);
                    System.Console.WriteLine(ex);
                }
            }
        }

        /// <summary>
        /// Sets the changes and sends them with ExecuteQuery. GetByTitle returns a proxy, so the
        /// null check never fails for a missing list.
        /// </summary>
        private void UpdateDocumentsList()
        {
            using (var consoleClientContext = GetConsoleClientContext())
            {
                var web = GetWeb(consoleClientContext);
                var documentList = web.Lists.GetByTitle("Documents");
                var isListEnabled = true;
                if (documentList != null && isListEnabled)
                {
                    // Turns on minor versions, keeps 5 major versions, keeps drafts for the 10
                    // most recent major versions, shows drafts to their authors only, keeps the
                    // library crawlable and requires check-out before editing.
                    documentList.EnableMinorVersions = true;
                    documentList.MajorVersionLimit = 5;
                    documentList.MajorWithMinorVersionsLimit = 10;
                    documentList.NoCrawl = false;
                    documentList.DraftVersionVisibility = DraftVisibilityType.Author;
                    documentList.ForceCheckout = true;
                    documentList.Update();
                    // A missing Documents list surfaces here, when the server rejects the request,
                    // and the exception is not caught in this method.
                    consoleClientContext.ExecuteQuery(string.Empty);
                }
            }
        }

        //Import List items
        public void AddListItemsFromListDataXml(string languageId)
        {       
            // The path depends on the language folder: languageId 1033 gives
            // SiteDefinitions\AssetDirectory\ListDefinitions\1033\ListData.xml, appended to
            // EnvironmentPath.
            var xmlFilePath = "SiteDefinitions\\" + AssetDirectory + "\\ListDefinitions\\" + languageId + "\\ListData.xml";
            string fileName = EnvironmentPath + xmlFilePath;
            XmlDocument doc = new XmlDocument();

            // A missing file ends the whole process with exit code -1 instead of throwing.
            if (!System.IO.File.Exists(fileName))
            {
                System.Console.WriteLine("File not found: " + fileName + ", please note this folder structure has changed in 5.0, all 5.0 sites are ML, please set langid in your .env");
                Environment.Exit(-1);
            }
            // A parse failure is only printed; doc stays empty, so the processing below finds no
            // list nodes and adds nothing.
            try
            {
                doc.LoadXml(System.IO.File.ReadAllText(fileName));
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("ERROR: message " + ex.Message + " langid: " + languageId);
            }
            ProcessListItemsFromListDataXml (doc);

            // Update.xml for the same language is applied only after all ListData rows, and only
            // on multilingual sites.
            if (IsMultingualEnabled)
            {
                ProcessListItemsFromUpdateXml (languageId);
            }
        }


        /// <summary>
        /// Sends each /lists/list node to UpdateListItems against the context's own web, not the
        /// root web. Each list node needs a name attribute; without one the attribute lookup
        /// returns null and the Value access throws.
        /// </summary>
        public void ProcessListItemsFromListDataXml(XmlDocument doc)
        {
            var listNodes = doc.SelectNodes("/lists/list");
            foreach (XmlNode listNode in listNodes)
            {
                var listName = listNode.Attributes["name"].Value;
                System.Console.WriteLine("Processing list " + listName);
                var listIndex = listNode.Attributes["index"]?.Value;
                Zenlatro.Logging.TraceEvents.Log.Debug($"UpdateListItems() => {listName}");

                UpdateListItems(listName, listNode, false);

            }
        }

        /// <summary>
        /// Applies the Update.xml rows. The file sits in a language folder when languageId is
        /// given, e.g. ListDefinitions\1033\Update.xml, and directly in ListDefinitions when it is
        /// null or empty. The file is not checked for existence, so a missing one throws. Each list
        /// node's name and optional index go to the path-based UpdateListItems overload.
        /// </summary>
        public void ProcessListItemsFromUpdateXml(string languageId = null)
        {
            var xmlFilePath = "SiteDefinitions\\" + AssetDirectory + "\\ListDefinitions\\" + (string.IsNullOrEmpty(languageId) ? "" : languageId + "\\") + "Update.xml";
            string fileName = EnvironmentPath + xmlFilePath;

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(System.IO.File.ReadAllText(fileName));
            var listNodes = doc.SelectNodes("/lists/list");
            var listName = "";
            var listIndex = "";
            foreach (XmlNode listNode in listNodes)
            {
                listName = listNode.Attributes["name"].Value;
                listIndex = listNode.Attributes["index"]?.Value;
                UpdateListItems(listName, listIndex, xmlFilePath);
            }
        }

        /// <summary>
        /// Gets the list's XML node through GetListXml from the name, index and file path, then
        /// processes it against the context's web.
        /// </summary>
        private void UpdateListItems(string listName, string listIndex, string xmlFilePath)
        {
            UpdateListItems(listName, GetListXml(listName, listIndex, xmlFilePath), false);
        }

        /// <summary>
        /// Brings each Data/Rows/Row of a list node into the list. An existing item is found by the
        /// row's ID field or, without one, by its Title, and is changed only when the row's Update
        /// attribute is true; otherwise the row goes to UpdateListData as a new item. Lists that do
        /// not exist in the chosen web are skipped silently. useRootWeb picks the root web instead
        /// of the context's web.
        /// </summary>
        private void UpdateListItems(string listName, XmlNode listNode, bool useRootWeb)
        {
            using (var consoleClientContext = GetConsoleClientContext())
            {
                Web web = useRootWeb ? GetRootWeb(consoleClientContext) : GetWeb(consoleClientContext);
                // rootWeb is the same web object, so the RootWeb tokens resolve to the chosen web.
                var rootWeb = web;
                bool isActive = ListExist(listName, consoleClientContext, web);
                if (isActive == true)
                {
                    // The site ID and URL are loaded for ReplaceTokens' SiteCollection tokens;
                    // this load and the list load share one round trip.
                    consoleClientContext.Load(consoleClientContext.Site, s => s.Id, s => s.Url);
                    List list = web.Lists.GetByTitle(listName);
                    consoleClientContext.Load(list);
                    consoleClientContext.ExecuteQuery(string.Empty);
                    
                    var itemNodes = listNode.SelectNodes("Data/Rows/Row");
                    // title is declared outside the row loop, so a row with no Title field keeps
                    // the previous row's title for its lookup and for the AkId step.
                    string title = "";
                    foreach (XmlNode itemNode in itemNodes.Cast<XmlNode>())
                    {
                        string itemId = string.Empty;
                        ListItem oListItem = null;

                        foreach (XmlNode subNode in itemNode.Cast<XmlNode>().Where(subNode => subNode.Attributes != null))
                        {
                            // Each child with attributes must have a Name attribute, or the lookup
                            // throws. A Title marked IsSelector is not used as the title; the
                            // chosen title goes through ReplaceTokens and then
                            // ReplaceListIdTokens.
                            if (subNode.Attributes["Name"].Value == "Title" && subNode.Attributes["IsSelector"] == null)
                            {
                                title = subNode.InnerText;
                                title = ReplaceTokens(title, subNode, web, rootWeb, list, consoleClientContext.Site);
                                title = ReplaceListIdTokens(title);
                            }

                            if (subNode.Attributes["Name"].Value == "ID")
                            {
                                itemId = subNode.InnerText;
                            }
                        }
                        if (!string.IsNullOrEmpty(itemId))
                        {
                            try
                            {
                                // A failed lookup, such as an ID with no item, is logged and
                                // treated as no match, so the row is then handled as a new item.
                                oListItem = list.GetItemById(itemId);
                                consoleClientContext.Load(oListItem);
                                consoleClientContext.ExecuteQuery(string.Empty);
                            }
                            catch (Exception ex)
                            {
                                oListItem = null;
                                Zenlatro.Logging.TraceEvents.Log.Error("GetItemById -  ItemId : " + itemId + " , Error Message :" + ex.Message);
                            }

                        }
                        else
                        {

                            CamlQuery query = new CamlQuery();

                            // The title is XML-escaped before it goes into the CAML text, so R&D
                            // is sent as R&amp;D; RowLimit 1 returns at most the first matching
                            // item.
                            query.ViewXml =
                              "<View><Query><Where><Eq><FieldRef Name=\"Title\" />" +
                              "<Value Type=\"Text\">" + SecurityElement.Escape(title) + "</Value></Eq></Where></Query><RowLimit>1</RowLimit></View>";

                            ListItemCollection listItems = list.GetItems(query);
                            consoleClientContext.Load(listItems);
                            consoleClientContext.ExecuteQuery(string.Empty);
                            if (listItems != null)
                            {
                                if (listItems.Count > 0)
                                {
                                    oListItem = listItems[0];
                                }
                            }
                        }
                        if (oListItem != null)
                        {
                            // The row must have an Update attribute holding true or false; a
                            // missing attribute or any other text throws.
                            bool enableUpdate = Convert.ToBoolean(itemNode.Attributes["Update"].Value);
                            
                            if (enableUpdate)
                            {
                                // The found item goes to UpdateListData, and the ExecuteQuery
                                // after list.Update sends whatever changes that call queued.
                                UpdateListData(itemNode, list, consoleClientContext, oListItem, true);
                                list.Update();
                                consoleClientContext.ExecuteQuery(string.Empty);
                            }
                        }
                        else
                        {
                            // Rows with no existing item go to UpdateListData without an item.
                            UpdateListData(itemNode, list, consoleClientContext, false);

                            // The LanguageNeutralList setting must be a JSON object with a
                            // siteneutral array of list titles; it is read and parsed again for
                            // every new row, and a missing siteneutral key throws.
                            string languageNeutralIdentitfier = GetConfigProperty("LanguageNeutralList");
                            JObject foo = JObject.Parse(languageNeutralIdentitfier);
                            string[] siteNeutralList = foo["siteneutral"].ToObject<string[]>();

                            // On multilingual sites, lists whose title is not in siteneutral,
                            // compared case-sensitively, get the AkId stamp for the row's title.
                            if (IsMultingualEnabled && !(siteNeutralList.ToList().Contains(list.Title)))
                            {
                                UpdateLanguageColumns(consoleClientContext, rootWeb, list, title);
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Finds the first item the query returns whose Title equals title and copies its ID into
        /// the AkId column, e.g. an item with ID 12 gets AkId 12. If no item matches, nothing
        /// changes.
        /// </summary>
        private void UpdateLanguageColumns(ClientContext ctx, Web web, List list, string title)
        {
            CamlQuery query = new CamlQuery();
            query.ViewXml =
            "<View><Query><Where><Eq><FieldRef Name=\"Title\" />" +
            "<Value Type=\"Text\">" + SecurityElement.Escape(title) + "</Value></Eq></Where></Query><RowLimit>1</RowLimit></View>";

            ListItemCollection listItems = list.GetItems(query);
            ctx.Load(listItems);
            ctx.ExecuteQuery(string.Empty);

            if (listItems != null && listItems.Count > 0)
            {
                var referenceId = listItems[0]["ID"].ToString();

                listItems[0]["AkId"] = referenceId;
                listItems[0].Update();
                list.Update();
                ctx.ExecuteQuery(string.Empty);
            }
        }

        /// <summary>
        /// Reports whether any item matches the selector field values; an empty dictionary returns
        /// false without a query. The filter comes from CreateFilterQuery and is turned into CAML
        /// by CamlQueryRequestBuilder with a row limit of 1000, and any returned row counts as a
        /// match.
        /// </summary>
        private bool ListItemExists(Dictionary<string, string> selectors, List list, ClientContext ctx)
        {
            bool result = false;

            if (selectors.Count > 0)
            {
                CamlQuery query = new CamlQuery();
                CamlQueryCriteria filterQuery = CreateFilterQuery(selectors);
                CamlQueryRequest camlQueryRequest = CamlQueryRequestBuilder.Build(filterQuery, 1000);
                query.ViewXml = camlQueryRequest.QueryText;

                ListItemCollection listItems = list.GetItems(query);
                ctx.Load(listItems);
                ctx.ExecuteQuery(string.Empty);

                if (listItems.Count > 0)
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Loads every item of the list in one request and compares each Title to itemName with an
        /// exact, case-sensitive comparison; items without a Title are skipped.
        /// </summary>
        private bool ListItemExists(string itemName, List list, ClientContext ctx)
        {
            bool result = false;

            ListItemCollection listItems = list.GetItems(CamlQuery.CreateAllItemsQuery());
            ctx.Load(listItems);
            ctx.ExecuteQuery(string.Empty);

            foreach (ListItem listItem in listItems)
            {
                if (listItem["Title"] != null && (listItem["Title"]).ToString().Equals(itemName))
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the ID of the context web's list whose title matches listName ignoring case, or
        /// an empty string if none does. All lists are loaded and then filtered on the client. The
        /// ID is in the default hyphenated GUID form and is not lowercased the way ReplaceTokens
        /// writes list IDs.
        /// </summary>
        public string GetListIdByListName(string listName)
        {
            string listId = "";
            using (var consoleClientContext = GetConsoleClientContext())
            {
                var web = GetWeb(consoleClientContext);
                ListCollection lists = web.Lists;
                IEnumerable<List> folderCollection = consoleClientContext.LoadQuery(lists);
                web.Context.ExecuteQuery(string.Empty);

                List folder = folderCollection.FirstOrDefault(list => list.Title.Equals(listName, StringComparison.InvariantCultureIgnoreCase));
                if (folder is null)
                {
                    return "";
                }

                listId = folder.Id.ToString();

            }
            
            return listId;
        }

    }
}
