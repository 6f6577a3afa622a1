/*
 * Data holder for a document library's root folder, server URLs, and its versioning, minor
 * check-in and checkout options.
 */
using Microsoft.SharePoint.Client;

namespace Zenlatro.Interchange.Core.Entities
{
    public class LibrarySettings
    {
        public string RootFolder { get; set; }
        public string RootFolderServerRelativeUrl { get; set; }
        /// <summary>
        /// Kept as a string, while the other option flags are bools.
        /// </summary>
        public string EnableMinorCheckIn { get; set; }
        public string WebServerUrl { get; set; }
        public bool DefaultItemOpenUseListSetting { get; set; }

        public bool EnableVersioning { get; set; }

        public bool EnableMinorVersions { get; set; }

        public bool ForceCheckout { get; set; }
    }
}
