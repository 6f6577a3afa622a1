/*
 * Runs the deployer's named steps against a new site and a temporary copy of the sample definition
 * through the inherited Deploy and Run helpers, then reads the site back through new client
 * contexts to check what each step left. Deploy puts list provisioning and list-item loading ahead
 * of the given steps, so these steps work on lists the sample has already created. Run skips that
 * prefix and returns the site's status, which lets a test set deployer properties first or look at
 * a failure. Some tests rewrite definition files with Write before deploying, and one starts a
 * local HTTP listener to capture what a step posts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using OfficeDevPnP.Core.Pages;
using Xunit;

namespace Zenlatro.SiteDeployer.Tests
{
    /// <summary>
    /// Each job run through the deployer's own step runner against the SharePoint stand-in, on a
    /// new site and a copy of the sample definition; then what the site holds is read back.
    /// </summary>
    public class DeployerJobTests : DeployerSite
    {
        [Fact]
        public void ProvisionsListsAndTheirData()
        {
            // With no extra steps this checks only the two list steps; the announcement title ends
            // with the last URL segment, the t-plus-GUID name of this test site.
            Deploy();
            var announcement = Items("Announcements").Single();
            Assert.Equal("Welcome to " + _url.Split('/').Last(), announcement["Title"]);
            Assert.Equal("LanguageNeutralList", Items("DigispaceConfigurationIDS_AK").Single()["Title"]);
        }

        [Fact]
        public void UpdatesListItemsFromTheUpdateFile()
        {
            Deploy("Update List Items");
            Assert.Equal("The intranet is live, with news every Monday.", Items("Announcements").Single()["Body"]);
        }

        [Fact]
        public void AddsGroups()
        {
            Deploy("Add Groups");
            var ctx = new ClientContext(_url);
            ctx.Load(ctx.Web.SiteGroups);
            ctx.ExecuteQuery();
            // The group name is the site's last URL segment plus " Editors", so it belongs to this
            // test site only.
            Assert.Contains(ctx.Web.SiteGroups, g => g.Title == _url.Split('/').Last() + " Editors");
        }

        [Fact]
        public void AddsTermSetsAndAliases()
        {
            Deploy("Add Term Sets", "Add Aliases");
            var ctx = new ClientContext(_url);
            // The second argument true asks for the site collection's term group to be created if
            // it is missing.
            var group = TaxonomySession.GetTaxonomySession(ctx).GetDefaultSiteCollectionTermStore().GetSiteCollectionGroup(ctx.Site, true);
            ctx.Load(group.TermSets);
            ctx.ExecuteQuery();
            // Single needs a loaded collection, so each level of the term hierarchy takes its own
            // round trip before the next call.
            var terms = group.TermSets.Single(t => t.Name == "Category").GetAllTerms();
            ctx.Load(terms);
            ctx.ExecuteQuery();
            // 1033 is the English (United States) LCID; the alias step's output shows up as a
            // label of the News term.
            var labels = terms.Single(t => t.Name == "News").GetAllLabels(1033);
            ctx.Load(labels);
            ctx.ExecuteQuery();
            Assert.Contains(terms, t => t.Name == "Company");
            Assert.Contains(labels, l => l.Value == "Announcements");
        }

        [Fact]
        public void AddsStyleLibraryFiles()
        {
            Deploy("Add CSS Files");
            var ctx = new ClientContext(_url);
            var library = ctx.Web.Lists.GetByTitle("Style Library").RootFolder;
            ctx.Load(library);
            ctx.ExecuteQuery();
            // The path is built from the Style Library root's server-relative URL, which is why
            // the folder is loaded first.
            var file = ctx.Web.GetFileByServerRelativeUrl(library.ServerRelativeUrl + "/Sample/CSS/site.css");
            ctx.Load(file);
            ctx.ExecuteQuery();
            Assert.True(file.Exists);
        }

        [Fact]
        public void AddsVirtualPages()
        {
            Deploy("Add Virtual Pages");
            Assert.Equal("home", Items("GenericPages_AK").Single()["PageId"]);
            // The widget properties hold JSON stored inside a JSON string, so the expected text
            // has backslash-escaped quotes.
            Assert.Contains("\\\"text\\\":\\\"Welcome\\\"", (string)Items("PageWidgets_AK").Single()["WidgetProperties"]);
        }

        [Fact]
        public void SetsSiteAndListSettingsAndTheHomePage()
        {
            Deploy("Set Site Properties", "Set List Settings", "Set Home Page");
            var ctx = new ClientContext(_url);
            var list = ctx.Web.Lists.GetByTitle("Announcements");
            ctx.Load(ctx.Web.AllProperties);
            ctx.Load(ctx.Web.RootFolder);
            ctx.Load(list);
            ctx.ExecuteQuery();
            Assert.Equal("blue", ctx.Web.AllProperties["zenlatro_theme"]);
            Assert.True(list.EnableAttachments && list.EnableVersioning);
            Assert.Equal("SitePages/News.aspx", ctx.Web.RootFolder.WelcomePage);
        }

        [Fact]
        public void ExportsListsAndComments()
        {
            // The comments step's name carries its output path, yet the file read back is
            // Comments1.json.
            Deploy("Export Lists", "Export Legacy Comments to Export\\Comments.json");
            var lists = System.IO.File.ReadAllText(_env + "SiteDefinitions/Sample/ListDefinitions/Lists-Export.xml");
            Assert.Contains("<list name=\"Announcements\"", lists);
            Assert.Contains("Great news!", System.IO.File.ReadAllText(_env + "SiteDefinitions/Sample/Export/Comments1.json"));
        }

        [Fact]
        public void TranslatesWithoutAKeyMarkingEachText()
        {
            // CreateDirectory does nothing if the folder exists; without a machine-translation key
            // the step is expected to append --ERROR to each string.
            Directory.CreateDirectory(_env + "SiteDefinitions/Sample/Translate/fr");
            Deploy("Translate");
            Assert.Contains("\"greeting\": \"Hello--ERROR\"", System.IO.File.ReadAllText(_env + "SiteDefinitions/Sample/Translate/fr/strings.fr.js"));
        }

        [Fact]
        public void AddsMasterPagesLayoutsAndClassicPagesWithTheirControls()
        {
            Deploy("Set Home Page", "Add Master page Files", "Add Page Layouts", "Add Pages", "Add Controls to Pages");
            Assert.True(FileAt("_catalogs/masterpage/Sample/sample.master").Exists);
            Assert.True(FileAt("_catalogs/masterpage/Sample/SampleLayout.aspx").Exists);
            var ctx = new ClientContext(_url);
            // The server-relative URL is the site's URL path plus the page path; web parts are
            // read in the shared personalization scope.
            var parts = ctx.Web.GetFileByServerRelativeUrl(new Uri(_url).AbsolutePath + "/Pages/Home.aspx")
                .GetLimitedWebPartManager(Microsoft.SharePoint.Client.WebParts.PersonalizationScope.Shared).WebParts;
            ctx.Load(parts);
            ctx.ExecuteQuery();
            // The controls step must leave exactly one web part on the home page.
            Assert.Single(parts);
        }

        [Fact]
        public void AddsModernPages()
        {
            Deploy("Add Modern Pages");
            Assert.Equal("Article", FileAt("SitePages/News.aspx").ListItemAllFields["PageLayoutType"]);
        }

        [Fact]
        public void AddsVirtualPageLayouts()
        {
            Deploy("Add Virtual Page Layouts");
            var layout = Items("SavedLayouts_AK").Single();
            Assert.Equal("two-columns", layout["PageLayoutId"]);
            // The saved layout's JSON must name its two-column section.
            Assert.Contains("two-z-sm6-sm6", (string)layout["PageLayout"]);
        }

        [Fact]
        public void UploadsFilesAndWebParts()
        {
            Deploy("Upload Files", "Add WebPartGallery");
            Assert.True(FileAt("Documents/policy.txt").Exists);
            Assert.True(FileAt("_catalogs/wp/Welcome.dwp").Exists);
        }

        [Fact]
        public void PostsThePageCacheToTheManagementApi()
        {
            // The listener callback runs on another thread, so every write to this list is made
            // under a lock.
            var received = new List<string>();
            using (var listener = new System.Net.HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:7391/");
                listener.Start();
                // BeginGetContext accepts one request only, so Answer calls it again after each
                // request and every post gets captured.
                listener.BeginGetContext(Answer, null);
                void Answer(IAsyncResult result)
                {
                    try
                    {
                        var context = listener.EndGetContext(result);
                        // Each entry is the request path plus its body, so the assertions can
                        // match both the endpoint and the payload.
                        lock (received) received.Add(context.Request.Url.AbsolutePath + " " + new StreamReader(context.Request.InputStream).ReadToEnd());
                        // Closing the response lets the deployer's request finish instead of
                        // waiting.
                        context.Response.Close();
                        listener.BeginGetContext(Answer, null);
                    }
                    catch (Exception ex) when (ex is ObjectDisposedException || ex is System.Net.HttpListenerException)
                    {
                        // the listener was closed at the end of the test
                    }
                }
                // The step runs inside the using block; disposing the listener afterwards makes
                // the pending EndGetContext throw, and the catch swallows that.
                Deploy("Update Page Cache");
            }
            Assert.Contains(received, r => r.StartsWith("/api/connector/cachepageobjects") && r.Contains("\"PageId\":\"home\""));
            Assert.Contains(received, r => r.StartsWith("/api/connector/savepagewidgets"));
        }

        [Fact]
        public void DebugStepFailsTheSiteWhenTheAppIsNotInTheCatalog()
        {
            // Run instead of Deploy, because this step is expected to fail and its message is what
            // the test checks.
            Assert.Equal("App not found in the app catalog.", Run("Run Debug").Message);
        }

        [Fact]
        public void AddsWidgetAndStreamCardPackages()
        {
            Deploy("Add Widget Packages", "Add Stream Card Packages");
            Assert.Equal("SampleWidget", Items("Widgets_AK").Single()["WidgetClass"]);
            Assert.Equal("sample-widget-default", Items("WidgetViews_AK").Single()["ViewId"]);
            Assert.Equal("sample-widget-1", Items("WidgetProperties_AK").Single()["WidgetInstanceId"]);
            Assert.Equal("1", Items("StreamCards_AK").Single()["EnableComments"]);
        }

        [Fact]
        public void AddsTheJsFontContentAndImageFolders()
        {
            var folders = new[] { "JS", "fonts", "Content", "Images", "img" };
            // Each folder gets an a.txt whose text is the folder name.
            foreach (var folder in folders) Write(folder + "/a.txt", folder);
            Deploy("Add JS Files", "Add Font Files", "Add Content Files", "Add Image Files");
            var ctx = new ClientContext(_url);
            var library = ctx.Web.Lists.GetByTitle("Style Library").RootFolder;
            ctx.Load(library);
            ctx.ExecuteQuery();
            foreach (var folder in folders)
            {
                var file = ctx.Web.GetFileByServerRelativeUrl(library.ServerRelativeUrl + "/Sample/" + folder + "/a.txt");
                ctx.Load(file);
                ctx.ExecuteQuery();
                // The folder name is the failure message, so a failing assertion names the folder
                // whose file is missing.
                Assert.True(file.Exists, folder);
            }
        }

        [Fact]
        public void DeletesThePersonaSiteColumn()
        {
            var ctx = new ClientContext(_url);
            // The Persona column is created first so the delete step has something to remove; the
            // hint option makes Name the internal name.
            ctx.Web.Fields.AddFieldAsXml("<Field Type=\"Text\" Name=\"Persona\" DisplayName=\"Persona\" />", false, AddFieldOptions.AddFieldInternalNameHint);
            ctx.ExecuteQuery();
            Deploy("Delete Site Column");
            ctx = new ClientContext(_url);
            // AvailableFields also covers columns inherited from parent webs, so the column must
            // be gone from there too.
            var fields = ctx.LoadQuery(ctx.Web.AvailableFields);
            ctx.ExecuteQuery();
            Assert.DoesNotContain(fields, f => f.InternalName == "Persona");
        }

        [Fact]
        public void SetsTheModernPageLayout()
        {
            // The page is written as an Article; the setup step must switch it to
            // SingleWebPartAppPage.
            Write("ModernPages/sections.json", "{ \"PageName\": \"PageWithSections-0804.aspx\", \"PageLayoutType\": \"Article\" }");
            Deploy("Add Modern Pages", "Zenlatro Setup Modern Pages");
            Assert.Equal("SingleWebPartAppPage", FileAt("SitePages/PageWithSections-0804.aspx").ListItemAllFields["PageLayoutType"]);
        }

        [Fact]
        public void UpdatesTheSpaWebPartProperties()
        {
            Write("ModernPages/zenlatro.json", "{ \"PageName\": \"zenlatro.aspx\", \"PageLayoutType\": \"SingleWebPartAppPage\" }");
            Deploy("Add Modern Pages", "Update SPA Properties");
            var webPart = ClientSidePage.Load(new ClientContext(_url), "zenlatro.aspx").Controls.OfType<ClientSideWebPart>().Single();
            Assert.Equal("http://127.0.0.1/sites/central", (string)webPart.Properties["ZenlatroSiteCollectionURL"]);
        }

        [Fact]
        public void UploadsTheCdnAssetsToAPublicContainer()
        {
            // "cdn" plus 32 hex digits gives a 35-character lowercase name, inside the 3–63
            // character limit for blob container names.
            var container = "cdn" + Guid.NewGuid().ToString("N");
            // The expected URL shows this file uploaded under "style library/sample" with its
            // whole path lowercased.
            System.IO.File.WriteAllText(_env + "SiteDefinitions/Sample/CDNAssets/Css/Test.css", "body { color: navy; }");

            // The setter runs after the properties are read, so only these three values change.
            var status = Run(p =>
            {
                p.CDNAccountName = "devstoreaccount1";
                p.CDNAccountKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
                p.CDNContainer = container;
            }, "Add Assets To CDN");

            Assert.True(status.Success, status.Message);
            // Read back without credentials: the container lets anyone read its blobs.
            using (var http = new System.Net.Http.HttpClient())
            {
                // The read uses no credentials, so it succeeds only if the container allows
                // anonymous reads.
                var css = http.GetStringAsync("http://127.0.0.1:10000/devstoreaccount1/" + container + "/style%20library/sample/css/test.css").Result;
                Assert.Equal("body { color: navy; }", css);
            }
        }

        [Fact]
        public void TranslatesTheStringsIntoEachLanguageFolder()
        {
            // With the "local" key, the expected output puts the source and target languages ahead
            // of the original text.
            var status = Run(p => p.MachineTranslationKey = "local", "Translate");

            Assert.True(status.Success, status.Message);
            Assert.Contains("\"greeting\": \"[en-US>fr] Hello\"", System.IO.File.ReadAllText(_env + "SiteDefinitions/Sample/Translate/fr/strings.fr.js"));
        }
    }
}
