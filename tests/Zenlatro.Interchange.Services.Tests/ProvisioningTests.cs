/*
 * Integration tests for site provisioning and configuration: required lists, landing and
 * property-bag settings, DSS keys, upgrades, themes, widgets, pages and widget package import.
 * Each test usually starts from NewSite, which opens a new request and creates a site with a
 * random name and the named lists, then resolves services through Service<T> bound to that site
 * with an admin token. Launch stores the site's ids in the app cookie and puts it on the request,
 * for services that read the current site from the cookie. Results are checked by reading lists
 * back through the client object model with Items, apart from the DSS, property bag and cache
 * tests, which read back through the services or files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Routing;
using Microsoft.SharePoint.Client;
using Xunit;
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Utilities;
using Zenlatro.Examples.InterchangeServices;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;

namespace Zenlatro.Interchange.Services.Tests
{
    public class ProvisioningTests
    {
        /// <summary>
        /// Access token given to every service by Service&lt;T&gt;, carrying an admin credential
        /// with a domain.
        /// </summary>
        const string Token = "Credential {\"UserName\":\"admin\",\"Password\":\"p\",\"Domain\":\"D\"}";

        /// <summary>
        /// Runs once per class, before any of its tests.
        /// </summary>
        static ProvisioningTests()
        {
            CompositionRoot.Wire();
        }

        /// <summary>A fresh site with the named lists, and a request to the app.</summary>
        static string NewSite(params string[] lists)
        {
            // A new random name on each call, so every test gets its own empty site.
            var siteUrl = "http://127.0.0.1/sites/prov" + Guid.NewGuid().ToString("N").Substring(0, 8);
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
            // Puts a RequestContext with empty route data on the current request, through the
            // property's non-public setter.
            typeof(HttpRequest).GetProperty("RequestContext").GetSetMethod(true).Invoke(HttpContext.Current.Request,
                new object[] { new RequestContext(new HttpContextWrapper(HttpContext.Current), new RouteData()) });
            using (var ctx = new ClientContext(siteUrl))
            {
                // Lists are queued and created together by the single ExecuteQuery below.
                foreach (var list in lists)
                    ctx.Web.Lists.Add(new ListCreationInformation { Title = list });
                ctx.ExecuteQuery();
            }
            return siteUrl;
        }

        /// <summary>The app's cookie for a launch from the site, as the browser sends it back.</summary>
        static string Launch(string siteUrl)
        {
            // Site id and web id joined by an underscore.
            string siteId;
            using (var ctx = new ClientContext(siteUrl))
            {
                ctx.Load(ctx.Site, s => s.Id);
                ctx.Load(ctx.Web, w => w.Id);
                ctx.ExecuteQuery();
                siteId = ctx.Site.Id + "_" + ctx.Web.Id;
            }
            // Empty sub-site and landing values plus the chosen site's URL and ids, stored
            // together in the app cookie.
            AppManager.Cookie.SetValue(new Dictionary<string, string> { { InterChangeKeys.SubSiteId, "" }, { InterChangeKeys.LandingDefaultSite, "" },
                { "selectedSiteCollection", siteUrl }, { InterChangeKeys.SiteCollectionId, siteId } });
            // The cookie just written to the response is added to the request, as if the browser
            // had sent it back.
            HttpContext.Current.Request.Cookies.Add(HttpContext.Current.Response.Cookies["zenlatro"]);
            return siteId;
        }

        static T Service<T>(string siteUrl)
        {
            var service = ObjectFactory.Get<T>();
            ((IBaseService)service).SpCurrentSiteUrl = siteUrl;
            ((IBaseService)service).SpAccessToken = Token;
            return service;
        }

        /// <summary>
        /// Every item of a list, loaded before the context is disposed so the returned collection
        /// can still be read.
        /// </summary>
        static ListItemCollection Items(string siteUrl, string list)
        {
            using (var ctx = new ClientContext(siteUrl))
            {
                var items = ctx.Web.Lists.GetByTitle(list).GetItems(CamlQuery.CreateAllItemsQuery());
                ctx.Load(items);
                ctx.ExecuteQuery();
                return items;
            }
        }

        [Fact]
        public void AppTypesListTheSystemTypes()
        {
            var names = ObjectFactory.Get<IContentAppTypeService>().GetAll().Select(t => t.Name);
            // Assert.Equal on sequences also checks order, so the types must come back in exactly
            // this order.
            Assert.Equal(new[] { "Author", "File", "Slider", "QuickLinks", "Curated" }, names);
        }

        [Fact]
        public void RequiredListsAreCreatedFromPrereqAndSeededOnce()
        {
            var site = NewSite();
            var config = Service<IConfigurationService>(site);

            // Called twice; the single English row asserted below shows seeding does not repeat.
            config.CreateRequiredLists();
            config.CreateRequiredLists();

            Assert.Equal("English", Items(site, "Languages_AK").Cast<ListItem>().Single()["Title"]);
            var language = Service<IAppService>(site).GetDefaultLanguage();
            Assert.Equal("en-US", language.Code);
        }

        [Fact]
        public void LandingSiteIsAddedThenUpdatedPerLogin()
        {
            var site = NewSite();
            Service<IConfigurationService>(site).CreateRequiredLists();
            var landing = Service<ILandingConfigurationService>(site);

            // The same login is added twice with different default sites.
            landing.Add(new LandingConfiguration { LoginName = "ann", DefaultSiteId = "a" });
            landing.Add(new LandingConfiguration { LoginName = "ann", DefaultSiteId = "b" });

            // One configuration holding the second value: the second Add updated the first rather
            // than adding a row.
            var saved = landing.GetAllLandingConfiguration().Result.Configurations.Single();
            Assert.Equal("b", saved.DefaultSiteId);
            Assert.Single(Items(site, "ZenlatroIdsConfig"));
        }

        [Fact]
        public void SitePropertyIsWrittenToThePropertyBag()
        {
            var site = NewSite();
            string webId;
            using (var ctx = new ClientContext(site))
            {
                ctx.Load(ctx.Web, w => w.Id);
                ctx.ExecuteQuery();
                webId = ctx.Web.Id.ToString();
            }
            var config = Service<IConfigurationService>(site);

            // Properties are addressed by web id.
            config.SetProperty(webId, "zenlatro_theme", "dark");

            Assert.Equal("dark", config.GetProperty(webId, "zenlatro_theme"));
        }

        [Fact]
        public void DigispaceConfigurationValueIsReplacedByKey()
        {
            var site = NewSite();
            Service<IConfigurationService>(site).CreateRequiredLists();
            using (var ctx = new ClientContext(site))
            {
                // Seeded by hand with the key "SearchPage" so the update below has an entry to
                // replace.
                var item = ctx.Web.Lists.GetByTitle("DigispaceConfigurationIDS_AK").AddItem(new ListItemCreationInformation());
                item["Title"] = "SearchPage";
                item["Value"] = "/search";
                item.Update();
                ctx.ExecuteQuery();
            }

            Service<IConnectorService>(site).UpdateDigispaceConfiguration(new KeyValuePair<string, string>("SearchPage", "/find"));

            // Still one item, now with the new value: replaced by key, not added.
            Assert.Equal("/find", Items(site, "DigispaceConfigurationIDS_AK").Cast<ListItem>().Single()["Value"]);
        }

        [Fact]
        public void CentralAdminReadsTheChosenSite()
        {
            var site = NewSite();
            var other = NewSite();
            using (var ctx = new ClientContext(other))
            {
                ctx.Web.Title = "Intranet";
                ctx.Web.Update();
                ctx.Load(ctx.Web, w => w.Id);
                ctx.ExecuteQuery();

                // The service is bound to the first site but asked about the other one; the first
                // tuple element is discarded.
                var (_, webId, title) = Service<ICentralAdmin>(site).GetSite(other);

                // Web id and title of the other site, compared as one tuple.
                Assert.Equal((ctx.Web.Id.ToString(), "Intranet"), (webId, title));
            }
        }

        [Fact]
        public void UpgradeAddsOnlyTheMissingQuickLinkColumns()
        {
            var site = NewSite("QuickLinks");
            // The upgrade runs twice on a site that already has a QuickLinks list.
            var update = Service<CheckForUpdates.InterChangeUpdate3_2_0_0>(site);

            update.Update();
            update.Update();

            using (var ctx = new ClientContext(site))
            {
                var fields = ctx.Web.Lists.GetByTitle("QuickLinks").Fields;
                ctx.Load(fields);
                ctx.ExecuteQuery();
                // Exactly one NodeType column: the second run left existing columns alone.
                Assert.Single(fields.Cast<Field>(), f => f.Title == "NodeType");
            }
        }

        [Fact]
        public void ThemesAreReadFromTheAppFolder()
        {
            // No site is set; themes come from the application's own folder.
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
            Assert.Equal("Default", ObjectFactory.Get<IConfigurationService>().GetAppManagerThemes().Themes.Single().Name);
        }

        [Fact]
        public void DashboardWidgetsAreReadFromTheAppFolder()
        {
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
            var section = ObjectFactory.Get<IConfigurationService>().GetDashboardWidgetData().Single();
            Assert.Equal("recentitems", section.DashboardWidgets.Single().Id);
        }

        [Fact]
        public void AllLanguagesAreProvisionedOnce()
        {
            var site = NewSite();
            var config = Service<IConfigurationService>(site);
            config.CreateRequiredLists();

            // Run twice; the list below must still hold each language once.
            config.ProvisionAllLanguages();
            config.ProvisionAllLanguages();

            var codes = Items(site, "Languages_AK").Cast<ListItem>().Select(i => i["LanguageCode"]);
            // Both languages, in this order, with no duplicates.
            Assert.Equal(new object[] { "en-US", "de-DE" }, codes);
        }

        [Fact]
        public void DssKeyIsAddedThenReplaced()
        {
            // Random site and web ids in the same underscore form Launch produces.
            var siteId = Guid.NewGuid() + "_" + Guid.NewGuid();
            ContentTests.SaveDss(siteId, "<appSettings/>");
            var config = ObjectFactory.Get<IConfigurationService>();

            config.AddDssKey(siteId, "MultilingualEnabled", "false");
            // The second call with the same key replaces the value from the first.
            config.AddDssKey(siteId, "MultilingualEnabled", "true");

            Assert.Equal("true", config.GetDssKey(siteId, "MultilingualEnabled"));
        }

        [Fact]
        public void CentralSiteUrlIsSavedForASiteWithoutAppSettings()
        {
            var siteId = Guid.NewGuid() + "_" + Guid.NewGuid();
            // The DSS document has apps but no appSettings element.
            ContentTests.SaveDss(siteId, "<apps type='content'/>");
            var config = ObjectFactory.Get<IConfigurationService>();

            // Returns true once the value is saved.
            Assert.True(config.SetCentralSiteUrlData(new Dictionary<string, string> { { "CentralSiteCollectionUrl", "http://127.0.0.1/sites/central" } }, siteId));

            Assert.Equal("http://127.0.0.1/sites/central", config.GetCentralSiteUrlData("CentralSiteCollectionUrl", siteId));
        }

        [Fact]
        public void AssetWithAnEarlierListMissingNeedsProvisioning()
        {
            var site = NewSite("Events");
            var settings = AppManager.AppSettingsConfigSection;
            // The setting lists Calendar before Events for the events module; the site has only
            // Events.
            AppManager.AppSettingsConfigSection = new ServicesTests.Settings(settings) { ["zenlatro:AssetProvisioning"] = "[{\"module\":\"events\",\"uniquelist\":\"Calendar,Events\"}]" };
            try
            {
                Assert.True(Service<IListService>(site).NeedAssetsProvision());
            }
            finally
            {
                // Restored in finally so later tests see the original settings even if the
                // assertion fails.
                AppManager.AppSettingsConfigSection = settings;
            }
        }

        [Fact]
        public void WidgetDefinitionsAreCachedFromTheWidgetsList()
        {
            var site = NewSite("Widgets_AK");
            // Launch comes first, so the cookie names this site when the connector caches.
            Launch(site);
            using (var ctx = new ClientContext(site))
            {
                var item = ctx.Web.Lists.GetByTitle("Widgets_AK").AddItem(new ListItemCreationInformation());
                item["Title"] = "News";
                item["WidgetName"] = "news";
                item.Update();
                ctx.ExecuteQuery();
            }

            Service<IConnectorService>(site).CacheWidgetDefinitions();

            // The cache is keyed by the site URL's unique id.
            var cached = Service<IConnectorService>(site).GetWidgetDefinitionsFromCache(CommonUtility.GetUniqueId(site));
            Assert.Equal("news", cached.Single().WidgetName);
        }

        [Fact]
        public void WidgetPropertiesOfADeliverySiteAreSavedInTheCentralSitesCache()
        {
            var site = NewSite();
            var siteId = Launch(site);
            // A delivery site, whose central site is another site collection.
            var central = "http://127.0.0.1/sites/central" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Puts the delivery-site mode into session under this site's key.
            AppManager.SessionState.Put(InterChangeKeys.GetSiteCollectionMode(siteId), "True:True:False");
            ContentTests.SaveDss(siteId, "<appSettings><add key='CentralSiteCollectionUrl' value='" + central + "'/></appSettings>");
            // Cache file named after the central site, not this one; the update is expected to
            // land here.
            var cacheFile = CommonUtility.CombinePathWithTempUploadPath("widgetinstancescache-" + CommonUtility.GetUniqueId(central) + ".xml", true);
            // Seeds one instance, w1, for this site with empty properties.
            AppManager.FileService.WriteAllText("<WidgetInstances><WidgetInstance WidgetInstanceId='w1' SiteId='" + siteId + "' WidgetProperties='{}' /></WidgetInstances>", cacheFile);

            Service<IConnectorService>(site).CacheWidgetInstancesAsModel("w1", null, "{\"rows\":3}", siteId);

            var saved = new System.Xml.XmlDocument();
            saved.LoadXml(AppManager.FileService.ReadAllText(cacheFile));
            // w1's properties now hold the JSON passed to the call.
            Assert.Equal("{\"rows\":3}", saved.SelectSingleNode("//WidgetInstance").Attributes["WidgetProperties"].Value);
        }

        [Fact]
        public void PageIsAddedToThePageObjectsList()
        {
            var site = NewSite("PageObjects_AK", "PageTypes_AK", "PageUrls_AK");
            Launch(site);

            Service<IPageManagementService>(site).AddPage(new PageObject { PageId = "p1", PageType = "legacy", PageTitle = "Home", PageUrl = "/home" }, true);

            Assert.Equal("Home", Items(site, "PageObjects_AK").Cast<ListItem>().Single()["PageTitle"]);
        }

        [Fact]
        public void PagesAreCachedFromThePageLists()
        {
            var site = NewSite("PageObjects_AK", "PageTypes_AK", "PageUrls_AK", "PageVersions_AK", "PageWidgets_AK");
            Launch(site);
            Service<IPageManagementService>(site).AddPage(new PageObject { PageId = "p1", PageType = "legacy", PageTitle = "Home", PageUrl = "/home" }, true);
            var connector = Service<IConnectorService>(site);

            // Caching reports success with true.
            Assert.True(connector.CachePageObjects(CommonUtility.GetUniqueId(site)));

            Assert.Equal("/home", connector.GetPageObjectsFromCache(CommonUtility.GetUniqueId(site), null).Single().Page.PageUrl);
        }

        [Fact]
        public void WidgetPackageDefinitionIsImported()
        {
            var site = NewSite("Widgets_AK", "WidgetViews_AK");
            var siteId = Launch(site);
            // The package declares the current product version, so the version check passes.
            var package = new ExportResponse { Widgets = new WidgetExportResponse {
                WidgetName = "news", WidgetCompatibleVersion = CoreUtility.GetVersions()["ProductVersion"],
                WidgetDefinition = "{\"WidgetName\":\"news\",\"WidgetClass\":\"NewsWidget\"}",
                WidgetViews = "[{\"ViewId\":\"v1\",\"ViewName\":\"List\"}]",
                WidgetViewHTML = new List<TemplateListItem>(), WidgetJSFiles = new List<WidgetFileItem>(), WidgetCSSFiles = new List<WidgetFileItem>() } };

            var response = Service<IConnectorService>(site).Import(new WidgetInstallDetails { SiteUrl = site, SiteId = siteId, InstallDefinition = true }, package);

            // On failure the response's message is shown with the assertion.
            Assert.True(response.Status, response.StatusMessage);
            Assert.Equal("NewsWidget", Items(site, "Widgets_AK").Cast<ListItem>().Single()["WidgetClass"]);
            Assert.Equal("List", Items(site, "WidgetViews_AK").Cast<ListItem>().Single()["ViewName"]);
        }

        [Fact]
        public void WidgetPackageOfAnotherVersionIsRefused()
        {
            var site = NewSite("Widgets_AK");
            // A version that differs from the product's own.
            var package = new ExportResponse { Widgets = new WidgetExportResponse { WidgetCompatibleVersion = "0.0.0", WidgetDefinition = "{\"WidgetName\":\"news\"}" } };

            var response = Service<IConnectorService>(site).Import(new WidgetInstallDetails { SiteUrl = site, InstallDefinition = true }, package);

            Assert.False(response.Status);
            // Nothing is written to the widgets list when the package is refused.
            Assert.Empty(Items(site, "Widgets_AK"));
        }
    }
}
