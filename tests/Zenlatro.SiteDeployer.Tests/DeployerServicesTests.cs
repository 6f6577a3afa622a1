/*
 * Exercises the deployer's services through the same site and definition-copy helpers. Mostly it
 * runs their steps and reads back the results; in two cases it calls a service class directly with
 * its properties set. Several tests first rewrite a definition file to reach an edge case: a group
 * without a description, a comment node in a page zone, non-ASCII master page text, or a widget
 * version mismatch whose failure shows only in console output.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Client;
using Zenlatro.SiteDeployer.Services;
using Xunit;

namespace Zenlatro.SiteDeployer.Tests
{
    /// <summary>The deployer's services (AzureCDNService.cs through WidgetPackageService.cs), on a new site and a copy of the sample definition.</summary>
    public class DeployerServicesTests : DeployerSite
    {
        /// <summary>
        /// The group definitions are expected to have their {SiteTitle} token replaced with this
        /// last URL segment.
        /// </summary>
        private string SiteTitle => _url.Split('/').Last();

        [Fact]
        public void AddsAGroupWithoutADescription()
        {
            // The group has no description attribute, which the step must still accept.
            Write("SecurityGroups/groups.xml", "<groups><group name=\"{SiteTitle} Readers\" permissions=\"read\" /></groups>");
            Deploy("Add Groups");
            var ctx = new ClientContext(_url);
            ctx.Load(ctx.Web.SiteGroups);
            ctx.ExecuteQuery();
            Assert.Contains(ctx.Web.SiteGroups, g => g.Title == SiteTitle + " Readers");
        }

        [Fact]
        public void GivesANewGroupItsPermissionLevelOnTheSite()
        {
            Deploy("Add Groups");
            var ctx = new ClientContext(_url);
            ctx.Load(ctx.Web.RoleAssignments);
            ctx.ExecuteQuery();
            var editors = ctx.Web.RoleAssignments.Where(a => a.Member.Title == SiteTitle + " Editors");
            // The sample's Editors group is expected to be bound to the Contributor role on the
            // site.
            Assert.Contains(editors, a => a.RoleDefinitionBindings.Any(r => r.RoleTypeKind == RoleType.Contributor));
        }

        [Fact]
        public void UploadsTheCdnAssetsUnderTheAssetFolderWhenNoDestinationIsSet()
        {
            var container = "cdn" + Guid.NewGuid().ToString("N");
            var status = Run(p =>
            {
                // With an empty destination the blobs must still land under "style
                // library/sample", as the URL below shows.
                p.DestinationDirectory = "";
                p.CDNAccountName = "devstoreaccount1";
                p.CDNAccountKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
                p.CDNContainer = container;
            }, "Add Assets To CDN");

            Assert.True(status.Success, status.Message);
            using (var http = new System.Net.Http.HttpClient())
            {
                // GetAsync keeps a failed status readable, so the assertion can report the status
                // code.
                var response = http.GetAsync("http://127.0.0.1:10000/devstoreaccount1/" + container + "/style%20library/sample/css/site.css").Result;
                Assert.True(response.IsSuccessStatusCode, response.StatusCode.ToString());
            }
        }

        [Fact]
        public void ReadsPageContentWithACommentInAZone()
        {
            // The XML comment sits before the control inside the zone, and the parser must skip it
            // so the zone holds one control.
            Write("PageContent/pages.xml", "<pages><page name=\"Home.aspx\"><zone name=\"Header\"><!-- intro --><contenteditor name=\"Intro\"><p>Hi</p></contenteditor></zone></page></pages>");
            var pages = new PageService { EnvironmentPath = _env, AssetDirectory = "Sample" }.GetPageList();
            Assert.Equal("Intro", pages.Single().Zones.Single().Controls.Single().Name);
        }

        [Fact]
        public void LeavesTheClassicPageCheckedInAfterAddingItsControls()
        {
            Deploy("Set Home Page", "Add Master page Files", "Add Page Layouts", "Add Pages", "Add Controls to Pages");
            // None means the controls step left the page checked in.
            Assert.Equal(CheckOutType.None, FileAt("Pages/Home.aspx").CheckOutType);
        }

        [Fact]
        public void KeepsTheNonAsciiTextOfAMasterPage()
        {
            Write("MasterPages/sample.master", "<%@ Master Language=\"C#\" %>\n<html><body>\u00a9 Zenlatro \u2013 caf\u00e9</body></html>");
            Deploy("Add Master page Files");
            var file = FileAt("_catalogs/masterpage/Sample/sample.master");
            var content = file.OpenBinaryStream();
            // The stream's Value is filled only once the file's own context runs the query.
            file.Context.ExecuteQuery();
            Assert.Contains("\u00a9 Zenlatro \u2013 caf\u00e9", new StreamReader(content.Value, System.Text.Encoding.UTF8).ReadToEnd());
        }

        [Fact]
        public void CountsTheUsersFoundBySearch()
        {
            Deploy();
            Assert.True(new SharepointUserSearchService { SpSiteUrlForContext = _url }.GetUserCount() > 0);
        }

        [Fact]
        public void ReportsAWidgetPackageOfAnotherProductVersionAsFailed()
        {
            var definition = _env + "SiteDefinitions/Sample/WidgetPackages/SampleWidget/definition/definition.json";
            // Changing the compatible version from 5.0 to 4.0 makes the package no longer match
            // the product.
            System.IO.File.WriteAllText(definition, System.IO.File.ReadAllText(definition).Replace("\"WidgetCompatibleVersion\": \"5.0\"", "\"WidgetCompatibleVersion\": \"4.0\""));
            var output = new StringWriter();
            var console = Console.Out;
            // Deploy still succeeds here, so the package's failure can be seen only in the console
            // output captured here.
            Console.SetOut(output);
            try
            {
                Deploy("Add Widget Packages");
            }
            finally
            {
                // Restoring the console in finally keeps later tests writing to the real console
                // even if Deploy throws.
                Console.SetOut(console);
            }
            Assert.Contains("IMPORT FINAL STATUS: False", output.ToString());
        }
    }
}
