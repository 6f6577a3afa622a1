using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Routing;
using Microsoft.SharePoint.Client;
using Xunit;
using Zenlatro.Examples.InterchangeServices;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;

namespace Zenlatro.Interchange.Services.Tests
{
    public class ProvisioningTests
    {
        const string Token = "Credential {\"UserName\":\"admin\",\"Password\":\"p\",\"Domain\":\"D\"}";

        static ProvisioningTests()
        {
            CompositionRoot.Wire();
        }

        /// <summary>A fresh site with the named lists, and a request to the app.</summary>
        static string NewSite(params string[] lists)
        {
            var siteUrl = "http://127.0.0.1/sites/prov" + Guid.NewGuid().ToString("N").Substring(0, 8);
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
            typeof(HttpRequest).GetProperty("RequestContext").GetSetMethod(true).Invoke(HttpContext.Current.Request,
                new object[] { new RequestContext(new HttpContextWrapper(HttpContext.Current), new RouteData()) });
            using (var ctx = new ClientContext(siteUrl))
            {
                foreach (var list in lists)
                    ctx.Web.Lists.Add(new ListCreationInformation { Title = list });
                ctx.ExecuteQuery();
            }
            return siteUrl;
        }

        static T Service<T>(string siteUrl)
        {
            var service = ObjectFactory.Get<T>();
            ((IBaseService)service).SpCurrentSiteUrl = siteUrl;
            ((IBaseService)service).SpAccessToken = Token;
            return service;
        }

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
            Assert.Equal(new[] { "Author", "File", "Slider", "QuickLinks", "Curated" }, names);
        }

        [Fact]
        public void RequiredListsAreCreatedFromPrereqAndSeededOnce()
        {
            var site = NewSite();
            var config = Service<IConfigurationService>(site);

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

            landing.Add(new LandingConfiguration { LoginName = "ann", DefaultSiteId = "a" });
            landing.Add(new LandingConfiguration { LoginName = "ann", DefaultSiteId = "b" });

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
                var item = ctx.Web.Lists.GetByTitle("DigispaceConfigurationIDS_AK").AddItem(new ListItemCreationInformation());
                item["Title"] = "SearchPage";
                item["Value"] = "/search";
                item.Update();
                ctx.ExecuteQuery();
            }

            Service<IConnectorService>(site).UpdateDigispaceConfiguration(new KeyValuePair<string, string>("SearchPage", "/find"));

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

                var (_, webId, title) = Service<ICentralAdmin>(site).GetSite(other);

                Assert.Equal((ctx.Web.Id.ToString(), "Intranet"), (webId, title));
            }
        }

        [Fact]
        public void UpgradeAddsOnlyTheMissingQuickLinkColumns()
        {
            var site = NewSite("QuickLinks");
            var update = Service<CheckForUpdates.InterChangeUpdate3_2_0_0>(site);

            update.Update();
            update.Update();

            using (var ctx = new ClientContext(site))
            {
                var fields = ctx.Web.Lists.GetByTitle("QuickLinks").Fields;
                ctx.Load(fields);
                ctx.ExecuteQuery();
                Assert.Single(fields.Cast<Field>(), f => f.Title == "NodeType");
            }
        }
    }
}
