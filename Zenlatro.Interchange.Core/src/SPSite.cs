using System;

namespace Zenlatro.Interchange.Core
{
    /* [Overview]
     * This class is a data structure representation of a row in "DSS Configured Sites" in Admin tenant.
     */

    [Serializable()]
    public class SPSite
    {
        #region Common properties

        /// <summary>
        /// One row of configured sites. ParentSiteId links a site to its parent, and the Push/Pull
        /// flags hold the row's two enable settings.
        /// </summary>
        public string SiteId { get; set; }

        public string SiteTitle { get; set; }

        public string SiteRelativeUrl { get; set; }

        public string SiteAbsoluteUrl { get; set; }

        public string ParentSiteId { get; set; }

        public bool IsParentWeb { get; set; }

        public bool IsPushEnabled { get; set; }

        public bool IsPullEnabled { get; set; }
        #endregion Common properties
    }
}
