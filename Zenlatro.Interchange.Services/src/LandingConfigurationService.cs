/*
 * Keeps each user's default landing site in one JSON document, stored in a single item of the
 * configuration list titled by IdsLandingConfigurationTitle. Add appends an entry for an unknown
 * LoginName. For a known LoginName it updates the entry when a DefaultSiteId is given and removes
 * the entry when it is not; afterwards a non-empty DefaultSiteId is written to the landing cookie.
 * Get finds the current user's entry and refreshes that cookie from it. All writes reserialize the
 * full LandingConfigurations and pass it to CreateLandingInstruction, which creates or overwrites
 * the list item.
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
    public class LandingConfigurationService : BaseService, ILandingConfigurationService
    {
        /// <summary>
        /// Add new Landing configuration
        /// </summary>
        /// <param name="landing"></param>
        public void Add(LandingConfiguration landing)
        {
            // The task is waited on through Result. The configurations are then changed in memory
            // and saved as a whole.
            var existingConfig = GetAllLandingConfiguration();
            //check if LoginName already exists
            var isExist = existingConfig.Result.Configurations.Count > 0 && existingConfig.Result.Configurations.Any(site => site.LoginName == landing.LoginName);

            // An unknown LoginName is appended even when DefaultSiteId is empty.
            if (!isExist)
            {
                //add new config
                var landingToBeSaved = new LandingConfiguration
                {
                    LoginName = landing.LoginName,
                    DefaultSiteId = landing.DefaultSiteId
                };

                existingConfig.Result.Configurations.Add(landingToBeSaved);

                //create new list item in List
                string jsonLanding = Serializer.JsonSerialize(existingConfig.Result);
                CreateLandingInstruction(InterChangeKeys.IdsLandingConfigurationTitle, jsonLanding);
            }
            else if (!string.IsNullOrEmpty(landing.DefaultSiteId))
            {
                //Edit config
                Update(landing);
                
            }
            else
            {
                // Clearing the default site removes every entry with this LoginName. For example,
                // with entries for u1 and u2 stored, calling Add with u1 and an empty
                // DefaultSiteId saves only the entry for u2.
                var configsToBeRemoved = existingConfig.Result.Configurations.Where(i => i.LoginName.Equals(landing.LoginName)).ToList();
                foreach (var config in configsToBeRemoved)
                {
                    existingConfig.Result.Configurations.Remove(config);
                }
                string jsonLanding = Serializer.JsonSerialize(existingConfig.Result);
                CreateLandingInstruction(InterChangeKeys.IdsLandingConfigurationTitle, jsonLanding);
            }
            // This runs after any of the three branches, so a new user with a site also gets the
            // cookie. An empty DefaultSiteId leaves the existing cookie untouched.
            if (!string.IsNullOrEmpty(landing.DefaultSiteId))
            {
                //store the default landing site in a cookie
                AppManager.Cookie.SetValue(InterChangeKeys.LandingDefaultSite, landing.DefaultSiteId);
            }	
        }

        /// <summary>
        /// Edit existing Landing Configuration
        /// </summary>
        /// <param name="landing"></param>
        public void Update(LandingConfiguration landing)
        {
            var existingConfig = GetAllLandingConfiguration();

            //update config for existing login name
            var landingToBeSaved = existingConfig.Result.Configurations.FirstOrDefault(site => site.LoginName == landing.LoginName);

            // When no entry has this LoginName, nothing is written.
            if (landingToBeSaved != null)
            {
                landingToBeSaved.DefaultSiteId = landing.DefaultSiteId;
                
                string jsonLanding = Serializer.JsonSerialize(existingConfig.Result);
                CreateLandingInstruction(InterChangeKeys.IdsLandingConfigurationTitle, jsonLanding);
            }
        }
        /// <summary>
        /// Get Landing Configurations
        /// </summary>
        /// <returns>Landing configurations for all users or default</returns>
        public async Task<LandingConfigurations> GetAllLandingConfiguration()
        {
            // The read runs on a thread-pool task. SetHttpContext is called inside that task
            // before the list is queried.
            return await Task.Run(() =>
            {
                SetHttpContext();
                string jsonResult = GetLandingJson(InterChangeKeys.IdsLandingConfigurationTitle);
                var itemJson = Serializer.JsonDeserialize<LandingConfigurations>(jsonResult);
                return itemJson ?? new LandingConfigurations();
            }).ConfigureAwait(false);
        }

        public LandingConfiguration Get(string siteId)
        {
            var userId = GetCurrentUser().LoginName;
            var existingConfig = GetAllLandingConfiguration();
            // Stored entries are matched against the current user's login name.
            var landingToBeReturned = existingConfig.Result.Configurations.FirstOrDefault(site => site.LoginName.Equals(userId));

            //set default landing site for page load
            if (landingToBeReturned != null)
            {
                // The cookie is set only when an entry exists. A user without one keeps any
                // existing cookie value and gets null back.
                AppManager.Cookie.SetValue(InterChangeKeys.LandingDefaultSite, landingToBeReturned.DefaultSiteId);

            }

            return landingToBeReturned;
        }
        private string GetLandingJson(string title)
        {
            var idsConfigFolder = AppSettings.ZenlatroIdsConfig;
            using (ClientContext siteContext = GetClientContext())
            {
                var web = GetWeb(siteContext, idsConfigFolder);
                var harnessConfigurationFolder = web.Lists.GetByTitle(idsConfigFolder);

                var listItem = ListServiceInstance.GetListItemByTitleFieldValuesAsText("", title, harnessConfigurationFolder, siteContext);

                if (listItem != null)//item found
                {
                    return listItem["ReferenceList"].ToString();
                }
            }
            return "";
        }

        //create landing config list item
        private void CreateLandingInstruction(string title, string jsonLanding)
        {
            var instructionList = AppSettings.ZenlatroIdsConfig;

            using (ClientContext siteContext = GetClientContext())
            {
                var web = GetWeb(siteContext, instructionList);

                var lists = web.Lists;
                // The list is found by loading every list of the web and matching its title
                // case-insensitively. If no title matches, harnessConfigurationFolder is null.
                var results = siteContext.LoadQuery(lists);

                // This first ExecuteQuery only fetches the lists so they can be searched in
                // memory.
                ClientContextExtensions.ExecuteQuery(web.Context, "LandingConfigurationService.CreateLandingInstruction");

                var harnessConfigurationFolder = results.FirstOrDefault(folder =>
                      folder.Title.Equals(instructionList, System.StringComparison.InvariantCultureIgnoreCase));

                var listItem = ListServiceInstance.GetListItemByTitleFieldValuesAsText("", title, harnessConfigurationFolder, siteContext);

                if (listItem == null)
                {
                    //create new item
                    var siteExclusionItem = harnessConfigurationFolder.AddItem(new ListItemCreationInformation());

                    // The title and the JSON are assigned as given, with no extra processing step.
                    siteExclusionItem["Title"] = title;
                    siteExclusionItem[InterChangeKeys.IdsReferencelist] = jsonLanding;
                    siteExclusionItem.Update();
                }
                else
                {
                    //existing item scenario
                    var existingItem = ListServiceInstance.GetListItemByTitleFieldValuesAsText("", title, harnessConfigurationFolder, siteContext, false);
                    if (existingItem != null)
                    {
                        // A second lookup with the extra false argument finding a different item
                        // Id raises AlreadyExistsException before anything is assigned.
                        if (existingItem.Id != listItem.Id)
                        {
                            throw new AlreadyExistsException("An item with that name already exists");
                        }
                    }

                    listItem["Title"] = title;
                    listItem[InterChangeKeys.IdsReferencelist] = jsonLanding;
                    listItem.Update();
                }

                // Item creation or update is sent to the server only by this final ExecuteQuery.
                ClientContextExtensions.ExecuteQuery(web.Context, "LandingConfigurationService.CreateLandingInstruction(2)");
            }
        }
    }
}
