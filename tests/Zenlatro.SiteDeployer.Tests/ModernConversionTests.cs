using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Client;
using OfficeDevPnP.Core.Pages;
using Zenlatro.SiteDeployer.Common;
using Xunit;

// The deployer works on one site at a time (SPWrapperBase.CurrentSiteUrl is static), so its test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenlatro.SiteDeployer.Tests
{
    /// <summary>
    /// The sample definition's app package is uploaded to the app catalog, installed by the modern app step, and its
    /// widget picker is what the virtual pages are converted to; run through the deployer's step runner on a new site.
    /// </summary>
    public class ModernConversionTests
    {
        private readonly string _url = "http://127.0.0.1/sites/t" + Guid.NewGuid().ToString("N");

        private MultiDeploymentStatus Run(params string[] steps)
        {
            var properties = Program.ReadProperties();
            properties.EnvironmentalPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample") + "/";
            return Program.Deploy(new List<MultiDeploymentSite> { new MultiDeploymentSite { Url = _url } }, steps.ToList(), properties).Single();
        }

        private Microsoft.SharePoint.Client.File Home()
        {
            var ctx = new ClientContext(_url);
            var file = ctx.Web.GetFileByServerRelativeUrl(new Uri(_url).AbsolutePath + "/SitePages/Home.aspx");
            ctx.Load(file);
            ctx.ExecuteQuery();
            return file;
        }

        [Fact]
        public void ConvertsTheSampleVirtualPagesToWidgetPickersOfTheInstalledPackage()
        {
            Assert.True(Run("Provisioning Lists", "Upload Files", "Zenlatro Provision Modern App", "Convert Virtual Pages to Modern Pages").Success);
            Assert.Equal("Home", Home().ListItemAllFields["PageLayoutType"]);
            var webPart = ClientSidePage.Load(new ClientContext(_url), "Home.aspx").Controls.OfType<ClientSideWebPart>().Single();
            Assert.NotNull(webPart.Properties["akwidgetinstanceid"]);
        }

        [Fact]
        public void RollsThePagesBackWhenThePackageIsOnlyInTheCatalog()
        {
            Run("Provisioning Lists", "Upload Files", "Convert Virtual Pages to Modern Pages");
            Assert.Throws<ServerException>(() => Home());
        }
    }
}
