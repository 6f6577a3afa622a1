/*
 * Declares page operations: listing page types, reading page-to-widget maps optionally narrowed by
 * page id or type, and adding a page, which returns a string.
 */
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Entities.Instructions;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IPageManagementService
    {
        List<PageType> GetPageTypes(bool useRootWeb);
        /// <summary>
        /// useRootWeb defaults to true here, while GetPageTypes and AddPage require it.
        /// </summary>
        List<PageWidgetMap> GetDataForPage(string pageId=null, string pageType = null, bool useRootWeb = true);
        string AddPage(PageObject pageObject , bool useRootWeb);
    }
}
