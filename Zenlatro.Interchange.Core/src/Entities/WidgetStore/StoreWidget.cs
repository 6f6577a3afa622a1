/*
 * Store listing entry for one widget, carrying its identity, display data, download and storage
 * locations, versions and install state.
 */
using System;

namespace Zenlatro.Interchange.Core.Entities.WidgetStore
{
    public class StoreWidget
    {
        public string ID { get; set; }
        public string Title { get; set; }
        public string WidgetName { get; set; }
        public string WidgetClass { get; set; }
        public string WidgetProperties { get; set; }
        public bool IsSystemShipped { get; set; }
        public bool IsModified { get; set; }
        public string Version { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// The creation date is kept as text rather than a DateTime, so any parsing or ordering is
        /// left to the code that reads it.
        /// </summary>
        public string DateCreated { get; set; }
        public bool IsCompatible { get; set; }
        public Boolean IsInstalled { get; set; }
        public Boolean IsUpgradable { get; set; }
        public string Icon { get; set; }
        public string Description { get; set; }
        public string JSDownloadURL { get; set; }
        public string StorageURI { get; set; }
        public string InstallFile { get; set; }        
        /// <summary>
        /// Version, WidgetVersion and InstalledWidgetVersion are separate strings. Nothing here
        /// compares them or derives IsUpgradable or IsInstalled; whoever fills this object must set
        /// those flags.
        /// </summary>
        public string WidgetVersion { get; set; }
        public string InstalledWidgetVersion { get; set; }
        public Boolean UpdateJSOnly { get; set; }
    }
}
