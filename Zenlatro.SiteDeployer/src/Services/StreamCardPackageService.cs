/*
 * Imports stream card packages, one per subfolder of
 * SiteDefinitions/<AssetDirectory>/streamcardpackages, processing the folders in parallel.
 * StreamCardsImportUtility reads each folder into an ExportResponse. Import then adds or updates
 * the stream cards list row matching its StreamCardName and saves the card's JS files through
 * WidgetManagerImportUtility. The target site is the central URL in delivery mode and the
 * SharePoint URL otherwise. Failures are reported in the returned response status instead of being
 * thrown.
 */
using System;
using System.Configuration;
using System.Linq;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.SiteDeployer.Common;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using StreamCardImportUtility = Zenlatro.Interchange.Core.Utilities.StreamCardsImportUtility;

namespace Zenlatro.SiteDeployer.Services
{
    public class StreamCardPackageService : SPWrapperBase
    {
        public string AssetDirectory { get; set; }

        public StreamCardPackageService(SiteDeployerProperties properties) : base(properties)
        {
        }
		
        internal void ImportStreamCardsByFolder()
        {
            var widgetPackages = GetPackagesDirectories();
            // The setting defaults to "15" and is capped at 15: "40" becomes 15 and "4" stays 4. A
            // non-numeric value makes Convert.ToInt32 throw, and 0 is rejected by ParallelOptions.
            var maxDegreeOfParallelism = ConfigurationManager.AppSettings["zenlatro:WidgetPackageMaxDegreeOfParallelism"] ?? "15";
            var maxDegree = Convert.ToInt32(maxDegreeOfParallelism) > 15 ? 15 : Convert.ToInt32(maxDegreeOfParallelism);
            Console.WriteLine($"IsModern => {IsModernSite} , IsCentral => {IsCentralMode}, IsDelivery => {IsDeliveryMode}, IsLegacy => {IsLegacyMode}");

            // Packages run concurrently, so their console lines can interleave. Import creates its
            // own list and content-type services per call, so those objects are not shared between
            // threads.
            System.Threading.Tasks.Parallel.ForEach(widgetPackages, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = maxDegree }, (widgetPackage) =>
            {
                Console.WriteLine("Importing stream card package - " + System.IO.Path.GetFileName(widgetPackage));
                var request = StreamCardImportUtility.GetStreamCardDataFromFolder(widgetPackage, AssetLibraryName);
                var response = Import(request, IsDeliveryMode ? _centralUrl : _sharepointUrl);
                Console.WriteLine($"IMPORT FINAL STATUS: {response.Status}");
                Console.WriteLine("IMPORT STATUS MESSAGE: " + response.StatusMessage);
            });
}

        /// <summary>
        /// A missing folder yields an empty array, so the parallel loop simply does nothing.
        /// </summary>
        private string[] GetPackagesDirectories()
        {
            //packages must be found in the asset directory
            var assetsDirectory = System.IO.Path.Combine(
                EnvironmentPath, "SiteDefinitions", AssetDirectory, "streamcardpackages");
            if (System.IO.Directory.Exists(assetsDirectory))
            {
                var streamCardDirectories = System.IO.Directory.GetDirectories(assetsDirectory);
                if (!streamCardDirectories.Any())
                {
                    Console.WriteLine("No stream card folders exist at " + assetsDirectory);
                }
                return streamCardDirectories;
            }
            Console.WriteLine("Could not find path -> " + assetsDirectory);
            return new string[] { };
        }

        private WidgetImportResponse Import(ExportResponse request, string siteUrl)
        {
            // The response starts as a success and is switched to failure only by the outer catch
            // blocks.
            var response = new WidgetImportResponse { Status = true, StatusMessage = "stream card imported successfully" };
            var contentTypeService = new ContentTypeService();
            var listService = new ListService(_deployerProperties);
            contentTypeService.SpSiteUrlForContext = siteUrl;
            listService.SpSiteUrlForContext = siteUrl;
            var filterCriteria = new System.Collections.Generic.Dictionary<string, string>();
            var inserts = new System.Collections.Generic.Dictionary<string, string>();
            var isExist = false;
            StreamCardInstance streamCardInstance = null;


            try
            {
                // With no instance data the list row step is skipped, but the JS files below are
                // still saved.
                if (!string.IsNullOrEmpty(request.Widgets.WidgetInstances))
                {
                    streamCardInstance = JsonConvert.DeserializeObject<StreamCardInstance>(request.Widgets.WidgetInstances);
                    filterCriteria.Clear();
                    filterCriteria.Add("StreamCardName", streamCardInstance.StreamCardName);
                    var streamCardQuery = listService.GetItemsFromList(InterChangeKeys.StreamCardsList, filterCriteria, new System.Collections.Generic.List<string> { "ID" }, true);
                    isExist |= streamCardQuery.Any();
                    inserts.Clear();
                    inserts.Add("ActivityType", streamCardInstance.ActivityType);
                    inserts.Add("StreamCardName", streamCardInstance.StreamCardName);
                    inserts.Add("StreamCardClass", streamCardInstance.StreamCardClass);
                    inserts.Add("StreamCardJS", streamCardInstance.StreamCardJS);
                    // Boolean flags are stored as "1" or "0".
                    inserts.Add("EnableComments", streamCardInstance.EnableComments ? "1" : "0");
                    inserts.Add("EnableReactions", streamCardInstance.EnableReactions ? "1" : "0");
                    inserts.Add("EnableHeader", streamCardInstance.EnableHeader ? "1" : "0");

                    // The row is added when no row with this name exists. Otherwise the first
                    // match's ID is added so that row is updated; if several rows share the name,
                    // only that first one changes.
                    if (!isExist)
                    {
                        listService.AddListContent(InterChangeKeys.StreamCardsList, filterCriteria, inserts, true);
                    }
                    else
                    {
                        var first = streamCardQuery.First();
                        inserts.Add("ID", first["ID"].ToString());
                        listService.UpdateListContent(InterChangeKeys.StreamCardsList, filterCriteria, inserts, true);
                    }
                }
                // A JS file failure is only logged, and the response keeps Status true.
                try
                {
                    Console.WriteLine("Saving stream card JS file (" + request.Widgets.WidgetJSFiles.FirstOrDefault()?.Name + ")");
                    WidgetManagerImportUtility.SaveWidgetFile((IContentTypeService)contentTypeService, request.Widgets.WidgetJSFiles);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error importing stream card js file(" + request.Widgets.WidgetJSFiles.FirstOrDefault()?.Name + ") => " + ex.Message);
                }
            }
            catch (JsonSerializationException jsonEx)
            {
                response.Status = false;
                response.StatusMessage = "Error while parsing JSON data: " + jsonEx.Message;
            }
            catch (Exception ex)
            {
                response.Status = false;
                response.StatusMessage = "Error while importing stream card data(" + streamCardInstance?.StreamCardName + "): " + ex.Message;
                Console.WriteLine("Import Failed: " + ex.ToString());
            }
            return response;

        }

    }
}
