/*
 * Reads, writes and publishes SharePoint list items through the client object model, and also
 * handles item attachments, lookup choices and file version history. Each public method opens its
 * own ClientContext, resolves a web and list, queues loads and sends them with ExecuteQuery, often
 * in several round trips because later requests need values from earlier ones. The batch Update
 * calls the single-item Update once per entry, and the single-item Update calls Publish when asked
 * to. Publish uses the cached list metadata from GetAllLists to decide whether a list needs
 * publishing. Item reads and writes log and rethrow errors, while the attachment and version
 * methods log them and return whatever they have collected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using Zenlatro.Common;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Interfaces;
using static Zenlatro.Logging.TraceEvents;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;

namespace Zenlatro.Interchange.Services
{
    public partial class ContentTypeService : BaseService, IContentTypeService
    {
        /// <summary>
        /// Gets the specified item/items.
        /// </summary>
        /// <param name="listName">Name of the list.</param>
        /// <param name="listItemIds">The s ids.</param>
        /// <param name="selectFields">The select fields.</param>
        /// <returns>Items filtered from list with according to the parameters passed</returns>
        public List<Item> GetItems(string listName, string[] listItemIds, HashSet<PropertyExpression> selectFields = null, string siteId = null)
        {
            var itemList = new List<Item>();
            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    Web web = string.IsNullOrEmpty(siteId) ? GetWeb(ctx) : GetWebById(ctx, siteId);
                    var list = GetSpListByLocation(listName, ref web);                    
                    var listFields = list.Fields;
                 
                    ctx.Load(listFields);
                    ctx.Load(list, l => l.Fields, l => l.Id, l => l.Title, l => l.RootFolder);
                    var listItems = new List<ListItemCollection>();

                    // Splits the IDs into chunks of at most 100 by integer-dividing each position
                    // by 100. For example, 250 IDs give groups of 100, 100 and 50, so three CAML
                    // queries are queued and all are sent in the single ExecuteQuery below.
                    // combinedItems stays null when listItemIds is null, which is why the loop
                    // below is guarded.
                    var combinedItems = listItemIds?.Select((s, i) => new { Value = s, Index = i })
                            .GroupBy(x => x.Index / 100)
                            .Select(grp => grp.Select(x => x.Value).ToArray()).ToArray();

                        var camlBuilder = new StringBuilder();                      
                      
                        // Only a non-empty ID array reaches combinedItems; null or empty input
                        // takes the else branch.
                        if (listItemIds != null && listItemIds.Any())
                        {
                            for (var i = 0; i < combinedItems.Length; i++)
                            {
                                camlBuilder.Clear();
 
                                var copyOfView = new CamlQuery();
                                camlBuilder.Append("<View><Query><Where><In><FieldRef Name='ID'/><Values>");

                                for (var j = 0; j < combinedItems[i].Length; j++)
                                {
                                    // SecurityElement.Escape replaces XML special characters so
                                    // that an ID value cannot change the structure of the CAML
                                    // markup.
                                    camlBuilder.AppendFormat("<Value Type=\"Number\">{0}</Value>", SecurityElement.Escape(combinedItems[i][j]));
                                }

                                camlBuilder.Append("</Values></In></Where></Query></View>");
                                copyOfView.ViewXml = camlBuilder.ToString();
                                var items = list.GetItems(copyOfView);
                                ctx.Load(items);
                                listItems.Add(items);
                            }
                        }
                        else
                        {
                            // With no IDs, a single query is issued whose ViewXml is the builder's
                            // unused content, so no ID filter is applied.
                            var copyOfView = new CamlQuery();
                            copyOfView.ViewXml = camlBuilder.ToString();
                            var items = list.GetItems(copyOfView);
                            ctx.Load(items);
                            listItems.Add(items);
                        }

                    //Execute the query.
                    ctx.ExecuteQuery("ContentTypeService.GetItems(4)");

                    // The field collection was loaded in the ExecuteQuery above, so it can be read
                    // here without another round trip.
                    var fields = list.Fields;
                    var returnFields = new List<string>();
                    // With no explicit selection, every field that passes ValidField is returned
                    // by internal name, plus a few extra columns.
                    if (selectFields == null)
                    {
                        var schemaProperties = GetProperties(list.Fields);
                        schemaProperties.FindAll(ValidField).ForEach(field =>
                        {
                            returnFields.Add(field.InternalName);
                        });
                        // Recurring items need Duration and RecurrenceData alongside fRecurrence;
                        // they are added only when the schema did not already supply
                        // RecurrenceData, which avoids duplicates.
                        if (returnFields.Contains("fRecurrence") && !returnFields.Contains("RecurrenceData"))
                        {
                            returnFields.AddRange(new[] { "Duration", "RecurrenceData" });
                        }
                        // These three names are appended in every case where no selection was
                        // given, whether or not the schema lists them.
                        returnFields.AddRange(new[] { "TimeZone", "XMLTZone", "UniqueId" });
                    }
                    else
                    {
                        // An explicit selection is used exactly as given, with none of the extra
                        // columns added above.
                        returnFields.AddRange(selectFields.Select(i => i.Name));
                    }
                    foreach (var listItemCollection in listItems)
                    {
                        // Every chunk's collection is passed the same itemList, so results from
                        // all the chunks are appended to one list in chunk order.
                        EnumerateItems(listItemCollection, null, itemList, returnFields, new Uri(web.Url), fields, ctx, true);
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Error(exc.ToString());
                // A bare throw rethrows the original exception with its stack trace after logging.
                throw;
            }

            return itemList;
        }
        /// <summary>
        /// Get field lookup
        /// </summary>
        /// <param name="lookupSiteId">lookup customer site</param>
        /// <param name="listName">List Name</param>
        /// <param name="lookupFieldName">Lookup field name</param>
        /// <returns>Lookup value</returns>
        public LookupValue GetFieldLookup(string lookupSiteId,string listName, string lookupFieldName, string siteId = null)
        {
            // Gathers the selectable values of a lookup field: the item ID and display value of
            // each item in the list that the lookup points to.
            LookupValue lookupValue = new LookupValue();

            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    Web web = string.IsNullOrEmpty(siteId) ? GetWeb(ctx) : GetWebById(ctx, siteId);
                    // The target list of the lookup may live in another site; without lookupSiteId
                    // the item's own web is used.
                    Web lookupWeb = string.IsNullOrEmpty(lookupSiteId) ? web : GetWebById(ctx, lookupSiteId);
                    var list = GetSpListByLocation(listName, ref web);

                    ctx.Load(list.Fields);
                    ctx.ExecuteQuery("ContentTypeService.GetFieldLookup");

                    // The field must be found by its internal name and must be a lookup field,
                    // because its LookupList and LookupField settings drive the next two queries.
                    var lookupField = list.Fields.FirstOrDefault(p => p.InternalName == lookupFieldName) as FieldLookup;
                    lookupValue.AllowMultipleValues = lookupField.AllowMultipleValues;
                    // LookupList holds the target list's ID as a GUID string, so a value that is
                    // not a GUID makes Guid.Parse throw.
                    var lstOfValue = lookupWeb.Lists.GetById(Guid.Parse(lookupField.LookupList));

                    ctx.Load(lstOfValue);
                    ctx.ExecuteQuery("ContentTypeService.GetFieldLookup(2)");

                    // The query only sorts by the displayed lookup column, so Values is filled in
                    // that order.
                    CamlQuery itemOnlyLookup = new CamlQuery()
                    {
                        ViewXml = "<OrderBy><FieldRef Name='" + lookupField.LookupField + "'/></OrderBy>"
                    };
                    ListItemCollection listItems = lstOfValue.GetItems(itemOnlyLookup);

                    ctx.Load(listItems);
                    ctx.ExecuteQuery("ContentTypeService.GetFieldLookup(3)");

                    foreach (ListItem item in listItems)
                    {
                        // A lookup with an empty LookupField yields no values, and items whose
                        // lookup column is null are skipped.
                        if (lookupField.LookupField != "")
                        {
                            if (item[lookupField.LookupField] != null)
                            {
                                lookupValue.Values.Add(item.Id, item[lookupField.LookupField].ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Error(exc.ToString());
                throw;
            }

            return lookupValue;
        }

        /// <summary>
        /// Replaces item attachments: every existing attachment named by any entry is deleted, then
        /// only entries marked Add are uploaded again. For example, with entries "Add a.pdf" and
        /// "Delete b.png", a.pdf is deleted and uploaded again, and b.png is only deleted.
        /// </summary>
        public void AddAttachments(string listName, string itemId, List<AttachmentInformation> attachments)
        {
            try
            {
                // Null or empty input returns before any connection is opened.
                if (attachments == null || attachments.Count == 0)
                {
                    return;
                }

                // Filtered before the server calls so that entries with other actions still take
                // part in the delete matching below but are never uploaded.
                var filesToAdd = attachments.Where(p => p.Action == AttachmentAction.Add).ToList();

                using (ClientContext ctx = GetClientContext())
                {
                    var web = GetWeb(ctx);
                    var list = GetSpListByLocation(listName, ref web);
                    {
                        ctx.Load(list);
                    }
                    var item = list.GetItemById(itemId);
                    {
                        ctx.Load(item);
                    }
                    // The item has to be loaded before its AttachmentFiles collection can be
                    // requested, so these are two separate round trips.
                    ctx.ExecuteQuery("ContentTypeService.AddAttachments");
                    var attColl = item.AttachmentFiles;
                    {
                        ctx.Load(attColl);
                    }
                    ctx.ExecuteQuery("ContentTypeService.AddAttachments(2)");

                    AttachmentCollection attachmentCollection = attColl;
                    for (int i = 0; i < attachmentCollection.Count; i++)
                    {
                        Attachment attachment = attachmentCollection[i];
                        // A match is found by plain file name or by server-relative URL, so
                        // callers may identify an attachment either way.
                        if (attachments.Exists(p => p.AttachmentName == attachment.FileName || p.AttachmentName == attachment.ServerRelativeUrl))
                        {
                            // Each delete is sent at once with its own ExecuteQuery, so the old
                            // file is removed before a file with the same name is added.
                            attachment.DeleteObject();
                            ctx.ExecuteQuery("ContentTypeService.AddAttachments(3)");
                        }
                    }
                    foreach (AttachmentInformation file in filesToAdd)
                    {
                        // An Add entry with an empty stream is skipped, so its old file, if
                        // matched above, is deleted and not replaced.
                        if (file.ContentStream.Length > 0)
                        {
                            item.AttachmentFiles.Add(new AttachmentCreationInformation
                            {
                                ContentStream = file.ContentStream,
                                FileName = file.AttachmentName
                            });
                        }
                    }
                    attColl = item.AttachmentFiles;
                    {
                        ctx.Load(attColl);
                    }
                    // Loading the collection again sends the queued uploads in this same round
                    // trip.
                    ctx.ExecuteQuery("ContentTypeService.AddAttachments(4)");
                    // Local copies are cleaned only after a successful upload; when an exception
                    // is thrown, this line is never reached.
                    new AttachmentInformation().CleanLocal(attachments);
                }
            }
            catch (Exception exc)
            {
                // Errors are logged and not rethrown, so callers get no sign that an attachment
                // was not written.
                Log.Error(exc.ToString());
            }
        }

        /// <summary>
        /// Returns the server-relative URLs of an item's attachments, or an empty list when
        /// attachments are disabled or any step fails.
        /// </summary>
        public List<string> GetAttachments(string listName, string itemId)
        {
            var fileList = new List<string>();

            try
            {
                var listResponse = GetListResponse(listName, "", null);

                // Checks the list metadata first, so lists with attachments turned off return
                // without opening a client context.
                if(!listResponse.EnableAttachments)
                {
                    return fileList;
                }

                using (ClientContext ctx = GetClientContext())
                {
                    var web = GetWeb(ctx);
                    var list = GetSpListByLocation(listName, ref web);

                    {
                        ctx.Load(list);
                    }
                    ctx.ExecuteQuery("ContentTypeService.GetAttachments");

                    // The attachment setting is checked again on the loaded list object before the
                    // item is fetched.
                    if (list.EnableAttachments == false)
                    {
                        return fileList;
                    }

                    var item = list.GetItemById(itemId);
                    {
                        ctx.Load(item);
                    }
                    ctx.ExecuteQuery("ContentTypeService.GetAttachments(2)");

                    var attColl = item.AttachmentFiles;
                    {
                        ctx.Load(attColl);
                    }
                    ctx.ExecuteQuery("ContentTypeService.GetAttachments(3)");

                    if (attColl != null && attColl.Count > 0)
                    {
                        foreach (Attachment attachment in attColl)
                        {
                            // Server-relative URLs are returned, which AddAttachments also accepts
                            // as attachment names.
                            fileList.Add(attachment.ServerRelativeUrl);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Failures are logged and swallowed, and whatever has been collected so far is
                // returned.
                Log.Error(exc.ToString());
            }

            return fileList;
        }

        /// <summary>
        /// Adds the specified fields.
        /// </summary>
        /// <param name="listName">Name of the list.</param>
        /// <param name="fields">The fields.</param>
        /// <returns></returns>
        public async Task<bool> Add(string listName, List<ItemField> fields, string siteId = null)
        {
            // The work runs on a pool thread, so SetHttpContext is called inside the delegate, on
            // the thread that does the work.
            return await Task.Run(() =>
            {
                SetHttpContext();
                try
                {
                    using (ClientContext ctx = GetClientContext())
                    {
                        // When siteId is given, the web is first looked up through
                        // GetWebByIdFromGraphIfPresent and then resolved for the list name.
                        var web = GetWebFromSPOContextByListName(GetWebByIdFromGraphIfPresent(ctx, siteId), listName);
                        var list = GetSpListByLocation(listName, ref web);
                        var listItemCreationInformation = new ListItemCreationInformation();
                        // An item created from empty creation info exists only after the
                        // ExecuteQuery below, which also brings back its TemplateType for the
                        // document-library check.
                        var listItem = list.AddItem(listItemCreationInformation);

                        ctx.Load(listItem); 
                        ctx.Load(list, l => l.TemplateType);
                        ctx.ExecuteQuery();

                        // Text values are assigned first and saved, so the item's stored values
                        // such as ServerUrl can be read before the image fields are settled.
                        var imageFields = AssignTextFields(listItem, fields);
                        listItem.Update();
                        ctx.ExecuteQuery();

                        if (imageFields != null)
                        {
                            foreach (var item in imageFields)
                            {
                                // An image field that already has a value keeps it; an empty one
                                // gets a FieldUrlValue built by joining the item's ServerUrl text
                                // with the relative Url returned by AssignTextFields.
                                listItem[item.Key] = (FieldUrlValue)listItem[item.Key] ?? new FieldUrlValue { Url = listItem["ServerUrl"] + item.Value.Url };
                            }

                            listItem.Update();
                            ctx.ExecuteQuery();
                        }
                        else if (list.TemplateType == (int)ListTemplateType.DocumentLibrary && fields.Any(p => p.IsPrimaryImage?? false) && listItem.File != null)
                        {
                            // The Any test just above uses the same condition, so FirstOrDefault
                            // finds an entry here and is not null.
                            var primaryImage = (MappingFieldUrlValue)fields.FirstOrDefault(p => p.IsPrimaryImage.HasValue && p.IsPrimaryImage.Value).Value;
                            var filename = primaryImage.Value.ToString().Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).Where(s => s != ":" && !s.Contains("http")).Last();

                            // store path of image
                            listItem[primaryImage.FieldName] = listItem.File.ServerRelativePath.DecodedUrl + "/" + filename;
                            // The bare file name is also written to NotPublished alongside the
                            // image path.
                            listItem["NotPublished"] = filename;
                            listItem.Update();
                            ctx.ExecuteQuery();
                        }
                        
                        // Local copies are cleaned and extensible actions run only after all the
                        // saves above have succeeded.
                        new ItemField().CleanLocal(fields);
                        BaseService.InvokeExtensibleActionIfAny(fields);
                    }
                }
                catch (Exception exc)
                {
                    Log.Error(exc.ToString());
                    // The exception is rethrown after logging, so the task returns true only when
                    // every step succeeded.
                    throw;
                }

                return true;
            });
        }

        public async Task<bool> Update(string listName, Dictionary<string, List<ItemField>> updatableItems, bool publish = false)
        {
            // Updates many items, one call per entry. The web is resolved from the SiteId field of
            // the first entry; without one (or without entries) the current web is used.
            return await Task.Run(async () =>
            {
                SetHttpContext();
                try
                {
                    using (ClientContext ctx = GetClientContext())
                    {
                        var graphCheckWebBySite = GetWebFromSPOContextByListName(GetWebByIdFromGraphIfPresent(ctx, updatableItems.FirstOrDefault().Value?.FirstOrDefault(p=>p.Name == "SiteId")?.Value?.ToString()), listName);
                        var list = GetSpListByLocation(listName, ref graphCheckWebBySite);

                        // Each entry keeps the publish flag, but isFileType is passed as false, so
                        // file streams are never uploaded through the batch path.
                        foreach (var keyvalue in updatableItems)
                        {
                            // Each single-item Update is awaited in turn, so the fields are
                            // cleaned only after all of them, and a failure reaches this catch.
                            await Update(listName, keyvalue.Key, keyvalue.Value, publish, false);
                        }
                        // Cleaning runs once for the fields of every entry together, and only if
                        // no single update threw.
                        new ItemField().CleanLocal(updatableItems.SelectMany(p => p.Value).ToList());
                    }
                }
                catch (Exception exc)
                {
                    Log.Error(exc.ToString());
                    throw;
                }

                return true;
            });
        }

        /// <summary>
        /// Updates the list item with the given values.
        /// </summary>
        /// <param name="itemId">The item id.</param>
        /// <param name="fields">The field and values in key value pair.</param>
        ///  <returns>A boolian value</returns>
        public async Task<bool> Update(string listName, string itemId, List<ItemField> fields, bool isPublishAction = false, bool isFileType = false)
        {
            return await Task.Run(() =>
            {
                // Measured on all fields before the Ignore filter, so a call with one ignored
                // field still counts as a single-field update.
                bool isSingleFieldUpdate = fields.Count == 1;
                SetHttpContext();
                // An empty ID is logged and reported as success (true), unlike Publish, which
                // returns false for the same input.
                if (string.IsNullOrEmpty(itemId))
                {
                    Log.Error("Cannot mirror with empty id");
                    return true;
                }
                try
                {
                    using (ClientContext ctx = GetClientContext())
                    {
                        Log.Info("Fetching web for list......");
                        // The web is chosen by the value of a field named SiteId, if one is
                        // present, and otherwise resolved from the current context.
                        var web = GetWebFromSPOContextByListName(GetWebByIdFromGraphIfPresent(ctx, fields.FirstOrDefault(p => p.Name == "SiteId")?.Value?.ToString()), listName);

                        Log.Info("Web Url: " + web.Url);
                        Log.Info("Fetching list....");
                        var list = GetSpListByLocation(listName, ref web);
                        Log.Info("Fetching list item....");
                        var listItem = list.GetItemById(itemId);
                        // One round trip loads both the list and the item, so the item's values
                        // are available to the image comparison below.
                        ctx.Load(list, l => l.BaseType, l => l.RootFolder);
                        ctx.Load(listItem);
                        ctx.ExecuteQuery();
                        // AssignTextFields runs before the loop, and its returned image fields are
                        // handled after the loop.
                        var imageFields = AssignTextFields(listItem, fields);
                        // Ignored fields are skipped entirely, so neither file, image nor plain
                        // assignment touches them.
                        foreach (var field in fields.Where(field => field.Ignore == false))
                        {
                            try
                            {
                                Log.Info($"Checking field {field.Name}....");
                                // File content is overwritten only when the call asks for a
                                // file-type update and the stream is not null. The upload replaces
                                // the content of the item's own file.
                                if (field.IsFile && isFileType && field.Value != null)
                                {
                                    Log.Info("Uploading file........");
                                    var fileCreationInfo = new FileSaveBinaryInformation()
                                    {
                                        ContentStream = ((Stream)field.Value)
                                    };
                                    listItem.File.SaveBinary(fileCreationInfo);
                                }
                                else if (field.IsComplexImage && isSingleFieldUpdate)
                                {
                                    Log.Info($"Updating complex image........{field.Name}");

                                    // A field type containing "Url" makes the image be compared as
                                    // a URL value rather than as an image field.
                                    var isPropertyBag = field.FieldType.Contains("Url");
                                    var imageMetaData = field.Value as MappingFieldUrlValue;
                                    var imageField = listItem[field.Name];

                                    var img = new ImageInfoForUpdate(imageMetaData?.Url
                                        , imageMetaData?.Description
                                        , imageMetaData?.Width
                                        , imageMetaData?.Height);

                                    // The image is rewritten only when CheckImageChanged finds a
                                    // difference, which avoids an upload when the value is the
                                    // same.
                                    bool isImageChanged = CheckImageChanged(imageField, img, isPropertyBag);

                                    if (isImageChanged)
                                    {
                                        UpdateImageByClientContext(ctx, listItem, web, field, img);
                                    }
                                    else
                                    {
                                        Log.Info("It's same as before................");
                                    }
                                }
                                else
                                {
                                    // Every other field gets its raw value assigned, with no
                                    // conversion.
                                    Log.Info($"No property excluded setting value {field.Name}");
                                    listItem[field.Name] = field.Value;
                                    Log.Info("Value Set...........");
                                }
                            }
                            catch (Exception exc)
                            {
                                // A failure on one field is logged and the loop continues, so the
                                // remaining fields are still set and saved.
                                Log.Error(exc.ToString());
                            }
                        }
                        
                        // Image fields get their URLs settled first; the item is then saved with
                        // the values set above, whether or not it has image fields.
                        if (imageFields != null)
                        {
                            Log.Info("Primary Image......");
                            foreach (var item in imageFields)
                            {
                                var value = listItem[item.Key];
                                var fieldValue = (FieldUrlValue)value;
                                if(value != null && fieldValue != null)
                                {
                                    fieldValue.Url = value != null ? fieldValue.Url : listItem["ServerUrl"] + item.Value.Url;
                                }
                            }
                        }
                        // One Update and ExecuteQuery saves every value assigned above in a single
                        // round trip.
                        listItem.Update();
                        ctx.ExecuteQuery();
                        
                        if (isPublishAction)
                        {
                            // The task returned by Publish is not awaited here, so this method can
                            // return before publishing completes, and errors raised inside that
                            // task do not reach this method's catch.
                            Publish(listName, itemId);
                        }
                        try
                        {
                            // A failure in the extensible actions is logged only, so an item that
                            // has already been saved still reports success.
                            BaseService.InvokeExtensibleActionIfAny(fields);
                        }
                        catch (Exception exc)
                        {
                            Log.Error("InvokeExtensibleActionIfAny:", exc);
                        }

                        // Cache keys for this list are cleared after the write, following the save
                        // and the extensible actions.
                        ClearCacheKeysFor(listName);
                    }
                }
                catch (Exception exc)
                {
                    Log.Error(exc.ToString());
                    throw;
                }

                return true;
            });
        }

        /// <summary>
        /// Converts a mapped image value into a FieldUrlValue, unpacking Url and Description when
        /// they hold JSON objects instead of plain text.
        /// </summary>
        private FieldUrlValue GetImageField(ItemField itemField)
        {
            var imageFieldValueItem = (MappingFieldUrlValue)itemField.Value;
            var imageFieldValue = new FieldUrlValue();
            imageFieldValue.Url = imageFieldValueItem?.Url;
            imageFieldValue.Description = imageFieldValueItem?.Description;
            try
            {
                // For example, a Url of {"Url":"/img/a.png"} becomes /img/a.png. A plain URL is
                // not valid JSON, so Parse throws and both values are kept as given.
                var checkfor = JToken.Parse(imageFieldValue.Url);
                if (checkfor.Type == JTokenType.Object)
                {
                    imageFieldValue.Url = checkfor["Url"].ToString();
                }
                // Reached only when the Url parse succeeded, so a Description holding JSON is
                // unpacked only for JSON or other parseable Url values.
                checkfor = JToken.Parse(imageFieldValue.Description);
                if (checkfor.Type == JTokenType.Object)
                {
                    imageFieldValue.Description = checkfor["Description"].ToString();
                }

            }
            catch (Exception ex)
            {
                // Parse failures are logged by message only, and the partly converted value is
                // still returned.
                Log.Error(ex.Message);
            }
            return imageFieldValue;

        }

        /// <summary>
        /// Returns list metadata from the application cache, calling GetAll and caching its result
        /// on a miss.
        /// </summary>
        private List<ListResponse> GetAllLists(bool hidden = false, bool includeFields = false)
        {
            var request = new ContentTypeRequest
            {
                Hidden = hidden,
                IncludeFields = includeFields
            };
            // The cache key is built with the site ID as well as both flags, so each combination
            // of flags is cached separately.
            string keyGetAllLists = AppCachingKeys.GetWithSiteId("GetAllLists", hidden, includeFields);
            List<ListResponse> lists = AppManager.Caching.Get<List<ListResponse>>(keyGetAllLists);
            // Only a non-empty cached list counts as a hit; an empty result is stored but fetched
            // again on every call.
            if (lists != null && lists.Count > 0)
                return lists;

            lists = GetAll(request);
            AppManager.Caching.Add(keyGetAllLists, lists);
            return lists;
        }

        public async Task<bool> Publish(string listName, string itemId, List<ItemField> fields = null)
        {
            SetHttpContext();
            if (string.IsNullOrEmpty(itemId))
            {
                return false;
            }

            return await Task.Run(() =>
            {
                SetHttpContext();
                try
                {
                    var lists = GetAllLists();
                    // Lists are matched by name, ignoring case under the current culture.
                    var list = lists.FirstOrDefault(i => String.Equals(i.Name, listName, StringComparison.CurrentCultureIgnoreCase));
                    // Publishing happens only when the list has moderation or versioning enabled;
                    // an unknown list name or a list without either still runs the steps below and
                    // returns true.
                    if (list != null && (list.EnableModeration || list.EnableVersioning))
                    {
                        PublishWithTask(listName, itemId, fields);
                    }
                    try
                    {
                        // When called from Update, fields is null here.
                        BaseService.InvokeExtensibleActionIfAny(fields);
                    }
                    catch (Exception exc)
                    {
                        Log.Error("InvokeExtensibleActionIfAny:", exc);
                    }

                    ClearCacheKeysFor(listName);
                    // Any exception from the cache lookup or from PublishWithTask is logged and
                    // rethrown from the task.
                    return true;
                }
                catch (Exception exc)
                {
                    Log.Error(exc.ToString());
                    throw;
                }
            });
        }

        /// <summary>
        /// Gets the versions for a list item
        /// </summary>
        /// <param name="listName">Name of the list.</param>
        /// <param name="itemId">The item id.</param>
        public List<Item> GetVersions(string listName, string itemId)
        {
            var fileList = new List<Item>();

            try
            {
                //In case of Asset Library or Insights assets where we don't have file path and only diretly join asset id to folder of date
                //In that case there is issue that we cannot get version using the file FileRef as it is not document library item and also no file present in folders for that date.
                string fileRef = itemId;
                long lid;
                // A numeric ID is turned into the item's FileRef path through GetItem; any other
                // value is used directly as a server-relative URL.
                if (Int64.TryParse(itemId, out lid))
                {
                    HashSet<PropertyExpression> fl = ExpressionUtility.SelectDefaultFieldsUnionWith(new[] { "FileRef" });
                    var item = GetItem(listName, lid.ToString(), fl);
                    fileRef = item.Fields.FirstOrDefault(p => p.Name == "FileRef").Value.ToString(); // Get File path
                }

                using (ClientContext ctx = GetClientContext())
                {
                    // The file is always looked up in the current web, with no site override.
                    var web = GetWeb(ctx);

                    var file = web.GetFileByServerRelativeUrl(fileRef);
                    ctx.Load(file);
                    ctx.ExecuteQuery("ContentTypeService.GetVersions");

                    var versions = file.Versions;
                    ctx.Load(versions);
                    ctx.ExecuteQuery("ContentTypeService.GetVersions(2)");

                    // Walks the version collection from its last entry to its first, so the output
                    // is in reverse of the order the server returns.
                    for (int count = versions.Count - 1; count >= 0; count--)
                    {
                        FileVersion fileVersion = versions[count];
                        // The same file is loaded again on every pass, so Title and
                        // ListItemAllFields come from the current file, not from that version, and
                        // are the same for each entry.
                        var fv = web.GetFileByServerRelativeUrl(fileRef);
                        ctx.Load(fv, f => f.ListItemAllFields, f => f.Title);
                        ctx.ExecuteQuery("ContentTypeService.GetVersions(3)");

                        try
                        {
                            var modifedBy = "";
                            try
                            {
                                // The author is fetched with its own round trip for each version,
                                // so a history with many versions makes many server calls.
                                var user = fileVersion.CreatedBy;
                                ctx.Load(user, f => f.Title);
                                ctx.ExecuteQuery("ContentTypeService.GetVersions(4)");
                                modifedBy = user.Title;
                            }
                            catch (Exception exc)
                            {
                                // If the author cannot be read, ModifiedBy stays empty and the
                                // version is still added.
                                Log.Error(exc.ToString());

                            }

                            // Id holds the version ID, not the list item ID.
                            var item = new Item
                            {
                                Id = fileVersion.ID,
                                Title = fv.Title
                            };
                            var fields = new List<ItemField>()
						    {
                                new ItemField("ID", fileVersion.ID),
                                new ItemField("Title", ReadFieldValueFromListItem(fv.ListItemAllFields, "Title")),
                                new ItemField("Size", fileVersion.Size),
                                new ItemField("VersionLabel", fileVersion.VersionLabel), 
                                new ItemField("Created", fileVersion.Created),
                                new ItemField("IsCurrentVersion", fileVersion.IsCurrentVersion), 
                                new ItemField("Url", fileRef), 
                                new ItemField("ModifiedBy", modifedBy), 
						    };

                            item.Fields = fields;
                            fileList.Add(item);
                        }
                        catch (Exception exc)
                        {
                            Log.Error(exc.ToString());
                            // A version that fails here is skipped and the loop moves on to the
                            // next, older version.
                            continue;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Outer failures are logged and swallowed, so callers get the versions collected
                // before the error, or an empty list.
                Log.Error(exc.ToString());
            }
            return fileList;
        }
        
    }
}
