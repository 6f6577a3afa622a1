/*
 * Declares content distribution between SharePoint sites, on top of the IBaseService context and
 * token: listing the portal, sites and subsites, checking where a list item was pushed, building
 * queue messages for target sites, site restriction checks and clearing cached push status.
 */
using Zenlatro.Common.Entities.Distribution;
using Zenlatro.Interchange.Core.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IContentDistributionService : IBaseService
    {
        List<SPSite> GetAllSites();
        SPSite GetPortalSite();
        List<SPSite> GetAllSubSites();
        Task<List<SPSite>> ItemPushedToSubsite(string siteId, string listName, int itemId);
        Task<bool> IsItemPushedToAnySubSite(string siteId, string listName, int itemId);
        List<DistributeQueueItem> GenerateQueueMessages(string listName, List<string> itemIds, SPSite sourceSite, List<SPSite> targetSites);
        bool IsSiteRestricted(string siteId = null);
        /// <summary>
        /// Accepts the same DistributeQueueItem list type that GenerateQueueMessages returns.
        /// </summary>
        void ClearItemsPushStatusCache(List<DistributeQueueItem> items, string listName);
    }
}
