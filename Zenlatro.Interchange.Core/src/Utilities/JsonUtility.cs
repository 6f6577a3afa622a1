/*
 * Builds Newtonsoft JSON trees, wrapped in a "d" object with "results" arrays, for an item's
 * fields, for a template's field definitions and for search or query results. For item JSON, each
 * item field is matched to the template field with the same Id, and the template's settings
 * (hidden state, choices, limits, description, hint) override or supply what the item lacks. Field
 * values pass through GetFieldJson, which turns user lookups into id/title arrays, URL values into
 * JSON text and DateTime values into time-zone-adjusted strings. Every field object also reads the
 * language direction from AppManager.Cookie, and date conversion resolves IUserService through
 * ObjectFactory, so both must be available when these methods run.
 */
#region references

using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Zenlatro.Common;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Item;
using Newtonsoft.Json.Linq;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;

#endregion

namespace Zenlatro.Interchange.Core.Utilities
{
    /// <summary>
    ///     Provides utility functions for JSON object creation using Interchange
    /// </summary>
    public static class JsonUtility
    {
        #region Methods

        /// <summary>
        ///     Returns JSON for a specific item based on its linked template
        /// </summary>
        /// <param name="item">The item in question</param>
        /// <param name="template">The template in question</param>
        /// <param name="label">The flag to strip for label use</param>
        /// <param name="includeHidden">The flag to include hidden fields</param>
        /// <param name="direction"></param>
        /// <returns></returns>
        public static object GetJson(Entities.Item.Item item, TemplateItem template, bool label, bool includeHidden = true, string direction = "")
        {
            // Separate declaration:
            var isAllDay = CoreUtility.AllDayEvent(item);

            // Create JSON object
            var js = new JObject(new JProperty("d", new JObject(
                new JProperty("results", new JArray(
                        // Content type data filtered to include non-hidden columns
                        item.Fields.Where(f => !f.IsHidden || GetFieldIsHidden(f, template) == includeHidden)
                            .Select(field => new JObject(
                        //The Item's id
                        new JProperty("ListItemId", item.Id.ToString()),
                        new JProperty("__metadata", new JObject(
                            new JProperty("id", field.Id),
                            new JProperty("name", field.Name),
                            new JProperty("type", label || field.Type == null ? "label" : field.Type.ToString())
                            )),
                        new JProperty("Title", field.Name),
                        new JProperty("Value", GetFieldJson(field, isAllDay)),
                        new JProperty("Validation", field.Validation),
                        new JProperty("Choices", GetTemplateChoiceJson(field, template)),
                        new JProperty("required", field.IsRequired ? "true" : "false"),
                        new JProperty("AllowMultiple", field.AllowMulti ? "true" : "false"),
                        new JProperty("AllowFillIn", field.AllowFillIn ? "true" : "false"),
                        new JProperty("MaxLength", GetFieldMaxLength(field, template)),
                        new JProperty("RichTextMode", GetFieldRichTextMode(field, template)),
                        new JProperty("Minimum", GetFieldMinimum(field, template)),
                        new JProperty("Maximum", GetFieldMaximum(field, template)),
                        new JProperty("Percentage", GetFieldPercentage(field, template)),
                        new JProperty("Decimals", GetFieldDecimals(field, template)),
                        new JProperty("LCID", GetFieldLcid(field, template)),
                        new JProperty("Description", GetFieldDescription(field, template)),
                        new JProperty("Hint", GetFieldHint(field, template)),
                        new JProperty("IsMetaDataField", field.IsMetaDataField),
                        new JProperty("IsAutoTranslate", field.IsAutoTranslate),
                        new JProperty("IsHidden", GetFieldIsHidden(field, template)),
                        new JProperty("CalculatedFormula", GetFieldCalculated(field, template) == null ? null : GetFieldCalculated(field, template)),
                        new JProperty("Direction", GetFieldDirection()),
                        new JProperty("UserSelectionMode", !string.IsNullOrEmpty(field.SchemaXml) ? CoreUtility.GetFieldValue(field.SchemaXml, "UserSelectionMode") : ""),
                        new JProperty("UserSelectionScope", !string.IsNullOrEmpty(field.SchemaXml) ? CoreUtility.GetFieldValue(field.SchemaXml, "UserSelectionScope") : "")
                        )))))));

            // The filter keeps any field the item does not flag hidden; a flagged field is kept
            // only when its template-resolved hidden state equals includeHidden. For example, with
            // includeHidden true, a hidden item field whose template field is required resolves to
            // not hidden (false != true), so it is dropped. The isAllDay flag is computed once, so
            // every date field of the item is formatted the same way. The label flag forces every
            // metadata type to "label". The JObject is returned typed as object, so callers must
            // cast it.
            return js;
        }

        /// <summary>
        ///     Returns a JSON object for a content type
        /// </summary>
        /// <param name="template">The template with field configurations</param>
        /// <param name="includeHidden">Whether to include hidden fields</param>
        /// <returns></returns>
        public static object GetJson(TemplateItem template, bool includeHidden = true)
        {
            // Create JSON object
            var js = new JObject(new JProperty("d", new JObject(
                new JProperty("results", new JArray(
                        // Content type data filtered to include non-hidden columns
                        template.Fields.Where(f => !f.IsHidden || f.IsHidden == includeHidden)
                            .Select(field => new JObject(
                        new JProperty("__metadata", new JObject(
                            new JProperty("id", string.IsNullOrWhiteSpace(field.Id) ? field.Name : field.Id),
                            new JProperty("name", field.Name),
                            new JProperty("type", field.Type == null ? "Zenlatro.Interchange.Core.Entities.Types.Text" : field.Type.ToString())
                            )),
                        new JProperty("Title", field.Name),
                        new JProperty("Value", field.GetDefaultValue()),
                        new JProperty("Validation", field.Validation),
                        new JProperty("Choices", GetChoiceJson(field.Choices)),
                        new JProperty("required", field.IsRequired ? "true" : "false"),
                        new JProperty("AllowMultiple", field.AllowMulti ? "true" : "false"),
                        new JProperty("AllowFillIn", field.AllowFillIn ? "true" : "false"),
                        new JProperty("MaxLength", field.MaxLength),
                        new JProperty("RichTextMode", field.RichTextMode),
                        new JProperty("Minimum", field.Minimum),
                        new JProperty("Maximum", field.Maximum),
                        new JProperty("Percentage", field.Percentage),
                        new JProperty("Decimals", !string.IsNullOrEmpty(field.SchemaXml) ? CoreUtility.GetFieldValue(field.SchemaXml, "Decimals") : ""),
                        new JProperty("LCID", field.LCID),
                        new JProperty("Description", field.Description?.Trim() ?? ""),
                        new JProperty("Hint", field.Hint?.Trim() ?? ""),
                        new JProperty("IsMetaDataField", field.IsMetaDataField),
                        new JProperty("IsAutoTranslate", field.IsAutoTranslate),
                        new JProperty("IsHidden", !field.IsRequired && field.IsHidden),
                        new JProperty("CalculatedFormula", field.CalculatedFormula == null ? null : field.CalculatedFormula),
                        new JProperty("Direction", GetFieldDirection()),
                        new JProperty("UserSelectionMode", !string.IsNullOrEmpty(field.SchemaXml) ? CoreUtility.GetFieldValue(field.SchemaXml, "UserSelectionMode") : ""),
                        new JProperty("UserSelectionScope", !string.IsNullOrEmpty(field.SchemaXml) ? CoreUtility.GetFieldValue(field.SchemaXml, "UserSelectionScope") : "")
                        )))))));

            // Here hidden fields appear only when includeHidden is true, because the template
            // field's own flag is compared and not a resolved state. A blank Id falls back to
            // Name, and a null Type is written as the Text type's full name. IsHidden is reported
            // false for required fields even if they are flagged hidden. Decimals is read from
            // SchemaXml, unlike the item overload, which uses the template field's Decimals
            // property.
            return js;
        }

        /// <summary>
        /// Turns a lookup's key/value pairs into a "results" array of Title/Id objects, in the
        /// order of lookup.Values.
        /// </summary>
        public static object GetChoiceJson(LookupValue lookup)
        {
            // A null lookup yields null, which becomes a JSON null for the Choices property rather
            // than an empty array.
            if (lookup == null)
                return null;
            // Keys are written as strings through ToString, while values are written as given.
            return new JObject(new JProperty("results", new JArray(lookup.Values.Select(val => new JObject(
                new JProperty("Title", val.Value),
                new JProperty("Id", val.Key.ToString())
                )))));
        }

        /// <summary>
        ///     GetFieldJson Execution
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        public static object GetFieldValueJson(ItemField field)
        {
            // Starts from the field's serialized value; only user lookups are re-rendered, so URL
            // and DateTime values keep their SerializedValue form in search results, unlike in
            // item JSON.
            object rtnJson = field.SerializedValue();
            // The exact-type comparison means subclasses of MappingFieldUserValue are not matched
            // and keep the serialized form.
            if (field.Value != null && (field.Value.GetType() == typeof(MappingFieldUserValue) || field.Value.GetType() == typeof(MappingFieldUserValue[])))
            {
                rtnJson = GetFieldJson(field);
            }
            return rtnJson;
        }

        /// <summary>
        ///     Gets the item JSON
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        public static object GetFieldJson(ItemField field)
        {
            // Passes isAllDay as false, so DateTime values go through time-zone conversion
            // whenever a time zone can be resolved.
            return GetFieldJson(field, false);
        }

        /// <summary>
        ///     Gets the item JSON
        /// </summary>
        /// <param name="field"></param>
        /// <param name="isAllDay"></param>
        /// <returns></returns>
        public static object GetFieldJson(ItemField field, bool isAllDay)
        {
            // This serialized value is returned unchanged when Value is null or its runtime type
            // matches none of the branches below.
            object rtnJson = field.SerializedValue();
            if (field.Value != null)
            {
                // Unify both class types into one array.
                if (field.Value.GetType() == typeof(MappingFieldUserValue) || field.Value.GetType() == typeof(MappingFieldUserValue[]))
                {
                    // 1. Instancing...
                    var mfuArray = new List<MappingFieldUserValue>();
                    // 2.1 If single class add to the first instance IDX
                    if (field.Value.GetType() == typeof(MappingFieldUserValue))
                    {
                        // A single user value becomes a one-element list, so single and multi-user
                        // fields both produce a JSON array.
                        mfuArray.Add((MappingFieldUserValue)field.Value);
                    }
                    // 2.2 Else if multi-Class then add array as a whole
                    else if (field.Value.GetType() == typeof(MappingFieldUserValue[]))
                    {
                        // The elements keep their array order, which the output array preserves.
                        mfuArray.AddRange((MappingFieldUserValue[])field.Value);
                    }

                    // 3. JSON it up... values need to be sequential to IDX
                    var mfuJArray = new JArray();
                    // Each user value becomes an object with lowercase "id" and "title" keys,
                    // unlike the "Title"/"Id" keys used for choices.
                    foreach (var mfu in mfuArray.ToArray())
                    {
                        var mfuJObject = new JObject();
                        var mfuLookupID = new JProperty("id", mfu.LookupId);
                        var mfuLookupValue = new JProperty("title", mfu.LookupValue);
                        mfuJObject.Add(mfuLookupID);
                        mfuJObject.Add(mfuLookupValue);
                        mfuJArray.Add(mfuJObject);
                    }

                    // 4. Place this into the JSON
                    rtnJson = mfuJArray;
                }
                else if (field.Value.GetType() == typeof(MappingFieldUrlValue))
                {
                    // A URL value becomes an object with Description, Url and an always-empty
                    // Target.
                    var interchangeUrl = (MappingFieldUrlValue)field.Value;
                    var madiaJObject = new JObject();
                    var mediaDescription = new JProperty("Description", interchangeUrl.Description);
                    var mediaUrl = new JProperty("Url", interchangeUrl.Url);
                    var mediaTarget = new JProperty("Target", "");
                    madiaJObject.Add(mediaDescription);
                    madiaJObject.Add(mediaUrl);
                    madiaJObject.Add(mediaTarget);
                    // The object is returned as JSON text, which Newtonsoft indents by default,
                    // not as a JObject, so consumers receive a string to parse rather than a
                    // nested object.
                    rtnJson = madiaJObject.ToString();
                }
                else if (field.Value.GetType() == typeof(DateTime))
                {
                    // The current user's time zone is preferred; the web's time zone is used only
                    // when the user has none.
                    var timeZoneObj = ObjectFactory.Resolve<IUserService>().GetCurrentUserTimeZone();
                    timeZoneObj = timeZoneObj != null ? timeZoneObj : ObjectFactory.Resolve<IUserService>().GetWebTimeZoneInfo();

                    // All-day events, or the case where neither zone resolves, skip conversion
                    // entirely.
                    if (isAllDay || timeZoneObj == null)
                    {
                        // 'T' and 'Z' are literal here, so the stored wall-clock time gets a "Z"
                        // suffix whatever its DateTimeKind, without being shifted to UTC.
                        rtnJson = ((DateTime)field.Value).ToString("yyyy-MM-ddTHH:mm:ssZ");
                    }
                    else
                    {
                        // ConvertTimeToUtc treats Unspecified and Local values as server-local
                        // time and leaves Utc values unchanged.
                        var convertedDateTime = TimeZoneInfo.ConvertTimeToUtc((DateTime)field.Value);
                        // The UTC time is converted into the chosen zone, and only the wall-clock
                        // part is kept. For example, 14:00 UTC in a UTC+2 zone gives 16:00.
                        // Invariant formatting yields "MM/dd/yyyy HH:mm:ss" with no offset, a
                        // different shape from the all-day branch.
                        rtnJson = ((DateTimeOffset)TimeZoneInfo.ConvertTime(convertedDateTime, timeZoneObj)).DateTime.ToString(CultureInfo.InvariantCulture);
                    }
                }
            }
            return rtnJson;
        }

        /// <summary>
        ///     Returns JSON for a specific item's choices
        /// </summary>
        /// <param name="itemField"></param>
        /// <param name="template"></param>
        /// <returns></returns>
        public static object GetTemplateChoiceJson(ItemField itemField, TemplateItem template)
        {
            // Default Value
            object value = null;
            // Get the field in question
            var field = template?.Fields.FirstOrDefault(x => x.Id == itemField.Id);
            // The template field is found by exact, case-sensitive string comparison of Ids, and
            // the first match wins if Ids repeat. A null template also leads here with field null.
            if (field != null)
            {
                value = GetChoiceJson(field.Choices);
            }
            // Null means there is no template or no matching field, and GetJson writes it as a
            // JSON null.
            return value;
        }

        /// <summary>
        /// Same lookup pattern as the other GetField helpers: the template field's value is used,
        /// and the item field's own description is ignored.
        /// </summary>
        public static string GetFieldDescription(ItemField itemField, TemplateItem template)
        {
            // Default Value
            string description = "";
            // Get the field in question
            var field = template?.Fields.FirstOrDefault(x => x.Id == itemField.Id);
            if (field != null)
            {
                // Trimmed, with null turned into an empty string, so JSON always gets a string,
                // never null.
                description = field.Description?.Trim() ?? "";
            }
            return description;
        }

        /// <summary>
        /// Reads the direction from the cookie on every call, so each field object of one response
        /// repeats the same value.
        /// </summary>
        public static string GetFieldDirection()
        {
            return AppManager.Cookie.GetLanguageDirection();
        }

        /// <summary>
        /// Returns an empty string when there is no template or no matching field, and never the
        /// item field's own minimum.
        /// </summary>
        public static string GetFieldMinimum(ItemField itemField, TemplateItem template)
        {
            // Default Value
            string minimum = "";
            // Get the field in question
            var field = template?.Fields.FirstOrDefault(x => x.Id == itemField.Id);
            if (field != null)
            {
                // Surrounding whitespace is removed before the value reaches JSON.
                minimum = field.Minimum?.Trim() ?? "";
            }
            return minimum;
        }

        /// <summary>
        /// Same template-only lookup; a missing template field or a null percentage yields an empty
        /// string.
        /// </summary>
        public static string GetFieldPercentage(ItemField itemField, TemplateItem template)
        {
            // Default Value
            string percentage = "";
            // Get the field in question
            var field = template?.Fields.FirstOrDefault(x => x.Id == itemField.Id);
            if (field != null)
            {
                percentage = field.Percentage?.Trim() ?? "";
            }
            return percentage;
        }

        /// <summary>
        /// Reads the template field's Decimals property; the template-only GetJson reads Decimals
        /// from SchemaXml instead.
        /// </summary>
        public static string GetFieldDecimals(ItemField itemField, TemplateItem template)
        {
            // Default Value
            string decimals = "";
            // Get the field in question
            var field = template?.Fields.FirstOrDefault(x => x.Id == itemField.Id);
            if (field != null)
            {
                decimals = field.Decimals?.Trim() ?? "";
            }
            return decimals;
        }

        /// <summary>
        /// The LCID is passed through as a trimmed string; it is not parsed or checked here.
        /// </summary>
        public static string GetFieldLcid(ItemField itemField, TemplateItem template)
        {
            // Default Value
            string lcid = "";
            // Get the field in question
            var field = template?.Fields.FirstOrDefault(x => x.Id == itemField.Id);
            if (field != null)
            {
                lcid = field.LCID?.Trim() ?? "";
            }
            return lcid;
        }

        /// <summary>
        /// Trimmed template maximum, or an empty string when it is absent.
        /// </summary>
        public static string GetFieldMaximum(ItemField itemField, TemplateItem template)
        {
            // Default Value
            string maximum = "";
            // Get the field in question
            var field = template?.Fields.FirstOrDefault(x => x.Id == itemField.Id);
            if (field != null)
            {
                maximum = field.Maximum?.Trim() ?? "";
            }
            return maximum;
        }

        /// <summary>
        /// MaxLength stays a string; no numeric conversion or range check happens here.
        /// </summary>
        public static string GetFieldMaxLength(ItemField itemField, TemplateItem template)
        {
            // Default Value
            string maxLength = "";
            // Get the field in question
            var field = template?.Fields.FirstOrDefault(x => x.Id == itemField.Id);
            if (field != null)
            {
                maxLength = field.MaxLength?.Trim() ?? "";
            }
            return maxLength;
        }

        /// <summary>
        /// Returns the template's rich-text mode trimmed, or an empty string.
        /// </summary>
        public static string GetFieldRichTextMode(ItemField itemField, TemplateItem template)
        {
            // Default Value
            string richtext = "";
            // Get the field in question
            var field = template?.Fields.FirstOrDefault(x => x.Id == itemField.Id);
            if (field != null)
            {
                richtext = field.RichTextMode?.Trim() ?? "";
            }
            return richtext;
        }

        /// <summary>
        /// Trimmed template hint, with an empty string for a missing field or a null hint.
        /// </summary>
        public static string GetFieldHint(ItemField itemField, TemplateItem template)
        {
            // Default Value
            string hint = "";
            // Get the field in question
            var field = template?.Fields.FirstOrDefault(x => x.Id == itemField.Id);
            if (field != null)
            {
                hint = field.Hint?.Trim() ?? "";
            }
            return hint;
        }

        /// <summary>
        /// Without a template match, hidden means not required and flagged hidden, so a required
        /// item field is never hidden. With a match, only the template field's flags count: a
        /// template field that is not required and hidden gives true even when the item field is
        /// visible.
        /// </summary>
        public static bool GetFieldIsHidden(ItemField itemField, TemplateItem template)
        {
            // Default Value to itemField property on requirement
            bool ishidden = !itemField.IsRequired && itemField.IsHidden;
            // Get the field in question to overwrite based on the form property
            var field = template?.Fields.FirstOrDefault(x => x.Id == itemField.Id);
            if (field != null)
            {
                // A template field that is not required and is hidden hides the item field;
                // otherwise the template shows it, even when the item field is marked hidden.
                ishidden = !field.IsRequired && field.IsHidden;
            }
            // GetJson uses this both in its filter and for the IsHidden property, so the two
            // always agree.
            return ishidden;
        }

        /// <summary>
        /// Returns the template field's formula list, or an empty list when nothing matches.
        /// </summary>
        public static List<string> GetFieldCalculated(ItemField itemField, TemplateItem template)
        {
            // The empty default is replaced whenever a field matches, even if that field's
            // CalculatedFormula is null, so callers can receive either an empty list or null.
            List<string> calculated = new List<string>();
            // Get the field in question
            var field = template?.Fields.FirstOrDefault(x => x.Id == itemField.Id);
            if (field != null)
            {
                calculated = field.CalculatedFormula;
            }
            return calculated;
        }

        /// <summary>
        /// Builds one property per dictionary entry, each holding the entry's items as rows of
        /// key/value cells and previews, and counts entries in TotalQueries.
        /// </summary>
        public static object GetItemJson(Dictionary<string, List<Entities.Item.Item>> results, string error, string term)
        {
            // ErrorMessage and SearchTerm sit inside "d", while the query properties are added at
            // the top level beside "d".
            var response = new JObject(new JProperty("d", new JObject(
                                           new JProperty("TotalQueries", results.Count),
                                           new JProperty("ErrorMessage", error),
                                           new JProperty("SearchTerm", term))));

            // The counter names the properties: the first entry is "query", and later ones are
            // "query1", "query2" and so on; there is no "query0".
            var queryNumber = 0;
            // Property order follows the dictionary's enumeration order.
            foreach (var result in results)
            {
                var queryName = "query";
                // A duplicate property name cannot arise, because the counter only increases.
                if (queryNumber > 0)
                    queryName += queryNumber.ToString();

                // Each field becomes a Key/Value cell using the field's Name. Fields whose Id
                // starts with "Preview." are listed again under Previews, keyed by Name with every
                // "Preview." occurrence removed, and they keep their raw Value instead of the
                // cell's converted value.
                response.Add(new JProperty(queryName, new JObject(
                                           new JProperty("Name", result.Key),
                                           new JProperty("PrimaryQueryResult", new JObject(
                                           new JProperty("RelevantResults", new JObject(
                                           new JProperty("Table", new JObject(
                                           new JProperty("Rows", new JObject(
                                           new JProperty("results", new JArray(
                        result.Value.Select(item => new JObject(
                            new JProperty("__metadata", new JObject(new JProperty("type", "SP.SimpleDataRow"))),
                            new JProperty("Cells", new JObject(
                                new JProperty("results", new JArray(
                                    item.Fields.Select(field => new JObject(
                                        new JProperty("Key", field.Name),
                                        new JProperty("Value", GetFieldValueJson(field))
                                        )))))),
                            new JProperty("Previews", new JObject(
                                new JProperty("results", new JArray(
                                    item.Fields.FindAll(x => x.Id.StartsWith("Preview.")).Select(preview => new JObject(
                                        new JProperty("Key", preview.Name.Replace("Preview.", "")),
                                        new JProperty("Value", preview.Value)
                                        ))))))
                        )))))))))))))));
                // The increment must come after the naming above so that the first entry keeps the
                // bare name "query".
                queryNumber++;
            }

            // Returned typed as object, like the other builders here.
            return response;
        }

        /// <summary>
        ///     Gets the item JSON
        /// </summary>
        /// <param name="response">The response to generate the JSON from</param>
        /// <param name="error">The error message on failure (if any)</param>
        /// <param name="term">The search term given</param>
        /// <returns></returns>
        public static object GetItemJson(CamlQueryResponse<List<Entities.Item.Item>> response, string error, string term)
        {
            // Only RelevantResults is used; it is assumed non-null, because Select is called on
            // it.
            var items = response.RelevantResults;
            // Unlike the dictionary overload, this produces a single "query" property inside "d",
            // reports TotalQueries as 0, writes no Name, and places ErrorMessage and SearchTerm
            // after the query. Cells and Previews are built the same way.
            return new JObject(new JProperty("d", new JObject(
                                                     new JProperty("TotalQueries", 0),
                                                     new JProperty("query", new JObject(
                                                     new JProperty("PrimaryQueryResult", new JObject(
                                                     new JProperty("RelevantResults", new JObject(
                                                     new JProperty("Table", new JObject(
                                                     new JProperty("Rows", new JObject(
                                                     new JProperty("results", new JArray(
                                                         items.Select(item => new JObject(
                                                             new JProperty("__metadata", new JObject(
                                                             new JProperty("type", "SP.SimpleDataRow"))),
                                                         new JProperty("Cells", new JObject(
                                                             new JProperty("results", new JArray(
                                                                 item.Fields.Select(field => new JObject(
                                                                 // The Name property used to be the property ID
                                                                 // Since we did not change the execute, we can't do that now.
                                                                 // Refactor for the name property then this would have been the ID
                                                                 // We need to make sure we have all consumers adjusted.
                                                                 new JProperty("Key", field.Name),
                                                                 new JProperty("Value", GetFieldValueJson(field))
                                                                 )))))),
                                                         new JProperty("Previews", new JObject(
                                                             new JProperty("results", new JArray(
                                                                 item.Fields.FindAll(x => x.Id.StartsWith("Preview.")).Select(preview => new JObject(
                                                                 new JProperty("Key", preview.Name.Replace("Preview.", "")),
                                                                 new JProperty("Value", preview.Value)
                                                                 ))))))
                                                         )))))))))))))),
                                            new JProperty("ErrorMessage", error),
                                            new JProperty("SearchTerm", term))));
        }

        #endregion
    }
}
