/*
 * Builds the site hierarchy used to distribute list items between a root site and its subsites,
 * and prepares distribution queue messages. GetAllSites parses the web records from the content
 * type service, climbs each non-root site's URL to add placeholder entries for missing ancestors,
 * then marks parent webs and links each site to its parent. GetAllSubSites, GetPortalSite and
 * IsSiteRestricted filter that list by the piped root or current site id, and only GetAllSubSites
 * caches its result. ItemPushedToSubsite searches distribution records keyed by source~list~item.
 * ClearItemsPushStatusCache removes cache entries under the hash of a query built the same way.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Exceptions;
using Zenlatro.Common.Interfaces;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;
using static Zenlatro.Logging.TraceEvents;
using Newtonsoft.Json;
using RestSharp;
using System.Collections.Generic;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Common.Entities.Distribution;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Utilities;

namespace Zenlatro.Interchange.Services
{
    public class ContentDistributionService : BaseService, IContentDistributionService
    {
        public List<SPSite> GetAllSubSites()
        {
            // A cached list is returned as is. On failure an empty list is returned without being
            // cached, so the next call tries again.
            var subsites = AppManager.Caching.Get<List<SPSite>>(InterChangeKeys.GetSubsitesKey());
            if (subsites != null) return subsites;

            try
            {
                // Everything whose id differs from the root's piped id counts as a subsite,
                // including placeholder ancestors whose id is empty.
                subsites = GetAllSites().Where(s => !string.Equals(s.SiteId, CoreUtility.GetPipedSiteIdWebIdForRoot(), StringComparison.InvariantCultureIgnoreCase)).ToList();
                AppManager.Caching.Add(InterChangeKeys.GetSubsitesKey(), subsites);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                subsites = new List<SPSite>();
            }
            return subsites;
        }

        public SPSite GetPortalSite()
        {
            try
            {
                // First throws when no site has the root id. That exception is logged and the
                // method returns null.
                return GetAllSites().First(s => string.Equals(s.SiteId, CoreUtility.GetPipedSiteIdWebIdForRoot(), StringComparison.InvariantCultureIgnoreCase));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// This method is to find out the sites that are linked with the item.
        /// </summary>
        /// <param name="siteId">Ex :- c075be78-5a33-45ac-a410-b62af169c144_757dd098-c0fd-492c-b0d6-4ca45cb67965</param>
        /// <param name="listName"></param>
        /// <param name="itemId"></param>
        /// <returns></returns>
        public async Task<List<SPSite>> ItemPushedToSubsite(string siteId, string listName, int itemId)
        {
            var itemPushedToSubsites = new List<SPSite>();
            var queryCriteria = new GenericPropertyQueryCriteria()
            {
                Paging = new Paging() { PageIndex = 1, PageSize = 1000 },
                SourceName = AppSettings.GetPeopleDataEntity().Distribution
            };
            // Records are keyed by "siteId~listName~itemId", so site S, list "Docs" and item 7
            // give "S~Docs~7". Only the first page of at most 1000 records is read.
            queryCriteria.Filter = ExpressionUtility.BuildAndExpression(queryCriteria.Filter, new StringPropertyExpression("PartitionKey").EqualTo($"{siteId}~{listName}~{itemId}"));
            var response = await ObjectFactory.Get<IEntityStorage>().SearchAsync(queryCriteria);
            foreach (Dictionary<string, object> item in response.RelevantResults)
            {
                // Several records can name the same target. Only the first per TargetId is kept,
                // so the result holds distinct sites, each titled by the last segment of its URL.
                var sites = itemPushedToSubsites.Where(s => s.SiteId == item["TargetId"]?.ToString()).ToList();
                if (sites.Count < 1)
                {
                    itemPushedToSubsites.Add(new SPSite
                    {
                        SiteId = item["TargetId"]?.ToString(),
                        SiteAbsoluteUrl = item["TargetUrl"]?.ToString(),
                        SiteRelativeUrl = new Uri(item["TargetUrl"]?.ToString()).PathAndQuery,
                        SiteTitle = item["TargetUrl"]?.ToString().Split('/').Last()
                    });
                }
            }
            return itemPushedToSubsites;
        }

        /// <summary>
        /// To learn whether the given item is linked with any sub site.
        /// </summary>
        /// <param name="siteId">Ex :- c075be78-5a33-45ac-a410-b62af169c144_757dd098-c0fd-492c-b0d6-4ca45cb67965</param>
        /// <param name="listName"></param>
        /// <param name="itemId"></param>
        /// <returns></returns>
        public async Task<bool> IsItemPushedToAnySubSite(string siteId, string listName, int itemId)
        {
            var subSites = await ItemPushedToSubsite(siteId, listName, itemId);
            return subSites.Count > 0;
        }

        public void ClearItemsPushStatusCache(List<DistributeQueueItem> items, string listName)
        {
            foreach (var item in items)
            {
                var queryCriteria = new GenericPropertyQueryCriteria()
                {
                    Paging = new Paging() { PageIndex = 1, PageSize = 1000 },
                    SourceName = AppSettings.GetPeopleDataEntity().Distribution
                };
                // This criteria must match the one in ItemPushedToSubsite field for field,
                // including paging and source name. Otherwise the hash differs and the old entry
                // is not removed. Here the item's SourceId takes the place of siteId.
                queryCriteria.Filter = ExpressionUtility.BuildAndExpression(queryCriteria.Filter, new StringPropertyExpression("PartitionKey").EqualTo($"{item.SourceId}~{listName}~{item.ItemId}"));
                var key = CommonUtility.GetHash(queryCriteria);
                AppManager.Caching.Remove(key);
            }
        }

        public List<DistributeQueueItem> GenerateQueueMessages(string listName, List<string> itemIds,  SPSite sourceSite, List<SPSite> targetSites)
        {
            var items = new List< DistributeQueueItem>();
            // Every message from one call shares this batch id. The loops yield itemIds ×
            // targetSites messages, so 2 items and 3 sites give 6.
            var batchId = Guid.NewGuid().ToString();

            foreach (string itemId in itemIds)
            {
                foreach (var siteItem in targetSites)
                {
                    items.Add(new DistributeQueueItem()
                    {
                        BatchId = batchId,
                        EntityName = listName,
                        ItemId = itemId,
                        SourceId = CoreUtility.GetWebIdFromPipedFormat(sourceSite.SiteId),
                        SourceUrl = sourceSite.SiteAbsoluteUrl,
                        TargetId = CoreUtility.GetWebIdFromPipedFormat(siteItem.SiteId),
                        TargetUrl = siteItem.SiteAbsoluteUrl,
                        ConflictPolicy = ConflictPolicy.ServerWins,
                        CreatedBy = UserServiceInstance.GetCurrentUserObjectId(),
                        CreatedByEmail = UserServiceInstance.GetCurrent().Email
                    });
                }
            }
            return items;
        }


        public List<SPSite> GetAllSites()
        {
            var sites = new List<SPSite>();

            foreach (var item in ContentTypeServiceInstance.GetAllWebs(null, true))
            {
                // Fields are read by position: 0 is the id, 1 the relative URL, 2 the title, 4 the
                // push flag and 5 the pull flag. Missing fields give an empty title and false
                // flags, and index 3 is not read.
                var values = item.Split(',');

                var id = values[0];
                var relativeurl = values[1];
                var title = values.Length > 2 ? values[2] : string.Empty;

                var isRoot = id == CoreUtility.GetPipedSiteIdWebIdForRoot();

                sites.Add(new SPSite
                {
                    SiteId = id,
                    SiteTitle = title,
                    SiteRelativeUrl = relativeurl,
                    SiteAbsoluteUrl = (string.IsNullOrEmpty(title)) ? ContentTypeServiceInstance.GetRootSiteUrl() : ContentTypeServiceInstance.GetServerUrl() + "/" + relativeurl,
                    IsPushEnabled = isRoot || (values.Length > 4 && Convert.ToBoolean(values[4])),
                    IsPullEnabled = !isRoot && (values.Length > 5 && Convert.ToBoolean(values[5])),
                });
            }

            // At first this is the same list object as sites. Placeholders added during the first
            // non-root pass therefore also land in sites, and the loop below visits them because
            // Count is read on every pass. After that pass, allSites is a new sorted copy.
            var allSites = sites;

            for (var i = 0; i < sites.Count(); i++)
            {
                Log.Debug($"GetAllSites: siteTitle - {sites[i].SiteTitle}");
                Log.Debug($"GetAllSites: Current Site Id - {sites[i].SiteId}");

                if (!string.Equals(sites[i].SiteId, CoreUtility.GetPipedSiteIdWebIdForRoot(), StringComparison.InvariantCultureIgnoreCase))
                {
                    // Adds a placeholder for each ancestor URL of this site that no entry covers
                    // yet.
                    allSites = AddMissingSites(allSites, sites[i].SiteAbsoluteUrl).OrderBy(s => s.SiteAbsoluteUrl).ToList();
                }
            }

            foreach (var site in allSites)
            {
                if (string.Equals(site.SiteId, CoreUtility.GetPipedSiteIdWebIdForRoot(), StringComparison.InvariantCultureIgnoreCase))
                {
                    site.IsParentWeb = true;
                    continue;
                }

                // This is a substring test on relative URLs. It is true when any entry contains
                // this site's relative URL followed by "/".
                site.IsParentWeb = allSites.Any(title => title.SiteRelativeUrl.Contains(site.SiteRelativeUrl + "/"));
                // The parent is the entry whose absolute URL equals this URL with its last segment
                // removed. With no such entry, ParentSiteId is null.
                var parentSite = allSites.FirstOrDefault(x => x.SiteAbsoluteUrl.Equals(GetParentSite(site.SiteAbsoluteUrl).Item2, StringComparison.CurrentCultureIgnoreCase));
                site.ParentSiteId = parentSite?.SiteId;
            }

            return allSites.OrderBy(s => s.SiteAbsoluteUrl).ToList();
        }

        public bool IsSiteRestricted(string siteId=null)
        {
            // With no argument, the current site's piped id is used.
            var currentSiteId = siteId ?? CoreUtility.GetPipedSiteIdWebIdForCurrentSite();
            var currentSite = GetAllSites()
                .FirstOrDefault(m => m.SiteId.Equals(currentSiteId,StringComparison.CurrentCultureIgnoreCase));

            Log.Debug($"IsSiteRestricted: currentSiteId - {currentSiteId} IsPullEnabled - {currentSite?.IsPullEnabled}  IsPushEnabled - {currentSite?.IsPushEnabled}");
            // A site counts as restricted when it is not found, has an empty id (as placeholders
            // do), or has neither push nor pull enabled.
            return currentSite == null || string.IsNullOrEmpty(currentSite.SiteId) || (!currentSite.IsPullEnabled && !currentSite.IsPushEnabled);
        }

        private Tuple<string,string> GetParentSite(string url)
        {
            var splittedUrl = url.Split('/');
            var parentSite = url.Substring(0, url.LastIndexOf('/'));
            return new Tuple<string, string>(splittedUrl[splittedUrl.Length - 2],parentSite);
        }

        private List<SPSite> AddMissingSites(List<SPSite> allSites, string siteUrl)
        {
            var parentsite = GetParentSite(siteUrl);
            Log.Debug($"AddMissingSites: parentsite item1 - {parentsite.Item1}  parentsite item2 -{parentsite.Item2}");
            var isParentSite = allSites.Any(x => x.SiteAbsoluteUrl.Equals(parentsite.Item2, StringComparison.CurrentCultureIgnoreCase));
            Log.Debug($"AddMissingSites: isParentSite - {isParentSite}");

            if (!isParentSite)
            {
                allSites.Add(new SPSite()
                {
                    SiteId = string.Empty,
                    SiteTitle = parentsite.Item1,
                    SiteRelativeUrl = new Uri(parentsite.Item2).PathAndQuery.TrimStart('/'),
                    SiteAbsoluteUrl = parentsite.Item2,
                    IsParentWeb = true,
                    IsPushEnabled = false,
                    IsPullEnabled = false,
                });
                return AddMissingSites(allSites, parentsite.Item2);
            }
            return allSites;
        }
    }
}
