using System.Linq;
using Microsoft.SharePoint.Client;
using OfficeDevPnP.Core.Pages;
using Xunit;

// The deployer works on one site at a time (SPWrapperBase.CurrentSiteUrl is static), so its test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenlatro.SiteDeployer.Tests
{
    /// <summary>
    /// The sample definition's app package is uploaded to the app catalog, installed by the modern app step, and its
    /// widget picker is what the virtual pages are converted to; run through the deployer's step runner on a new site.
    /// </summary>
    public class ModernConversionTests : DeployerSite
    {
        [Fact]
        public void ConvertsTheSampleVirtualPagesToWidgetPickersOfTheInstalledPackage()
        {
            Assert.True(Run("Provisioning Lists", "Upload Files", "Zenlatro Provision Modern App", "Convert Virtual Pages to Modern Pages").Success);
            Assert.Equal("Home", FileAt("SitePages/Home.aspx").ListItemAllFields["PageLayoutType"]);
            var webPart = ClientSidePage.Load(new ClientContext(_url), "Home.aspx").Controls.OfType<ClientSideWebPart>().Single();
            Assert.NotNull(webPart.Properties["akwidgetinstanceid"]);
        }

        [Fact]
        public void RollsThePagesBackWhenThePackageIsOnlyInTheCatalog()
        {
            Run("Provisioning Lists", "Upload Files", "Convert Virtual Pages to Modern Pages");
            Assert.Throws<ServerException>(() => FileAt("SitePages/Home.aspx"));
        }
    }
}
