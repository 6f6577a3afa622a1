/*
 * Helpers on the abstract service base that resolve list names and ids from app configuration,
 * pull item ids out of search result rows, decide whether language fields must be added to an
 * item's field list, and walk SharePoint list item collections. The language checks follow one
 * pattern: they read the root site configuration and LanguageVariationEnabled() to decide whether
 * akid values count. AddLanguageFieldIfRequired calls those checks before appending AkLanguageId
 * and AkLanguageCode built from Context.LanguageId. The collection form of EnumerateItems hands
 * each list item to a per-item EnumerateItems overload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Zenlatro.Common;
using Zenlatro.Infrastructure.SharePoint;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Extensibility;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using AutoMapper;
using Microsoft.SharePoint.Client;
using OfficeDevPnP.Core.Entities;
using Microsoft.SharePoint.Client.Publishing;
using ListItemCollectionPosition = Microsoft.SharePoint.Client.ListItemCollectionPosition;
using RestSharp;
using System.IO;
using static Zenlatro.Logging.TraceEvents;

namespace Zenlatro.Interchange.Services
{
    /// <summary>
    /// Base Service class to all this utility functions.
    /// </summary>
    /// <remarks>Must be kept as Abstract Class</remarks>
    public abstract partial class BaseService : ContextHelper, IBaseService, IInterchangeConnection
    {
        /// <summary>
        /// Get searchable item Id from url
        /// </summary>
        /// <param name="row"> search row</param>
        /// <returns>Item  Id</returns>
        protected int TryParseIdFromPath(dynamic row)
        {
            // Stays 0 when the row has neither key, or when its Path has no query string or no ID
            // parameter.
            int itemId = 0;
            if (row.ContainsKey("ListItemId"))
            {
                // ListItemId wins over Path when both keys are present.
                itemId = Convert.ToInt32(row["ListItemId"]);
            }
            else if (row.ContainsKey("Path"))
            {
                string searchItemUrl = Convert.ToString(row["Path"]);
                if (searchItemUrl.IndexOf('?') != -1)
                {
                    // The substring starts at the '?', so only the query part is parsed; for
                    // example ".../DispForm.aspx?ID=42&Source=x" gives ID "42", which becomes 42.
                    var queryString = HttpUtility.ParseQueryString(searchItemUrl.Substring(searchItemUrl.IndexOf('?')));
                    if (queryString["ID"] != null)
                    {
                        itemId = Convert.ToInt32(queryString["ID"]);
                    }
                }
            }

            return itemId;
        }

        protected string GetListName(App app)
        {
            var item = AppServiceInstance.GetItemConfiguration(app);
            // This one admin configuration maps to the list named in AppSettings rather than to
            // its configured location.
            if (item != null && item.Type.Equals("Admin", StringComparison.CurrentCultureIgnoreCase) && item.Id.Equals("InstructionDataStructures", StringComparison.CurrentCultureIgnoreCase))
            {
                return AppSettings.ZenlatroIdsConfig;
            }

            // Takes the first configured location with every slash removed, so "/Tasks" becomes
            // "Tasks"; gives null when the app has no configuration.
            return item?.Locations[0].Replace("/", string.Empty);
        }

        protected string GetListId(string listName)
        {
            // Reverse lookup from a list location to its configuration id, null when nothing
            // matches.
            var item = AppServiceInstance.GetItemConfigurationByLocation(listName, null);
            return item?.Id;
        }

        protected static void InvokeExtensibleActionIfAny(dynamic actionableData)
        {
            // Post-update actions run only when PublishPostUpdateEvents is on; otherwise the data
            // is ignored.
            if (AppSettings.PublishPostUpdateEvents)
            {
                ExtensibleActionExecuter.GetInstance().ExecAction(actionableData);
            }
        }

        protected void AddLanguageFieldIfRequired(string listName, List<ItemField> fields)
        {
            Log.Debug("BaseService.AddLanguageFieldIfRequired - listName [" + listName + "]");
            Log.Debug(string.Format("BaseService.AddLanguageFieldIfRequired - ConfigurationServiceInstance.FeatureDefinitions.LanguageNeutralList [{0}]", ConfigurationServiceInstance.FeatureDefinitions.LanguageNeutralList));
            Log.Debug(string.Format("BaseService.AddLanguageFieldIfRequired - Context.LanguageId [{0}]", Context.LanguageId));
            // Both language fields are added together, and only when the list is not
            // language-neutral, no non-empty akid or aklanguageid field is already present, and a
            // positive language is set. Because LanguageId > 0 is checked here, the getters below
            // never return null on this path.
            if (!ViewHelperUtility.IsListLanguageNeutral(listName) && !DoesFieldContainsAkId(fields) && !DoesFieldContainsLanguageId(fields) && Context.LanguageId > 0)
            {
                fields.Add(GetLanguageField());
                fields.Add(GetLanguageCodeField());
            }

        }

        protected ItemField GetLanguageField()
        {
            // Null when no language is set, i.e. LanguageId is zero or negative.
            return Context.LanguageId > 0 ? new ItemField() { Id = "AkLanguageId", Value = Context.LanguageId } : null;
        }

        protected ItemField GetLanguageCodeField()
        {
            // The code comes from the language record looked up by Context.LanguageId.
            return Context.LanguageId > 0 ? new ItemField() { Id = "AkLanguageCode", Value = AppServiceInstance.GetLanguage(Context.LanguageId).Code } : null;
        }

        protected bool DoesFieldContainsAkId(List<ItemField> fields)
        {
            return DoesFieldContainsVariationPrimaryColumn(fields, "akid");
        }


        protected bool DoesFieldContainsLanguageId(List<ItemField> fields)
        {
            return DoesFieldContainsVariationPrimaryColumn(fields, "aklanguageid");
        }

        protected bool DoesFieldContainsVariationPrimaryColumn(List<ItemField> fields, string fieldName)
        {
            var site = ConfigurationServiceInstance.Get(CoreUtility.GetPipedSiteIdWebIdForRoot());
            // Returns false without scanning when variations are off and the site explicitly sets
            // UseListsAsMultilingual to false; an empty setting still lets the scan run.
            if (!LanguageVariationEnabled() && !String.IsNullOrEmpty(site.UseListsAsMultilingual) && !Convert.ToBoolean(site.UseListsAsMultilingual)) return false;
            foreach (var f in fields)
            {
                // The id match ignores case via ToLower, and the value must be non-empty once
                // converted to a string, so a null value does not count.
                if (f.Id.ToLower() == fieldName && !string.IsNullOrEmpty(Convert.ToString(f.Value)))
                {
                    return true;
                }
            }

            return false;
        }

        protected bool DoesFieldContainsAkId(ItemField field)
        {
            var site = ConfigurationServiceInstance.Get(CoreUtility.GetPipedSiteIdWebIdForRoot());
            // akid counts only when variations are enabled, or when UseListsAsMultilingual is
            // non-empty and false.
            var inCaseMultilingual = LanguageVariationEnabled() || (!String.IsNullOrEmpty(site.UseListsAsMultilingual) && !Convert.ToBoolean(site.UseListsAsMultilingual));
            return inCaseMultilingual && field.Id.ToLower() == "akid" && !string.IsNullOrEmpty(Convert.ToString(field.Value));
        }

        protected bool DoesFieldContainsMultilingualSupport(ItemField field)
        {
            var site = ConfigurationServiceInstance.Get(CoreUtility.GetPipedSiteIdWebIdForRoot());
            var inCaseMultilingual = LanguageVariationEnabled() || (!String.IsNullOrEmpty(site.UseListsAsMultilingual) && !Convert.ToBoolean(site.UseListsAsMultilingual));
            // aklanguageid and aklanguagecode count whenever they have a non-empty value, whatever
            // the site settings; akid counts only under the multilingual condition above.
            return (inCaseMultilingual && field.Id.ToLower() == "akid" && !string.IsNullOrEmpty(Convert.ToString(field.Value))) ||
                   (field.Id.ToLower() == "aklanguageid" && !string.IsNullOrEmpty(Convert.ToString(field.Value))) ||
                   (field.Id.ToLower() == "aklanguageid" && !string.IsNullOrEmpty(Convert.ToString(field.Value))) ||
                   (field.Id.ToLower() == "aklanguagecode" && !string.IsNullOrEmpty(Convert.ToString(field.Value)));
        }

        protected bool DoesFieldContainsMultilingualSupport(List<SPPropertyInfo> properties)
        {
            // For property lists only the presence of an akid title is checked, ignoring case;
            // values are not examined.
            return properties.Any(property => property.Title.ToLower() == "akid");
        }

        protected string GetAppId(string listName, List<ItemField> fieldList)
        {
            // A field whose id matches AkAppId, ignoring case, supplies the app id; when there is
            // none, the list's configuration id is used instead.
            return fieldList.FirstOrDefault(field => field.Id.Equals(CorePortalConstants.AkAppId, StringComparison.CurrentCultureIgnoreCase))?.Value.ToString() ?? GetListId(listName);
        }

        protected void EnumerateItems(ListItemCollection listItemCollection, App app, List<Item> result, List<string> selectFields, Uri spSiteUri)
        {
            // Passes null for the field collection and client context and keeps the default
            // checkAllowMultipleValues of true.
            EnumerateItems(listItemCollection, app, result, selectFields, spSiteUri, null, null);
        }

        protected void EnumerateItems(ListItemCollection listItemCollection, App app, List<Item> result, List<string> selectFields, Uri spSiteUri, FieldCollection spFields, ClientContext ctx, bool checkAllowMultipleValues = true)
        {
            foreach (var listItem in listItemCollection)
            {
                Log.Debug(string.Format("BaseService.EnumerateItems - Enumerating Item[{0}]", listItem.Id));
                // The per-item overload appends its results to the shared result list, so items
                // accumulate in collection order.
                EnumerateItems(listItem, app, result, selectFields, spSiteUri, spFields, ctx, checkAllowMultipleValues);
            }
        }
    }
}
