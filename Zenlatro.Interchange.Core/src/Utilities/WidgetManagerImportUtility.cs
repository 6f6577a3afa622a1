/*
 * Moves widget packages between zip archives, unpacked folders and a content site.
 * ExtractWidgetData and GetWidgetDataFromFolder read a package into an ExportResponse. Both follow
 * the same order: definition first, then a pass over every file, then AddViewPaths, then
 * ReplaceLibraryToken. BuildWidgetZipStructure goes the other way and maps zip entry paths to
 * text, fetching view, JS and CSS content from the site. The SaveWidgetFile overloads write
 * templates and files back to the site under its views path, and the
 * MakeDisplayTemplateUrlRelative methods cut site-absolute template URLs in instance properties
 * down to library-relative ones.
 */
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using Zenlatro.Common;
using System.Threading.Tasks;
using System.Linq.Expressions;

namespace Zenlatro.Interchange.Core.Utilities
{
    public static class WidgetManagerImportUtility
    {
        /// <summary>
        /// Reads the archive in one pass and throws on any failure after logging the path. The JS
        /// and CSS item lists come from the definition, so they must exist before the loop can
        /// attach file text to them.
        /// </summary>
        public static ExportResponse ExtractWidgetData(string zipFilePath, string widgetOverrideName)
        {
            var widgetData = new ExportResponse()
            {
                Widgets = new WidgetExportResponse()
            };
            var templateHTMLs = new List<TemplateListItem>();
            try
            {
                TraceEvents.Log.Info($"Widget Import ExtractWidgetData zipFilePath {zipFilePath}");

                using (var archive = ZipFile.OpenRead(zipFilePath))
                {
                    templateHTMLs = new List<TemplateListItem>();
                    var definationEntry = archive.GetEntry("definition/definition.json");
                    // GetEntry matches the full path inside the archive. A package without this
                    // entry gives null here, and the read then throws. WidgetDefinition is stored
                    // as a JSON string inside definition.json, so ToString yields that JSON text,
                    // which is deserialized on the next line.
                    widgetData.Widgets.WidgetDefinition = GetWidgetDataFromStream(definationEntry)["WidgetDefinition"].ToString();
                    var widgetDef = JsonConvert.DeserializeObject<Widget>(widgetData.Widgets.WidgetDefinition);
                    // A non-empty override name wins; null or "" falls back to the name inside the
                    // definition.
                    widgetData.Widgets.WidgetName = !string.IsNullOrEmpty(widgetOverrideName) ? widgetOverrideName : widgetDef.WidgetName;
                    widgetData.Widgets.WidgetCompatibleVersion = GetWidgetDataFromStream(definationEntry)["WidgetCompatibleVersion"].ToString();
                    widgetData.Widgets.WidgetVersion = widgetDef.WidgetVersion;
                    // WidgetJS and WidgetCSS are JSON array strings of file items. Their
                    // WidgetFileUrl values are later matched to archive files by last path
                    // segment.
                    widgetData.Widgets.WidgetJSFiles = widgetDef.WidgetJS == null ? new List<WidgetFileItem>() : JsonConvert.DeserializeObject<List<WidgetFileItem>>(widgetDef.WidgetJS);
                    widgetData.Widgets.WidgetCSSFiles = widgetDef.WidgetCSS == null ? new List<WidgetFileItem>() : JsonConvert.DeserializeObject<List<WidgetFileItem>>(widgetDef.WidgetCSS);

                    // entry.Name is only the file name, without folders, so
                    // "definition/definition.json" arrives here as "definition.json". Two files
                    // with the same name in different folders hit the same case, and the later one
                    // overwrites the earlier.
                    foreach (var entry in archive.Entries)
                    {
                        TraceEvents.Log.Info($"Widget Import ExtractWidgetData entry.Name {entry.Name}");
                        string entryName = entry.Name;
                        // Inside the switch, continue moves on to the next entry. The break in the
                        // default case leaves the switch so that .js and .css files reach the
                        // checks below. Folder entries have an empty Name and fall through both,
                        // so they are ignored.
                        switch (entryName)
                        {
                            case "definition.json":
                                // declaration extraction is performed outside of the loop hence the exclusion here
                                continue;
                            case "instances.json":
                                widgetData.Widgets.WidgetInstances = GetWidgetDataFromStream(entry)["WidgetInstances"].ToString();
                                continue;
                            case "views.json":
                                widgetData.Widgets.WidgetViews = GetWidgetDataFromStream(entry)["WidgetViews"].ToString();
                                continue;
                            case "config.json":
                                // Options keeps the whole config.json object as JSON text, not a
                                // single property.
                                widgetData.Widgets.Options = GetWidgetDataFromStream(entry).ToString();
                                continue;
                            case "contenttypes.xml":
                                widgetData.Widgets.ContentTypes = GetWidgetDataFromStreamAsString(entry);
                                continue;
                            case "terms.xml":
                                widgetData.Widgets.Terms = GetWidgetDataFromStreamAsString(entry);
                                continue;
                            default:
                                if (entry.Name.EndsWith(".html"))
                                {
                                    // Path is only the file name here. AddViewPaths replaces it
                                    // with the full view template URL once all entries are read.
                                    TemplateListItem templateItem = new TemplateListItem();
                                    templateItem.TemplateHTML = GetWidgetFileFromStream(entry);
                                    templateItem.Path = entry.Name;
                                    templateItem.EnableMIMECheckValidation = false;
                                    TraceEvents.Log.Info($"Widget Import .html templateItem.Path {templateItem.Path}");
                                    templateHTMLs.Add(templateItem);
                                    continue;
                                }
                                break;
                        }

                        if (entry.Name.EndsWith(".js"))
                        {
                            var jsFile = GetWidgetFileFromStream(entry);
                            // Matches on the last '/' segment of the URL. For example,
                            // "/lib/js/widgets/chart.js" matches an entry named "chart.js". If no
                            // item matches, Find returns null and the next line throws, so every
                            // .js file in the archive must be listed in WidgetJS.
                            var widgetFileItem = widgetData.Widgets.WidgetJSFiles.Find(x => GetFileNameFromURI(x.WidgetFileUrl).Equals(entry.Name));
                            widgetFileItem.FileText = jsFile;
                        }
                        else if (entry.Name.EndsWith(".css"))
                        {
                            var cssFile = GetWidgetFileFromStream(entry);
                            // Same rule as for JS: every .css entry must match a WidgetCSS item by
                            // file name, or the assignment throws.
                            var widgetFileItem = widgetData.Widgets.WidgetCSSFiles.Find(x => GetFileNameFromURI(x.WidgetFileUrl).Equals(entry.Name));
                            widgetFileItem.FileText = cssFile;
                        }
                    }
                    widgetData.Widgets.WidgetViewHTML = templateHTMLs;

                    if (widgetData.Widgets.WidgetViewHTML.Count > 0)
                    {
                        // AddViewPaths deserializes WidgetViews, so views.json must have been read
                        // when any .html file exists.
                        AddViewPaths(ref widgetData);
                    }
                }

                // Runs after the archive is closed, and after AddViewPaths so that view paths
                // taken from WidgetViews get the token replaced too.
                ReplaceLibraryToken(widgetData, CoreUtility.GetAssetLibraryName());
            }
            catch (Exception)
            {
                TraceEvents.Log.Error($"Widget Import ExtractWidgetData zipFilePath {zipFilePath}");
                throw;
            }

            return widgetData;
        }

        /// <summary>
        /// Returns a map from zip entry path to entry text. The five fixed entries are added first
        /// with Add, so they cannot collide. View, JS and CSS entries are keyed by file name only,
        /// and the first item with a given name wins. The Populate calls refetch content from the
        /// site and overwrite TemplateHTML and FileText on the passed-in widgetData.
        /// </summary>
        public static Dictionary<string, string> BuildWidgetZipStructure(IContentTypeService contentTypeService, ExportResponse widgetData)
        {
            var views = new { WidgetViews = widgetData.Widgets.WidgetViews };
            var instances = new { WidgetInstances = widgetData.Widgets.WidgetInstances };
            string itemsString = JsonConvert.SerializeObject(instances);
            string viewsString = JsonConvert.SerializeObject(views);

            var config = new
            {
                IsPartialDefinition = widgetData.Widgets.IsPartialDefinition,
                IsDashboardWidget = widgetData.Widgets.IsDashboardWidget,
                IsAppManagerWidget = widgetData.Widgets.IsAppManagerWidget,
                LibrarySettings = new { EnableVersioning = widgetData.Widgets.EnableVersioning, EnableApproval = widgetData.Widgets.EnableApproval }
            };
            string configString = JsonConvert.SerializeObject(config);

            // WidgetDefinition is already JSON text and is serialized as a string value.
            // ExtractWidgetData reverses this by reading ["WidgetDefinition"] and deserializing it
            // again.
            var def = new
            {
                WidgetName = widgetData.Widgets.WidgetName,
                WidgetCompatibleVersion = widgetData.Widgets.WidgetCompatibleVersion,
                WidgetVersion = widgetData.Widgets.WidgetVersion,
                WidgetDefinition = widgetData.Widgets.WidgetDefinition
            };
            var defString = JsonConvert.SerializeObject(def);

            // create a dictionary for zip entries
            Dictionary<string, string> zipEntriesDictionary = new Dictionary<string, string>();
            // add definition to dictionary
            zipEntriesDictionary.Add("definition/definition.json", defString);
            zipEntriesDictionary.Add("instances/instances.json", itemsString);
            zipEntriesDictionary.Add("views/views.json", viewsString);
            zipEntriesDictionary.Add("contenttypes/contenttypes.xml", widgetData.Widgets.ContentTypes);
            zipEntriesDictionary.Add("config.json", configString);

            // Get List of View Paths and AddPaths to package name
            PopulateViewHTML(contentTypeService, ref widgetData);
            foreach (var viewHTML in widgetData.Widgets.WidgetViewHTML)
            {
                string viewName = Path.GetFileName(viewHTML.Path);
                string viewNameForZip = $"views/{viewName}";
                // Two views in different folders with the same file name, such as "a/card.html"
                // and "b/card.html", both map to "views/card.html". Only the first is kept.
                if (!zipEntriesDictionary.ContainsKey(viewNameForZip))
                {
                    zipEntriesDictionary.Add(viewNameForZip, viewHTML.TemplateHTML);
                }
            }


            // Get List of JS Paths and AddPaths to package name
            PopulateJSFiles(contentTypeService, ref widgetData);
            foreach (var jsfile in widgetData.Widgets.WidgetJSFiles)
            {
                string jsName = Path.GetFileName(jsfile.WidgetFileUrl);
                // Path.GetFileName returns "" for a URL ending in a separator and null for a null
                // URL. Both are skipped here instead of producing an entry named "js/widgets/".
                if (!string.IsNullOrEmpty(jsName))
                {
                    string jsNameForZip = $"js/widgets/{jsName}";
                    if (!zipEntriesDictionary.ContainsKey(jsNameForZip))
                    {
                        zipEntriesDictionary.Add(jsNameForZip, jsfile.FileText);
                    }
                }
            }

            // Get List of CSS Paths and AddPaths to package name
            PopulateCSSFiles(contentTypeService, ref widgetData);
            foreach (var cssfile in widgetData.Widgets.WidgetCSSFiles)
            {
                string cssName = Path.GetFileName(cssfile.WidgetFileUrl);
                if (!string.IsNullOrEmpty(cssName))
                {
                    string cssNameForZip = $"css/{cssName}";
                    if (!zipEntriesDictionary.ContainsKey(cssNameForZip))
                    {
                        zipEntriesDictionary.Add(cssNameForZip, cssfile.FileText);
                    }
                }
            }

            return zipEntriesDictionary;
        }

        /// <summary>
        /// Copies the upload stream into the temp upload folder under fileName. The returned status
        /// is "OK" on success or the exception message on failure. If CombineWithinFolder rejects
        /// the name, filepath stays empty.
        /// </summary>
        public static ExtractZipResponse ExtractZipToTempDirectory(string widgetName, string fileName, string fileType, int fileSize, Stream zipFileStream)
        {
            string status = "ERROR";
            string fullpath = string.Empty;
            string WidgetManagerFolderPath = AppSettings.TempUploadPath;
            try
            {
                fullpath = CombineWithinFolder(WidgetManagerFolderPath, fileName);
                // File.Create truncates an existing file with the same name.
                var fs = File.Create(fullpath);
                // Rewinds so the whole upload is copied even if the stream was read before. A
                // non-seekable stream throws here, and the message becomes the status.
                zipFileStream.Seek(0, System.IO.SeekOrigin.Begin);
                zipFileStream.CopyTo(fs);
                fs.Dispose();
                status = "OK";
            }
            catch (Exception ex)
            {
                status = ex.Message;
            }

            return new ExtractZipResponse
            {
                status = status,
                filepath = fullpath,
                widgetname = widgetName
            };
        }

        /// <summary>
        /// Writes the zip bytes to "&lt;WidgetName&gt;.zip" in the temp upload folder, replacing
        /// any existing file. It reports status and path the same way as the stream overload.
        /// </summary>
        public static ExtractZipResponse ExtractZipToTempDirectory(byte[] zipArray, Entities.WidgetStore.StoreWidget widgetData)
        {
            string status = "ERROR";
            string fileName = string.Empty;
            string WidgetManagerFolderPath = string.Empty;
            string fullPath = string.Empty;
            WidgetManagerFolderPath = AppSettings.TempUploadPath;

            try
            {
                fileName = $"{widgetData.WidgetName}.zip";
                fullPath = CombineWithinFolder(WidgetManagerFolderPath, fileName);
                File.WriteAllBytes(fullPath, zipArray);
                status = "OK";
            }
            catch (Exception ex)
            {
                status = ex.Message;
            }

            return new ExtractZipResponse
            {
                status = status,
                filepath = fullPath,
                widgetname = widgetData.WidgetName
            };
        }

        /// <summary>
        /// Combines the folder and file name and throws UnauthorizedAccessException unless the
        /// resolved path lies under the resolved folder. For example, folder "C:\temp" and file
        /// "..\x.zip" resolve to "C:\x.zip", which does not start with "C:\temp\", so it throws.
        /// The separator is appended to the prefix so that "C:\temp2\x.zip" does not pass as being
        /// under "C:\temp".
        /// </summary>
        private static string CombineWithinFolder(string folderPath, string fileName)
        {
            string combined = Path.Combine(folderPath, fileName);
            // An empty folder path is resolved as the current directory, since GetFullPath rejects
            // "".
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(folderPath) ? "." : folderPath);
            string prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            // The comparison ignores case, so a difference only in letter case does not cause a
            // rejection.
            if (!Path.GetFullPath(combined).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException($"File name {fileName} is outside the upload folder.");
            }
            return combined;
        }

        /// <summary>
        /// Fetches each view's HTML from the site root URL joined with the view Path. It overwrites
        /// TemplateHTML in place and does not skip empty paths.
        /// </summary>
        private static void PopulateViewHTML(IContentTypeService contentTypeService, ref ExportResponse widgetData)
        {
            IContentTypeService contentTypeSvc = contentTypeService;
            var siteURL = contentTypeSvc.GetRootSiteUrl();
            foreach (TemplateListItem viewFile in widgetData.Widgets.WidgetViewHTML)
            {
                viewFile.TemplateHTML = contentTypeSvc.GetTemplateHtml(siteURL + viewFile.Path);
            }
        }

        /// <summary>
        /// Loads JS text through the same template fetch used for HTML, skipping items without a
        /// URL. The URL is appended directly to the root site URL, so it is expected to be
        /// site-relative.
        /// </summary>
        private static void PopulateJSFiles(IContentTypeService contentTypeService, ref ExportResponse widgetData)
        {
            IContentTypeService contentTypeSvc = contentTypeService;
            var siteURL = contentTypeSvc.GetRootSiteUrl();
            foreach (WidgetFileItem jsFile in widgetData.Widgets.WidgetJSFiles)
            {
                if (!string.IsNullOrEmpty(jsFile.WidgetFileUrl))
                {
                    TraceEvents.Log.Debug($"WidgetManagerImportUtility.PopulateJSFiles site {siteURL} jsFile.WidgetFileUrl {jsFile.WidgetFileUrl}");
                    jsFile.FileText = contentTypeSvc.GetTemplateHtml(siteURL + jsFile.WidgetFileUrl);
                }
            }
        }

        /// <summary>
        /// Same as PopulateJSFiles, but for CSS items and without the debug log.
        /// </summary>
        private static void PopulateCSSFiles(IContentTypeService contentTypeService, ref ExportResponse widgetData)
        {
            IContentTypeService contentTypeSvc = contentTypeService;
            var siteURL = contentTypeSvc.GetRootSiteUrl();
            foreach (WidgetFileItem cssFile in widgetData.Widgets.WidgetCSSFiles)
            {
                if (!string.IsNullOrEmpty(cssFile.WidgetFileUrl))
                {
                    cssFile.FileText = contentTypeSvc.GetTemplateHtml(siteURL + cssFile.WidgetFileUrl);
                }
            }
        }

        /// <summary>
        /// Replaces each template's bare file name with the matching view's ViewTemplateUrl. The
        /// match is the first view whose URL contains "/" plus the file name. For example, Path
        /// "card.html" and ViewTemplateUrl "/x/{AssetLibraryName}/views/card.html" give that full
        /// URL as the new Path. A template with no matching view makes currentItem null, and the
        /// log line then throws.
        /// </summary>
        private static void AddViewPaths(ref ExportResponse req)
        {
            List<TemplateListItem> templateHTMLs = req.Widgets.WidgetViewHTML;
            var items = JsonConvert.DeserializeObject<List<WidgetViewsItem>>(req.Widgets.WidgetViews);
            foreach (var item in templateHTMLs)
            {
                TraceEvents.Log.Debug($"AddViewPaths item.Path {item.Path}");
                var currentItem = items.Find(x => x.ViewTemplateUrl.Contains($"/{item.Path}"));
                TraceEvents.Log.Debug($"AddViewPaths actualPath {currentItem.ViewTemplateUrl}");
                item.Path = currentItem.ViewTemplateUrl;
            }
        }

        /// <summary>
        /// Parses the whole entry as JSON and casts the root to JObject. A root array or value
        /// makes the cast throw InvalidCastException.
        /// </summary>
        private static JObject GetWidgetDataFromStream(ZipArchiveEntry entry)
        {
            var obj = new JObject();
            using (var readStream = new StreamReader(entry.Open()))
            {
                using (var jsonReader = new JsonTextReader(readStream))
                {
                    obj = (JObject)JToken.ReadFrom(jsonReader);
                }
            }
            return obj;
        }

        /// <summary>
        /// Reads the entry as raw text, used for the XML files. StreamReader decodes as UTF-8
        /// unless the data starts with a byte order mark.
        /// </summary>
        private static string GetWidgetDataFromStreamAsString(ZipArchiveEntry entry)
        {
            string result = null;
            using (var readStream = new StreamReader(entry.Open()))
            {
                result = readStream.ReadToEnd();
            }
            return result;
        }

        /// <summary>
        /// Reads a text file from the archive, used for HTML, JS and CSS. It returns "" only for an
        /// empty entry.
        /// </summary>
        private static string GetWidgetFileFromStream(ZipArchiveEntry entry)
        {
            string templateHtml = string.Empty;
            using (var readStream = entry.Open())
            {
                using (var streamReader = new StreamReader(readStream))
                {
                    templateHtml = streamReader.ReadToEnd();
                }
            }
            return templateHtml;
        }



        /// <summary>
        /// TrimStart and TrimEnd remove every leading '[' and every trailing ']', not just one
        /// pair. For example, "[{}]" becomes "{}", while "[[1],[2]]" becomes "1],[2".
        /// </summary>
        public static string CleanWidgetJSON(string input)
        {
            return input.TrimStart(new char[] { '[' }).TrimEnd(new char[] { ']' });
        }
        /// <summary>
        /// Returns the text after the last '/'. A URL with no '/' is returned whole, and one ending
        /// in '/' gives "". A null URL throws.
        /// </summary>
        private static string GetFileNameFromURI(string url)
        {
            string[] splitResult = url.Split('/');
            return splitResult[splitResult.Length - 1];
        }

        /// <summary>
        /// Ensures the template folder exists, then saves the file. Errors are logged and
        /// swallowed, so one failed file does not stop a caller's loop. A null file is only logged.
        /// </summary>
        public static void SaveWidgetFile(IContentTypeService contentTypeService, TemplateListItem file)
        {
            TraceEvents.Log.Info($"WidgetManagerImportUtility.SaveWidgetFile {file?.Path}");

            if (file != null)
            {
                try
                {
                    IContentTypeService contentTypeSvc = contentTypeService;
                    contentTypeService.EnsureTemplatesFolder(file);
                    contentTypeSvc.SaveTemplateHtml(file);
                }
                catch (Exception ex)
                {
                    TraceEvents.Log.Error($"ERROR SAVING WidgetManagerImportUtility.SaveWidgetFile {file.Path} {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Prefixes each item's Path with the lower-cased path of the views site URL and saves it.
        /// Paths are changed in place, so callers see the site-prefixed values afterwards.
        /// </summary>
        public static void SaveWidgetFile(IContentTypeService contentTypeService, List<TemplateListItem> files)
        {
            IContentTypeService contentTypeSvc = contentTypeService;
            Uri siteURL = new Uri(contentTypeSvc.GetSiteURLForViews());
            string ViewsFolderPath = siteURL.AbsolutePath.ToLower();

            // A root site has AbsolutePath "/", so it adds no prefix. This keeps the result from
            // starting with "//" when item paths begin with '/'.
            if (ViewsFolderPath == "/")
            {
                ViewsFolderPath = string.Empty;
            }

            foreach (var item in files)
            {
                // Unescaping before escaping stops already-encoded paths from being encoded twice.
                // For example, "a%20b.html" becomes "a b.html" and then "a%20b.html" again, not
                // "a%2520b.html".
                string itemPathUnencoded = Uri.UnescapeDataString(item.Path);
                item.Path = ViewsFolderPath + Uri.EscapeUriString(itemPathUnencoded);
                SaveWidgetFile(contentTypeService, item);
            }
        }

        /// <summary>
        /// Saves JS or CSS items as non-folder templates, using the same path rules as the template
        /// overload. A null list does nothing. Items with null or empty FileText are skipped, such
        /// as those whose file was not found in the package.
        /// </summary>
        public static void SaveWidgetFile(IContentTypeService contentTypeService, List<WidgetFileItem> files)
        {
            if (files != null)
            {
                IContentTypeService contentTypeSvc = contentTypeService;
                Uri siteURL = new Uri(contentTypeSvc.GetSiteURLForViews());
                string ViewsFolderPath = siteURL.AbsolutePath.ToLower();

                if (ViewsFolderPath == "/")
                {
                    ViewsFolderPath = string.Empty;
                }

                foreach (var item in files)
                {
                    string itemPathUnencoded = Uri.UnescapeDataString(item.WidgetFileUrl);

                    TemplateListItem templateListItem = new TemplateListItem
                    {
                        IsFolder = false,
                        Path = ViewsFolderPath + Uri.EscapeUriString(itemPathUnencoded),
                        TemplateHTML = item.FileText
                    };

                    if (!string.IsNullOrEmpty(templateListItem.TemplateHTML))
                    {
                        SaveWidgetFile(contentTypeService, templateListItem);
                    }
                }
            }
        }

        /// <summary>
        /// Parses each instance's WidgetProperties into a dictionary whose keys ignore case, so
        /// "DisplayTemplateUrl" and "displaytemplateurl" both match. Properties are re-serialized
        /// only when a non-empty template URL was rewritten. JSON keys that differ only in case
        /// make the dictionary constructor throw ArgumentException.
        /// </summary>
        public static List<WidgetInstancesItem> MakeDisplayTemplateUrlRelative(string siteUrl, List<WidgetInstancesItem> widgetInstanceItems)
        {
            foreach (WidgetInstancesItem item in widgetInstanceItems)
            {
                Dictionary<string, object> properties = new Dictionary<string, object>(JObject.Parse(item.WidgetProperties).ToObject<IDictionary<string, object>>(), StringComparer.CurrentCultureIgnoreCase);

                if (properties.ContainsKey("displaytemplateurl"))
                {
                    if (!string.IsNullOrEmpty(properties["displaytemplateurl"].ToString()))
                    {
                        // Setting an existing key keeps its original spelling, so the rewritten
                        // JSON keeps the source casing of the property name.
                        properties["displaytemplateurl"] = MakeDisplayTemplateUrlRelative(siteUrl, properties["displaytemplateurl"].ToString());
                        item.WidgetProperties = JObject.FromObject(properties).ToString();
                    }
                }
            }

            return widgetInstanceItems;
        }

        /// <summary>
        /// Same rewrite as MakeDisplayTemplateUrlRelative, run with Parallel.ForEach. Each
        /// iteration builds its own dictionary and writes only its own instance. An exception in
        /// any iteration surfaces as an AggregateException after the loop.
        /// </summary>
        public static List<WidgetInstancesItem> MakeDisplayTemplateUrlRelativeInParallel(string siteUrl, List<WidgetInstancesItem> widgetInstanceItems)
        {
            Parallel.ForEach(widgetInstanceItems, (instance) =>
            {
                Dictionary<string, object> properties = new Dictionary<string, object>(JObject.Parse(instance.WidgetProperties).ToObject<IDictionary<string, object>>(), StringComparer.CurrentCultureIgnoreCase);

                if (properties.ContainsKey("displaytemplateurl"))
                {
                    if (!string.IsNullOrEmpty(properties["displaytemplateurl"].ToString()))
                    {
                        properties["displaytemplateurl"] = MakeDisplayTemplateUrlRelative(siteUrl, properties["displaytemplateurl"].ToString());
                        lock (instance)
                        {
                            instance.WidgetProperties = JObject.FromObject(properties).ToString();
                        }
                    }
                }
            });

            return widgetInstanceItems;
        }

        public static string MakeDisplayTemplateUrlRelative(string siteUrl, string templateUrl)
        {
            TraceEvents.Log.Info($"WidgetManagerImportUtility.MakeDisplayTemplateUrlRelative() siteUrl: {siteUrl} - templateUrl: {templateUrl}");

            string relativeTemplateUrl = templateUrl;

            // An empty siteUrl is skipped because String.Replace throws on an empty search string.
            relativeTemplateUrl = siteUrl.Length > 0 ? relativeTemplateUrl.Replace(siteUrl, "") : relativeTemplateUrl;

            int firstOccurance = System.Web.HttpUtility.UrlDecode(relativeTemplateUrl).ToLower().IndexOf($"/{CoreUtility.GetAssetLibraryName().ToLower()}/");
            TraceEvents.Log.Info($"WidgetManagerImportUtility.MakeDisplayTemplateUrlRelative() firstOccurance: {firstOccurance}");

            if (firstOccurance != -1)
            {
                relativeTemplateUrl = relativeTemplateUrl.Substring(firstOccurance);
            }
            else
            {
                relativeTemplateUrl = string.Empty;
            }

            TraceEvents.Log.Info($"WidgetManagerImportUtility.MakeDisplayTemplateUrlRelative() relativeTemplateUrl: {relativeTemplateUrl}");

            return relativeTemplateUrl;
        }

        /// <summary>
        /// Folder version of ExtractWidgetData, using an explicit library name and null-tolerant
        /// property reads. Directory.GetFiles searches recursively, so files are matched by name
        /// regardless of subfolder. Unlike the zip version, any exception is logged and the method
        /// returns null instead of throwing.
        /// </summary>
        public static ExportResponse GetWidgetDataFromFolder(string folderPath, string widgetOverrideName, string assetLibraryName)
        {
            var widgetData = new ExportResponse()
            {
                Widgets = new WidgetExportResponse()
            };

            try
            {

                var templateHTMLs = new List<TemplateListItem>();
                var defEntry = Path.Combine(folderPath, "definition/", "definition.json");

                widgetData.Widgets.WidgetDefinition = CoreUtility.GetDataFromStream(defEntry)["WidgetDefinition"]?.ToString();
                // A definition.json without WidgetDefinition leaves the name, version and file
                // lists unset, and the file loop still runs.
                if (widgetData.Widgets.WidgetDefinition != null)
                {
                    var widgetDef = JsonConvert.DeserializeObject<Widget>(widgetData.Widgets.WidgetDefinition);
                    widgetData.Widgets.WidgetName = !string.IsNullOrEmpty(widgetOverrideName) ? widgetOverrideName : widgetDef.WidgetName;
                    widgetData.Widgets.WidgetCompatibleVersion = CoreUtility.GetDataFromStream(defEntry)["WidgetCompatibleVersion"]?.ToString();
                    widgetData.Widgets.WidgetVersion = widgetDef.WidgetVersion;
                    widgetData.Widgets.WidgetJSFiles = widgetDef.WidgetJS == null ? new List<WidgetFileItem>() : JsonConvert.DeserializeObject<List<WidgetFileItem>>(widgetDef.WidgetJS);
                    widgetData.Widgets.WidgetCSSFiles = widgetDef.WidgetCSS == null ? new List<WidgetFileItem>() : JsonConvert.DeserializeObject<List<WidgetFileItem>>(widgetDef.WidgetCSS);
                }
                string[] folders = Directory.GetFiles(folderPath, "*", SearchOption.AllDirectories);

                TraceEvents.Log.Info($"Widget Import GetWidgetDataFromFolder folderPath {folderPath}");

                foreach (string filesInRootFolder in folders)
                {

                    string fileName = Path.GetFileName(filesInRootFolder);
                    TraceEvents.Log.Info($"Widget Import GetWidgetDataFromFolder filesInRootFolder {fileName}");

                    switch (fileName)
                    {
                        case "definition.json":
                            // declaration extraction is performed outside of the loop hence the exclusion here
                            continue;
                        case "instances.json":
                            widgetData.Widgets.WidgetInstances = CoreUtility.GetDataFromStream(filesInRootFolder)["WidgetInstances"]?.ToString();
                            continue;
                        case "views.json":
                            widgetData.Widgets.WidgetViews = CoreUtility.GetDataFromStream(filesInRootFolder)["WidgetViews"]?.ToString();
                            continue;
                        case "config.json":
                            widgetData.Widgets.Options = CoreUtility.GetDataFromStream(filesInRootFolder).ToString();
                            continue;
                        case "contenttypes.xml":
                            widgetData.Widgets.ContentTypes = CoreUtility.GetDataFromStreamAsString(filesInRootFolder);
                            continue;
                        case "terms.xml":
                            widgetData.Widgets.Terms = CoreUtility.GetDataFromStreamAsString(filesInRootFolder);
                            continue;
                        default:
                            if (fileName.EndsWith(".html"))
                            {
                                TemplateListItem templateItem = new TemplateListItem();
                                templateItem.TemplateHTML = CoreUtility.GetDataFromStreamAsString(filesInRootFolder);
                                templateItem.EnableMIMECheckValidation = false;
                                templateItem.Path = fileName;
                                templateHTMLs.Add(templateItem);
                                continue;
                            }
                            break;
                    }

                    if (fileName.EndsWith(".js"))
                    {
                        var jsFile = CoreUtility.GetDataFromStreamAsString(filesInRootFolder);
                        // Files are matched to definition items by last URL segment. A .js file
                        // with no listed item makes Find return null, and the assignment throws
                        // into the catch, which returns null.
                        var widgetFileItem = widgetData.Widgets.WidgetJSFiles.Find(x => GetFileNameFromURI(x.WidgetFileUrl).Equals(fileName));
                        widgetFileItem.FileText = jsFile;
                    }
                    else if (fileName.EndsWith(".css"))
                    {
                        var cssFile = CoreUtility.GetDataFromStreamAsString(filesInRootFolder);
                        var widgetFileItem = widgetData.Widgets.WidgetCSSFiles.Find(x => GetFileNameFromURI(x.WidgetFileUrl).Equals(fileName));
                        widgetFileItem.FileText = cssFile;
                    }
                }

                widgetData.Widgets.WidgetViewHTML = templateHTMLs;

                if (widgetData.Widgets.WidgetViewHTML.Count > 0)
                {
                    AddViewPaths(ref widgetData);
                }

                // Done last so that view paths set by AddViewPaths also get the token replaced.
                ReplaceLibraryToken(widgetData, assetLibraryName);

            }
            catch (Exception e)
            {
                widgetData = null;
                TraceEvents.Log.Error($"Widget Import GetWidgetDataFromFolder Exception Message: {e.Message} => Stack: {e.StackTrace}");
            }

            return widgetData;
        }

        /// <summary>
        /// Replaces "{AssetLibraryName}" in the definition, instances, views and every file and
        /// view path with the data-escaped library name. For example, "My Assets" becomes
        /// "My%20Assets". Null sections are skipped, but a null WidgetFileUrl or view Path inside a
        /// list throws.
        /// </summary>
        internal static void ReplaceLibraryToken(ExportResponse request, string assetLibraryName)
        {
            string libraryToken = "{AssetLibraryName}";
            string encodedAssetName = Uri.EscapeDataString(assetLibraryName);
            if (request.Widgets.WidgetDefinition != null)
            {
                TraceEvents.Log.Info($"Widget Import ReplaceLibraryToken WidgetDefinition");
                request.Widgets.WidgetDefinition = request.Widgets.WidgetDefinition.Replace(libraryToken, encodedAssetName);
            }
            if (request.Widgets.WidgetInstances != null)
            {
                TraceEvents.Log.Info($"Widget Import ReplaceLibraryToken WidgetInstances");
                request.Widgets.WidgetInstances = request.Widgets.WidgetInstances.Replace(libraryToken, encodedAssetName);
            }
            if (request.Widgets.WidgetViews != null)
            {
                TraceEvents.Log.Info($"Widget Import ReplaceLibraryToken WidgetViews");
                request.Widgets.WidgetViews = request.Widgets.WidgetViews.Replace(libraryToken, encodedAssetName);
            }
            if (request.Widgets.WidgetJSFiles != null)
            {
                TraceEvents.Log.Info($"Widget Import ReplaceLibraryToken WidgetJSFiles");
                foreach (var jsFile in request.Widgets.WidgetJSFiles)
                {
                    jsFile.WidgetFileUrl = jsFile.WidgetFileUrl.Replace(libraryToken, encodedAssetName);
                }
            }
            if (request.Widgets.WidgetCSSFiles != null)
            {
                TraceEvents.Log.Info($"Widget Import ReplaceLibraryToken WidgetCSSFiles");
                foreach (var cssFile in request.Widgets.WidgetCSSFiles)
                {
                    cssFile.WidgetFileUrl = cssFile.WidgetFileUrl.Replace(libraryToken, encodedAssetName);
                }
            }
            if (request.Widgets.WidgetViewHTML != null)
            {
                TraceEvents.Log.Info($"Widget Import ReplaceLibraryToken WidgetViewHTML");
                foreach (var view in request.Widgets.WidgetViewHTML)
                {
                    view.Path = view.Path.Replace(libraryToken, encodedAssetName);
                }
            }
        }
    }
}
