using System.Configuration;
using CoreKeys = Zenlatro.Interchange.Core.InterChangeKeys;

namespace Zenlatro.SiteDeployer.Common
{
    /// <summary>
    /// The deployer's keys: the list names come from Interchange.Core, the rest from the
    /// deployer's config (comma-separated values, empty when unset).
    /// </summary>
    public static class InterChangeKeys
    {
        public static string DeleteLists => ConfigurationManager.AppSettings["zenlatro:DeleteLists"] ?? string.Empty;
        public static string ExportLists => ConfigurationManager.AppSettings["zenlatro:ExportLists"] ?? string.Empty;
        public static string BaseSiteUrl => ConfigurationManager.AppSettings["zenlatro:BaseSiteUrl"] ?? string.Empty;

        public static string WidgetsList => CoreKeys.WidgetsList;
        public static string WidgetViewsList => CoreKeys.WidgetViewsList;
        public static string WidgetPropertiesList => CoreKeys.WidgetPropertiesList;
        public static string StreamCardsList => CoreKeys.StreamCardsList;
    }
}
