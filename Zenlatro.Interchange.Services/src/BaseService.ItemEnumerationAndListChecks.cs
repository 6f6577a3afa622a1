/*
 * Turns SharePoint list items, or rows already read as dictionaries, into the service's Item
 * objects, and holds small lookup helpers used elsewhere in BaseService. The ListItem overload
 * copies fixed identity columns and maps the file system object type. It then walks the requested
 * field names and turns each client value into a portable form: lookups, people and managed
 * metadata become JSON strings, string arrays become semicolon-joined text, URLs become mapping
 * objects and dates become UTC. When spFields is given, it is searched by internal name for each
 * field, and its lookup fields may be loaded further through ctx. The other helpers test names
 * against configured setting lists, filter properties, resolve list cache keys and clear cached
 * search results for a list.
 */
using Zenlatro.Common;
using static Zenlatro.Common.AppManager;
using Zenlatro.Common.Utilities;
using Zenlatro.Infrastructure.SharePoint;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Entities.Types;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using static Zenlatro.Logging.TraceEvents;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Publishing;
using Microsoft.SharePoint.Client.Taxonomy;
using Microsoft.SharePoint.Client.UserProfiles;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Zenlatro.Interchange.Services
{
    public abstract partial class BaseService : ContextHelper, IBaseService, IInterchangeConnection
    {
        /// <summary>
        /// Builds one Item from currentItem and appends it to result. Names in selectFields that
        /// are missing from FieldValues or hold null are skipped, so Fields can be shorter than
        /// selectFields. Passing false for checkAllowMultipleValues skips every metadata lookup,
        /// including the AllowMultipleValues query and the term set ids, so no extra server round
        /// trips happen.
        /// </summary>
        protected void EnumerateItems(ListItem currentItem, App app, List<Item> result, List<string> selectFields, Uri spSiteUri, FieldCollection spFields, ClientContext ctx, bool checkAllowMultipleValues = true)
        {
            Item newItem = new Item();
            if (currentItem.FieldValues.ContainsKey("ID"))
            {
                // Direct unboxing needs ID to be stored as an int, whereas the other identity
                // columns go through Convert and accept any convertible value.
                newItem.Id = (int)currentItem["ID"];
            }
            if (currentItem.FieldValues.ContainsKey("AkId"))
            {
                newItem.AkId = Convert.ToInt32(currentItem["AkId"]);
            }
            if (currentItem.FieldValues.ContainsKey("AkLanguageId"))
            {
                newItem.AkLanguageId = Convert.ToInt32(currentItem["AkLanguageId"]);
            }
            if (currentItem.FieldValues.ContainsKey("AkLanguageCode"))
            {
                newItem.AkLanguageCode = Convert.ToString(currentItem["AkLanguageCode"]);
            }
            if (currentItem.FieldValues.ContainsKey("WorkflowItemId"))
            {
                newItem.WorkflowItemId = Convert.ToInt32(currentItem["WorkflowItemId"]);
            }
            if (currentItem.FieldValues.ContainsKey("Title"))
            {
                newItem.Title = Convert.ToString(currentItem["Title"]);
                Log.Debug(
                    $"BaseService.EnumerateItems - Enumerating Item[{currentItem.Id}], Title = {newItem.Title}"
                );
            }
            if (currentItem.FieldValues.ContainsKey("UniqueId"))
            {
                newItem.UniqueId = Convert.ToString(currentItem["UniqueId"]);
            }
            // The owning app is attached before the fields are read, so every Item returned from
            // here carries its source app.
            newItem.ParentApp = app;

            // Any object type outside File, Folder and Web, including Invalid, maps to
            // ItemType.INVALID.
            switch (currentItem.FileSystemObjectType)
            {
                case FileSystemObjectType.File:
                    newItem.Type = ItemType.FILE;
                    break;
                case FileSystemObjectType.Folder:
                    newItem.Type = ItemType.FOLDER;
                    break;
                case FileSystemObjectType.Web:
                    newItem.Type = ItemType.WEB;
                    break;
                case FileSystemObjectType.Invalid:
                default:
                    newItem.Type = ItemType.INVALID;
                    break;
            }
            var itemFields = new List<ItemField>();

            foreach (var field in selectFields)
            {
                Log.Debug(
                    $"BaseService.EnumerateItems - Enumerating Item[{currentItem.Id}], Field = {field}"
                );
                // fieldValue stays null only when a lookup value fails its cast, and the ItemField
                // is still added with that null.
                object fieldValue = null;
                // The indexer is read only after ContainsKey succeeds, because indexing a field
                // that was not loaded into FieldValues would not return a usable value.
                if (!currentItem.FieldValues.ContainsKey(field) || currentItem[field] == null)
                {
                    continue;
                }

                // A single lookup is wrapped in a one-element array, so single-value and
                // multi-value lookups both serialize as an array of id/value pairs.
                if (currentItem[field].GetType() == typeof(FieldLookupValue[]) ||
                    currentItem[field].GetType() == typeof(FieldLookupValue))
                {
                    FieldLookupValue[] lookupValues;
                    if (currentItem[field].GetType() == typeof(FieldLookupValue))
                    {
                        var lookup = currentItem[field] as FieldLookupValue;
                        lookupValues = new FieldLookupValue[] { lookup };
                    }
                    else
                        lookupValues = currentItem[field] as FieldLookupValue[];

                    if (lookupValues != null)
                    {
                        var lookupValuePairs = new LookupValuePair[lookupValues.Length];
                        for (var loop = 0; loop < lookupValues.Length; loop++)
                        {
                            var temp = new LookupValuePair
                            {
                                LookupId = lookupValues[loop].LookupId,
                                LookupValue = lookupValues[loop].LookupValue
                            };
                            lookupValuePairs[loop] = temp;
                        }
                        var lookupValueField = new LookupValueField { LookupValues = lookupValuePairs };

                        // AllowMultipleValues is only filled from field metadata; without
                        // spFields, or with checkAllowMultipleValues false, it keeps its default
                        // in the JSON.
                        if (spFields != null && checkAllowMultipleValues)
                        {
                            // Get the chose field's metadata
                            var chosenField = spFields.FirstOrDefault(s => s.InternalName == field);
                            FieldLookup chosenLookupField = chosenField as FieldLookup;

                            // allow multiple values
                            if (!chosenLookupField.IsObjectPropertyInstantiated("AllowMultipleValues"))
                            {
                                // The property is fetched only when not yet loaded. Because the
                                // FieldLookup comes from the shared spFields collection, one query
                                // per lookup field is enough, and later items reuse the loaded
                                // value.
                                ctx.Load(chosenLookupField, l => l.AllowMultipleValues);
                                ctx.ExecuteQuery("BaseService.EnumerateItems");
                            }
                            lookupValueField.AllowMultipleValues = chosenLookupField.AllowMultipleValues;
                        }
                        fieldValue = JsonConvert.SerializeObject(lookupValueField);
                    }
                }
                else if (currentItem[field].GetType() == typeof(string[]))
                {
                    var values = currentItem[field] as String[];
                    if (values != null)
                    {
                        // Each entry gets a trailing ';' and the last separator is then removed,
                        // so ["a","b"] becomes "a;b;" and then "a;b", and an empty array gives an
                        // empty string.
                        var sb = new StringBuilder();
                        foreach (var tmp in values)
                        {
                            sb.Append(tmp);
                            sb.Append(';');
                        }
                        if (sb.Length > 1)
                        {
                            sb.Remove(sb.Length - 1, 1);
                        }

                        fieldValue = sb.ToString();
                    }
                }
                else if (currentItem[field].GetType() == typeof(FieldUserValue))
                {
                    // Handle Person Field
                    var fieldUserValue = new Zenlatro.Interchange.Core.Entities.MappingFieldUserValue();
                    // A single person is still wrapped in a one-element array, so single-person
                    // and multi-person fields produce the same JSON shape, with LookupId written
                    // as a string.
                    var values = new MappingFieldUserValue[1];
                    var personObj = currentItem[field] as FieldUserValue;
                    fieldUserValue.LookupId = personObj.LookupId.ToString();
                    fieldUserValue.LookupValue = personObj.LookupValue;
                    values[0] = fieldUserValue;
                    fieldValue = JsonConvert.SerializeObject(values);
                }
                else if (currentItem[field].GetType() == typeof(FieldUserValue[]))
                {
                    // Handle MultiPerson Field
                    var userValues = (FieldUserValue[])currentItem[field];
                    // Values are written in the order SharePoint returned the users; an empty user
                    // array serializes to an empty JSON array.
                    var values = new MappingFieldUserValue[userValues.Length];
                    for (var loop = 0; loop < userValues.Length; loop++)
                    {
                        var fieldUserValue = new Zenlatro.Interchange.Core.Entities.MappingFieldUserValue();
                        var personObj = userValues[loop];
                        fieldUserValue.LookupId = personObj.LookupId.ToString();
                        fieldUserValue.LookupValue = personObj.LookupValue;
                        values[loop] = fieldUserValue;
                    }
                    fieldValue = JsonConvert.SerializeObject(values);
                }
                else if (currentItem[field].GetType() == typeof(TaxonomyFieldValue))
                {
                    // Handle Managed Metadata Field
                    var isMultiLingual = ViewHelperUtility.IsMultiLingualActive();

                    // SspId and TermSetId stay empty strings unless multilingual mode is active,
                    // spFields is given and checkAllowMultipleValues is true.
                    string chosenGuid = string.Empty;
                    string chosenSiteId = string.Empty;
                    if (isMultiLingual && spFields != null && checkAllowMultipleValues)
                    {
                        // Get the chose field's metadata
                        var chosenField = spFields.FirstOrDefault(s => s.InternalName == field);
                        // Item1 of the tuple is the SspId and Item2 is the TermSetId, matching the
                        // order GetSchemaXMLValues returns them in.
                        Tuple<string, string> chosenTermProperties = GetSchemaXMLValues(chosenField);
                        chosenSiteId = chosenTermProperties.Item1;
                        chosenGuid = chosenTermProperties.Item2;
                    }
                    var taxonomyFieldValue = (TaxonomyFieldValue)currentItem[field];
                    var label = taxonomyFieldValue.Label;
                    SelectedTaxonomyNode selectedTaxonomyNode = new SelectedTaxonomyNode
                    {
                        Label = label,
                        TermGuid = taxonomyFieldValue.TermGuid,
                        WssId = taxonomyFieldValue.WssId,
                        SspId = chosenSiteId,
                        TermSetId = chosenGuid
                    };
                    SelectedTaxonomyNodes selectedTaxonomyNodes = new SelectedTaxonomyNodes();
                    selectedTaxonomyNodes.SelectedNodes.Add(selectedTaxonomyNode);
                    fieldValue = JsonConvert.SerializeObject(selectedTaxonomyNodes);
                }
                else if (currentItem[field].GetType() == typeof(TaxonomyFieldValueCollection))
                {
                    // Handle Multiple Managed Metadata Field
                    var isMultiLingual = ViewHelperUtility.IsMultiLingualActive();

                    string chosenGuid = string.Empty;
                    string chosenSiteId = string.Empty;
                    if (isMultiLingual && spFields != null && checkAllowMultipleValues)
                    {
                        // Get the chose field's metadata
                        var chosenField = spFields.FirstOrDefault(s => s.InternalName == field);
                        Tuple<string, string> chosenTermProperties = GetSchemaXMLValues(chosenField);
                        chosenSiteId = chosenTermProperties.Item1;
                        chosenGuid = chosenTermProperties.Item2;
                    }
                    // Starting from an empty string means an empty term collection is stored as ""
                    // rather than as JSON with an empty node list.
                    fieldValue = string.Empty;
                    var taxonomyFieldValue = (TaxonomyFieldValueCollection)currentItem[field];
                    SelectedTaxonomyNodes selectedTaxonomyNodes = new SelectedTaxonomyNodes();
                    foreach (TaxonomyFieldValue taxonomyFieldValueTemp in taxonomyFieldValue)
                    {
                        var label = taxonomyFieldValueTemp.Label;
                        SelectedTaxonomyNode selectedTaxonomyNode = new SelectedTaxonomyNode
                        {
                            Label = label,
                            TermGuid = taxonomyFieldValueTemp.TermGuid,
                            WssId = taxonomyFieldValueTemp.WssId,
                            SspId = chosenSiteId,
                            TermSetId = chosenGuid
                        };
                        selectedTaxonomyNodes.SelectedNodes.Add(selectedTaxonomyNode);
                    }
                    if (selectedTaxonomyNodes.SelectedNodes.Count > 0)
                    {
                        fieldValue = JsonConvert.SerializeObject(selectedTaxonomyNodes);
                    }
                }
                else if (currentItem[field].GetType() == typeof(FieldUrlValue))
                {
                    // Handle URL Field
                    var fieldUrlValue = (FieldUrlValue)currentItem[field];
                    // The URL is stored as a MappingFieldUrlValue object, not as a JSON string,
                    // unlike lookups, people and taxonomy values.
                    var urlValue = new MappingFieldUrlValue { Description = fieldUrlValue.Description, Url = fieldUrlValue.Url };
                    fieldValue = urlValue;
                }
                else if (currentItem[field].GetType() == typeof(FieldDateTime) || 
                    currentItem[field].GetType() == typeof(Zenlatro.Interchange.Core.Entities.Types.DateTime) ||
                    currentItem[field].GetType() == typeof(System.DateTime))
                {
                    // Handle tz conversion if needed
                    System.TimeZone localZone = System.TimeZone.CurrentTimeZone;
                    // The value is treated as local time of the machine running this code and
                    // shifted by that zone's offset; a DateTime whose Kind is already Utc is
                    // returned unchanged by TimeZone.ToUniversalTime.
                    fieldValue = localZone.ToUniversalTime((System.DateTime)currentItem[field]);
                }
                else
                {
                    fieldValue = currentItem[field];
                }

                // SchemaXml is attached only when spFields holds a field with this internal name.
                // Type records the runtime type of the raw SharePoint value, not of the converted
                // fieldValue.
                var itemField = spFields?.FirstOrDefault(s => s.InternalName == field);

                itemFields.Add(new ItemField(field, fieldValue) { Type = currentItem[field].GetType(), SchemaXml = itemField?.SchemaXml });
            }
            // When EncodedAbsUrl was requested but not produced from the item's own values, it is
            // built from FileRef. Only the scheme and host of spSiteUri are used, so FileRef must
            // supply the full server-relative path, and any port in spSiteUri is dropped.
            if (selectFields.Contains("EncodedAbsUrl"))
            {
                if (currentItem.FieldValues.ContainsKey("FileRef") && itemFields.FindAll(x => x.Id == "EncodedAbsUrl").Count == 0)
                {
                    var urlPath = $"{spSiteUri.Scheme}://{spSiteUri.Host}{currentItem["FileRef"]}";
                    itemFields.Add(new ItemField("EncodedAbsUrl", urlPath) { Type = typeof(string) });
                }
            }

            // Fields is assigned only after the EncodedAbsUrl step, so the fallback URL is part of
            // the stored list.
            newItem.Fields = itemFields;
            result.Add(newItem);
            Log.Debug(
                $"BaseService.EnumerateItems - Added Item[{currentItem.Id}] to Result"
            );
        }

        /// <summary>
        /// Returns (SspId, TermSetId) from a taxonomy field's SchemaXml. Both are empty when the
        /// field is null, the schema is blank, parsing fails or the type is not TaxonomyFieldType
        /// or TaxonomyFieldTypeMulti. Failures are logged, not thrown.
        /// </summary>
        private Tuple<string, string> GetSchemaXMLValues(Field thisField)
        {
            string TermSetId = string.Empty;
            string sspId = string.Empty;
            XElement xElement = null;
            if (thisField != null && thisField.SchemaXml.Trim().Length > 0)
            {
                try
                {
                    xElement = XElement.Parse(thisField.SchemaXml);
                }
                catch (Exception)
                {
                    Log.Warning("AuthorController.Snippet: Field Manage SchemaXml failed to parse.");
                }
            }
            if (xElement != null)
            {
                // Verify the field is Managed Metadata type, if so, get the SSP Id and TermHierarchyId
                if (xElement.Attribute("Type") != null &&
                    (xElement.Attribute("Type").Value.Equals("TaxonomyFieldType") ||
                    xElement.Attribute("Type").Value.Equals("TaxonomyFieldTypeMulti")))
                {
                    try
                    {
                        // TermSetId is read first, so if reading SspId throws, the returned tuple
                        // keeps the TermSetId already found with an empty SspId.
                        TermSetId = CommonUtility.GetSchemaXmlPropertyValue(xElement, "TermSetId");
                        sspId = CommonUtility.GetSchemaXmlPropertyValue(xElement, "SspId");
                    }
                    catch (Exception)
                    {
                        Log.Error("AuthorController.Snippet: Field Managed SchemaXml missing required property.");
                    }
                }
            }
            return Tuple.Create(sspId, TermSetId);
        }

        /// <summary>
        /// Builds Items from rows that are already plain dictionaries, copying selected values as
        /// they are with no type conversion. Each row has its own try block, so a row that fails,
        /// for example on the direct int unboxing of WorkflowItemId, is logged and skipped while
        /// the remaining rows are still processed.
        /// </summary>
        protected void EnumerateItems(IEnumerable<IDictionary<string, object>> rows, List<Item> result, List<string> selectFields)
        {
            foreach (var row in rows)
            {
                try
                {
                    //process row
                    var newItem = new Item();
                    if (row.ContainsKey("ID"))
                    {
                        newItem.Id = Convert.ToInt32(row["ID"]);
                    }
                    if (row.ContainsKey("WorkflowItemId"))
                    {
                        newItem.WorkflowItemId = (int)row["WorkflowItemId"];
                    }
                    if (row.ContainsKey("UniqueId"))
                    {
                        newItem.UniqueId = Convert.ToString(row["UniqueId"]);
                    }
                    if (row.ContainsKey("Title"))
                    {
                        newItem.Title = Convert.ToString(row["Title"]);
                    }

                    // An Id of 0, whether the ID column was missing or held zero, falls back to
                    // TryParseIdFromPath on the same row.
                    newItem.Id = newItem.Id == 0 ? TryParseIdFromPath(row) : newItem.Id;

                    var itemFields = new List<ItemField>();
                    foreach (var field in selectFields)
                    {
                        if (row.ContainsKey(field))
                        {
                            if (field == "ID")
                            {
                                // The ID field carries the resolved newItem.Id rather than the raw
                                // row value, so it matches the Item's Id after any fallback from
                                // the path.
                                itemFields.Add(new ItemField(field, newItem.Id));
                            }
                            else
                            {
                                itemFields.Add(new ItemField(field, row[field]));
                            }
                        }
                    }
                    newItem.Fields = itemFields;
                    result.Add(newItem);
                }
                catch (Exception ex)
                {
                    Log.Error(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Reads only values already present in FieldValues; an absent field gives null because
        /// TryGetValue sets its out value to the default.
        /// </summary>
        protected object ReadFieldValueFromListItem(ListItem item, string fieldName)
        {
            object returnValue;
            item.FieldValues.TryGetValue(fieldName, out returnValue);
            return returnValue;
        }

        /// <summary>
        /// This and the next two checks match names against configured AppSettings lists, ignoring
        /// case under ordinal comparison, so "Pages" and "pages" give the same answer.
        /// </summary>
        protected bool CheckIfRootSiteObject(string listName)
        {
            return AppSettings.RootSiteObjects.Contains(listName, StringComparer.OrdinalIgnoreCase);
        }

        protected bool CheckIfDeliverySiteList(string listName)
        {
            return AppSettings.DeliverySiteLists.Contains(listName, StringComparer.OrdinalIgnoreCase);
        }

        protected bool CheckIfGlobalTermObject(string termSetName)
        {
            return AppSettings.GlobalTermObjects.Contains(termSetName, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Get site Guid as a string
        /// </summary>
        protected string FormattedSiteId(Web w)
        {
            // Uses Guid.ToString() with the default format, which is lowercase hex with hyphens
            // and no braces.
            return w.Id.ToString();
        }

        /// <summary>
        /// A property counts as valid only if it is not hidden, its type display name is not
        /// "Computed" and its internal name is not among the configured invalid field ids.
        /// </summary>
        protected bool ValidField(SPPropertyInfo field)
        {
            return !field.Hidden
                          && field.TypeDisplayName != "Computed"
                          && !AppSettings.InvalidFieldIds.Contains(field.InternalName);
        }

        /// <summary>
        /// A name that parses as a GUID is normalized to the lowercase hyphenated form, so braced
        /// or uppercase inputs map to one key. Otherwise the item configuration found for that
        /// location supplies its Id, and the name itself is used when no configuration matches.
        /// </summary>
        protected string GetListIdCacheKey(string listName)
        {
            Guid listGuid;
            if (Guid.TryParse(listName, out listGuid))
            {
                return listGuid.ToString();
            }

            var appConfiguration = AppServiceInstance.GetItemConfigurationByLocation(listName);
            return appConfiguration != null ? appConfiguration.Id : listName;
        }

        /// <summary>
        /// Clear the cache keys of the given list
        /// </summary>
        protected void ClearCacheKeysFor(string listName)
        {
            // The two keys are equal when the list name did not resolve to a separate id. In that
            // case a cached GetListResponse for the name is checked, and its Id supplies the
            // id-based key when one is cached.
            var cacheKey = SearchCachingKeys.GetWithSiteIdNoHash(listName);
            var listGuidCacheKey = SearchCachingKeys.GetWithSiteIdNoHash(GetListIdCacheKey(listName));
            if (cacheKey == listGuidCacheKey)
            {
                var appCacheKey = AppCachingKeys.GetWithSiteId("GetListResponse", GetListIdCacheKey(listName));
                var appConfiguration = AppManager.Caching.Get<ListResponse>(appCacheKey, false);
                // Guid exists in cache so use the GUID value.
                if (appConfiguration != null) listGuidCacheKey = SearchCachingKeys.GetWithSiteIdNoHash(appConfiguration.Id);
            }
            // This key is built with a null list name, so removing it clears the shared cached
            // result for GetList(CamlQueryCriteria) whichever list is being cleared.
            var camlCacheKey = SearchCachingKeys.GetWithSiteIdNoHash(null, "GetList(CamlQueryCriteria)");

            // All three keys are removed in one call; a key that was never cached is simply part
            // of the removal request.
            AppManager.Caching.RemoveAll(new[] { cacheKey, listGuidCacheKey, camlCacheKey });

        }
    }
}
