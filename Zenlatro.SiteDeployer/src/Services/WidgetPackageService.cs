/*
 * Imports widget packages from the environment's SiteDefinitions folder into SharePoint lists and
 * libraries. ImportWidgetDefinitions sends each zip file through ImportFromZip.
 * ImportWidgetDefinitionsByFolder reads each package folder and calls Import once or twice,
 * depending on the central, delivery and legacy mode flags. Import checks the package version,
 * upserts the definition, views and instances, and saves view, CSS and JS files. It can then hand
 * off to ImportWidgetContentType for term sets, content types and lists. Packages run in parallel,
 * at most 15 at a time, and each Import call creates its own service objects.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.SiteDeployer.Common;
using Microsoft.SharePoint.Client;

namespace Zenlatro.SiteDeployer.Services
{
    public class WidgetPackageService : SPWrapperBase
    {
        /// <summary>
        /// Sub-folder under SiteDefinitions that contains the WidgetPackages or Widgets directory.
        /// Both import methods build their paths from it, so set it before calling either one.
        /// </summary>
        public string AssetDirectory { get; set; }

        public WidgetPackageService(SiteDeployerProperties properties) : base(properties) { }

        /// <summary>
        /// Walks every file under the package directory, including sub-folders. Only files whose
        /// extension lower-cases to ".zip" are imported; every other file is logged as skipped.
        /// </summary>
        public void ImportWidgetDefinitions()
        {
            var widgetPackages = GetWidgetPackages();
            // Resolved once before the loop, so every parallel iteration copies the same site and
            // web ids into its request.
            var resolvedSiteIdWebIdModel = GetSiteIdFromUrl(String.Empty);
            // A missing setting means 15, and larger values are clamped, so "40" gives 15 and "4"
            // gives 4. A non-numeric value makes Convert.ToInt32 throw before any package runs.
            // ParallelOptions rejects 0 and values below -1, while -1 removes the limit.
            var maxParallelThreads = ConfigurationManager.AppSettings["zenlatro:WidgetPackageMaxDegreeOfParallelism"] ?? "15";
            int MaxDegreeOfParallelism = (Convert.ToInt32(maxParallelThreads) > 15 ? 15 : Convert.ToInt32(maxParallelThreads));
            // Iterations run concurrently, so console lines from different packages can
            // interleave.
            System.Threading.Tasks.Parallel.ForEach(widgetPackages, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = MaxDegreeOfParallelism }, file =>
            {
                FileInfo fileInfo = new FileInfo(file);
                string fileName = Path.GetFileName(file);
                string ext = Path.GetExtension(file);
                if (ext.ToLower() == ".zip")
                {
                    Console.WriteLine("Importing widget package " + fileName);
                    WidgetImportRequest widgetImportRequest = new WidgetImportRequest();
                    widgetImportRequest.FileName = fileName;
                    // Removes the extension text from the file name, so "news.zip" becomes "news".
                    widgetImportRequest.WidgetName = fileName.Replace(Path.GetExtension(file), "");
                    widgetImportRequest.FileType = "application/x-zip-compressed";
                    // Convert.ToInt32 throws OverflowException for a file longer than
                    // Int32.MaxValue bytes.
                    widgetImportRequest.FileSize = Convert.ToInt32(fileInfo.Length);
                    // The opened stream travels inside the request; ExtractZipToTempDirectory
                    // rewinds it, copies it and then closes it.
                    widgetImportRequest.FileStream = System.IO.File.OpenRead(file);
                    widgetImportRequest.SiteId = resolvedSiteIdWebIdModel.SiteId;
                    widgetImportRequest.WebId = resolvedSiteIdWebIdModel.WebId;
                    WidgetImportResponse response = ImportFromZip(widgetImportRequest);
                    Console.WriteLine("FINAL STATUS: " + response.StatusMessage);
                }
                else
                    Console.WriteLine("SKIPPING: " + fileName);
            });
        }

        //used to get widget definition form widget directory structure
        public void ImportWidgetDefinitionsByFolder()
        {
            // Each immediate sub-folder of the package directory is one package. When the folder
            // is missing, the empty array makes the loop below do nothing.
            var widgetPackages = GetWidgetPackagesDirectories();
            // In delivery mode the definition side uses the central site's ids and the instance
            // side uses the SharePoint site's ids. In every other mode both variables hold the
            // same resolved model.
            var siteIdWebIdModel = GetSiteIdFromUrl(IsDeliveryMode ? _centralUrl : _sharepointUrl);
            var deliverySiteIdWebIdModel = IsDeliveryMode ? GetSiteIdFromUrl(_sharepointUrl) : siteIdWebIdModel;

            // Same clamp as ImportWidgetDefinitions: a missing setting means 15, and anything
            // above 15 becomes 15.
            var maxParallelThreads = ConfigurationManager.AppSettings["zenlatro:WidgetPackageMaxDegreeOfParallelism"] ?? "15";
            int MaxDegreeOfParallelism = (Convert.ToInt32(maxParallelThreads) > 15 ? 15 : Convert.ToInt32(maxParallelThreads));

            Console.WriteLine($"IsModern => {IsModernSite} , IsCentral => {IsCentralMode}, IsDelivery => {IsDeliveryMode}, IsLegacy => {IsLegacyMode}");

            System.Threading.Tasks.Parallel.ForEach(widgetPackages, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = MaxDegreeOfParallelism }, widgetPackage =>
            {
                var widgetPackageName = Path.GetFileName(widgetPackage);
                Console.WriteLine("Importing widget package " + widgetPackageName);

                // Both Import calls below share this one ExportResponse. Import writes the
                // token-replaced compatible version back into it, so the second call sees the
                // already-replaced value.
                ExportResponse exportResponse = WidgetManagerImportUtility.GetWidgetDataFromFolder(widgetPackage, string.Empty, AssetLibraryName);
                // Delivery and legacy modes make two Import calls: definition first, then
                // instances. If more than one mode flag is true, both this block and the central
                // block run for the same package.
                if (IsDeliveryMode || IsLegacyMode)
                {
                    // The definition targets the central URL in delivery mode and the SharePoint
                    // URL in legacy mode. It never runs the content-type step, because
                    // InstallInstances is false.
                    var definitionDetails = new WidgetInstallDetails
                    {
                        SiteId = siteIdWebIdModel.SiteId,
                        WebId = siteIdWebIdModel.WebId,
                        SiteUrl = IsLegacyMode ? _sharepointUrl : _centralUrl,
                        InstallDefinition = true,
                        InstallInstances = false
                    };
                    // Builds the "siteId_webId" value stored on instance rows; for example, site
                    // "s1" and web "w1" give "s1_w1". In delivery mode it uses the delivery site's
                    // ids, even though the rows are written to the central site.
                    string siteIdWebId = IsDeliveryMode
                        ? deliverySiteIdWebIdModel.SiteId + "_" + deliverySiteIdWebIdModel.WebId
                        : siteIdWebIdModel.SiteId + "_" + siteIdWebIdModel.WebId;
                    WidgetImportResponse definitionResponse = Import(definitionDetails, exportResponse, siteIdWebId);

                    var instanceDetails = new WidgetInstallDetails
                    {
                        SiteId = deliverySiteIdWebIdModel.SiteId,
                        WebId = deliverySiteIdWebIdModel.WebId,
                        SiteUrl = _sharepointUrl,
                        InstallDefinition = false,
                        InstallInstances = true
                    };
                    // With InstallDefinition false, this call skips views, files and instance rows
                    // and only runs the content-type step on the SharePoint site.
                    WidgetImportResponse instanceResponse = Import(instanceDetails, exportResponse, "");

                    // The overall status is true only when both calls succeed. The message comes
                    // from the first call that failed, or from the definition call when both
                    // succeed. For example, definition true and instance false reports the
                    // instance message.
                    bool finalStatus = definitionResponse.Status && instanceResponse.Status;
                    string statusMessage = definitionResponse.Status
                        ? (instanceResponse.Status ? definitionResponse.StatusMessage : instanceResponse.StatusMessage)
                        : definitionResponse.StatusMessage;
                    Console.WriteLine($"IMPORT FINAL STATUS: {finalStatus}");
                    Console.WriteLine("IMPORT STATUS MESSAGE: " + statusMessage);
                }

                // Central mode writes the definition, views, files and instance rows to the
                // central site only, and runs no content-type step.
                if (IsCentralMode)
                {
                    var centralDetails = new WidgetInstallDetails
                    {
                        SiteId = siteIdWebIdModel.SiteId,
                        WebId = siteIdWebIdModel.WebId,
                        SiteUrl = _centralUrl,
                        InstallDefinition = true,
                        InstallInstances = false
                    };
                    WidgetImportResponse centralResponse = Import(centralDetails, exportResponse, "");
                    Console.WriteLine($"IMPORT FINAL STATUS: {centralResponse.Status}");
                    Console.WriteLine("IMPORT STATUS MESSAGE: " + centralResponse.StatusMessage);
                }
            });
        }

        /// <summary>
        /// Prefers WidgetPackages and falls back to Widgets. When neither folder exists,
        /// Directory.GetFiles throws DirectoryNotFoundException, and the search includes every
        /// sub-folder.
        /// </summary>
        private String[] GetWidgetPackages()
        {
            var widgetPackagesDir = Path.Combine(EnvironmentPath, "SiteDefinitions", AssetDirectory, "WidgetPackages");
            if (!Directory.Exists(widgetPackagesDir)) { widgetPackagesDir = Path.Combine(EnvironmentPath, "SiteDefinitions", AssetDirectory, "Widgets"); }
            return Directory.GetFiles(widgetPackagesDir, "*", SearchOption.AllDirectories);
        }

        /// <summary>
        /// Chooses the folder the same way as GetWidgetPackages but returns only immediate
        /// sub-directories. If the folder is missing, it logs the path and returns an empty array
        /// instead of throwing.
        /// </summary>
        private String[] GetWidgetPackagesDirectories()
        {
            var widgetPackagesDir = Path.Combine(EnvironmentPath, "SiteDefinitions", AssetDirectory, "WidgetPackages");

            if (!Directory.Exists(widgetPackagesDir)) { widgetPackagesDir = Path.Combine(EnvironmentPath, "SiteDefinitions", AssetDirectory, "Widgets"); }

            if (Directory.Exists(widgetPackagesDir))
            {
                var widgetPackages = Directory.GetDirectories(widgetPackagesDir);
                if (!widgetPackages.Any()) { Console.WriteLine("No widget folders exist at " + widgetPackagesDir); }
                return widgetPackages;
            }
            else
            {
                Console.WriteLine("Could not find path -> " + widgetPackagesDir);
                return new string[] { };
            }

        }

        /// <summary>
        /// this will import widget definition
        /// </summary>
        /// <param name="installDetails"></param>
        /// <param name="request"></param>
        /// <param name="siteIdWebId"></param>
        /// <returns></returns>
        private WidgetImportResponse Import(WidgetInstallDetails installDetails, ExportResponse request, string siteIdWebId = "")
        {
            // The response starts as a success, and each failure path below overwrites it. Errors
            // caught inside the file-saving and instance loops are only logged and leave Status
            // true.
            WidgetImportResponse response = new WidgetImportResponse
            {
                Status = true,
                StatusMessage = "widget imported successfully",
            };

            // Each call builds its own services and points them at the target site URL, so
            // parallel package imports do not share service instances.
            ContentTypeService cs = new ContentTypeService();
            ListService ls = new ListService(_deployerProperties);
            cs.SpSiteUrlForContext = installDetails.SiteUrl;
            ls.SpSiteUrlForContext = installDetails.SiteUrl;
            string siteId = installDetails.SiteId;
            string webId = installDetails.WebId;
            string siteUrl = installDetails.SiteUrl;
            // An empty siteIdWebId is rebuilt from the install details, so "s1" and "w1" give
            // "s1_w1"; any non-empty value passed in is kept as is.
            siteIdWebId = siteIdWebId.Equals(string.Empty) ? siteId + "_" + webId : siteIdWebId;

            try
            {
                // Tokens are replaced before the version comparison, and the result is stored back
                // on the request.
                request.Widgets.WidgetCompatibleVersion = ls.ReplaceTokens(request.Widgets.WidgetCompatibleVersion, "");
                // An incompatible package returns with Status false and a version message.
                // No definition or instance is written.
                bool isCompatible = CheckVersionCompatibility(request);
                if (isCompatible)
                {
                    // The definition JSON is parsed unconditionally. A JsonSerializationException
                    // is reported as a parsing error, and any other exception falls to the general
                    // catch with Status false.
                    var widget = Newtonsoft.Json.JsonConvert.DeserializeObject<Widget>(request.Widgets.WidgetDefinition);
                    var widgetViews = new List<WidgetViewsItem>();
                    var widgetInstances = new List<WidgetInstancesItem>();
                    // When Options is empty, the new config keeps its default flag values, which
                    // decide UpdateJSOnly, IsPartialDefinition and IsDashboardWidget below.
                    DeployerWidgetPackageConfig packageConfig = new DeployerWidgetPackageConfig();

                    //serialize options.
                    if (!string.IsNullOrEmpty(request.Widgets.Options))
                        packageConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<DeployerWidgetPackageConfig>(request.Widgets.Options);

                    // Views, definition row, files and instance rows are written only for
                    // definition calls; instance-only calls skip this whole block.
                    if (installDetails.InstallDefinition)
                    {
                        if (!string.IsNullOrEmpty(request.Widgets.WidgetViews))
                            widgetViews = Newtonsoft.Json.JsonConvert.DeserializeObject<List<WidgetViewsItem>>(request.Widgets.WidgetViews);

                        if (!string.IsNullOrEmpty(request.Widgets.WidgetInstances))
                            widgetInstances = Newtonsoft.Json.JsonConvert.DeserializeObject<List<WidgetInstancesItem>>(request.Widgets.WidgetInstances);

                        //make display tempate urls relative(to use tokens), so Gear view-ids go to the correct Site.
                        widgetInstances = MakeDisplayTemplateUrlRelativeInParallel(string.IsNullOrEmpty(siteUrl) ? cs.GetSiteURLForViews() : siteUrl, widgetInstances);

                        // The package's version, and its name when it differs, override the values
                        // parsed from the definition JSON before anything is written.
                        widget.WidgetVersion = request.Widgets.WidgetVersion;
                        if (request.Widgets.WidgetName != widget.WidgetName)
                        {
                            widget.WidgetName = request.Widgets.WidgetName;
                        }
                        var headers = new Dictionary<string, string>();
                        var listItems = new Dictionary<string, string>();

                        bool listItemExists = false;
                        bool widgetPropertyItemExist = false;
                        headers.Clear();
                        //check if widget definition is compatible with the content
                        bool WidgetDefinitionInstalled = AddWidgetDefinition(widget, packageConfig, ls);
                        if (WidgetDefinitionInstalled)
                        {

                            //add widget definition
                            if (!packageConfig.UpdateJSOnly)//skip view and instances
                            {
                                //add widget views
                                foreach (WidgetViewsItem widgetView in widgetViews)
                                {
                                    // Views are upserted by ViewId. The same headers dictionary
                                    // serves as the lookup filter and as the match key for the add
                                    // or update.
                                    headers.Clear();
                                    headers.Add("ViewId", widgetView.ViewId);
                                    listItemExists = false;
                                    var temp = ls.GetItemsFromList(InterChangeKeys.WidgetViewsList, headers,
                                        new List<string> { "ID" }, true);

                                    // The flag is reset for every view, so it records only whether
                                    // this view's lookup returned any rows.
                                    listItemExists |= (temp.Any());

                                    listItems.Clear();
                                    listItems.Add("WidgetName", ls.ReplaceTokens(widget.WidgetName, siteId));
                                    listItems.Add("WidgetClass", ls.ReplaceTokens(widget.WidgetClass, siteId));
                                    listItems.Add("ViewId", ls.ReplaceTokens(widgetView.ViewId, siteId));
                                    listItems.Add("ViewName", ls.ReplaceTokens(widgetView.ViewName, siteId));
                                    listItems.Add("ViewTemplateUrl", ls.ReplaceTokens(widgetView.ViewTemplateUrl, siteId));

                                    // Every imported view is marked as not system-shipped and as
                                    // modified.
                                    listItems.Add("IsSystemShipped", "0");
                                    listItems.Add("IsModified", "1");

                                    if (!listItemExists)
                                    {
                                        ls.AddListContent(InterChangeKeys.WidgetViewsList, headers, listItems, true);
                                    }
                                    else
                                    {
                                        ls.UpdateListContent(InterChangeKeys.WidgetViewsList, headers, listItems, true);
                                    }
                                }

                                //save widget files
                                try
                                {
                                    Console.WriteLine("Saving widget view files");
                                    // View HTML, CSS and JS each have their own try/catch. A
                                    // failure in one is logged, the others still run, and the
                                    // response status does not change.
                                    WidgetManagerImportUtility.SaveWidgetFile((IContentTypeService)cs, request.Widgets.WidgetViewHTML);
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("Error importing widget view " + ex.Message);
                                }

                                try
                                {
                                    Console.WriteLine("Saving widget css files");
                                    WidgetManagerImportUtility.SaveWidgetFile((IContentTypeService)cs, request.Widgets.WidgetCSSFiles);
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("Error importing widget css files " + ex.Message);
                                }
                            }

                            // we will have to do this all the time
                            try
                            {
                                // This runs whether or not UpdateJSOnly is set, which makes JS the
                                // only file type written in JS-only mode.
                                Console.WriteLine("Saving widget JS files");
                                WidgetManagerImportUtility.SaveWidgetFile((IContentTypeService)cs, request.Widgets.WidgetJSFiles);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Error importing widget js files " + ex.Message);
                            }

                            if (!packageConfig.UpdateJSOnly)//skip view and instances
                            {
                                //import widget instances
                                foreach (var widgetInstance in widgetInstances)
                                {
                                    // Each instance has its own try/catch, so a failing instance
                                    // is logged and the loop moves on to the next one.
                                    try
                                    {
                                        headers.Clear();
                                        // Existing instance rows are matched on the token-replaced
                                        // WidgetInstanceId.
                                        headers.Add("WidgetInstanceId", ls.ReplaceTokens(widgetInstance.WidgetInstanceId, siteId));
                                        widgetPropertyItemExist = false;
                                        ListItemCollection widgetPropertyItem = ls.GetItemsFromList(InterChangeKeys.WidgetPropertiesList, headers,
                                        new List<string> { "ID" }, true);
                                        widgetPropertyItemExist |= (widgetPropertyItem.Any());

                                        listItems.Clear();
                                        listItems.Add("WidgetName", ls.ReplaceTokens(widget.WidgetName, siteId));
                                        listItems.Add("WidgetDescription", ls.ReplaceTokens(widgetInstance.WidgetDescription, siteId));
                                        listItems.Add("WidgetIcon", ls.ReplaceTokens(widgetInstance.WidgetIcon, siteId));
                                        listItems.Add("Title", ls.ReplaceTokens(widgetInstance.Title, siteId));
                                        // The SiteId column receives the combined "siteId_webId"
                                        // string, not the bare site id that is used for token
                                        // replacement.
                                        listItems.Add("SiteId", siteIdWebId);

                                        listItems.Add("WidgetProperties",
                                            ls.ReplaceTokens(WidgetManagerImportUtility.CleanWidgetJSON(widgetInstance.WidgetProperties),
                                                siteId));
                                        listItems.Add("WidgetOptions",
                                            ls.ReplaceTokens(WidgetManagerImportUtility.CleanWidgetJSON(widgetInstance.WidgetOptions),
                                                siteId));
                                        // An instance with no id is stored with a newly generated
                                        // GUID, so each import of such an instance produces a
                                        // different stored id.
                                        listItems.Add("WidgetInstanceId", ls.ReplaceTokens(string.IsNullOrEmpty(widgetInstance.WidgetInstanceId) ? Guid.NewGuid().ToString() : widgetInstance.WidgetInstanceId, siteId));

                                        // The dashboard flag comes from the package options and is
                                        // written as "1" or "0".
                                        listItems.Add("IsDashboardVisibleWidget", packageConfig.IsDashboardWidget ? "1" : "0");
                                        listItems.Add("IsModified", "1");

                                        if (!widgetPropertyItemExist)
                                        {
                                            ls.AddListContent(InterChangeKeys.WidgetPropertiesList, headers, listItems, true);
                                        }
                                        else
                                        {
                                            // There is a row for First() to take because the
                                            // existence check above passed; its ID is added so the
                                            // update targets that row.
                                            var oldItem = widgetPropertyItem.First();
                                            listItems.Add("ID", oldItem["ID"].ToString());
                                            ls.UpdateListContent(InterChangeKeys.WidgetPropertiesList, headers, listItems, true);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine("Error importing widget " + widgetInstance.WidgetInstanceId + " => " + ex.Message);
                                    }
                                }
                            }
                        }
                        else
                        {
                            response.Status = false;
                            response.StatusMessage = "Widget Definition is Incompatible with Import";
                        }
                    }

                    // The content-type step runs only for calls that request instances, and it
                    // receives the response built so far. A failure earlier in this call makes
                    // that step report failure after it has set up content types.
                    if (installDetails.InstallInstances)
                    {
                        response = ImportWidgetContentType(siteId, request, response, packageConfig, ls.SpSiteUrlForContext);
                    }
                }
                else
                {
                    // A version mismatch writes nothing to SharePoint.
                    response.Status = false;
                    response.StatusMessage = "Widget package is incompatible with the product version";
                }
            }
            catch (Newtonsoft.Json.JsonSerializationException jse)
            {
                response.Status = false;
                response.StatusMessage = "error while parsing JSON data: " + jse.Message;
            }
            catch (Exception ex)
            {
                response.Status = false;
                response.StatusMessage = "error while importing widget data: " + ex.Message;
                Console.WriteLine("Import Failed: " + ex.ToString());
            }


            return response;
        }

        /// <summary>
        /// Adds term sets when Terms is non-blank, sets up content types, and creates or updates
        /// the widget's lists. It returns the passed-in response when everything works, and a new
        /// failure response otherwise.
        /// </summary>
        public WidgetImportResponse ImportWidgetContentType(string currentSiteId, ExportResponse request, WidgetImportResponse response, DeployerWidgetPackageConfig packageConfig, string spSiteUrlForContext = "")
        {
            if (response == null)
                response = new WidgetImportResponse();

            try
            {
                Console.WriteLine("Importing widget content type");
                ListService listService = new ListService(_deployerProperties);
                listService.SpSiteUrlForContext = spSiteUrlForContext;

                if (!string.IsNullOrWhiteSpace(request.Widgets.Terms))
                {
                    TaxonomyService taxonomyService = new TaxonomyService();
                    taxonomyService.SpSiteUrlForContext = spSiteUrlForContext;
                    taxonomyService.AddTermSets(request.Widgets.Terms);
                }

                // Content types are set up before the incoming status is checked. A failed
                // definition step therefore still gets its content types, and the throw then turns
                // the result into the catch's failure response.
                bool contentTypeCreated = listService.SetUpContentType(request.Widgets.ContentTypes);
                if (!response.Status)
                    throw new Exception("Error importing widget " + request.Widgets.WidgetName);

                if (contentTypeCreated)
                {
                    // A null WidgetInstances skips list creation but keeps the incoming success
                    // response.
                    if (request.Widgets.WidgetInstances != null)
                        listService.CreateOrUpdateListWithContentTypeForWidget(request, currentSiteId, packageConfig);
                }
                else
                {
                    response = new WidgetImportResponse
                    {
                        Status = false,
                        StatusMessage = "Failed to build content type"
                    };
                }
            }
            catch (Exception ex)
            {
                // Any exception, including the deliberate one above, is replaced by a response
                // whose message carries the exception text and stack trace.
                response = new WidgetImportResponse
                {
                    Status = false,
                    StatusMessage = "unable to extract widget data from file, reason: (" + ex.Message + ") stack:" + ex.StackTrace
                };
            }

            return response;
        }

        /// <summary>
        /// Picks the target list from listname, then targetdocumentlibrary, then querypart; for
        /// example, with only querypart set, that value is used. With no list name, nothing is
        /// associated. With a list but no contenttypename, every entry of contentTypes, stripped of
        /// double quotes, is associated in turn.
        /// </summary>
        private void AssociateContentTypeWithList(Newtonsoft.Json.Linq.JObject widgetProps, string[] contentTypes)
        {
            ListService listService = new ListService(_deployerProperties);
            string listName = !string.IsNullOrEmpty(widgetProps["listname"]?.ToString())
                ? widgetProps["listname"]?.ToString()
                : widgetProps["targetdocumentlibrary"]?.ToString();
            if (string.IsNullOrEmpty(listName))
                listName = widgetProps["querypart"]?.ToString();

            string contentTypeName = widgetProps["contenttypename"]?.ToString();
            if (!string.IsNullOrEmpty(listName))
            {
                if (string.IsNullOrEmpty(contentTypeName) && contentTypes != null)
                {
                    foreach (string contentType in contentTypes)
                    {
                        contentTypeName = contentType.Replace("\"", "");
                        listService.AssociateContentTypeWithList(listName, contentTypeName, "", true);
                    }
                }
                else
                {
                    listService.AssociateContentTypeWithList(listName, contentTypeName, "", true);
                }
            }
        }

        /// <summary>
        /// extractZip from stream.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private WidgetImportResponse ImportFromZip(WidgetImportRequest request)
        {
            ExtractZipResponse extractZipResponse = ExtractZipToTempDirectory(request.WidgetName, request.FileName, request.FileType, request.FileSize, request.FileStream);
            ExportResponse exportResponse = WidgetManagerImportUtility.ExtractWidgetData(extractZipResponse.filepath, extractZipResponse.widgetname);
            if (exportResponse != null)
            {
                // The ids are resolved here from _sharepointUrl; the SiteId and WebId already set
                // on the request are not read.
                var siteIdWebIdModel = GetSiteIdFromUrl(_sharepointUrl);
                var installDetails = new WidgetInstallDetails
                {
                    SiteId = siteIdWebIdModel.SiteId,
                    WebId = siteIdWebIdModel.WebId,
                    SiteUrl = _sharepointUrl,
                    InstallDefinition = true,
                    InstallInstances = true
                };
                return Import(installDetails, exportResponse, "");
            }
            else
                return new WidgetImportResponse
                {
                    Status = false,
                    StatusMessage = "unable to extract widget data from file"
                };
        }

        /// <summary>
        /// widget zip exracted to temp directory.
        /// </summary>
        /// <param name="widgetName"></param>
        /// <param name="fileName"></param>
        /// <param name="fileType"></param>
        /// <param name="fileSize"></param>
        /// <param name="zipFileStream"></param>
        /// <returns></returns>
        private ExtractZipResponse ExtractZipToTempDirectory(string widgetName, string fileName, string fileType, int fileSize, Stream zipFileStream)
        {
            string status = "ERROR";
            String responsePath = String.Empty;
            string tempPath = EnvironmentPath;
            try
            {
                responsePath = tempPath + fileName;
                FileStream fileStream = System.IO.File.Create(responsePath);
                // Rewinding first means a stream that was read earlier is still copied from its
                // beginning.
                zipFileStream.Seek(0, SeekOrigin.Begin);
                zipFileStream.CopyTo(fileStream);
                // The source stream is closed here after it has been copied.
                zipFileStream.Close();
                fileStream.Dispose();
                status = "OK";
            }
            catch (Exception ex)
            {
                status = ex.Message;
            }

            return new ExtractZipResponse
            {
                status = status,
                filepath = responsePath,
                widgetname = widgetName
            };
        }

        /// <summary>
        /// Compatible only when the package's compatible version equals ProductVersion exactly,
        /// case-sensitively, so "5.2" against "5.2.0" is incompatible.
        /// </summary>
        private static bool CheckVersionCompatibility(ExportResponse request)
        {
            bool isCompatible = false;
            string productVersion = CoreUtility.GetVersions(null)["ProductVersion"];
            if (request.Widgets.WidgetCompatibleVersion.Equals(productVersion))
                isCompatible = true;

            Console.WriteLine("WidgetCompatibleVersion: " + request.Widgets.WidgetCompatibleVersion + " | WidgetPackageVersion: " + request.Widgets.WidgetVersion + " | ProductVersion: " + productVersion);
            Console.WriteLine("CheckVersionCompatibility: isCompatible: " + isCompatible.ToString());
            return isCompatible;
        }

        /// <summary>
        /// Upserts the widget's row in the widgets list, keyed by WidgetClass. If no row exists, a
        /// full row is added. It returns true on every path that does not throw, and any error is
        /// rethrown as a generic exception that Import reports as a failed import.
        /// </summary>
        private bool AddWidgetDefinition(Widget widget, DeployerWidgetPackageConfig config, ListService lstService)
        {
            bool installed = false;
            try
            {
                var headers = new Dictionary<string, string>();
                var listItems = new Dictionary<string, string>();

                headers.Add("WidgetClass", widget.WidgetClass);
                ListItemCollection widgetItem = lstService.GetItemsFromList(InterChangeKeys.WidgetsList, headers,
                    new List<string> { "ID", "Title", "WidgetName", "WidgetClass", "WidgetProperties" }, true);

                if (widgetItem.Any())
                {
                    // Picks the row whose WidgetClass equals the package's. First throws
                    // InvalidOperationException when no row matches, and the catch below then
                    // rethrows it.
                    var selectedItem = widgetItem.First(x => x["WidgetClass"].Equals(widget.WidgetClass));
                    string widgetProps = selectedItem["WidgetProperties"].ToString();
                    // An ordinal comparison of the stored and incoming JSON text, so any
                    // whitespace or key-order difference counts as a change.
                    var isPropertySet = string.Equals(widget.WidgetProperties, widgetProps);

                    Console.WriteLine($"IsPartialDefinition: {config.IsPartialDefinition}");
                    if (isPropertySet)
                    {

                        // Full definitions, and partial ones with UpdateJSOnly, update the version
                        // and a non-empty description. Partial definitions without UpdateJSOnly
                        // leave the row untouched but still count as installed.
                        if (!config.IsPartialDefinition || config.UpdateJSOnly)
                        {
                            var listItemsUpdate = new Dictionary<string, string> { { "WidgetVersion", widget.WidgetVersion.ToString() } };
                            if (widget.WidgetDescription != "") listItemsUpdate.Add("WidgetDescription", widget.WidgetDescription);
                            lstService.UpdateListContent(InterChangeKeys.WidgetsList, headers, listItemsUpdate, true);
                        }
                        installed = true;
                    }
                    else
                    {

                        // Partial definitions never overwrite stored WidgetProperties. Full ones
                        // replace properties, version and a non-empty description.
                        if (!config.IsPartialDefinition)
                        {
                            listItems.Add("WidgetProperties", widget.WidgetProperties);
                            listItems.Add("WidgetVersion", widget.WidgetVersion.ToString());
                            if (widget.WidgetDescription != "") listItems.Add("WidgetDescription", widget.WidgetDescription);
                            lstService.UpdateListContent(InterChangeKeys.WidgetsList, headers, listItems, true);
                        }
                        installed = true;
                    }
                }
                else
                {
                    // Adding WidgetName to the headers keys the new row on both class and name.
                    headers.Add("WidgetName", widget.WidgetName);
                    var listItemsUpdate = new Dictionary<string, string>();
                    listItemsUpdate.Add("WidgetName", widget.WidgetName);
                    listItemsUpdate.Add("WidgetDescription", widget.WidgetDescription);
                    listItemsUpdate.Add("WidgetIcon", widget.WidgetIcon);
                    listItemsUpdate.Add("WidgetClass", widget.WidgetClass);
                    listItemsUpdate.Add("WidgetProperties", widget.WidgetProperties);
                    listItemsUpdate.Add("IsAppManagerWidget", config.IsAppManagerWidget.ToString());
                    listItemsUpdate.Add("IsSystemShipped", widget.IsSystemShipped.ToString());
                    listItemsUpdate.Add("IsModified", widget.IsModified.ToString());
                    listItemsUpdate.Add("WidgetJS", widget.WidgetJS.ToString());
                    listItemsUpdate.Add("WidgetCSS", widget.WidgetCSS.ToString());
                    listItemsUpdate.Add("WidgetVersion", widget.WidgetVersion.ToString());
                    listItemsUpdate.Add("WidgetContentTypes", widget.WidgetContentTypes.ToString());

                    lstService.AddListContent(InterChangeKeys.WidgetsList, headers, listItemsUpdate, true);
                    installed = true;
                }

                return installed;
            }
            catch (Exception)
            {
                throw new Exception("Error while installing widget definition");
            }
        }
    }
}
