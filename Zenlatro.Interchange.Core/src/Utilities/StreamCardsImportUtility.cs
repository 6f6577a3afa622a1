/*
 * Walks every file under a folder tree to build an export response for stream cards. A file named
 * instances.json supplies the widget instance JSON, and each .js file becomes a widget file item
 * holding its text. Each script's WidgetFileUrl is the StreamCardJS value from that JSON, and
 * scripts read before instances.json get theirs in a second pass after the loop. Library tokens
 * are then replaced using the asset library name, and any exception is logged and turns the result
 * into null.
 */
#region Using Directives
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
#endregion
namespace Zenlatro.Interchange.Core.Utilities
{
    public static class  StreamCardsImportUtility
    {
        public static ExportResponse GetStreamCardDataFromFolder(string folderPath,string assetLibraryName)
        {
            ExportResponse widgetExportResponse = new ExportResponse();
            widgetExportResponse.Widgets = new WidgetExportResponse();
            try
            {
                widgetExportResponse.Widgets.WidgetJSFiles = new List<WidgetFileItem>();

                // Includes every subfolder. A missing folder throws here, so the method returns
                // null.
                string[] filesInRootFolder = Directory.GetFiles(folderPath, "*", SearchOption.AllDirectories);
                TraceEvents.Log.Info(
                         "StreamCardsImportUtility : GetStreamCardDataFromFolder : folderPath => " + folderPath);
               
                foreach (var file in filesInRootFolder)
                {
                    var fileName = Path.GetFileName(file);
                    TraceEvents.Log.Info(
                          "StreamCardsImportUtility : GetStreamCardDataFromFolder : filesInRootFolder => " + fileName);
                   
                    // Matches on the bare file name, so an instances.json in any subfolder counts.
                    // A later one replaces the JSON kept from an earlier one.
                    switch (fileName)
                    {
                        case "instances.json":
                            widgetExportResponse.Widgets.WidgetInstances = CoreUtility.GetDataFromStream(file)?.ToString();
                            break;
                        default:
                            // Case-sensitive, so a name such as app.JS is skipped like any other
                            // non-script file.
                            if (!fileName.EndsWith(".js"))
                                continue;

                            // Every script gets the same WidgetFileUrl, read from instances.json
                            // as loaded so far. Scripts met before instances.json get their
                            // WidgetFileUrl filled in once all files have been read.
                            StreamCardInstance instances = widgetExportResponse.Widgets.WidgetInstances == null ? null : JsonConvert.DeserializeObject<StreamCardInstance>(widgetExportResponse.Widgets.WidgetInstances);
                            string fileText = CoreUtility.GetDataFromStreamAsString(file);
                            widgetExportResponse.Widgets.WidgetJSFiles.Add(new WidgetFileItem
                            {
                                Name = fileName,
                                FileText = fileText,
                                WidgetFileUrl = instances?.StreamCardJS
                            });
                            break;
                    }

                }
                // Only items whose WidgetFileUrl is still null are filled here. If no
                // instances.json was found, every script keeps a null URL.
                if (widgetExportResponse.Widgets.WidgetInstances != null)
                {
                    StreamCardInstance finalInstances = JsonConvert.DeserializeObject<StreamCardInstance>(widgetExportResponse.Widgets.WidgetInstances);
                    foreach (var item in widgetExportResponse.Widgets.WidgetJSFiles)
                    {
                        if (item.WidgetFileUrl == null)
                            item.WidgetFileUrl = finalInstances?.StreamCardJS;
                    }
                }
                // Runs only after all files and URLs are in place, so every script goes through
                // the token replacement.
                WidgetManagerImportUtility.ReplaceLibraryToken(widgetExportResponse,assetLibraryName);
            }
            catch (Exception e)
            {
                // Callers get null rather than a partly built response and must check for it.
                widgetExportResponse = null;
                TraceEvents.Log.Error(
                         $"StreamCardsImportUtility : GetStreamCardDataFromFolder : Exception Message: {e.Message} => Stack: {e.StackTrace}");

            }
            return widgetExportResponse;

        }
    }
}
