/*
 * Builds the widget store catalogue from the cloud-storage directories published under the current
 * product version. Each entry is marked with install, compatibility and upgrade status by
 * comparing it against the site's installed-widgets list. That list is held in a dictionary keyed
 * by lowercased widget class and cached under a per-site key. The same storage service downloads
 * and uploads widget packages. Listing, downloading and uploading all check
 * AppSettings.DisableWidgetStore first.
 */
using System;
using System.Collections.Generic;
using Zenlatro.Common;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities.WidgetStore;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Interchange.Services.Instructions;
using Zenlatro.Interchange.Services.Storage;

namespace Zenlatro.Interchange.Services
{
    public class WidgetStoreService : IWidgetStore
    {
        /// <summary>
        /// This is the storage backend chosen by the constructor, and it is used for listing,
        /// downloading and uploading.
        /// </summary>
        private readonly ICloudStorage storageService;

        public List<StoreWidget> GetWidgetStoreList()
        {
            var widgetList = new List<StoreWidget>();


            // When the store is disabled, this method returns an empty list, whereas the download
            // method throws instead.
            if (!AppSettings.DisableWidgetStore)
            {
                string productVersion = CoreUtility.GetVersions()["ProductVersion"];

                List<ICloudDirectory> widgetDirs = storageService.GetAllDirectories(productVersion);

                foreach (ICloudDirectory dir in widgetDirs)
                {
                    // Metadata keys that are missing default to an empty string, except
                    // Description, which has its own fallback text.
                    string widgetClass = !dir.Metadata.ContainsKey("WidgetClass") ? string.Empty : dir.Metadata["WidgetClass"];
                    string version = !dir.Metadata.ContainsKey("Version") ? string.Empty : dir.Metadata["Version"];
                    string widgetVersion = !dir.Metadata.ContainsKey("WidgetVersion") ? string.Empty : dir.Metadata["WidgetVersion"];

                    bool isWidgetInstalled = IsWidgetInstalled(widgetClass);

                    bool isWidgetCompatible = IsWidgetCompatible(version);

                    // This is called even for widgets that are not installed. Its result is then
                    // discarded by the two lines below, and any parse failure inside it becomes
                    // (false, "Error getting version").
                    var isUpgradableResult = IsWidgetUpgradable(widgetClass, widgetVersion);  //we need to send the version of the widget package to compare with the widget version installed.

                    // A widget that is not installed is reported as not upgradable, with an
                    // installed version of "NA".
                    bool widgetIsUpgradable = isWidgetInstalled ? isUpgradableResult.Item1 : false;
                    string installedVersion = isWidgetInstalled ? isUpgradableResult.Item2 : "NA";
                    string title = !dir.Metadata.ContainsKey("WidgetName") ? string.Empty : dir.Metadata["WidgetName"];
                    string createdBy = !dir.Metadata.ContainsKey("CreatedBy") ? string.Empty : dir.Metadata["CreatedBy"];
                    string icon = !dir.Metadata.ContainsKey("Icon") ? string.Empty : dir.Metadata["Icon"];
                    string description = !dir.Metadata.ContainsKey("Description") ? "No Description Avaiable" : dir.Metadata["Description"];
                    string jsdownloadUrl = !dir.Metadata.ContainsKey("JSDownloadURL") ? string.Empty : dir.Metadata["JSDownloadURL"];
                    string dateCreated = !dir.Metadata.ContainsKey("DateCreated") ? string.Empty : dir.Metadata["DateCreated"];
                    string archiveFileName = !dir.Metadata.ContainsKey("InstallFile") ? string.Empty : dir.Metadata["InstallFile"];
                    // The install path is the storage URI plus "/" plus the archive name. If
                    // InstallFile is missing, the path ends in "/".
                    string instFile = (dir.StorageUri + "/" +archiveFileName);
                    // The flag depends only on whether the key is present, whatever its value.
                    bool updateJsOnly = dir.Metadata.ContainsKey("UpdateJSOnly");

                    widgetList.Add(new StoreWidget
                    {
                        Title = title,
                        WidgetName = title,
                        CreatedBy = createdBy,
                        Version = version,
                        WidgetVersion = widgetVersion,
                        IsInstalled = isWidgetInstalled,
                        IsCompatible = isWidgetCompatible,
                        IsUpgradable = widgetIsUpgradable,
                        Icon = icon,
                        DateCreated = dateCreated,
                        WidgetClass = widgetClass,
                        Description = description,
                        JSDownloadURL = jsdownloadUrl,
                        StorageURI = dir.StorageUri,
                        InstallFile = instFile,
                        InstalledWidgetVersion = installedVersion,
                        UpdateJSOnly = updateJsOnly

                    });
                }
            }
            return widgetList;
        }

        public byte[] GetWidgetExportFile(StoreWidget path)
        {
            if (AppSettings.DisableWidgetStore) throw new Exception("Widget Store is disabled.");
            // This downloads the package bytes from the path composed in GetWidgetStoreList.
            return storageService.DownloadByteArray(path.InstallFile);
        }

        private bool IsWidgetInstalled(string widgetClass)
        {
            bool isInstalled = false;

            var installedWidgets = GetInstalledWidgets();
            
            // The class is lowercased and trimmed to match the keys built in GetInstalledWidgets.
            // An empty or null class never counts as installed.
            if (!string.IsNullOrEmpty(widgetClass) && installedWidgets.Count > 0 && installedWidgets.ContainsKey(widgetClass.ToLower().Trim()))
            {
                isInstalled = true;
            }
            return isInstalled;
        }

        /// <summary>
        /// This method caches all the installed widgets in dictionary 
        /// with widgetclass(lowercase) is as key and version as its value. 
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, string> GetInstalledWidgets()
        {
            string dictCacheKey = InterChangeKeys.GetInstalledWidgetsCacheKey(CoreUtility.GetPipedSiteIdWebId());
            // Entries are cached per site and web key, so later calls reuse the dictionary instead
            // of querying the list again.
            var installedWidgets = AppManager.Caching.Get<Dictionary<string, string>>(dictCacheKey, false);

            if (installedWidgets == null)
            {
                installedWidgets = new Dictionary<string, string>();
                ListService list = new ListService();
                var instWidgets = list.GetItemsFromList(InterChangeKeys.WidgetsList, null,
                    new List<string> { "WidgetClass", "WidgetVersion" }, true, true, 4999);
                foreach (var widgetItem in instWidgets)
                {
                    if (widgetItem["WidgetClass"] != null)
                    {
                        installedWidgets[widgetItem["WidgetClass"].ToString().Trim().ToLower()] = widgetItem["WidgetVersion"] != null ? widgetItem["WidgetVersion"].ToString() : "0.0.0.0";
                    }
                }
                AppManager.Caching.Add(dictCacheKey, installedWidgets, false);
            }
            return installedWidgets;
        }

        private Tuple<bool, string> IsWidgetUpgradable(string widgetClass, string widgetVersion)
        {
            try
            {
                bool widgetUpgradable = false;

                var installedWidgets = GetInstalledWidgets();
                string installedWidgetVersion = null;
                if (installedWidgets.ContainsKey(widgetClass.ToLower().Trim()))
                {
                    installedWidgetVersion = installedWidgets[widgetClass.ToLower().Trim()];
                }
                Version instaledWidget = new Version(string.IsNullOrEmpty(installedWidgetVersion) ? "0.0.0.0" : installedWidgetVersion);
                Version newWidgetPackage = new Version(widgetVersion);
                if (instaledWidget < newWidgetPackage)
                {
                    widgetUpgradable = true;
                }
                return new Tuple<bool, string>(widgetUpgradable, instaledWidget.ToString());

            }
            catch (Exception)
            {
                return new Tuple<bool, string>(false, "Error getting version");
            }
        }

        private bool IsWidgetCompatible(string version)
        {

            // Throws if the product version is not a valid version. An invalid or empty package
            // version is reported as incompatible.
            Version productVersion = new Version(CoreUtility.GetVersions()["ProductVersion"]);
            //This  should be the current product version. 
            Version widgetVersion;
            if (!Version.TryParse(version, out widgetVersion))
            {
                return false;
            }
            int ret = 1;
            bool isWidgetVersionCompatibleWithProductVersion = false;
            // Only product 4.5.x accepts widgets, and then only those with major version 4 and
            // minor version 5 or 1. For example, product 4.5.2 with widget 4.1.0 gives ret 0 and a
            // match, so it is compatible. Widget 5.5 gives ret -1, so it is not. Product 4.6 is
            // never compatible.
            if (productVersion.Major.Equals(4) && productVersion.Minor.Equals(5))
            {
                ret = productVersion.Major.CompareTo(widgetVersion.Major);
                isWidgetVersionCompatibleWithProductVersion = widgetVersion.Minor.Equals(5) || widgetVersion.Minor.Equals(1);

            }
            else
            {
                ret = 1;//Incompatible
            }
            return ret == 0 && isWidgetVersionCompatibleWithProductVersion;

        }

        public bool UploadWidgetExport(string path, System.IO.Stream filestream)
        {
            bool ret = false;
            // Returns false without uploading when the store is disabled. Otherwise it returns
            // true once UploadStream returns, and exceptions from the upload propagate.
            if (!AppSettings.DisableWidgetStore)
            {
               storageService.UploadStream(filestream, path);
               ret = true;
            }
            return ret;
        }

        public string GetWidgetExportFile(string path)
        {
            // This string-path overload always throws; downloads go through the StoreWidget
            // overload, which returns bytes.
            throw new NotSupportedException();
        }

        /// <summary>
        /// The parameterless constructor wires in ExternalAzureFileStorageService, and the other
        /// constructor accepts any ICloudStorage.
        /// </summary>
        public WidgetStoreService() : this(new ExternalAzureFileStorageService()) { }

        public WidgetStoreService(ICloudStorage service)
        {
            storageService = service;
        }

    }

}
