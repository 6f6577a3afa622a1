/*
 * Provisions publishing pages in a SharePoint web from XML definitions on disk, in two passes.
 * AddPages reads Pages\Elements.xml and calls AddPage for each entry. AddPage deletes any existing
 * file, creates a publishing page on a looked-up layout, and checks it in, publishes and approves
 * it according to the Pages library's settings. AddControlsToPages then parses the PageContent XML
 * files through GetPageList into page, zone and control objects. For each page it removes the
 * existing web parts, imports new ones, and finishes through CheckInFileBasedOnVersioning. The
 * second pass loads each page file by URL, so the pages must already exist when it runs.
 */
using Zenlatro.Interchange.Core.CustomException;
using Zenlatro.SiteDeployer.Common;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Publishing;
using Microsoft.SharePoint.Client.WebParts;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Zenlatro.SiteDeployer.Services
{
    public class PageService : SPWrapperBase
    {
        private const string _siteDefinitionsDirectory = "SiteDefinitions";
        private const string _pageContentDirectory = "PageContent";
        /// <summary>
        /// Names the subfolder under SiteDefinitions that the definitions are read from. AddPage
        /// also uses it as the default page layout folder, so it must be set before any public
        /// method is called.
        /// </summary>
        public string AssetDirectory { get; set; }

        public void AddPages()
        {
            var homepage = "default.aspx";
            using (ClientContext context = this.GetConsoleClientContext())
            {
                var web = this.GetWeb(context);
                context.Load(web.RootFolder);
                // Loading RootFolder is what makes WelcomePage readable. It comes back as a
                // folder-relative path, which is why IsHomepage compares only its last segment.
                context.ExecuteQuery(string.Empty);
                // first get homepage
                homepage = web.RootFolder.WelcomePage;

                // get the XML elements.
                string fullName = EnvironmentPath + @"SiteDefinitions\" + this.AssetDirectory + @"\Pages\Elements.xml";
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(System.IO.File.ReadAllText(fullName));
                System.Xml.XmlNodeList elementsNode = doc.GetElementsByTagName("pages");
                // Each page element needs name and layout attributes. The layoutfolder and title
                // attributes are optional.
                System.Xml.XmlNodeList pageElements = doc.SelectNodes("/pages/page");
                foreach (XmlNode element in pageElements)
                {
                    string name = element.Attributes["name"].Value;
                    string layout = element.Attributes["layout"].Value;
                    // A missing or empty layoutfolder becomes "", which AddPage treats as "use
                    // AssetDirectory".
                    string layoutFolder = element.Attributes["layoutfolder"]?.Value;
                    if (string.IsNullOrEmpty(layoutFolder))
                    {
                        layoutFolder = "";
                    }
                    // The title falls back to the page file name when there is no title attribute.
                    string title = name;
                    if (element.Attributes["title"] != null)
                    {
                        title = element.Attributes["title"].Value;
                    }
                   
                    var isHome = IsHomepage(name, homepage);
                    // A failure on one page is only logged, and the loop moves on to the next
                    // entry. Page-level errors never leave AddPages.
                    try
                    {                        
                        this.AddPage(context, name, title, layout, layoutFolder);

                       
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error adding page " + e.Message);
                    }
                    homepage = name;
                }
            }
        }

      

        /// <summary>
        /// Splits the welcome page path on '/' and compares the last segment to name, ignoring
        /// case. For example, "Pages/default.aspx" and "Default.aspx" give true, and an empty
        /// welcome page gives [""], which never matches a real name.
        /// </summary>
        private bool IsHomepage(string name, string homepage)
        {
            bool returnValue = false;
            var pages = homepage.Split('/');
            returnValue = pages[pages.Length - 1].Equals(name, StringComparison.InvariantCultureIgnoreCase);
            return returnValue;

        }

        /// <summary>
        /// Recreates a publishing page from scratch: it deletes any existing file of that name from
        /// the "Pages" library, then adds a new page bound to the named layout on the root web.
        /// Check-out, check-in, publish and approval are then queued to match the library settings,
        /// and everything is committed by the final ExecuteQuery.
        /// </summary>
        public void AddPage(ClientContext ctx, string name, string title, string layout, string layoutFolder)
        {
            Console.WriteLine("AddPage: tile: " + title + " => layout: " + layout);
            Web web = this.GetWeb(ctx);
            ctx.Load(web);
            ctx.ExecuteQuery(string.Empty);

            // A library titled "Pages" must exist. Its properties are fetched by the ExecuteQuery
            // calls further down, not here.
            var docLibrary = web.Lists.GetByTitle("Pages");
            ctx.Load(docLibrary);

            string url = web.Url + "/Pages/" + name;
            System.Uri filePath = new System.Uri(url);

            // Check to see if the file exists.
            Microsoft.SharePoint.Client.File webPartPageFile = null;
            // "Not found" is detected in two ways: a ServerException whose type name is
            // FileNotFoundException, or any other exception whose inner message contains "File Not
            // Found". Every other error is logged and rethrown, which aborts the page.
            try
            {
                webPartPageFile = web.GetFileByServerRelativeUrl(filePath.AbsolutePath);
                ctx.Load(webPartPageFile);
                ctx.ExecuteQuery(string.Empty);
            }
            catch (ServerException sex)
            {
                if (sex.ServerErrorTypeName == "System.IO.FileNotFoundException")
                {
                    webPartPageFile = null;
                }
                else
                {
                    Console.WriteLine(sex);
                    throw;
                }
            }
            catch (Exception e)
            {
                if (e.InnerException != null && e.InnerException.Message.Contains("File Not Found"))
                {
                    webPartPageFile = null;
                }
                else
                {
                    Console.WriteLine(e);
                    throw;
                }
            }

            // The old file is deleted in its own round trip, so that AddPublishingPage does not
            // collide with an existing name.
            if (webPartPageFile != null)
            {
                // Delete it so we can recreate it
                webPartPageFile.DeleteObject();
                ctx.ExecuteQuery(string.Empty);
            }

            // Loads the library flags (ForceCheckout, versioning, moderation) and the current
            // user's id, which the check-out logic below relies on.
            ctx.Load(docLibrary);
            ctx.Load(web.CurrentUser);
            ctx.ExecuteQuery(string.Empty);

            var rootWeb = ctx.Site.RootWeb;
            ctx.Load(rootWeb, r => r.AllProperties);
            ctx.ExecuteQuery(string.Empty);

            Console.WriteLine("AddPage: Looking up layout: " + layout);
            // A non-empty layoutfolder overrides AssetDirectory. For example, AssetDirectory
            // "Corp" with no layoutfolder and layout "Home.aspx" looks up "Corp/Home.aspx".
            var pageLayoutDir = this.AssetDirectory;
            if (layoutFolder != "")
            {
                pageLayoutDir = layoutFolder;
            }
            Console.WriteLine("AddPage: Looking up layout in folder (layoutfolder attribute, defaults to AssetDirectory): " + pageLayoutDir);
           
            ListItem pageLayout = rootWeb.GetPageLayoutListItemByName(pageLayoutDir + "/" + layout);
                        
            // A layout that is not found is only logged, and the page is still created with a null
            // PageLayoutListItem.
            if (pageLayout != null && (pageLayout).File != null)
            {
                Console.WriteLine($"AddPage: Post Looking up layout: {pageLayout.File}");
            }
            else
            {
                 Console.WriteLine("AddPage: Page Layout is NULL");
            }
            var pubWeb = PublishingWeb.GetPublishingWeb(ctx, web);
            var enableVersioning = docLibrary.EnableVersioning;
            PublishingPageInformation publishingPageInformation = new PublishingPageInformation()
            {
                Name = name,
                PageLayoutListItem = pageLayout
            };

            // The library settings map to one of three values: versioning plus minor versions
            // gives "minor", versioning alone gives "major", and anything else gives "no".
            var versioningType = enableVersioning && docLibrary.EnableMinorVersions ? "minor" : enableVersioning ? "major" : "no";

            var webPartPage = pubWeb.AddPublishingPage(publishingPageInformation);
              

            // This block runs whenever the library forces check-out or has any versioning. Only
            // then is the file's check-out state needed.
            if ((docLibrary.ForceCheckout || versioningType.Equals("major")) || versioningType.Equals("minor"))
            {
                var li = webPartPage.ListItem;
                // This round trip also sends the queued AddPublishingPage call, so the new file
                // exists on the server before its check-out state is read.
                ctx.Load(webPartPage.ListItem.File, fl => fl.ServerRelativeUrl, fl => fl.CheckedOutByUser, fl => fl.CheckOutType);
                ctx.ExecuteQuery(string.Empty);

                // The file is checked out only when nobody holds it. If the current user already
                // holds it, the code goes straight on to the title and check-in steps.
                if (webPartPage.ListItem.File.CheckOutType == CheckOutType.None)
                {
                    if (docLibrary.ForceCheckout || versioningType.Equals("major") || versioningType.Equals("minor"))
                    {
                        webPartPage.ListItem.File.CheckOut();
                    }
                }
                else if (webPartPage.ListItem.File.CheckedOutByUser != null && webPartPage.ListItem.File.CheckedOutByUser.Id != (web.CurrentUser).Id)
                {
                    Console.WriteLine("ERROR: File is already checked out by another user.");
                }

                // Set the title if needed
                if (!string.IsNullOrEmpty(title))
                {
                    // The title is written only on this path. In a library with no versioning and
                    // no forced check-out, the page keeps the title it was created with.
                    li["Title"] = title;
                    li.Update();
                }

                // "major" gives a major check-in, and "minor" gives a minor check-in followed by
                // Publish. With forced check-out and no versioning, the file gets a major check-in
                // under moderation and an overwrite check-in otherwise.
                if (versioningType.Equals("major"))
                {
                    webPartPage.ListItem.File.CheckIn(string.Empty, CheckinType.MajorCheckIn);
                }
                else if (versioningType.Equals("minor"))
                {
                    webPartPage.ListItem.File.CheckIn(string.Empty, CheckinType.MinorCheckIn);
                    webPartPage.ListItem.File.Publish(string.Empty);
                }
                else if (docLibrary.ForceCheckout)
                {
                    if (docLibrary.EnableModeration)
                    {
                        webPartPage.ListItem.File.CheckIn(string.Empty, CheckinType.MajorCheckIn);
                    }
                    else
                    {
                        webPartPage.ListItem.File.CheckIn(string.Empty, CheckinType.OverwriteCheckIn);
                    }
                }
            }
            // Approval is queued in every case where moderation is on, whichever check-in branch
            // ran before.
            if (docLibrary.EnableModeration)
            {
                webPartPage.ListItem.File.Approve(string.Empty);
            }
            // This single round trip sends every queued step in order: check-out, title update,
            // check-in, publish and approve.
            ctx.ExecuteQuery(string.Empty);
        }

        /// <summary>
        /// The page definitions are read from local files before a context is opened.
        /// AddControlToPage handles its own errors, so one failing page does not stop the rest.
        /// </summary>
        public void AddControlsToPages()
        {
            var sitePages = this.GetPageList();
            using (ClientContext context = this.GetConsoleClientContext())
            {
                foreach (var page in sitePages)
                {
                    this.AddControlToPage(context, page);
                }
            }
        }

        /// <summary>
        /// Replaces all web parts on an existing page with the controls from its definition,
        /// replacing tokens in their markup, and then checks the file back in. Every exception ends
        /// up logged by the outer catch and is not rethrown to the caller.
        /// </summary>
        public void AddControlToPage(ClientContext ctx, SiteProvisionerPage page)
        {
            Console.WriteLine("Adding Controls to page: " + page.Name);
            try
            {
                var web = this.GetWeb(ctx);
                var docLibrary = web.Lists.GetByTitle("Pages");
                ctx.Load(docLibrary);
                ctx.Load(web);
                ctx.Load(web.CurrentUser);
                ctx.ExecuteQuery(string.Empty);

                string url = web.Url + "/Pages/" + page.Name;
                // Get site root relative URL; the root site becomes empty.
                var siteServerRelativeUrl = web.ServerRelativeUrl;
                // On the root site the server-relative URL is "/", and it becomes "" so that
                // "{{SiteUrl}}" followed by "/path" does not give "//path". A subsite such as
                // "/sites/a" is used unchanged.
                if (siteServerRelativeUrl == "/")
                {
                    siteServerRelativeUrl = "";
                }
                var siteName = web.Title;

                System.Uri filePath = new System.Uri(url);

                var rootWeb = ctx.Site.RootWeb;
                ctx.Load(rootWeb, r => r.Url);
                ctx.ExecuteQuery(string.Empty);
                // Only these three tokens are defined, and they are matched as literal keys that
                // include the double braces.
                Dictionary<string, string> tokens = new Dictionary<string, string>();
                {
                    tokens.Add("{{SiteTitle}}", siteName);
                    tokens.Add("{{SiteUrl}}", siteServerRelativeUrl);
                    tokens.Add("{{SiteCollectionUrl}}", rootWeb.Url);
                };

                // First get the page file
                var file = web.GetFileByServerRelativeUrl(filePath.AbsolutePath);
                // If the page file does not exist, this call throws, the outer catch logs the
                // error, and the page is skipped.
                ctx.Load(file);
                ctx.ExecuteQuery(string.Empty);

                // Check out the page file
                if (docLibrary.ForceCheckout || docLibrary.EnableVersioning)
                {
                    // The page is checked out when the library forces check-out or has versioning.
                    // CheckInFileBasedOnVersioning later sees this check-out and does not check
                    // the file out again.
                    file.CheckOut();
                }

                // Delete all current contents
                var wpManager = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
                var webParts = wpManager.WebParts;
                ctx.Load(wpManager);
                ctx.Load(webParts);
                ctx.ExecuteQuery(string.Empty);
                try
                {
                    // Delete any existing web parts
                    if (webParts.Count > 0)
                    {
                        // Each existing part is loaded and then deleted, which costs two round
                        // trips per part.
                        foreach (var part in webParts)
                        {
                            ctx.Load(part);
                            ctx.ExecuteQuery(string.Empty);
                            part.DeleteWebPart();
                            ctx.ExecuteQuery(string.Empty);
                        }
                    }
                    foreach (var zone in page.Zones)
                    {
                        var zoneId = zone.Name;
                        for (int x = 0; x < zone.Controls.Count; x++)
                        {
                            var control = zone.Controls[x];
                            var type = control.Type;
                            // Controls are spaced ten apart in zone order, so the first, second
                            // and third controls get 0, 10 and 20.
                            int order = x * 10;
                            // The lowercased Type must match the values set by the control
                            // constructors: "ContentEditor" becomes "contenteditor" and
                            // "WebPartXml" becomes "webpartxml".
                            switch (type.ToLower()) // content editor and webpartxml only for now.
                            {
                                case "contenteditor":
                                    var snippet = new SnippetGenerator(this.AssetDirectory, EnvironmentPath, "", true);
                                    SiteProvisionerContentEditorControl conEd = (SiteProvisionerContentEditorControl)control;
                                    // Tokens are replaced in the raw HTML first. The HTML is then
                                    // passed to GetWidgetSnippet with SiteId and wrapped by
                                    // WrapInContentEditor under the control's name.
                                    var xmlHTML = ReplaceTokens(conEd.Html, tokens);
                                    var xmlWithData = GetWidgetSnippet(this.SiteId, xmlHTML);
                                   
                                    xmlHTML = snippet.WrapInContentEditor(xmlWithData, conEd.Name);
                                    // tokens                                    
                                    xmlHTML = this.ReplaceTokens(xmlHTML, tokens);
                                    // ImportWebPart and AddWebPart are only queued here. They
                                    // reach the server with the next ExecuteQuery, which happens
                                    // inside CheckInFileBasedOnVersioning.
                                    WebPartDefinition def = wpManager.ImportWebPart(xmlHTML);
                                    wpManager.AddWebPart(def.WebPart, zoneId, order);                                    
                                    break;
                                case "webpartxml":
                                    SiteProvisionerWebPartXmlControl wpXml = (SiteProvisionerWebPartXmlControl)control;
                                    var xmlData = wpXml.Xml;
                               
                                    // Web part XML gets a single token pass and is then imported
                                    // as it is.
                                    xmlData = this.ReplaceTokens(xmlData, tokens);
                                    WebPartDefinition wpDef = wpManager.ImportWebPart(xmlData);                                    
                                    wpManager.AddWebPart(wpDef.WebPart, zoneId, order);
                                    break;
                                default:
                                    // other controls are not supported.
                                    break;
                            }

                        }
                    }
                    // check the file back in.
                    this.CheckInFileBasedOnVersioning(ctx, web, docLibrary, file);
                }
                catch (Exception ex)
                {
                    // The file is checked in before the exception is rethrown to the outer catch.
                    // If that check-in throws as well, its exception replaces the original one.
                    Console.WriteLine(ex);
                    // just in case
                    this.CheckInFileBasedOnVersioning(ctx, web, docLibrary, file);

                    throw;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
        /// <summary>
        /// Applies the same check-in, publish and approval rules as the end of AddPage, but to an
        /// existing file. The difference is that a check-out held by another user throws
        /// AuthorFileIsCheckedOut here instead of only being logged.
        /// </summary>
        private void CheckInFileBasedOnVersioning(ClientContext ctx, Web web, List docLibrary, Microsoft.SharePoint.Client.File file)
        {
            var enableVersioning = docLibrary.EnableVersioning;

            var versioningType = enableVersioning && docLibrary.EnableMinorVersions ? "minor" : enableVersioning ? "major" : "no";


            if ((docLibrary.ForceCheckout || versioningType.Equals("major")) || versioningType.Equals("minor"))
            {
                // This round trip also sends all web part changes queued by AddControlToPage,
                // before the check-out state is read.
                ctx.Load(file, fl => fl.ServerRelativeUrl, fl => fl.CheckedOutByUser, fl => fl.CheckOutType);
                ctx.ExecuteQuery(string.Empty);

                // After the check-out in AddControlToPage, CheckOutType is no longer None, so this
                // branch only checks the file out when it was not checked out there.
                if (file.CheckOutType == CheckOutType.None)
                {
                    if (docLibrary.ForceCheckout || versioningType.Equals("major") || versioningType.Equals("minor"))
                    {
                        file.CheckOut();
                    }
                }
                else if (file.CheckedOutByUser != null && file.CheckedOutByUser.Id != (web.CurrentUser).Id)
                {
                    throw new AuthorFileIsCheckedOut("File is already checked out by another user.");
                }

                if (versioningType.Equals("major"))
                {
                    file.CheckIn(string.Empty, CheckinType.MajorCheckIn);
                }
                else if (versioningType.Equals("minor"))
                {
                    file.CheckIn(string.Empty, CheckinType.MinorCheckIn);
                    // A minor check-in followed by Publish leaves the page as a published major
                    // version.
                    file.Publish(string.Empty);
                }
                else if (docLibrary.ForceCheckout)
                {
                    if (docLibrary.EnableModeration)
                    {
                        file.CheckIn(string.Empty, CheckinType.MajorCheckIn);
                    }
                    else
                    {
                        file.CheckIn(string.Empty, CheckinType.OverwriteCheckIn);
                    }
                }
            }
            // Approval is queued whenever moderation is on, even when the file was not checked in
            // above.
            if (docLibrary.EnableModeration)
            {
                file.Approve(string.Empty);
            }
            // Commits the queued check-in, publish and approval, and with them any web part
            // changes that were still queued.
            ctx.ExecuteQuery(string.Empty);
        }

        public string[] GetFiles()
        {
            // Only *.xml files directly inside SiteDefinitions\AssetDirectory\PageContent are
            // returned. If that directory does not exist, Directory.GetFiles throws.
            string path = Path.Combine(EnvironmentPath, _siteDefinitionsDirectory, AssetDirectory, _pageContentDirectory);

            return Directory.GetFiles(path, "*.xml", SearchOption.TopDirectoryOnly);
        }

        /// <summary>
        /// Parses every PageContent file into page objects. Each /pages/page element becomes one
        /// page, each zone child becomes a zone, and each child element of a zone becomes a control
        /// chosen by its element name.
        /// </summary>
        public List<SiteProvisionerPage> GetPageList()
        {
            var pages = new List<SiteProvisionerPage>();

            var pageFiles = this.GetFiles();

            foreach (var file in pageFiles)
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(System.IO.File.ReadAllText(file));
                System.Xml.XmlNodeList pageElements = doc.SelectNodes("/pages/page");
                foreach (XmlNode pageElement in pageElements)
                {
                    // Pages and zones must carry a name attribute, because reading .Value on a
                    // missing attribute throws.
                    string pageName = pageElement.Attributes["name"].Value;
                    System.Xml.XmlNodeList zones = pageElement.SelectNodes("zone");
                    SiteProvisionerPage spPage = new SiteProvisionerPage()
                    {
                        Name = pageName,
                    };
                    foreach (XmlNode zoneNode in zones)
                    {
                        string zoneName = zoneNode.Attributes["name"].Value;
                        // ChildNodes also includes comments and other non-element nodes. Their
                        // names, such as "#comment", fall through to the default case.
                        var controls = zoneNode.ChildNodes;

                        SiteProvisionerPageZone zone = new SiteProvisionerPageZone()
                        {
                            Name = zoneName
                        };
                        foreach (XmlNode c in controls)
                        {
                            string control_name = "";
                            // Non-element nodes have null Attributes, so the null-conditional
                            // access leaves control_name as "".
                            XmlAttribute name = c.Attributes?["name"];
                            if (name != null)
                            {
                                control_name = name.Value;
                            }

                            // Matching is on the element name, ignoring case, so both
                            // <ContentEditor> and <contenteditor> are accepted.
                            string control_type = c.Name;
                            // html or XML
                            string control_payload = c.InnerXml;
                            switch (control_type.ToLower())
                            {
                                case "contenteditor":
                                    SiteProvisionerContentEditorControl cc = new SiteProvisionerContentEditorControl()
                                    {
                                        Name = control_name,
                                        Html = control_payload
                                    };
                                    zone.Controls.Add(cc);
                                    break;
                                case "webpartxml":
                                    SiteProvisionerWebPartXmlControl wp = new SiteProvisionerWebPartXmlControl()
                                    {
                                        Name = "",
                                        Xml = control_payload
                                    };
                                    zone.Controls.Add(wp);
                                    break;
                                default:
                                    // unsupported control - ignore it.
                                    continue;

                            }


                        }
                        // A zone is added even when none of its children are recognised, and such
                        // a zone adds no web parts.
                        spPage.Zones.Add(zone);
                    }
                    pages.Add(spPage);
                }

            }
            return pages;
        }

        /// <summary>
        /// One page definition, identified by its file name in the Pages library, together with its
        /// zones in file order.
        /// </summary>
        public class SiteProvisionerPage
        {
            public SiteProvisionerPage()
            {
                this.Zones = new List<SiteProvisionerPageZone>();
            }
            public string Name { get; set; }
            public List<SiteProvisionerPageZone> Zones { get; set; }
        }


        /// <summary>
        /// One web part zone. Name must match a zone id in the page layout, because AddWebPart
        /// receives it as the zone key.
        /// </summary>
        public class SiteProvisionerPageZone
        {
            public SiteProvisionerPageZone()
            {
                this.Controls = new List<SiteProvisionerPageControl>();
            }
            public string Name { get; set; }
            public List<SiteProvisionerPageControl> Controls { get; set; }
        }
        /// <summary>
        /// Base type for zone controls. AddControlToPage picks the concrete handling from Type, so
        /// Type has to agree with the subclass.
        /// </summary>
        public abstract class SiteProvisionerPageControl
        {
            public string Name { get; set; }
            public string Type { get; set; }
        }

        /// <summary>
        /// Carries HTML or markup from a contentEditor element, which AddControlToPage later wraps
        /// in a content editor web part.
        /// </summary>
        public class SiteProvisionerContentEditorControl : SiteProvisionerPageControl
        {
            public SiteProvisionerContentEditorControl()
            {
                this.Type = "ContentEditor";
            }
            public string Html { get; set; }

        }

        /// <summary>
        /// Carries a complete web part definition as XML, which AddControlToPage imports directly
        /// after replacing tokens.
        /// </summary>
        public class SiteProvisionerWebPartXmlControl : SiteProvisionerPageControl
        {
            public SiteProvisionerWebPartXmlControl()
            {
                this.Type = "WebPartXml";
            }
            public string Xml { get; set; }

        }
    }
}
