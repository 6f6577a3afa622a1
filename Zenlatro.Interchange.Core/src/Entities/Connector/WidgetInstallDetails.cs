/*
 * Specifies where a widget is installed: a site, or a subsite, by id and URL. Four flags choose
 * whether to install the definition, the instances and the content, and whether to register
 * content types.
 */
namespace Zenlatro.Interchange.Core.Entities.Connector
{
    public class WidgetInstallDetails
    {
        public string SiteId { get; set; }

        public string WebId { get; set; }

        public string SiteUrl { get; set; }

        public bool IsSubsite { get; set; }

        public string SubsiteId { get; set; }

        public string SubSiteUrl { get; set; }

        public bool InstallDefinition { get; set; }

        public bool InstallInstances { get; set; }

        public bool InstallContent { get; set; }

        public bool RegisterContentTypes { get; set; }

    }

}
