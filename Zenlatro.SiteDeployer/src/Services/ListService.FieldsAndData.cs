/*
 * Builds SharePoint lists through the client object model from XML definitions: it adds content
 * types or field definitions to a list, binds taxonomy fields to term sets, and writes data rows
 * into list items, either as new items or as updates of existing ones. Most methods follow the
 * same CSOM pattern: load the objects they need, run one round trip, queue changes, then run
 * another round trip to send them. Field creation queues every field and sends them in one batch
 * before term sets are connected, because that step looks fields up on the server by title. Many
 * failures are written to the console and swallowed rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Zenlatro.SiteDeployer.Common;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Microsoft.SharePoint.Client.Utilities;
using Newtonsoft.Json.Linq;

namespace Zenlatro.SiteDeployer.Services
{
    public partial class ListService: SPWrapperBase
    {
        /// <summary>
        /// Finds the field by id in the web's AvailableFields and loads it together with the list's
        /// fields in one round trip. If no list field has that id, a copy built from the schema is
        /// queued on the list, added to all content types and returned; it exists only after the
        /// caller's next ExecuteQuery. Otherwise the web-level field object is returned, not the
        /// list's own field.
        /// </summary>
        private Field EnsureField(List list, Guid fieldId, ClientContext _context)
        {
            var fields = list.Fields;
            var availableFields = list.ParentWeb.AvailableFields;
            Field field = availableFields.GetById(fieldId);

            // Execute the query to the server.
            _context.Load(fields);
            _context.Load(field, p => p.SchemaXmlWithResourceTokens, p => p.Id, p => p.InternalName, p => p.StaticName);
            _context.ExecuteQuery(string.Empty);
            // The Any check runs on the client against the collection loaded above, so it costs no
            // extra round trip.
            if (!fields.Any(p => p.Id == fieldId))
            {
                return fields.AddFieldAsXml(field.SchemaXmlWithResourceTokens, false, AddFieldOptions.AddFieldInternalNameHint |
                       AddFieldOptions.AddToAllContentTypes);
            }
            return field;
        }


        /// <summary>
        /// Adds fields to List (CSOM)
        /// </summary>
        /// <param name="list"></param>
        /// <param name="listXml"></param>
        /// <param name="ctx"></param>
        public void CreateListFields(List list, XmlNode listXml, ClientContext ctx)
        {
            // Any exception ends up in the catch below and is only printed, so changes already
            // sent to the server stay in place and the caller gets no signal.
            try
            {
                // Maps each taxonomy field's display name to its term set name. Dictionary.Add
                // throws on a repeated display name, and that exception lands in the catch.
                var lookupSiteName = new Dictionary<string, string>();
                // Get the current web
                var web = GetWeb(ctx);
               
                // Apply ContentType to List
                if (listXml.Attributes["contentType"] != null)
                {
                    // The list and its content types must be loaded before BaseTemplate and
                    // ContentTypes[0] can be read.
                    ctx.Load(list);
                    ctx.Load(list.ContentTypes);
                    ctx.ExecuteQuery(string.Empty);

                    // For any template other than 106, the list's first content type is deleted
                    // before the configured ones are added; for template 106 the existing content
                    // types are kept.
                    if (list.BaseTemplate != 106)
                    {
                        // Remove the existing content type
                        var existingContentType = list.ContentTypes[0];
                        // The delete is sent right away in its own round trip. A list with no
                        // content types makes the [0] index throw, and the method exits through
                        // the catch.
                        existingContentType.DeleteObject();
                        list.Update();
                        ctx.ExecuteQuery(string.Empty);

                    }
                    var contentTypeIds = listXml.Attributes["contentType"].Value;
                    // The attribute holds comma-separated ids and empty entries are dropped, so
                    // "A,,B" yields two ids. Each id is built and then added to the list, in the
                    // order given.
                    var defaultContentTypeIds = contentTypeIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var id in defaultContentTypeIds)
                    {
                        var listName = listXml.Attributes["name"].Value;                        
                        // base content type for list
                        BuildContentType(id);
                        // add contenttype to the list
                        AddContentTypeToList(ctx, id, list);

                    }
                }
                else
                {

                    // For each list-node add the fields to the list
                    foreach (var subNode in listXml.Cast<XmlNode>().Where(subNode => subNode.Attributes != null))
                    {
                        // Every child other than Data is treated as a field definition. Data holds
                        // rows, which AddDataToList reads from Data/Rows/Row.
                        if (subNode.Name != "Data")
                        {
                            // A missing Type attribute becomes an empty string, so none of the
                            // type checks below match and the XML is added as is after web token
                            // replacement.
                            var fieldType = subNode.Attributes["Type"] != null ? subNode.Attributes["Type"].Value : "";
                            var xml = subNode.OuterXml;

                            // Lookup fields have their list id tokens replaced first. Web tokens
                            // are then replaced for every field.
                            if (fieldType.Equals("Lookup", StringComparison.InvariantCultureIgnoreCase) || fieldType.Equals("LookupMulti", StringComparison.InvariantCultureIgnoreCase))
                            {
                                xml = ReplaceListIdTokens(xml);
                            }
                            xml = ReplaceTokensForWeb(xml, web);
                            //Create new field in list
                            var fld = list.Fields.AddFieldAsXml(xml, true, AddFieldOptions.AddFieldToDefaultView);
                            // AddFieldAsXml only queues the field. It is created on the server by
                            // the ExecuteQuery further down.
                            ctx.Load(fld);

                            //Collect taxonomy fields to connect to their term sets
                            if (fieldType.Equals("TaxonomyFieldType", StringComparison.InvariantCultureIgnoreCase) || fieldType.Equals("TaxonomyFieldTypeMulti", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Taxonomy fields are recorded by display name because
                                // ConnectToTermSet later finds them with GetByTitle, after they
                                // exist on the server. Missing attributes become empty strings.
                                var displayName = subNode.Attributes["DisplayName"] != null ? subNode.Attributes["DisplayName"].Value : "";
                                var termSet = subNode.Attributes["TermSet"] != null ? subNode.Attributes["TermSet"].Value : "";
                                lookupSiteName.Add(displayName, termSet);
                            }
                        }
                    }

                }

                // The config property is JSON whose "siteneutral" array lists list titles. If
                // parsing or conversion throws here, the fields queued above are never sent,
                // because the ExecuteQuery below is skipped.
                JObject config = JObject.Parse(GetConfigProperty("LanguageNeutralList"));
                string[] languageNeutralLists = config["siteneutral"].ToObject<string[]>();
                // Multilingual columns are added only when multilingual support is on and the list
                // title is not in the neutral list. The comparison ignores case, so "Tasks"
                // matches "tasks".
                if (IsMultingualEnabled && !languageNeutralLists.ToList().Contains(list.Title, StringComparer.InvariantCultureIgnoreCase))
                {
                    AddMultilingualColumnsToListUsingContentType(list.Title, SiteId);            
                }
                // One round trip sends all field additions queued in the loop above.
                ctx.ExecuteQuery(string.Empty);
                // Term sets can only be connected after the batch above has created the fields.
                if (lookupSiteName.Count > 0)
                {
                    foreach (var pair in lookupSiteName)
                    {
                        ConnectToTermSet(list, pair.Key, pair.Value, ctx);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }      
            
        }
        /// <summary>
        /// Resolves the term set name to its id, and through the ref argument to the term store id.
        /// It then loads the list field with the given title, binds it to that store and term set,
        /// and saves it. If the term set is not found (Guid.Empty), nothing is changed. The method
        /// makes two round trips.
        /// </summary>
        public void ConnectToTermSet(List list, string fieldName, string termSet, ClientContext ctx)
        {
            Guid siteId = Guid.Empty;         

            var termSetId = new TaxonomyService().GetTermSetId(termSet, ref siteId);
            if (termSetId != Guid.Empty)
            {
                Field field = list.Fields.GetByTitle(fieldName);
                ctx.Load(field);
                ctx.ExecuteQuery(string.Empty);
                // The field must be loaded before CastTo, so that the taxonomy properties below
                // can be set on the same server object.
                TaxonomyField taxField = ctx.CastTo<TaxonomyField>(field);

                taxField.SspId = siteId;
                taxField.TermSetId = termSetId;
                // Clears the target template and the anchor term. Only the term store and term set
                // set above then define where the field's terms come from.
                taxField.TargetTemplate = string.Empty;
                taxField.AnchorId = Guid.Empty;

                taxField.Update();
                ctx.ExecuteQuery(string.Empty);
            }
        }
        /// <summary>
        /// Gets the List for cloning data tracker
        /// </summary>
        /// <param name="listTitle"></param>
        /// <param name="listIndex"></param>
        /// <param name="xmlfilePath"></param>
        /// <returns></returns>
        public XmlNode GetListXml(string listTitle, string listIndex, string xmlfilePath)
        {
            using (var context = GetConsoleClientContext())
            {
                // Get the web
                var web = GetWeb(context);

                var returnNode = (XmlNode)null;
                try
                {
                    // The path is plain string concatenation, so xmlfilePath must supply any
                    // separator that EnvironmentPath lacks.
                    var xmlDoc = EnvironmentPath + xmlfilePath;                      

                    var info = new ListCreationInformation();
                    var doc = new XmlDocument();
                    doc.LoadXml(System.IO.File.ReadAllText(xmlDoc));
                    // Setting dynamic term set id on the fly
                    var termsetService = new TaxonomyService();
                    doc = termsetService.SetTermSetId(doc);

                    // For each list-node add the fields to the list
                    XmlNodeList listNodes = null;

                    if (string.IsNullOrEmpty(listIndex))
                    {
                        listNodes = doc.SelectNodes("/lists/list");
                    }
                    else
                    {
                        // The index is inserted into the XPath without quotes, so it is compared
                        // as a number. listIndex "2" builds [@index=2], which matches index="2".
                        listNodes = doc.SelectNodes("/lists/list[@index=" + listIndex + "]");
                    }                    

                    foreach (XmlNode listXml in listNodes)
                    {
                        // A list node without a name attribute throws here, and the method returns
                        // null through the catch.
                        info.Title = listXml.Attributes["name"].Value;
                        var index = listXml.Attributes["index"]?.Value;

                        if (info.Title == listTitle)
                        {
                            returnNode = listXml;
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }

                return returnNode;
            }
        }

        /// <summary>
        /// Adds Items to newly created List CSOM
        /// </summary>
        /// <param name="node">XMLNode</param>
        /// <param name="newList">List to add Items to</param>
        /// <param name="ctx">Client Context</param>
        private void AddDataToList(XmlNode node, List newList, ClientContext ctx)
        {            
            // Get the current web
            var web = GetWeb(ctx);
            // The root web and site are loaded so that ReplaceTokens can resolve their ids, titles
            // and urls.
            var rootweb = ctx.Site.RootWeb;

            // Each Row under Data/Rows becomes one list item, and each item is sent in its own
            // round trip at the end of the loop.
            var rows = node.SelectNodes("Data/Rows/Row");           
            var fields = newList.Fields;           
            var ctypes = newList.ContentTypes; 

            ctx.Load(ctypes);
            ctx.Load(rootweb, r => r.Id, r => r.Title, r => r.Url);
            ctx.Load(ctx.Site, s => s.Id, s => s.Url);
            ctx.Load(newList);
            ctx.Load(fields);
            // One round trip loads the content types, fields, list and site data. The loop then
            // reads BaseTemplate, content type names and field internal names without further
            // loads.
            ctx.ExecuteQuery(string.Empty);
            foreach (XmlNode row in rows.Cast<XmlNode>())
            {
                var createListItemInfo = new ListItemCreationInformation();
                var newListItem = (ListItem)null;

                // For template 108, the item is created through Utility.CreateNewDiscussion with
                // the row's Title value. It then gets the list's content type named "Discussion"
                // and is saved at once. A row without a Title field throws here, and nothing in
                // this method catches it.
                if (newList.BaseTemplate == 108)
                {
                    var titleNode = row.SelectSingleNode("Field[@Name='Title']");
                    var title = titleNode.InnerText;
                    newListItem = Utility.CreateNewDiscussion(ctx, newList, title);
                    var discussionContentTypeName = "Discussion";
                    var discussionContentType = ctypes.FirstOrDefault(x => x.Name.Equals(discussionContentTypeName, StringComparison.InvariantCultureIgnoreCase));
                    var datacontentTypeId = discussionContentType.Id.ToString();
                    newListItem["ContentTypeId"] = datacontentTypeId;
                    newListItem.Update();
                    newList.Update();
                    ctx.ExecuteQuery(string.Empty);
                }
                else
                {
                    // For all other templates, the item is only queued here and is created by the
                    // ExecuteQuery at the end of the row.
                    newListItem = newList.AddItem(createListItemInfo);
                }
                foreach (var subNode in row.Cast<XmlNode>().Where(subNode => subNode.Attributes != null))
                {
                    var txt = subNode.InnerText;
                    // The Name attribute is required. "Start Date" is renamed because values are
                    // assigned by internal name, and the list's internal name is StartDate.
                    var fieldName = subNode.Attributes["Name"].Value;
                    if (fieldName == "Start Date")
                    {
                        fieldName = "StartDate";
                    }

                    // General tokens are replaced before list id tokens, so a value may contain
                    // both.
                    txt = ReplaceTokens(txt, subNode, web, rootweb, newList, ctx.Site);
                    txt = ReplaceListIdTokens(txt);
                    var isMultiChoiceTaxonomyField = false;
                    if (fieldName.Equals("ContentTypeId", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The value names a content type wrapped in braces. "{{Document}}" looks
                        // up "Document" on the list, ignoring case, and writes its id. An unknown
                        // name gives null, and reading its Id throws.
                        var contentTypeName = txt.Replace("{{", "").Replace("}}", "");
                        var contentType = ctypes.FirstOrDefault(x => x.Name.Equals(contentTypeName, StringComparison.InvariantCultureIgnoreCase));                      
                        txt = contentType.Id.ToString();                      

                    }
                    else
                    {
                        // The field is matched by exact internal name. If none matches, the value
                        // is still written as plain text further down.
                        var currentField = fields.FirstOrDefault(x => x.InternalName.Equals(fieldName));
                        if (currentField != null)
                        {
                            // Any type starting with TaxonomyFieldType, single or multi, is
                            // handled here. The plain text assignment is then skipped, even if the
                            // cast fails or no term resolves.
                            if (currentField.TypeAsString.ToLower().StartsWith("TaxonomyFieldType".ToLower()))
                            {
                                isMultiChoiceTaxonomyField = true;

                                TaxonomyField taxField = currentField as TaxonomyField;
                                if (taxField != null)
                                {
                                    // The text is split on ';' and trimmed, so "Red; Blue" becomes
                                    // ["Red","Blue"]. Each label is resolved to a term id within
                                    // the field's term set and term store.
                                    var fieldValueList = txt.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToList();
                                    var termService = new TaxonomyService();                                    
                                    var fieldTermsKv = termService.GetTermIds(fieldValueList, taxField.TermSetId, taxField.SspId);
                                    if (taxField.AllowMultipleValues)
                                    {
                                        var dataTermList = new List<string>();
                                        foreach (var fldTerm in fieldTermsKv)
                                        {
                                            // Each term becomes "-1;#Label|guid", and the pieces
                                            // are joined with ";#". Two terms give
                                            // "-1;#Red|g1;#-1;#Blue|g2". The -1 WssId matches the
                                            // single-value case below.
                                            dataTermList.Add("-1;#" + fldTerm.Key + "|" + fldTerm.Value.ToString());
                                        }
                                        var fieldValue = new TaxonomyFieldValueCollection(ctx, string.Join(";#", dataTermList.ToArray()), taxField);
                                        taxField.SetFieldValueByValueCollection(newListItem, fieldValue);
                                    }
                                    else if (fieldTermsKv.Count > 0)
                                    {
                                        // A single-value field takes only the first resolved term.
                                        // If no term resolves, the field is left unset.
                                        var fldTerm = fieldTermsKv.First();
                                        var fieldValue = new TaxonomyFieldValue
                                        {
                                            Label = fldTerm.Key,
                                            TermGuid = fldTerm.Value.ToString(),
                                            WssId = -1
                                        };
                                        taxField.SetFieldValueByValue(newListItem, fieldValue);
                                    }
                                }

                            }
                        }
                    }
                    if (!isMultiChoiceTaxonomyField)//Skip taxonomy multi-choice fields here, updated above
                    {
                        // The value is trimmed before it is written. The null-conditional keeps a
                        // null from token replacement from throwing.
                        newListItem[fieldName] = txt?.ToString().Trim();
                    }
                }

                newListItem.Update();

                // Failures on save are printed per row, so the remaining rows are still processed.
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
        /// Passes no existing item. Outside template 108, the update path writes into the passed
        /// item, so isUpdate true needs the other overload.
        /// </summary>
        private void UpdateListData(XmlNode row, List newList, ClientContext ctx, bool isUpdate)
        {
            UpdateListData(row, newList, ctx, null, isUpdate);
        }

        /// <summary>
        /// Writes one row. For template 108 it always creates a new discussion, even when updating.
        /// For other templates it creates a new item, or writes into oldListItem when isUpdate is
        /// true. In update mode, selector fields are not written; they are used afterwards to
        /// re-read the saved item.
        /// </summary>
        private void UpdateListData(XmlNode row, List newList, ClientContext ctx, ListItem oldListItem, bool isUpdate)
        {
            // Get the current web
            var web = GetWeb(ctx);
            var rootweb = ctx.Site.RootWeb;
            var fields = newList.Fields;
            var ctypes = newList.ContentTypes;
            ctx.Load(ctypes);
            ctx.Load(rootweb, r => r.Id, r => r.Title, r => r.Url);
            ctx.Load(ctx.Site, s => s.Id, s => s.Url);
            ctx.Load(newList);
            ctx.Load(fields);
            ctx.ExecuteQuery(string.Empty);


            var createListItemInfo = new ListItemCreationInformation();
            var newListItem = (ListItem)null;

            if (newList.BaseTemplate == 108)
            {
                var titleNode = row.SelectSingleNode("Field[@Name='Title']");
                var title = titleNode.InnerText;
                newListItem = Utility.CreateNewDiscussion(ctx, newList, title);
                var discussionContentTypeName = "Discussion";
                var discussionContentType = ctypes.FirstOrDefault(x => x.Name.Equals(discussionContentTypeName, StringComparison.InvariantCultureIgnoreCase));
                var datacontentTypeId = discussionContentType.Id.ToString();
                newListItem["ContentTypeId"] = datacontentTypeId;
                newListItem.Update();
                newList.Update();
                ctx.ExecuteQuery(string.Empty);
            }
            else if (!isUpdate)
            {
                newListItem = newList.AddItem(createListItemInfo);
            }
            else
            {
                newListItem = oldListItem;
            }

            //Skip here for update, as the props may refer fields going to updated
            var listItemSelectors = new Dictionary<string, string>();
            // In update mode, fields marked IsSelector="true" (case ignored) are collected by Name
            // with their token-replaced, trimmed value. Only general tokens are replaced here. A
            // repeated Name throws outside any try.
            if (isUpdate)
            {
                foreach (var subNode in row.Cast<XmlNode>().Where(subNode => subNode.Attributes != null))
                {
                    if (subNode.Attributes["IsSelector"] != null)
                    {
                        if (subNode.Attributes["IsSelector"].Value.ToLower() == "true")
                        {
                            var txt = subNode.InnerText;
                            txt = ReplaceTokens(txt, subNode, web, rootweb, newList, ctx.Site);
                            listItemSelectors.Add(subNode.Attributes["Name"].Value, txt?.Trim());
                        }
                    }
                }
            }


            foreach (var subNode in row.Cast<XmlNode>().Where(subNode => subNode.Attributes != null))
            {
                // Selector fields identify the item rather than carry new values, so they are not
                // written.
                if (isUpdate && (subNode.Attributes["IsSelector"] != null))
                {
                    if (subNode.Attributes["IsSelector"].Value.ToLower() == "true")
                    {
                        continue;
                    }
                }
                var txt = subNode.InnerText;
                var fieldName = subNode.Attributes["Name"].Value;

                // When copying from an old item without updating, an empty value is taken from the
                // old item's field before the rename below. A "Start Date" field is therefore read
                // under that name, and a null stored value throws on ToString.
                if (string.IsNullOrEmpty(txt) && oldListItem != null && !isUpdate)
                {
                    txt = oldListItem[fieldName].ToString();
                }

                if (fieldName == "Start Date")
                {
                    fieldName = "StartDate";
                }

                // Values go through the same token, content type and taxonomy handling as in
                // AddDataToList.
                txt = ReplaceTokens(txt, subNode, web, rootweb, newList, ctx.Site);
                txt = ReplaceListIdTokens(txt);
                var isMultiChoiceTaxonomyField = false;
                if (fieldName.Equals("ContentTypeId", StringComparison.InvariantCultureIgnoreCase))
                {
                    var contentTypeName = txt.Replace("{{", "").Replace("}}", "");
                    var contentType = ctypes.FirstOrDefault(x => x.Name.Equals(contentTypeName, StringComparison.InvariantCultureIgnoreCase));

                    txt = contentType.Id.ToString();

                }
                else
                {
                    var currentField = fields.FirstOrDefault(x => x.InternalName.Equals(fieldName));
                    if (currentField != null)
                    {
                        if (currentField.TypeAsString.ToLower().StartsWith("TaxonomyFieldType".ToLower()))
                        {
                            isMultiChoiceTaxonomyField = true;

                            TaxonomyField taxField = currentField as TaxonomyField;
                            if (taxField != null)
                            {
                                var fieldValueList = txt.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToList();
                                var termService = new TaxonomyService();
                                var fieldTermsKv = termService.GetTermIds(fieldValueList, taxField.TermSetId, taxField.SspId);
                                if (taxField.AllowMultipleValues)
                                {
                                    var dataTermList = new List<string>();
                                    foreach (var fldTerm in fieldTermsKv)
                                    {
                                        dataTermList.Add("-1;#" + fldTerm.Key + "|" + fldTerm.Value.ToString());
                                    }
                                    var fieldValue = new TaxonomyFieldValueCollection(ctx, string.Join(";#", dataTermList.ToArray()), taxField);
                                    taxField.SetFieldValueByValueCollection(newListItem, fieldValue);
                                }
                                else if (fieldTermsKv.Count > 0)
                                {
                                    var fldTerm = fieldTermsKv.First();
                                    var fieldValue = new TaxonomyFieldValue
                                    {
                                        Label = fldTerm.Key,
                                        TermGuid = fldTerm.Value.ToString(),
                                        WssId = -1
                                    };
                                    taxField.SetFieldValueByValue(newListItem, fieldValue);
                                }
                            }

                        }
                    }
                }
                if (!isMultiChoiceTaxonomyField)//Skip taxonomy multi-choice fields here, updated above
                {
                    newListItem[fieldName] = txt?.ToString().Trim();
                }
            }

            // The item update is queued here. It is sent only by the ExecuteQuery at the end.
            newListItem.Update();

            try
            {

                // After an update, the list is queried by its title using the selector values, and
                // the first match's AkId is copied onto the item. If no item matches, the index
                // throws, the error is printed, and the item is still saved below.
                if (isUpdate && listItemSelectors.Count > 0)
                {
                    //wrokaround for errors after update list rendered results disrupting the old data
                    var refetchedItems = GetItemsFromList(newList.Title, listItemSelectors, new List<string> { "AkId" }, false);
                    newListItem["AkId"] = refetchedItems[0]["AkId"];
                    newListItem.Update();
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }


            // The save is in its own try so that a failed refetch above does not stop it. Errors
            // are printed, not rethrown.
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
}
