/*
 * Two plain records tied to a site by id and name: one pairs the site with a department, the other
 * with one named property value.
 */
namespace Zenlatro.Interchange.Core.Entities.Connector
{
    public class SiteDepartmentMap
    {
        public string SiteId { get; set; }
        public string SiteName { get; set; }
        public string Department { get; set; }
    }

    public class SiteProperties
    {
        public string SiteId { get; set; }
        public string SiteName { get; set; }
        public string PropName { get; set; }
        public string PropValue { get; set; }
    }

}
