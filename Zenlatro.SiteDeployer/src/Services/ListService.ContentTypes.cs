/*
 * Deploys SharePoint structure through the client object model. It creates content types and site
 * columns on the site's root web from XML, creates or updates lists for widget packages, counts
 * list items with a language-filtered CAML query, reads the web id and deletes site columns. Every
 * method here that talks to SharePoint opens and disposes its own ClientContext from
 * GetConsoleClientContext, so no connection state is shared between calls. Widget deployment reads
 * list and content type names from widget JSON. For each one it either associates the content type
 * with an existing list or calls CreateListWithContentType. That method picks a template through
 * GetTypeOfContentType and DetermineListTemplateType, then adds the multilingual content type when
 * that is enabled. Content types are always looked up by display name on the root web's
 * ContentTypes collection.
 */
using Zenlatro.Common;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Caml;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Utilities;
using static Zenlatro.Logging.TraceEvents;
using Zenlatro.SiteDeployer.Common;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Xml;
using Microsoft.SharePoint.Client.Publishing;
namespace Zenlatro.SiteDeployer.Services
{
    public partial class ListService : SPWrapperBase
    {
        /// <summary>
        /// Creates or reuses a root-web content type described by an XML node, then makes sure
        /// every field under its FieldRefs children exists as a site column and is linked to the
        /// content type. Returns true when no exception occurs. After an exception it returns true
        /// only if the message contains the text tested in the catch block.
        /// </summary>
        public bool BuildContentType(XmlNode node, String siteId=null)
        {
            string contentTypeId = "";
            string contentTypeName = node.Attributes["Name"].Value;
            // Starts true, so an existing content type whose fields are already linked still
            // counts as success.
            bool isCreated = true;
            using (ClientContext cc = GetConsoleClientContext())
            {
                Microsoft.SharePoint.Client.Web web = GetWeb(cc);

                try
                {
                    ContentTypeCreationInformation oCTName = new ContentTypeCreationInformation();
                    string id = "";
                    if (node.Attributes["Name"] != null)
                    {
                        oCTName.Name = contentTypeName;
                        // The ID attribute is optional; without it SharePoint assigns the content
                        // type id.
                        if (node.Attributes["ID"] != null)
                        {
                            id = node.Attributes["ID"].Value;
                            oCTName.Id = id;
                            contentTypeId = id;
                        }
                        var rootWeb = cc.Site.RootWeb;
                        ContentType oContentTypeName = null;
                        // Existence is checked by name, so a content type with the same name but a
                        // different ID is reused rather than created.
                        if (!rootWeb.ContentTypeExistsByName(contentTypeName, false))
                        {
                            // Lookup parent content type
                            if (node.Attributes["ParentName"] != null)
                            {
                                var parentContentTypeName = node.Attributes["ParentName"].Value;
                                var contentTypes = rootWeb.ContentTypes;
                                cc.Load(contentTypes);
                                cc.ExecuteQuery(string.Empty);

                                // A missing ParentName match is not an error: the content type is
                                // then created without an explicit parent.
                                var parentContentType = contentTypes.FirstOrDefault(ct => ct.Name == parentContentTypeName);

                                if (parentContentType != null)
                                {
                                    oCTName.ParentContentType = parentContentType;
                                }
                            }
                            if (node.Attributes["Group"] != null) oCTName.Group = node.Attributes["Group"].Value;
                            oContentTypeName = rootWeb.ContentTypes.Add(oCTName);
                            // This round trip creates the content type so that the field links
                            // added below can attach to it.
                            cc.ExecuteQuery(string.Empty);
                        }
                        else
                        {
                            var contentTypes = rootWeb.ContentTypes;
                            cc.Load(contentTypes);
                            cc.ExecuteQuery(string.Empty);

                            // Null here when no content type of that exact (case-sensitive) name
                            // is loaded; later field-link steps then dereference it inside the try
                            // block.
                            oContentTypeName = contentTypes.FirstOrDefault(ct => ct.Name == contentTypeName);
                        }
                        var fieldRefsNodes = node.SelectNodes("FieldRefs");
                        foreach (XmlNode fieldRefsNode in fieldRefsNodes.Cast<XmlNode>())
                        {
                            // Children without attributes, such as comments or whitespace text
                            // nodes, are skipped; each remaining element is treated as one field
                            // definition.
                            foreach (XmlNode subNode in fieldRefsNode.Cast<XmlNode>().Where(subNode => subNode.Attributes != null))
                            {
                                string innerXml = subNode.OuterXml;
                                string stringFieldName = "";
                                if (subNode.Attributes["Name"] != null)
                                {
                                    stringFieldName = subNode.Attributes["Name"].Value;
                                }
                                // The root web's fields are reloaded for every field element, so a
                                // column added in an earlier iteration is visible to the lookup
                                // below.
                                cc.Load(rootWeb.Fields);
                                cc.ExecuteQuery(string.Empty);
                                Field oField = null;
                                bool blnFound = false;
                                // The match is on InternalName with an ordinal, case-sensitive
                                // Equals against the element's Name attribute.
                                for (int j = 0; j < rootWeb.Fields.Count; j++)
                                {
                                    if (rootWeb.Fields[j].InternalName.Equals(stringFieldName))
                                    {
                                        oField = rootWeb.Fields[j];
                                        blnFound = true;
                                        break;
                                    }
                                }
                                if (!blnFound)
                                {
                                    // The Version attribute is removed before the element's XML is
                                    // used as the new field's schema.
                                    subNode.Attributes.Remove(subNode.Attributes["Version"]);
                                    innerXml = subNode.OuterXml;
                                    // AddFieldAsXml is only queued here; it is sent by the
                                    // ExecuteQuery that follows the load of the content type's
                                    // fields.
                                    oField = rootWeb.Fields.AddFieldAsXml(innerXml, true, AddFieldOptions.AddFieldToDefaultView);
                                }
                                if (blnFound)
                                {
                                    // Only an existing column whose internal name is Expires,
                                    // compared case-insensitively, has its display format switched
                                    // to date and time; the change is sent with the next
                                    // ExecuteQuery.
                                    if (oField.InternalName.Equals("Expires", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        var fldDateTime = cc.CastTo<FieldDateTime>(oField);
                                        fldDateTime.DisplayFormat = DateTimeFieldFormatType.DateTime;
                                        oField.Update();
                                    }
                                }
                                // The content type's fields are reloaded for each element so that
                                // links added in earlier iterations count as already linked.
                                cc.Load(oContentTypeName.Fields);
                                cc.ExecuteQuery(string.Empty);
                                bool blnLinked = false;
                                for (int j = 0; j < oContentTypeName.Fields.Count; j++)
                                {
                                    if (oContentTypeName.Fields[j].InternalName.Equals(stringFieldName))
                                    {
                                        blnLinked = true;
                                        break;
                                    }
                                }
                                if (!blnLinked)
                                {
                                    oContentTypeName.FieldLinks.Add(new FieldLinkCreationInformation() { Field = oField });
                                    // Update(true) also pushes the new link down to content types
                                    // and lists that inherit from this one.
                                    oContentTypeName.Update(true);
                                    cc.ExecuteQuery(string.Empty);

                                    // Update content type
                                    var contentTypes = rootWeb.ContentTypes;
                                    cc.Load(contentTypes);
                                    cc.ExecuteQuery(string.Empty);

                                    // The content type collection is reloaded after each new link
                                    // and the object is found again by name, so later iterations
                                    // work on a fresh server copy.
                                    oContentTypeName = contentTypes.FirstOrDefault(ct => ct.Name == contentTypeName);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    // Any other exception message makes the method return false.
                    isCreated = (ex.Message.Contains("The local device name is already in use"));
                }
            }
            return isCreated;
        }
        
        /// <summary>
        /// Reads widget instances from an export response and ensures each target list exists with
        /// its content types. Failures are caught per widget, so one bad widget does not stop the
        /// rest.
        /// </summary>
        public void CreateOrUpdateListWithContentTypeForWidget(ExportResponse widgetData,string siteId="", DeployerWidgetPackageConfig packageConfig = null)
        {
            if (widgetData != null)
            {
                // WidgetInstances is JSON array text; each element is one widget instance with its
                // own WidgetProperties object.
                JArray widgets = JArray.Parse(widgetData.Widgets.WidgetInstances);
                String contenttypename = string.Empty;
                String listname = string.Empty;

                // An empty or null siteId falls back to the current site id from CoreUtility.
                siteId = !string.IsNullOrEmpty(siteId)? siteId:  CoreUtility.GetCurrentSiteId(Convert.ToBoolean(false)); 

                if (widgets != null)
                {
                    foreach (JToken widget in widgets)
                    {
                        try
                        {
                            var widgetObject = JObject.Parse(widget.ToString());
                            // The widget definition is shared by all instances but is parsed again
                            // on each iteration.
                            var widgetJObject = JObject.Parse(widgetData.Widgets.WidgetDefinition);
                            var widgetPropsJObject = JObject.Parse(widget["WidgetProperties"]?.ToString());
                            // List name precedence is listname, then targetdocumentlibrary, then
                            // querypart; a widget with none of them is skipped.
                            listname = !string.IsNullOrEmpty(widgetPropsJObject["listname"]?.ToString()) ? widgetPropsJObject["listname"]?.ToString() : widgetPropsJObject["targetdocumentlibrary"]?.ToString();
                            if (string.IsNullOrEmpty(listname))
                            {
                                listname = widgetPropsJObject["querypart"]?.ToString();
                            }
                            // WidgetContentTypes is a JSON array in text form. Splitting on
                            // brackets and commas gives one entry per content type.
                            string[] contenttype = widgetJObject["WidgetContentTypes"]?.ToString().Split(new char[] { '[', ']', ',' }, StringSplitOptions.RemoveEmptyEntries);
                            // An explicit contenttypename in the widget properties wins over the
                            // definition's content type list.
                            contenttypename = widgetPropsJObject["contenttypename"]?.ToString();
                            if (!string.IsNullOrEmpty(listname))
                            {

                                Boolean isListExist = ListExists(listname,null,siteId);
                                // Takes the definition's list only when the widget names no
                                // content type and the definition supplies one; otherwise the
                                // single name, possibly empty, is used.
                                if (string.IsNullOrEmpty(contenttypename) && contenttype != null)
                                {
                                    foreach (var contenttypevalue in contenttype)
                                    {
                                        // For definition text ["A", "B"] the split yields "A" and
                                        // "B", which become A and B after quotes are removed and
                                        // the value is trimmed.
                                        contenttypename = contenttypevalue.Replace("\"", "").Trim();
                                        // isListExist is read once before the loop and set to true
                                        // after the list is created, so later content types are
                                        // associated with the new list.
                                        if (isListExist)
                                        {
                                            // Associate existing list with contenttype
                                            var result = AssociateContentTypeWithList(listname, contenttypename,siteId);
                                            AddMultilingualColumnsToListUsingContentType(listname, siteId);
                                        }
                                        else
                                        {
                                            // The first content type creates the list;
                                            // CreateListWithContentType throws if the list exists,
                                            // which the per-widget catch reports.
                                            CreateListWithContentType(listname, contenttypename, siteId, packageConfig);
                                            isListExist = true;
                                        }
                                    }
                                }
                                else
                                {
                                    if (isListExist)
                                    {
                                        // Associate existing list with contenttype
                                        var result = AssociateContentTypeWithList(listname, contenttypename,siteId);
                                        AddMultilingualColumnsToListUsingContentType(listname, siteId);
                                    }
                                    else
                                    {
                                        // An empty contenttypename makes CreateListWithContentType
                                        // return false without creating anything.
                                        CreateListWithContentType(listname, contenttypename, siteId, packageConfig);
                                    }
                                }

                        }
                        }
                        catch (Exception ex)
                        {
                            // The message shows the last list and content type names assigned
                            // before the failure.
                            Console.WriteLine("Error associating Contenttype " + contenttypename + " to list " + listname + ". " + ex.Message);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Code to create a new SharePoint list with specified contenttype
        /// </summary>
        /// <param name="listName"></param>
        /// <param name="contentTypeName"></param>
        /// <returns></returns>
        public Boolean CreateListWithContentType(String listName, String contentTypeName,String siteId = null,DeployerWidgetPackageConfig packageConfig = null)
        {
            Boolean isCreated = false;
          
            if (!string.IsNullOrWhiteSpace(listName) && !string.IsNullOrWhiteSpace(contentTypeName))
            {
                try
                {
                    using (ClientContext cc = GetConsoleClientContext())
                    {
                        var web = GetWeb(cc);
                        // Passing the open context lets the existence check reuse this connection.
                        Boolean isListExist = ListExists(listName, cc,siteId);
                        
                        if (!isListExist)
                        {
                            // Retrieve the Display Format Property to Pass into the Creation Properties
                            var typeOfContentType = GetTypeOfContentType(contentTypeName);


                            ListCreationInformation creationInformation = new ListCreationInformation
                            {
                                Title = listName,
                                TemplateType = DetermineListTemplateType(typeOfContentType, contentTypeName)
                            };

                            List laccount = web.Lists.Add(creationInformation);
                            // Specify further List properties you want
                            laccount.Description = listName;
                            // Versioning and moderation default to on only when LanguageId is
                            // greater than zero; package list settings below override both.
                            laccount.EnableVersioning = 0 >= LanguageId ? new bool?(false).Value : new bool?(true).Value;
                            laccount.EnableModeration = 0 >= LanguageId ? new bool?(false).Value : new bool?(true).Value;
                            laccount.EnableAttachments = false; 
                            if(packageConfig != null)
                            {
                                if (packageConfig.ListSettings != null)
                                {
                                    laccount.EnableVersioning = packageConfig.ListSettings.EnableVersioning; 
                                    laccount.EnableModeration= packageConfig.ListSettings.EnableApproval;
                                }
                                // A package config overrides attachments even when it has no
                                // ListSettings.
                                laccount.EnableAttachments = packageConfig.EnableAttacments;
                            }
                            laccount.Update();
                            cc.Load(laccount);
                            // One round trip creates the list and applies the settings above; the
                            // content type association after it needs the list to exist.
                            cc.ExecuteQuery(string.Empty);

                            // Association of Contenttype with list
                            var blnResult = AssociateContentTypeWithList(listName, contentTypeName, siteId);

                            // The &= keeps a false from the first association even if the
                            // multilingual step succeeds.
                            blnResult &= AddMultilingualColumnsToListUsingContentType(listName, siteId);

                            isCreated = blnResult;
                        }
                        else
                        {
                            throw new Exception("List " + listName + " already exists.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    throw new Exception( "Error creating list " + listName + " with content type " + contentTypeName + "." ,ex );
                }
            }
            return isCreated;
        }



        /// <summary>
        /// Returns the DisplayFormTemplateName of the root-web content type with the given name.
        /// Returns an empty string for an empty name and null when no content type matches. Errors
        /// are written to the console and yield whatever value was read so far.
        /// </summary>
        public String GetTypeOfContentType(String contentTypeName, String siteId = null)
        {
            var displayFormTemplateName = String.Empty;

            using (ClientContext cc = GetConsoleClientContext())
            {
                Web web = GetWeb(cc);

                try
                {
                    ContentTypeCreationInformation oCTName = new ContentTypeCreationInformation();

                    if (!string.IsNullOrEmpty(contentTypeName))
                    {
                        var rootWeb = cc.Site.RootWeb;
                        ContentType oContentTypeName = null;
                        var contentTypes = rootWeb.ContentTypes;
                        cc.Load(contentTypes);
                        cc.ExecuteQuery(string.Empty);

                        oContentTypeName = contentTypes.FirstOrDefault(ct => ct.Name == contentTypeName);
                        displayFormTemplateName = oContentTypeName?.DisplayFormTemplateName;
                    }
                    return displayFormTemplateName;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    return displayFormTemplateName;
                }
            }
        }


        /// <summary>
        /// Counts the items of a list that match the given selectors
        /// </summary>
        /// <param name="listName"></param>
        /// <returns></returns>
        public int GetCountFromList(string listName, Dictionary<string, string> selectors, bool useRootWeb = false, bool languageNeutralQuery = false, int rowLimit = 1000)
        {
            ListItemCollection queryResult;
            int count = 0;
            try
            {
                using (var cc = GetConsoleClientContext())
                {
                    // useRootWeb targets the site's root web instead of the context web.
                    var web = useRootWeb ? GetRootWeb(cc) : GetWeb(cc);

                    var query = new CamlQuery();

                    var criteria = CreateFilterQuery(selectors);

                    criteria.ListName = listName;

                    // Unless languageNeutralQuery is set, the filter is restricted to one language
                    // via ValidateLanguage.
                    if (!languageNeutralQuery)
                    {
                        ValidateLanguage(criteria, listName);
                    }

                    var request = CamlQueryRequestBuilder.Build(criteria, rowLimit);

                    query.ViewXml = request.QueryText;

                    Console.WriteLine(query.ViewXml);

                    var list = web.Lists.GetByTitle(listName);

                    queryResult = list.GetItems(query);
                    cc.Load(queryResult);
                    cc.ExecuteQuery(string.Empty);

                    // Count stays 0 when no result collection is available.
                    if (queryResult != null )
                    {
                        count = queryResult.Count;
                    }

                }
            }
            catch (Exception e)
            {
                Log.Error("Error Fetching count from List " + listName, e);
                throw;
            }
            return count;
        }

        /// <summary>
        /// Adds an AkLanguageId equality condition to the criteria and ANDs it with any existing
        /// filter. For example, LanguageId 0 filters on defaultLanguage (1033), while LanguageId
        /// 1036 filters on 1036.
        /// </summary>
        protected void ValidateLanguage(CamlQueryCriteria criteria, string listName)
        {
            int defaultLanguage = 1033;
            Expression expression = GenericListProperty.AkLanguageId.EqualTo(criteria.LanguageId > 0 ? criteria.LanguageId:defaultLanguage);
            criteria.Filter = criteria.Filter == null ? expression : ExpressionUtility.BuildAndExpression(expression, criteria.Filter);
        }
        // Get the SiteId
        public String GetSiteIdFromUrl()
        {
            String siteId = string.Empty;
            try
            {
                using (ClientContext cc = GetConsoleClientContext())
                {
                    var web = GetWeb(cc);
                    Site site = cc.Site;
                    Microsoft.SharePoint.Client.Web rootWeb = cc.Site.RootWeb;                
                    cc.Load(web);
                    cc.ExecuteQuery(string.Empty);

                    siteId = web.Id.ToString();
                    Console.WriteLine("GetSiteIdFromUrl: Found Using SiteID: " + siteId + " - SPURL:" + _sharepointUrl);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("GetSiteIdFromUrl: Unable to find SiteID!!!" + ex.Message);
            }
            return siteId;
        }


        /// <summary>
        /// Deletes the available field whose internal name equals columnName exactly. An empty name
        /// deletes nothing, though both queries still run.
        /// </summary>
        public void DeleteSiteColumn(String columnName)
        {
            using (var clientContext = GetConsoleClientContext())
            {
                Web web = clientContext.Web;
                FieldCollection fieldCollection = web.AvailableFields;
                // Ordering by InternalName happens client-side on the loaded fields and only
                // affects the order they are visited.
                IEnumerable<Field> sharepointFilterMetadata = clientContext.LoadQuery(fieldCollection).OrderBy(sc => sc.InternalName);
                clientContext.ExecuteQuery(string.Empty);
                foreach (Field metadataItem in sharepointFilterMetadata)
                {
                    if (columnName != "")
                    {
                        if (metadataItem.InternalName == columnName)
                        {
                            // This queues a delete on the loaded field object. It is sent by the
                            // single ExecuteQuery after the loop.
                            Console.WriteLine("{0}", metadataItem.InternalName);
                            metadataItem.DeleteObject();
                        }
                    }
                }
                // This single round trip sends all deletes queued in the loop.
                clientContext.ExecuteQuery(string.Empty);
                clientContext.Web.Update();
            }
        }







        /// <summary>
        /// Adds the a multilingual content type associations to a list using a specific content type
        /// </summary>
        /// <param name="listName">The name of the list</param>
        /// <param name="siteId">The optional location where the columns will be added</param>
        private bool AddMultilingualColumnsToListUsingContentType(string listName, String siteId)
        {
            Log.Debug("AddMultilingualColumnsToListUsingContentType called");
            if (IsMultingualEnabled)
            {
                Log.Debug("AddMultilingualColumnsToListUsingContentType - Associating ZenlatroLanguage");
                return AssociateContentTypeWithList(listName, "ZenlatroLanguage",siteId,false);
            }
            return true;
        }

        /// <summary>
        /// Picks the list template id for CreateListWithContentType. The default is 100. A display
        /// form template of documentlibraryform gives 101, and a content type named
        /// zenlatrocalendar gives 106; both comparisons ignore case. The name check runs last and
        /// so wins, so zenlatroCalendar with documentlibraryform gives 106.
        /// </summary>
        int DetermineListTemplateType(string typeOfContentType, string contentTypeName)
        {
            int listTemplateType = 100;

            if (!string.IsNullOrEmpty(typeOfContentType))
            {

                switch (typeOfContentType.ToLower())
                {
                    case "documentlibraryform":
                        listTemplateType = 101;
                        break;
                }
            }
            

            if (!string.IsNullOrEmpty(contentTypeName))
            {

                switch (contentTypeName.ToLower())
                {
                    case "zenlatrocalendar":
                        listTemplateType = 106;
                        break;
                }
            }
            return listTemplateType;
        }
    }
}
