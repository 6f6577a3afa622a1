/*
 * Stores every site's exclusion settings together as one JSON document, kept in a single item of
 * the configuration list named by AppSettings.ZenlatroIdsConfig and found by the
 * IdsLibraryExclusionTitle title. Reads go through GetExclusionJson and are deserialized into an
 * Exclusion, with an empty Exclusion used when nothing comes back. Add and Update first load the
 * whole document through GetAllExclusion and change one SiteExclusion in memory. They then
 * reserialize the whole document and pass it to CreateExcludeListInstruction, which creates the
 * list item or overwrites it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.CustomException;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Interfaces;
using Microsoft.SharePoint.Client;
using Zenlatro.Common;
using Zenlatro.Common.Utilities;

namespace Zenlatro.Interchange.Services
{
    public class ExclusionLibraryService : BaseService, IExclusionLibraryService
    {
        /// <summary>
        /// Add new Exclude list
        /// </summary>
        /// <param name="exclusion"></param>
        public void Add(SiteExclusion exclusion)
        {
            // GetAllExclusion completes synchronously and is read through Result. The same
            // deserialized object is changed and saved, so the entries of all other sites stay in
            // the stored JSON.
            var isExist = false;
            var existingExclusion = GetAllExclusion();
            //check if exclusion already exists for the site we are trying to save
            if (existingExclusion.Result.Exclusions.Count > 0)
                isExist = existingExclusion.Result.Exclusions.Where(site => site.SiteId == exclusion.SiteId).Count() > 0;

            // Matching is an ordinal string comparison on SiteId. A stored match sends the call to
            // Update instead, so Add never appends a second entry for a SiteId that is already
            // present.
            if (!isExist)
            {
                //add new config
                var exclusionToBeSaved = new SiteExclusion
                {
                    SiteId = exclusion.SiteId,
                    Items = exclusion.Items,
                    ItemsManuallyIncluded = exclusion.ItemsManuallyIncluded
                };

                // Only SiteId, Items and ItemsManuallyIncluded are copied from the incoming object
                // into the appended entry.
                existingExclusion.Result.Exclusions.Add(exclusionToBeSaved);

                //create new list item in List
                string jsonLibrary = Serializer.JsonSerialize(existingExclusion.Result);
                // The serialized document replaces the stored JSON as a whole. For example, with
                // sites A and B stored, adding C writes one document that holds A, B and C.
                CreateExcludeListInstruction(InterChangeKeys.IdsLibraryExclusionTitle, jsonLibrary);
            }
            else
            {
                //Edit config
                Update(exclusion);
            }

        }
        /// <summary>
        /// Edit existing Exclude list
        /// </summary>
        /// <param name="exclusion"></param>
        public void Update(SiteExclusion exclusion)
        {
            // Update loads the full document again rather than reusing Add's copy, so it also
            // works when called directly.
            var existingLibrary = GetAllExclusion();

            //update config for existing Site Id
            var libraryToBeSaved = existingLibrary.Result.Exclusions.Where(site => site.SiteId == exclusion.SiteId).FirstOrDefault();

            // When no entry has this SiteId, nothing is written. Update does not fall back to
            // adding the entry.
            if (libraryToBeSaved != null)
            {
                // The matched entry is the object inside the deserialized list, so these
                // assignments change what is serialized on the next line.
                libraryToBeSaved.Items = exclusion.Items;
                libraryToBeSaved.ItemsManuallyIncluded = exclusion.ItemsManuallyIncluded;
                string jsonLibrary = Serializer.JsonSerialize(existingLibrary.Result);

                CreateExcludeListInstruction(InterChangeKeys.IdsLibraryExclusionTitle, jsonLibrary);
            }
        }
        /// <summary>
        /// Get Exclude list
        /// </summary>
        /// <returns>Exclusion data for all libraries or default</returns>
        public async Task<Exclusion> GetAllExclusion()
        {
            // This is an empty string when the configuration list has no item with this title.
            string jsonResult = GetExclusionJson(InterChangeKeys.IdsLibraryExclusionTitle);
            var itemJson = Serializer.JsonDeserialize<Exclusion>(jsonResult);
            // A null result from deserialization is replaced by a new Exclusion. Callers then read
            // Exclusions.Count and Exclusions directly.
            return itemJson ?? new Exclusion();
        }

        public SiteExclusion Get(string siteId)
        {
            var existingLibrary = GetAllExclusion();
            // FirstOrDefault returns null when the site has no stored entry.
            return existingLibrary.Result.Exclusions.Where(site => site.SiteId == siteId).FirstOrDefault();
        }

        public async Task<SiteExclusion> GetDefaultExclusions()
        {
            // The default entry is the one whose SiteId equals Guid.Empty in string form.
            SiteExclusion defaultExclude = new SiteExclusion();

            var exclusions = GetAllExclusion().Result.Exclusions;
            // When nothing is stored, the new empty SiteExclusion is returned. When entries exist
            // but none has that SiteId, FirstOrDefault makes the result null instead.
            if (exclusions.Count > 0)
                defaultExclude = exclusions.Where(site => site.SiteId == System.Guid.Empty.ToString()).FirstOrDefault();
            return defaultExclude;
        }

        private string GetExclusionJson(string title)
        {
            var idsConfigFolder = AppSettings.ZenlatroIdsConfig;
            using (ClientContext siteContext = GetClientContext())
            {
                // The same configuration list title is used both to resolve the web and to find
                // the list inside it.
                var web = GetWeb(siteContext, idsConfigFolder);
                var harnessConfigurationFolder = web.Lists.GetByTitle(idsConfigFolder);

                // The item is looked up by the value of its Title field.
                var listItem = ListServiceInstance.GetListItemByTitleFieldValuesAsText("", title, harnessConfigurationFolder, siteContext);

                if (listItem != null)//item found
                {
                    // The stored JSON is taken from the item's ReferenceList field as text.
                    return listItem["ReferenceList"].ToString();
                }
            }
            // The client context has already been disposed by the time this empty fallback is
            // returned.
            return "";
        }
        private void CreateExcludeListInstruction(string title, string jsonExclusionList)
        {
            var instructionList = AppSettings.ZenlatroIdsConfig;

            using (ClientContext siteContext = GetClientContext())
            {
                var web = GetWeb(siteContext, instructionList);

                var harnessConfigurationFolder = web.Lists.GetByTitle(instructionList);

                //get existing fields
                FieldCollection existingFields = harnessConfigurationFolder.Fields;
                // The list's field collection is loaded and fetched before anything is written,
                // because ScanVulnerability receives it for each value assigned below.
                siteContext.Load(existingFields);
                ClientContextExtensions.ExecuteQuery(siteContext, "ExclusionLibraryService.CreateExcludeListInstruction");

                var listItem = ListServiceInstance.GetListItemByTitleFieldValuesAsText("", title, harnessConfigurationFolder, siteContext);

                // No item with this title exists yet, so a new one is created to hold the title
                // and the JSON.
                if (listItem == null)
                {
                    //create new item
                    var siteExclusionItem = harnessConfigurationFolder.AddItem(new ListItemCreationInformation());

                    // Both the title and the JSON pass through ScanVulnerability, with their
                    // target field name and the loaded fields, before they are assigned.
                    siteExclusionItem["Title"] = ScanVulnerability(title, "Title", existingFields);
                    siteExclusionItem[InterChangeKeys.IdsReferencelist] = ScanVulnerability(jsonExclusionList, InterChangeKeys.IdsReferencelist, existingFields);
                    siteExclusionItem.Update();
                }
                else
                {
                    //existing item scenario
                    var existingItem = ListServiceInstance.GetListItemByTitleFieldValuesAsText("", title, harnessConfigurationFolder, siteContext, false);
                    // A second lookup by the same title, with the extra false argument, must find
                    // either nothing or the same item as the first lookup.
                    if (existingItem != null)
                    {
                        if (existingItem.Id != listItem.Id)
                        {
                            // A different item Id raises AlreadyExistsException before any field
                            // is assigned, so nothing is saved.
                            throw new AlreadyExistsException("An item with that name already exists");
                        }
                    }

                    listItem["Title"] = ScanVulnerability(title, "Title", existingFields);
                    listItem[InterChangeKeys.IdsReferencelist] = ScanVulnerability(jsonExclusionList, InterChangeKeys.IdsReferencelist, existingFields);
                    listItem.Update();
                }

                // Changes from either branch reach the server only through this second
                // ExecuteQuery. The first one only loaded the fields.
                ClientContextExtensions.ExecuteQuery(web.Context, "ExclusionLibraryService.CreateExcludeListInstruction(2)");
            }
        }
    }
}
