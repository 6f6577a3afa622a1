/*
 * Creates and adjusts SharePoint modern pages in the Site Pages library through CSOM and the PnP
 * Core library, and installs apps from the site collection app catalog. Each public operation
 * opens its own client context from GetConsoleClientContext, so calls share no connection; the
 * shared state is AssetDirectory, which with EnvironmentPath locates the JSON definition folders
 * under SiteDefinitions. ProvisionPages reads ModernPages files through
 * CheckModernPageFileOverride and passes them to ProvisionModernPages. ConvertToModern reads
 * VirtualPages files, builds a sectioned page per file and calls RollbackProcess when building
 * fails. UpdateSPAProperties rewrites web part properties on one existing page.
 */
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Models;
using Zenlatro.SiteDeployer.Steps;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.WebParts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeDevPnP.Core.ALM;
using OfficeDevPnP.Core.Enums;
using OfficeDevPnP.Core.Pages;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace Zenlatro.SiteDeployer.Services
{
    /// <summary>
    /// Builds on SPWrapperBase, from which it takes GetConsoleClientContext, GetWeb,
    /// EnvironmentPath and _sharepointUrl, none of which are declared here. AssetDirectory must be
    /// set before ProvisionPages or ConvertToModern run, because Path.Combine throws on a null
    /// segment.
    /// </summary>
    public class ModernService : SPWrapperBase
    {

        /// <summary>
        /// Directory containing the asset files.
        /// </summary>
        public string AssetDirectory { get; set; }
        /// <summary>
        /// ConvertToModern and UpdateSPAProperties report through this logger, while the other
        /// methods write straight to the console.
        /// </summary>
        readonly DeployLogger<ModernService> _log = new DeployLogger<ModernService>();
        /// <summary>
        /// Only reads the web property bag and prints whether the SocialBarOnSitePagesDisabled
        /// entry exists and what its value is; nothing in the method writes to the site.
        /// </summary>
        public void DisableSocialBar()
        {


            using (var context = GetConsoleClientContext())
            {
                var web = context.Web;
                // The lambda limits the load to AllProperties, so the round trip that follows
                // fetches the property bag without loading the rest of the web.
                context.Load(web, w => w.AllProperties);
                context.ExecuteQuery(string.Empty);
                // The key is checked first, so a site that never had the entry prints NOT FOUND
                // rather than failing on the lookup.
                if (!web.AllProperties.FieldValues.ContainsKey("SocialBarOnSitePagesDisabled"))
                {
                    Console.WriteLine("NOT FOUND");
                }
                else
                {
                    // The cast assumes that a stored value is a boxed bool, and any other stored
                    // type throws InvalidCastException here.
                    Console.WriteLine((bool)web.AllProperties["SocialBarOnSitePagesDisabled"]);
                }

            }

        }

        /// <summary>
        /// Sets PageLayoutType to SingleWebPartAppPage on an existing page. No extension is added,
        /// so pageName must already end in .aspx, for example app.aspx.
        /// </summary>
        public void UpdateModernPage(string pageName)
        {
            Console.WriteLine("UpdateModernPage " + pageName);
            using (var context = GetConsoleClientContext())
            {
                var web = context.Web;
                context.Load(web.Lists);
                // The web is loaded twice, first for the named properties and then in full, so
                // that WebTemplate can be printed below.
                context.Load(web, w => w.SupportedUILanguageIds, w => w.ServerRelativeUrl);
                context.Load(web);
                // ExecuteQueryRetry is the PnP extension that retries the round trip when the
                // service throttles the request.
                context.ExecuteQueryRetry();
                string webUrl = web.ServerRelativeUrl;
                Console.WriteLine("WEB TEMPLATE " + web.WebTemplate);
                string destinationFolderName = "";

                {

                    var pagesLibrary = web.Lists.GetByTitle("Site Pages");
                    context.Load(pagesLibrary.ContentTypes);
                    context.ExecuteQuery(string.Empty);
                    // The library's web-relative folder is required to build the server-relative
                    // file path used just below.
                    destinationFolderName = pagesLibrary.GetWebRelativeUrl();


                    // The path joins web URL, library folder and page name. With web /sites/dev,
                    // folder SitePages and page app.aspx it becomes /sites/dev/SitePages/app.aspx.
                    Microsoft.SharePoint.Client.File fileToUpdate = context.Web.GetFileByServerRelativeUrl(webUrl + "/" + destinationFolderName + "/" + pageName);

                    // The list item behind the file holds the page's columns. File and item are
                    // loaded in the same round trip.
                    var item = fileToUpdate.ListItemAllFields;
                    context.Load(fileToUpdate);
                    context.Load(item);
                    context.ExecuteQuery(string.Empty);

                    // The write is only queued here. The ExecuteQuery two lines down is what sends
                    // it to the server.
                    item["PageLayoutType"] = "SingleWebPartAppPage";
                    item.Update();
                    context.ExecuteQuery(string.Empty);

                    Console.WriteLine("UPDATED " + pageName);
                }
            }
        }
        /// <summary>
        /// Failures are caught and printed and are never rethrown, so a caller cannot tell whether
        /// any page was made. This includes a missing ModernPages folder, which makes
        /// Directory.GetFiles throw, and JSON that cannot be parsed.
        /// </summary>
        public void ProvisionPages()
        {
            try
            {
                List<ModernPage> pages = CheckModernPageFileOverride();

                ProvisionModernPages(pages);

            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error with ModernProvisionPages(), {ex.Message}");
            }
        }

        /// <summary>
        /// Builds one page per ModernPage entry, each holding a single one-column section with one
        /// web part, and then sets the page's layout type. An empty list does nothing and opens no
        /// context. A null list throws, because Count is read before the try block.
        /// </summary>
        public void ProvisionModernPages(List<ModernPage> pages)
        {
            if (pages.Count > 0)
            {
                try
                {
                    using (var context = GetConsoleClientContext())
                    {
                        var web = context.Web;
                        context.Load(web.Lists);
                        context.Load(web, w => w.SupportedUILanguageIds, w => w.ServerRelativeUrl);
                        context.Load(web);
                        context.ExecuteQueryRetry();
                        string webUrl = web.ServerRelativeUrl;
                        Console.WriteLine("WEB TEMPLATE " + web.WebTemplate);

                        // Once an exception is thrown, the pages still waiting in the list are
                        // skipped. Pages already created stay on the site, because this method has
                        // no rollback.
                        foreach (var page in pages)
                        {
                            Console.WriteLine("Add Modern Page " + page.PageName);
                            ClientSidePage resultPage = context.Web.AddClientSidePage(page.PageName, true);
                            // The section is added with order 1 and the page is saved, so
                            // Sections[0] below refers to this section.
                            resultPage.AddSection(CanvasSectionTemplate.OneColumn, 1);
                            resultPage.Save();

                            var resultSection = resultPage.Sections[0];

                            var widget = resultPage.AvailableClientSideComponents("Zenlatro Single Page Application");
                            // Takes the first component with that title when one exists, and null
                            // when the site offers none.
                            ClientSideComponent definition = widget.Count() > 0 ? widget.First() : null;

                            // The web part starts with an empty site collection URL property.
                            var webPart = new ClientSideWebPart(definition) { PropertiesJson = "{\"ZenlatroSiteCollectionURL\":\"\"}" };
                            // The control goes into the first and only column at position 0.
                            resultPage.AddControl(webPart, resultSection.Columns[0], 0);

                            if (page.RemovePageHeader)
                            {
                                resultPage.RemovePageHeader();
                            }
                            if (page.DisableComments)
                            {
                                resultPage.DisableComments();
                            }
                            // The second save writes the web part and any header or comment
                            // changes made after the first save.
                            resultPage.Save();



                            string destinationFolderName = "";

                            var pagesLibrary = web.Lists.GetByTitle("Site Pages");
                            context.Load(pagesLibrary.ContentTypes);
                            context.ExecuteQuery(string.Empty);
                            // Same path construction as in UpdateModernPage. PageName must include
                            // the .aspx extension.
                            destinationFolderName = pagesLibrary.GetWebRelativeUrl();

                            Microsoft.SharePoint.Client.File fileToUpdate = context.Web.GetFileByServerRelativeUrl(webUrl + "/" + destinationFolderName + "/" + page.PageName);

                            var item = fileToUpdate.ListItemAllFields;
                            context.Load(fileToUpdate);
                            context.Load(item);
                            context.ExecuteQuery(string.Empty);
                            // Prints the layout value the page was created with before it is
                            // replaced by the value from the JSON file.
                            Console.WriteLine($"item PageLayoutType is {item["PageLayoutType"]}");
                            item["PageLayoutType"] = page.PageLayoutType;
                            item.Update();

                            var sleep15Seconds = new SleepFor15Seconds();
                            Console.WriteLine("item Updated PageLayoutType " + page.PageLayoutType);
                            // This round trip sends the item update queued at item.Update() above.
                            context.ExecuteQuery(string.Empty);

                        }

                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
        }

        /// <summary>
        /// Installs every app in the site collection app catalog whose Title equals appName
        /// exactly, with a case-sensitive comparison. If several apps share the title, each one is
        /// installed and myAppId ends up holding the last id. If none match, nothing is installed
        /// and nothing is printed.
        /// </summary>
        public void ProvisionApp(string appName)
        {

            using (var context = GetConsoleClientContext())
            {

                var web = GetWeb(context);
                var site = context.Site;
                var host = context.Site.RootWeb;

                var myAppId = Guid.Empty;

                //Install to the site collection app catalog
                OfficeDevPnP.Core.ALM.AppManager appManager = new AppManager(context);
                List<AppMetadata> allApps = appManager.GetAvailable(AppCatalogScope.SiteCollection);

                List<AppMetadata> allAppCatalogs = appManager.GetAvailable(AppCatalogScope.SiteCollection);

                foreach (var app in allAppCatalogs)
                {
                    if (app.Title == appName)
                    {
                        Console.WriteLine("APP INSTANCE: " + app.Title);
                        Console.WriteLine("App Id: " + app.Id.ToString());
                        Console.WriteLine("  ");
                        myAppId = app.Id;
                        // Installation targets the site collection scope, the same scope the
                        // catalog was read from.
                        var isAppInstalledLocally = appManager.Install(myAppId, AppCatalogScope.SiteCollection);
                        Console.WriteLine("Installed App to " + _sharepointUrl);
                    }
                }
            }

        }

        /// <summary>
        /// This reads every VirtualPages JSON file and builds a modern page for each one, with one
        /// section per container and one web part per widget. Any failure while building deletes
        /// the pages this run created.
        /// </summary>
        public void ConvertToModern()
        {

            _log.Info("Processing Virtual Page Data...");
            var pages = new List<JsonPage>();
            var createdPages = new List<JsonPage>();


            // With EnvironmentPath C:\deploy and AssetDirectory Client, this resolves to
            // C:\deploy\SiteDefinitions\Client\VirtualPages.
            string webPartPath = Path.Combine(EnvironmentPath, "SiteDefinitions", AssetDirectory, "VirtualPages");

            // Only top-level .json files are read. Subfolders are ignored.
            string[] fileNames = Directory.GetFiles(webPartPath, "*.json", SearchOption.TopDirectoryOnly);

            //Reading each virtual page file
            foreach (var file in fileNames)
            {
                if (System.IO.File.Exists(file))
                {
                    string pagePath = file;
                    string sptData = System.IO.File.ReadAllText(@pagePath);
                    // Empty files are skipped without any log entry.
                    if (!string.IsNullOrEmpty(sptData))
                    {
                        try
                        {
                            pages.Add(JsonConvert.DeserializeObject<JsonPage>(sptData));
                        }
                        catch (Exception ex)
                        {
                            _log.Error("Error with Virtual Page File:  " + file + " " + ex.Message + " " + ex.Message);
                            // This rethrow happens before the try block further down, so the error
                            // reaches the caller. No rollback runs, since no page has been created
                            // at this stage.
                            throw;
                        }
                    }
                }
            }
            _log.Info("Translating Virtual Page Data into Sharepoint Modern Pages...");
            try
            {
                if (pages.Count() > 0)
                {
                    using (var context = GetConsoleClientContext())
                    {
                        var web = context.Web;
                        context.Load(web.Lists);
                        context.Load(web, w => w.SupportedUILanguageIds, w => w.ServerRelativeUrl);
                        context.Load(web);
                        context.ExecuteQueryRetry();

                        string webUrl = web.ServerRelativeUrl;

                        foreach (var page in pages)
                        {
                            // Page names gain .aspx unless they already contain it. About becomes
                            // About.aspx, while About.aspx stays the same.
                            var pageName = page.Name.Contains(".aspx") ? page.Name : $"{page.Name}.aspx";
                            ClientSidePage resultPage = context.Web.AddClientSidePage(pageName, true);
                            // The page is recorded right after it is created and before its
                            // sections are built, so a failure later in this page still deletes it
                            // during rollback.
                            createdPages.Add(page);

                            _log.Info($"Processing page {pageName}");

                            var pagesLibrary = web.Lists.GetByTitle("Site Pages");
                            context.Load(pagesLibrary.ContentTypes);
                            context.ExecuteQuery(string.Empty);
                            var destinationFolderName = pagesLibrary.GetWebRelativeUrl();

                            Microsoft.SharePoint.Client.File fileToUpdate = context.Web.GetFileByServerRelativeUrl(webUrl + "/" + destinationFolderName + "/" + pageName);
                            var item = fileToUpdate.ListItemAllFields;
                            context.Load(fileToUpdate);
                            context.Load(item);
                            context.ExecuteQuery(string.Empty);

                            // Section orders begin at 1. The code reads Sections[sectionCounter -
                            // 1], which assumes each new section is appended at the end. For the
                            // third container the order is 3 and the index is 2.
                            int sectionCounter = 1;
                            foreach (var container in page.PageDefinition.Containers)
                            {
                                // The zone count sets the number of columns, so the column indexes
                                // used below stay within range. One zone maps to one column and
                                // three zones to three columns. Two zones use the container's
                                // layout id to pick the column widths.
                                switch (container.zones.Count())
                                {
                                    case 1:
                                        resultPage.AddSection(CanvasSectionTemplate.OneColumn, sectionCounter);
                                        break;
                                    case 2:
                                        if (container.layoutid == Data.Constants.VirtualPage.Layout.TwoColumn)
                                        {
                                            resultPage.AddSection(CanvasSectionTemplate.TwoColumn, sectionCounter);
                                        }
                                        else if (container.layoutid == Data.Constants.VirtualPage.Layout.TwoColumnLargeLeft || container.layoutid == Data.Constants.VirtualPage.Layout.TwoColumnMediumLeft)
                                        {
                                            resultPage.AddSection(CanvasSectionTemplate.TwoColumnLeft, sectionCounter);
                                        }
                                        else if (container.layoutid == Data.Constants.VirtualPage.Layout.TwoColumnLargeRight || container.layoutid == Data.Constants.VirtualPage.Layout.TwoColumnMediumRight)
                                        {
                                            resultPage.AddSection(CanvasSectionTemplate.TwoColumnRight, sectionCounter);
                                        }
                                        else
                                        {
                                            _log.Info($"Unsupported Layout ID detected: {container.layoutid}. Defaulting to Two Column layout...");
                                            resultPage.AddSection(CanvasSectionTemplate.TwoColumn, sectionCounter);
                                        }
                                        break;
                                    case 3:
                                        resultPage.AddSection(CanvasSectionTemplate.ThreeColumn, sectionCounter);
                                        break;
                                    default:
                                        // Any container with zero zones or more than three zones
                                        // stops the whole run here, and the catch block below then
                                        // rolls back every page created so far.
                                        throw new Exception("Modern Pages do not support Virtual Pages with more than 3 Zones per Container. Please amend your Virtual Page file and try again.");
                                }

                                var resultSection = resultPage.Sections[sectionCounter - 1];

                                // Zone i fills column i of the section, so zones keep their order
                                // from left to right.
                                int columnCounter = 0;
                                foreach (var zone in container.zones)
                                {
                                    // Positions restart at 0 for each zone, so widgets are stacked
                                    // in file order within their column.
                                    int webpartCounter = 0;

                                    foreach (var widget in zone.widgets)
                                    {
                                        // The picker component is looked up again for each widget.
                                        // If it is missing, the throw below ends the run and
                                        // starts the rollback.
                                        var webpartPicker = resultPage.AvailableClientSideComponents(Data.Constants.Config.ZenlatroWidgetPicker);
                                        ClientSideComponent definition = webpartPicker.FirstOrDefault();

                                        if (definition == null) throw new Exception("Zenlatro Widget Picker not found on SiteCollection. Please ensure the Zenlatro Widget Picker is available on the site.");
                                        else
                                        {
                                            // The doubled braces produce literal JSON braces. A
                                            // widget instance id of 42 gives
                                            // {"akwidgetinstanceid":"42"}.
                                            var webPart = new ClientSideWebPart(definition) { PropertiesJson = $"{{\"akwidgetinstanceid\":\"{widget.WidgetInstanceId}\"}}" };
                                            resultPage.AddControl(webPart, resultSection.Columns[columnCounter], webpartCounter);
                                            webpartCounter++;
                                        }
                                    }
                                    columnCounter++;
                                }
                                sectionCounter++;
                            }

                            // PageLayoutType is set on a list item that was loaded before any
                            // sections were added. resultPage.Save() runs before the item update
                            // is queued, so the Home layout is the last value written.
                            resultPage.Save();
                            item["PageLayoutType"] = "Home";
                            item.Update();
                            // This round trip sends the layout change queued just above.
                            context.ExecuteQuery(string.Empty);
                        }
                        _log.Info("Process Finished.");
                    }
                }
            }
            catch (Exception ex)
            {
                // The null-conditional leaves the inner message empty when there is no inner
                // exception.
                _log.Error("An error has occurred.\n" + ex.Message + "\n" + ex.InnerException?.Message);
                _log.Info("Rolling back processed Sharepoint pages...");
                // Rollback covers only the pages that this run created. RollbackProcess skips
                // names it can't find, so pages that are already gone are ignored.
                RollbackProcess(createdPages);
            }
        }
        // Rollback process
        // Delete the site pages created for the given virtual pages
        private void RollbackProcess(IEnumerable<JsonPage> pages)
        {
            using (var context = GetConsoleClientContext())
            {
                foreach (JsonPage page in pages)
                {
                    var pagesLibrary = context.Web.Lists.GetByTitle("Site Pages");
                    // Uses the same .aspx naming rule as ConvertToModern, so the name matches the
                    // page that was created.
                    var pageName = page.Name.Contains(".aspx") ? page.Name : $"{page.Name}.aspx";

                    var camlQuery = new CamlQuery();
                    // SecurityElement.Escape turns XML characters into entities so that page names
                    // keep the CAML valid. Q&A becomes Q&amp;A.aspx inside the query.
                    camlQuery.ViewXml = @"<View><Query><Where>
                                <Eq>
                                <FieldRef Name='LinkFilename' />
                                <Value Type='Text'>" + System.Security.SecurityElement.Escape(pageName) + @"</Value>
                                </Eq>
                                </Where></Query></View>";

                    var query = pagesLibrary.GetItems(camlQuery);
                    context.Load(query);
                    context.ExecuteQuery(string.Empty);

                    // Only the first matching item is deleted. If nothing matches, the loop moves
                    // on to the next page.
                    var fileToDelete = query.FirstOrDefault()?.File;
                    if (fileToDelete is null) { continue; }

                    fileToDelete.DeleteObject();
                    // Each deletion is sent in its own round trip, so the deletions made before a
                    // failure remain in effect.
                    context.ExecuteQuery(string.Empty);
                }
            }
        }
        /// <summary>
        /// Sets each key in spaProperties on every control of type ClientSideWebPart on
        /// zenlatro.aspx, then saves the page. Errors are logged and never rethrown.
        /// </summary>
        public void UpdateSPAProperties(Dictionary<string, object> spaProperties)
        {
            try
            {
                using (var context = GetConsoleClientContext())
                {
                    var web = context.Web;
                    context.Load(web.Lists);
                    context.Load(web);
                    context.ExecuteQueryRetry();

                    var hostWeb = web.Lists.GetByTitle("Site Pages");
                    context.ExecuteQueryRetry();

                    // Only the page named zenlatro.aspx in Site Pages is targeted.
                    var camlQuery = new CamlQuery()
                    {
                        ViewXml = "<View><Query><Where><Eq><FieldRef Name='LinkFilename' /><Value Type='Text'>zenlatro.aspx</Value></Eq></Where></Query></View>"
                    };
                    var items = hostWeb.GetItems(camlQuery);
                    context.Load(items);
                    context.ExecuteQueryRetry();

                    foreach (ListItem item in items)
                    {
                        // The File and DisplayName properties are loaded in one round trip per
                        // item, so that file.Name is available below.
                        context.Load(item, I => I.File);
                        context.Load(item, I => I.DisplayName);
                        context.ExecuteQueryRetry();

                        if (item != null)
                        {
                            var file = item.File;
                            // Loads the modern page by its file name for editing.
                            ClientSidePage page = ClientSidePage.Load(context, file.Name);
                            //Now we have the page, let's get the different part of OOTB PnP control
                            var collpaseableControls = page.Controls.FindAll(c =>
                                c.Type.Name == "ClientSideWebPart");
                            if (collpaseableControls != null && collpaseableControls.Count > 0)
                            {
                                foreach (var control in collpaseableControls)
                                {
                                    try
                                    {
                                        var webPart = control as ClientSideWebPart;
                                        foreach (KeyValuePair<string, object> pair in spaProperties)
                                        {
                                            Console.WriteLine($"Setting {pair.Key} = {pair.Value}");

                                            // The value is converted according to the type of the
                                            // property that already exists. If the property is a
                                            // JSON boolean, a value of "False" becomes false. Any
                                            // other type receives the value as a string, so a
                                            // numeric property given 5 becomes the string "5". A
                                            // key the web part lacks yields a null token here, and
                                            // the resulting exception is caught below.
                                            switch(webPart.Properties[pair.Key].Type)
                                            {
                                                case JTokenType.Boolean:
                                                    webPart.Properties[pair.Key] = Convert.ToBoolean(pair.Value.ToString());
                                                    break;
                                                default:
                                                    webPart.Properties[pair.Key] = pair.Value.ToString();
                                                    break;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // The exception stops the remaining keys for this web part
                                        // only. The loop then goes on to the next control.
                                        _log.Error($"Error updating UpdateSPAProperties for webpart. Error => {ex.Message}");
                                    }
                                }
                            }

                            // The page is saved even if some property updates failed, so the
                            // updates that succeeded are kept.
                            page.Save();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Error updating UpdateSPAProperties => {ex.Message}");
            }
        }

        /// <summary>
        /// Reads every top-level .json file in the ModernPages folder and turns each non-empty one
        /// into a ModernPage. Read and parse errors propagate to the caller. A missing folder
        /// throws from Directory.GetFiles.
        /// </summary>
        private List<ModernPage> CheckModernPageFileOverride()
        {
            var pages = new List<ModernPage>();

            string folderPath = Path.Combine(EnvironmentPath, "SiteDefinitions", AssetDirectory, "ModernPages");
            string[] pageFileNames = Directory.GetFiles(folderPath, "*.json", SearchOption.TopDirectoryOnly);
            Console.WriteLine("Reading Modern Pages Path: " + folderPath);
            foreach (var pageFile in pageFileNames)
            {
                Console.WriteLine("Modern Page File Found: " + pageFile);
                if (System.IO.File.Exists(pageFile))
                {
                    string pageJson = System.IO.File.ReadAllText(@pageFile);
                    if (!string.IsNullOrEmpty(pageJson))
                    {
                        ModernPage processedPage = JsonConvert.DeserializeObject<ModernPage>(pageJson);
                        pages.Add(processedPage);
                    }
                }
            }
            return pages;
        }
    }
}
