/*
 * One version of a page. ModelMapper fills PageId and any blank id, name, description and priority
 * group, then derives PageProperties and Widgets from PageDefinition; Title and IsActive are left
 * as given.
 */
using System.Collections.Generic;

namespace Zenlatro.SiteDeployer.Models
{
    public class PageVersion
    {
        public string Title { get; set; }
        public string PageId { get;  set; }
        public string PageVersionId { get; set; }
        public string PageVersionName { get; set; }
        public string PageVersionDescription { get; set; }
        public string PageVersionPriorityGroup { get; set; }
        public bool IsActive { get; set; }
        public PageDefinition PageDefinition { get; set; }
        public PageProperties PageProperties { get; set; }
        public List<PageWidget> Widgets { get; set; }
    }

}
