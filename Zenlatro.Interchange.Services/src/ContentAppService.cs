/*
 * Turns flat form posts (string-to-string dictionaries) into content item fields and passes them
 * to the content type service to add or update items, and reads single items or paged lists for
 * the current app. Add, Update and the read methods resolve the current app configuration through
 * ObjectFactory. Its Id is used as the list id and the "app" field, and its InstanceId as the app
 * id in list queries. Add and Update ask HasWorkflow which action flag to attach, then
 * GetFieldData walks the app's template fields and adds, overwrites or removes entries in the
 * item's field list by field type. All list reads go through GetListAdvanced, which sorts by
 * Modified descending and turns any failure into an empty response.
 */
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Enums;
using Zenlatro.Interchange.Core.CustomException;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Action;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Entities.Types;
using Zenlatro.Interchange.Core.Entities.Workflow;
using Zenlatro.Interchange.Core.Enums;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using static Zenlatro.Logging.TraceEvents;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using DateTime = System.DateTime;
using TimeZone = System.TimeZone;

namespace Zenlatro.Interchange.Services
{
    /// <summary>
    /// Holds no fields, so each call re-resolves its collaborators through ObjectFactory and
    /// nothing is shared between calls.
    /// </summary>
    public class ContentAppService : IContentAppService
    {
        /// <summary>
        /// Builds a new item from scratch. Item id "0" is passed to HasWorkflow, so only the app's
        /// first workflow subscription decides. The action flag is added for SubmitAndPublish, or
        /// for Save when no manual-only workflow exists. For SubmitAndPublish without such a
        /// workflow, "_ModerationStatus" is also set to 0. The flag and "app" fields go in before
        /// GetFieldData runs, and GetFieldData only adds or changes entries keyed by template field
        /// ids.
        /// </summary>
        public List<ActionResultMessage> Add(Dictionary<string, string> fieldUpdates, EditAction action)
        {
            AppConfiguration appconfig = ObjectFactory.Get<IConfigurationService>().GetCurrentAppConfiguration();
            string appId = appconfig.Id;
            TemplateItem templateitem = ObjectFactory.Get<IAppService>().GetFields(appconfig);
            Item item = new Item();

            // Must be computed before the flag is added, because both the flag condition and the
            // later _ModerationStatus condition depend on it.
            bool hasWorkflow = HasWorkflow(appId, "0");
            if (action == EditAction.SubmitAndPublish || (action == EditAction.Save && !hasWorkflow))
            {
                item.Fields.Add(new ItemField(action.ToString(), true));//Pass flags to CT to process, not sent to List
            }

            item.Fields.Add(new ItemField("app", appId));
            // Fills item.Fields in place from the posted values. Template fields whose value is
            // missing are skipped, blanked or left out depending on their type.
            GetFieldData(templateitem.Fields, item.Fields, fieldUpdates);
            if (action == EditAction.SubmitAndPublish && !hasWorkflow)
            {
                item.Fields.Add(new ItemField("_ModerationStatus", 0));
            }

            return ObjectFactory.Get<IContentTypeService>().Add(item);


        }

        /// <summary>
        /// Get Content Item from List by itemId
        /// </summary>
        /// <param name="itemId"></param>
        /// <returns></returns>
        public Item GetItem(string itemId)
        {
            AppConfiguration appconfig = ObjectFactory.Get<IConfigurationService>().GetCurrentAppConfiguration();
            string appInstanceId = appconfig.InstanceId;
            // Looks the item up through the whole app configuration. The trailing 0 is passed
            // through as given.
            return ObjectFactory.Get<IContentTypeService>().GetItemFromAppId(appconfig, itemId, 0);
        }

        /// <summary>
        /// Get Content Item from List by uniqueId
        /// </summary>
        /// <param name="uniqueId"></param>
        /// <returns></returns>
        public Item GetItem(Guid uniqueId, List<string>selectedFields)
        {
            AppConfiguration appconfig = ObjectFactory.Get<IConfigurationService>().GetCurrentAppConfiguration();
            string appId = appconfig.Id;
            // The caller's field names are merged with the default field set, so the default
            // fields come back even when selectedFields is empty.
            HashSet<PropertyExpression> newSelectedFields = ExpressionUtility.SelectDefaultFieldsUnionWith(selectedFields.ToArray());
            return ObjectFactory.Get<IContentTypeService>().GetItem(appId, uniqueId.ToString(), newSelectedFields, 0);
        }

        /// <summary>
        /// Paging supports PageSize,StartIndex and RowLimit. OrderBy Modifed Descending. Fetches all field values as a List
        /// </summary>
        /// <param name="paging"></param>
        /// <returns></returns>
        public CamlQueryResponse<List<Item>> GetList(Paging paging)
        {
            // An empty selection list means only the default fields are returned, despite the
            // summary's wording.
            return GetListAdvanced(paging, new List<string>());
        }


        /// <summary>
        /// Paging supports PageSize,StartIndex and RowLimit. OrderBy Modifed Descending
        /// </summary>
        /// <param name="paging"></param>
        /// <param name="selectedFields"></param>
        /// <returns></returns>
        public CamlQueryResponse<List<Item>> GetList(Paging paging, List<string> selectedFields)
        {
            return GetListAdvanced(paging, selectedFields);
        }

        /// <summary>
        /// Paging supports PageSize,StartIndex and RowLimit. Supports Filters. OrderBy Modifed Descending
        /// </summary>
        /// <param name="paging"></param>
        /// <param name="selectedFields"></param>
        /// <param name="filters"></param>
        /// <returns></returns>
        public CamlQueryResponse<List<Item>> GetList(Paging paging, List<string> selectedFields, Expression filters)
        {
            return GetListAdvanced(paging, selectedFields, filters);
        }

        /// <summary>
        /// Update Content item with the updated fields
        /// </summary>
        /// <param name="item"></param>
        /// <param name="fieldUpdates"></param>
        /// <returns></returns>
        public List<ActionResultMessage> Update(Item item, Dictionary<string, string> fieldUpdates, EditAction action)
        {
            AppConfiguration appconfig = ObjectFactory.Get<IConfigurationService>().GetCurrentAppConfiguration();
            string appId = appconfig.Id;
            TemplateItem templateitem = ObjectFactory.Get<IAppService>().GetFields(appconfig);
            bool hasWorkflow = HasWorkflow(appId, item.Id.ToString());
            // "app" is added here before the flag, the reverse of the order in Add. Both come
            // before GetFieldData.
            item.Fields.Add(new ItemField("app", appId));
            if (action == EditAction.SubmitAndPublish || (action == EditAction.Save && !hasWorkflow))
            {
                item.Fields.Add(new ItemField(action.ToString(), true));//Pass flags to CT to process, not sent to List
            }
            GetFieldData(templateitem.Fields, item.Fields, fieldUpdates);
            return ObjectFactory.Get<IContentTypeService>().Update(item);
        }

        /// <summary>
        /// Resolves User service and gets currentUser of API or UI User based on RequestContext
        /// </summary>
        /// <returns></returns>
        public MappingUser GetCurrentUser()
        {
            // Uses Resolve rather than Get, unlike the other lookups in this class.
            return ObjectFactory.Resolve<IUserService>().GetCurrent();
        }

        /// <summary>
        /// Advanced filtering of Field data
        /// </summary>
        /// <param name="paging"></param>
        /// <param name="selectedFields"></param>
        /// <param name="filters"></param>
        /// <returns></returns>
        private CamlQueryResponse<List<Item>> GetListAdvanced(Paging paging, List<string> selectedFields, Expression filters = null)
        {
            // Fallback result: empty string, empty item list and two zero counts, returned
            // whenever the try block does not finish.
            CamlQueryResponse<List<Item>> objCamlQueryResponse = new CamlQueryResponse<List<Item>>("", new List<Item>(), 0, 0);

            try
            {
                CamlQueryCriteria camlQueryCriteria = new CamlQueryCriteria()
                {
                    Paging = paging,
                    OrderBy = new List<SortOrder>
                        {
                            new SortOrder(GenericListProperty.Modified, SortDirection.Descending)
                        },
                    SelectFields = ExpressionUtility.SelectDefaultFieldsUnionWith(selectedFields.ToArray())
                };
                if (filters != null)
                {
                    camlQueryCriteria.Filter = filters;
                }

                AppConfiguration appconfig = ObjectFactory.Get<IConfigurationService>().GetCurrentAppConfiguration();
                if (appconfig != null)
                {
                    camlQueryCriteria.AppIdList = new List<string> { appconfig.InstanceId };
                    camlQueryCriteria.ListIdList = new List<string> { appconfig.Id };
                }
                else
                {
                    // Thrown inside the try, so it is only logged, and the caller receives the
                    // empty response rather than this exception.
                    throw new DssException("App configuration not found, there was a problem");
                }

                // ListIdList has exactly one entry at this point, so in practice this only checks
                // whether ListName is still empty.
                if (camlQueryCriteria.ListIdList.Count == 1 && string.IsNullOrEmpty(camlQueryCriteria.ListName))
                {
                    //meaning we only have a single listguid in the filter, we set the ListName filter here to preserver the ordering of fields
                    camlQueryCriteria.ListName = camlQueryCriteria.ListIdList[0];
                }
                // The service returns one response per query. Only the first element is used,
                // which matches the single list id set above.
                return ObjectFactory.Get<IContentTypeService>().GetList(camlQueryCriteria)[0];
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return objCamlQueryResponse;
        }


        /// <summary>
        /// Given Item Fields with updated data, create item or update list
        /// </summary>
        /// <param name="templateFields"></param>
        /// <param name="itemFields"></param>
        /// <param name="request"></param>
        /// <param name="prefix"></param>
        private static void GetFieldData(List<TemplateField> templateFields, List<ItemField> itemFields, Dictionary<string, string> request, string prefix = "")
        {
            // Set during the loop when a Recurrence field is seen, so RecurrenceData is copied
            // only once, after all template fields are processed.
            bool recurrenceRequest = false;

            int browserTimeOffsetMinutes = 0;
            if (GetValue("browserTimeOffsetMinutes", request) != null)
            {
                // This key is read without the prefix. A non-numeric value makes Convert.ToInt32
                // throw, and nothing here catches it.
                browserTimeOffsetMinutes = Convert.ToInt32(GetValue("browserTimeOffsetMinutes", request));
            }

            foreach (TemplateField param in templateFields)
            {
                if (CoreUtility.IsCheckboxOrRadio(param.Type))
                {
                    // Reuses an existing field with the same id so that updates overwrite it.
                    // flagnew marks a field created here so it is appended only once.
                    ItemField item = itemFields.FirstOrDefault(x => x.Id == param.Id);
                    bool flagnew = false;
                    if (item == null)
                    {
                        item = new ItemField(param.Id, null) { Type = param.Type, Name = param.Name, IsRequired = param.IsRequired };
                        flagnew = true;
                    }
                    // Checkbox and radio fields always receive a value. A missing or
                    // whitespace-only post becomes false for boolean types and "" for the others.
                    if (GetValue(prefix + param.Id, request) == null || GetValue(prefix + param.Id, request).Trim().Length == 0)
                    {
                        if (CoreUtility.IsBoolean(param.Type))
                        {
                            item.Value = false;
                        }
                        else
                        {
                            item.Value = "";
                        }
                        if (flagnew) { itemFields.Add(item); }
                    }
                    else
                    {
                        if (CoreUtility.IsBoolean(param.Type))
                        {
                            string strFalse = GetValue(prefix + param.Id, request);
                            // Case-insensitive because of ToLower. For example, "On", "TRUE", "1",
                            // "yes" and "on,true" all give true, and anything else, such as "off"
                            // or "0", gives false.
                            switch (strFalse.ToLower())
                            {
                                case "on":
                                case "true":
                                case "1":
                                case "yes":
                                case "on,true":
                                    item.Value = true;
                                    break;
                                default:
                                    item.Value = false;
                                    break;
                            }
                            if (flagnew) { itemFields.Add(item); }
                        }
                        else
                        {
                            // Multi-choice posts arrive comma-separated and are stored
                            // semicolon-separated. For example, "A,B,C" becomes "A;B;C".
                            item.Value = GetValue(prefix + param.Id, request).Replace(",", ";");
                            if (flagnew) { itemFields.Add(item); }
                        }
                    }
                    if (param.Type == typeof(Recurrence))
                    {
                        recurrenceRequest = true;
                    }
                }
                else if (param.Type == typeof(File))
                {
                    // File fields are skipped outright, so any existing file field on the item
                    // stays as it is.
                    continue;
                }
                else if (CoreUtility.IsDateField(param.Type))
                {
                    ItemField item = itemFields.FirstOrDefault(x => x.Id == param.Id);
                    object val = null;
                    // A missing date stores null, clearing the field, while an unparsable one also
                    // yields null from GetDateTime. A new date field is added without a Type,
                    // unlike the link and image branches.
                    if (!string.IsNullOrEmpty(GetValue(prefix + param.Id, request)))
                    {
                        val = GetDateTime(param.Id, request, prefix, browserTimeOffsetMinutes);
                    }
                    if (item != null)
                    {
                        item.Value = val;
                    }
                    else
                    {
                        itemFields.Add(new ItemField(param.Id, val));
                    }
                }
                else if (CoreUtility.IsPublishingUrlSelector(param.Type))
                {
                    // When the value is absent, the existing field is left unchanged rather than
                    // removed.
                    if (!string.IsNullOrWhiteSpace(param.Id) && GetValue(prefix + param.Id, request) != null)
                    {
                        string value = GetPublishingUrlSelector(param.Id, request, prefix);

                        ItemField item = itemFields.FirstOrDefault(x => x.Id == param.Id);
                        if (item != null)
                        {
                            item.Value = value;
                        }
                        else
                        {
                            // New publishing link fields carry the PublishingUrlSelector type,
                            // while an existing field keeps whatever Type it already had.
                            var newField = new ItemField(param.Id, value)
                            {
                                Type = typeof(PublishingUrlSelector)
                            };

                            itemFields.Add(newField);
                        }

                    }
                }
                else if (CoreUtility.IsPublishingImage(param.Type))
                {
                    // Same rule as the publishing link: an absent value leaves the field as it is.
                    // GetPublishingImage returns "" when the source is blank.
                    if (!string.IsNullOrWhiteSpace(param.Id) && GetValue(prefix + param.Id, request) != null)
                    {
                        string value = GetPublishingImage(param.Id, request, prefix);

                        ItemField item = itemFields.FirstOrDefault(x => x.Id == param.Id);
                        if (item != null)
                        {
                            item.Value = value;
                        }
                        else
                        {
                            var newField = new ItemField(param.Id, value)
                            {
                                Type = typeof(PublishingImage)
                            };

                            itemFields.Add(newField);
                        }
                    }
                }
                else if (CoreUtility.IsUrlSelector(param.Type))
                {
                    MappingFieldUrlValue value = new MappingFieldUrlValue();
                    // GetValue never returns an empty string, so val is either a non-empty posted
                    // value or "".
                    string val = GetValue(prefix + param.Id, request) != null ? GetValue(prefix + param.Id, request) : "";
                    // With no posted URL, the field is still set, to an empty
                    // MappingFieldUrlValue, which clears the stored link.
                    if (!string.IsNullOrEmpty(val))
                    {
                        bool found = false;
                        //validate url
                        foreach (string protocol in CoreUtility.AcceptableProtocols)
                        {
                            if (val.ToLower().StartsWith(protocol))
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!found) val = "http://" + val;

                        // The link description comes from the companion "_title" key and defaults
                        // to "".
                        string desc = GetValue(prefix + param.Id + "_title", request) != null ? GetValue(prefix + param.Id + "_title", request) : "";
                        value.Description = desc;
                        value.Url = val;
                    }


                    ItemField item = itemFields.FirstOrDefault(x => x.Id == param.Id);
                    if (item != null)
                    {
                        item.Value = value;
                    }
                    else
                    {
                        var newField = new ItemField(param.Id, value)
                        {
                            Type = typeof(UrlSelector)
                        };

                        itemFields.Add(newField);
                    }
                }
                else if (CoreUtility.IsTaxonomyType(param.Type))
                {
                    if (!string.IsNullOrWhiteSpace(param.Id) && GetValue(prefix + param.Id, request) != null)
                    {
                        var taxNodes = new SelectedTaxonomyNodes();
                        try
                        {
                            // The posted value is expected to be JSON for SelectedTaxonomyNodes.
                            // On a parse failure, the warning is logged and the empty instance
                            // created above is stored instead.
                            taxNodes = JsonConvert.DeserializeObject<SelectedTaxonomyNodes>(GetValue(prefix + param.Id, request));
                        }
                        catch
                        {
                            Log.Warning("Deserialization of '" + GetValue(prefix + param.Id, request) + "' failed.");
                        }

                        ItemField item = itemFields.FirstOrDefault(x => x.Id == param.Id);
                        if (item != null)
                        {
                            item.Value = taxNodes;
                        }

                        else
                        {
                            var itemField = new ItemField(param.Id, taxNodes) { Type = param.Type };
                            itemFields.Add(itemField);
                        }
                    }
                }
                else if (CoreUtility.IsLookup(param.Type))
                {
                    if (!string.IsNullOrWhiteSpace(param.Id) && GetValue(prefix + param.Id, request) != null)
                    {
                        string value = GetValue(prefix + param.Id, request);
                        // The literal text "null", in any letter case, is stored as an empty
                        // lookup value.
                        if (value == null || value.Equals("null", StringComparison.InvariantCultureIgnoreCase))
                            value = "";
                        ItemField item = itemFields.FirstOrDefault(x => x.Id == param.Id);
                        if (item != null)
                        {
                            item.Value = value;
                        }
                        else
                        {
                            itemFields.Add(new ItemField(param.Id, value));
                        }
                    }
                    else
                    {
                        ItemField item = itemFields.FirstOrDefault(x => x.Id == param.Id);
                        // An absent lookup value drops the field from the list. If no such field
                        // exists, List.Remove(null) simply returns false.
                        itemFields.Remove(item);
                    }
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(param.Id) && GetValue(prefix + param.Id, request) != null)
                    {
                        ItemField item = itemFields.FirstOrDefault(x => x.Id == param.Id);
                        if (item != null)
                        {
                            if (CoreUtility.IsRichText(param.Type))
                            {
                                var value = GetValue(prefix + param.Id, request);
                                // For rich text, the "_rte_spSave" companion value wins over the
                                // plain value when posted. This applies only when the field
                                // already exists; a newly added field always takes the plain
                                // value.
                                if (GetValue(prefix + param.Id + "_rte_spSave", request) != null)
                                {
                                    value = GetValue(prefix + param.Id + "_rte_spSave", request);
                                }
                                item.Value = value;
                            }
                            else
                            {
                                item.Value = GetValue(prefix + param.Id, request);
                            }
                        }
                        else
                        {
                            itemFields.Add(new ItemField(param.Id, GetValue(prefix + param.Id, request)));
                        }

                    }
                    else
                    {
                        ItemField item = itemFields.FirstOrDefault(x => x.Id == param.Id);
                        // Plain fields not posted are removed, so Update sends only the fields
                        // present in the form for these types.
                        itemFields.Remove(item);
                    }
                }
            }
            if (recurrenceRequest)
            {
                // RecurrenceData is read without the prefix and may be null, in which case null is
                // stored.
                object recData = GetValue("RecurrenceData", request);
                ItemField field = itemFields.FirstOrDefault(x => x.Id == "RecurrenceData");

                if (field != null)
                {
                    field.Value = recData;
                }
                else
                {
                    // Uses the three-argument ItemField constructor, passing "RecurrenceData"
                    // twice, unlike the two-argument form used elsewhere in this method.
                    itemFields.Add(new ItemField("RecurrenceData", "RecurrenceData", recData));
                }
            }
        }

        /// <summary>
        /// checks the form information slightly different than form information from a page request.
        /// </summary>
        /// <param name="needle"></param>
        /// <param name="hay"></param>
        /// <returns></returns>
        private static string GetValue(string needle, Dictionary<string, string> hay)
        {
            string rtnval = null;
            if (hay.ContainsKey(needle))
            {
                if (!string.IsNullOrEmpty(hay[needle]))
                {
                    return hay[needle];
                }
            }
            return rtnval;
        }

        /// <summary>
        /// Combines the date key with optional "_hour", "_minute" and "_ampm" keys into one string,
        /// parses it with the current culture and shifts it by two offsets. Returns null for blank
        /// input, the literal "Invalid Date" or an unparsable result.
        /// </summary>
        private static object GetDateTime(string id, Dictionary<string, string> request, string prefix, int browserTimeOffsetMinutes = 0)
        {
            if (GetValue(prefix + id, request) != null && GetValue(prefix + id, request).Trim().Length > 0 && GetValue(prefix + id, request).Trim() != "Invalid Date")
            {
                string date = GetValue(prefix + id, request).Trim();
                if (GetValue(prefix + id + "_hour", request) != null)
                {
                    // For example, hour "9", minute "05" and ampm "PM" append " 9:05 PM" to the
                    // date text. When the "_hour" key is absent, " 12:00 AM" is appended instead,
                    // so the time is midnight.
                    date = date + " " + GetValue(prefix + id + "_hour", request) + ":" + GetValue(prefix + id + "_minute", request) + " " + GetValue(prefix + id + "_ampm", request);
                }
                else
                {
                    date = date + " 12:00 AM";
                }

                DateTime parsedDate;
                if (!DateTime.TryParse(date, out parsedDate))
                {
                    return null;
                }

                // The server offset is taken for the date being parsed, so it follows the
                // daylight saving rule that applies on that date.
                int currentOffSetMinutes = Convert.ToInt32(TimeZone.CurrentTimeZone.GetUtcOffset(parsedDate).TotalMinutes);
                // Both offsets are simply added. For example, a browser offset of -60 and a server
                // offset of +120 move the parsed time forward by 60 minutes.
                parsedDate = parsedDate.AddMinutes(browserTimeOffsetMinutes + currentOffSetMinutes);

                return parsedDate;
            }
            else return null;
        }

        private static string GetPublishingUrlSelector(string id, Dictionary<string, string> request, string prefix)
        {
            string linkUrl = GetValue(prefix + id, request) ?? "";
            if (!string.IsNullOrEmpty(linkUrl))
            {
                //validate url
                bool found = CoreUtility.AcceptableProtocols.Any(protocol => linkUrl.ToLower().StartsWith(protocol));
                if (!found) linkUrl = "http://" + linkUrl;
            }

            string linkText = GetValue(prefix + id + "_title", request) ?? "";
            string linkTargetBlank = GetValue(prefix + id + "_target", request) ?? "";

            // An empty URL still yields an anchor, with an empty href, because only the publishing
            // image helper returns "" for a blank source.
            string output = string.Format(
                "<a href=\"{0}\" {1}>{2}</a>",
                WebUtility.HtmlEncode(linkUrl),
                linkTargetBlank.Trim().Length > 0 ? "target=\"_blank\"" : "",
                WebUtility.HtmlEncode(linkText));

            return output;
        }

        /// <summary>
        /// Builds an img tag from the source value and companion keys prefixed "alt-", "width-",
        /// "height-", "hmargin-", "vmargin-" and "align-" before the field name. Width, height and
        /// align are HTML-encoded, and each attribute is emitted only when its value is non-empty.
        /// </summary>
        private static string GetPublishingImage(string id, Dictionary<string, string> request, string prefix)
        {
            string startmargindef = "margin: {0}px {1}px;";
            string alignmentdef = "ALIGN=\"{0}\"";
            string fldname = prefix.Length > 0 ? (prefix + id) : id;
            string src = GetValue(fldname, request);
            string alt = GetValue("alt-" + fldname, request);
            string width = GetValue("width-" + fldname, request) ?? "";
            string height = GetValue("height-" + fldname, request) ?? "";
            string hmargin = GetValue("hmargin-" + fldname, request) ?? "";
            string vmargin = GetValue("vmargin-" + fldname, request) ?? "";
            string align = GetValue("align-" + fldname, request) ?? "";
            string margins = "";
            string aligns = "";
            if (hmargin.Trim().Length > 0 || vmargin.Trim().Length > 0)
            {
                // A missing side defaults to 0. For example, hmargin "5" with no vmargin gives
                // "margin: 0px 5px;", which is then HTML-encoded into the style attribute.
                margins = string.Format(startmargindef, (vmargin.Trim().Length > 0 ? vmargin : "0"), (hmargin.Trim().Length > 0 ? hmargin : "0"));
            }
            if (align.Trim().Length > 0)
            {
                aligns = string.Format(alignmentdef, WebUtility.HtmlEncode(align));
            }
            string strwidth = width.Length > 0 ? ("width=\"" + WebUtility.HtmlEncode(width) + "\"") : "";
            string strheight = height.Length > 0 ? ("height=\"" + WebUtility.HtmlEncode(height) + "\"") : "";

            string output = string.Format("<img alt=\"{0}\" src=\"{1}\" {4} {5} style=\"BORDER: 0px solid; {2}\" {3}>", WebUtility.HtmlEncode(alt), WebUtility.HtmlEncode(src), WebUtility.HtmlEncode(margins), aligns, strwidth, strheight);

            // IF VALUE IS EMPTY, RETURN EMPTY STRING, NOT AN EMPTY IMG TAG
            return src.Trim().Length > 0 ? output : "";
        }

        /// <summary>
        /// Reports true only when the app's first workflow subscription starts manually and not on
        /// item add or update. Returns false for no subscriptions, a non-numeric item id, or any
        /// exception, such as an appId that is not a GUID. The item id only gates the check and is
        /// not passed to the workflow service.
        /// </summary>
        private bool HasWorkflow(string appId, string itemId)
        {
            try
            {
                int itemid;
                if (int.TryParse(itemId, out itemid))
                {
                    // Ids that parse to a negative number throw here; the catch below logs
                    // the error and the method reports false.
                    if (itemid < 0) throw new Exception(string.Format("Invalid workflow ItemId to start workflow; ItemId:{0}", itemid));
                    Guid id = new Guid(appId);
                    // Only workflows[0] is examined below, so further subscriptions never affect
                    // the result.
                    List<WorkflowSubscriptionResponse> workflows = ObjectFactory.Get<IWorkflowService>().GetWorkflowSubscriptions(id, "");
                    if (!(workflows.Count > 0)) return false;
                    WorkflowSubscriptionResponse subscription = workflows[0];
                    if (subscription.WorkflowStartManual && !subscription.WorkflowStartOnItemAdded && !subscription.WorkflowStartOnItemUpdated)
                    {
                        //workflow = required
                        return true;
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);

            }
            return false;

        }

    }
}
