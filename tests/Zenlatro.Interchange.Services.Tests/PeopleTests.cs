using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Xunit;
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Entities.ServiceNow;
using Zenlatro.Examples.InterchangeServices;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Interfaces.UserPreferences;
using Zenlatro.Interchange.Services.Repository;

namespace Zenlatro.Interchange.Services.Tests
{
    public class PeopleTests
    {
        static readonly string Run = Guid.NewGuid().ToString("N").Substring(0, 8);
        const string Editor = "Credential {\"UserName\":\"editor@contoso.com\",\"Password\":\"p\",\"Domain\":\"\"}";

        static PeopleTests()
        {
            CompositionRoot.Wire();
        }

        static T Service<T>(string siteUrl) where T : IBaseService
        {
            var service = ObjectFactory.Get<T>();
            service.SpCurrentSiteUrl = siteUrl;
            service.SpAccessToken = Editor;
            return service;
        }

        [Fact]
        public void CurrentUserIsReadFromTheSiteAndKeptInSession()
        {
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
            var user = Service<IUserService>("http://127.0.0.1/sites/people" + Run).GetCurrent();

            Assert.Equal("editor@contoso.com", user.Email);
            Assert.Same(user, AppManager.SessionState.Get<MappingUser>(Zenlatro.Interchange.Core.InterChangeKeys.CurrentUser));
        }

        [Fact]
        public async Task UserPreferencesArePatchedIntoTheTable()
        {
            var prefs = ObjectFactory.Get<IUserPreferencesService>();
            await prefs.PatchPreferencesAsync("t" + Run, "all", "u" + Run, new Dictionary<string, string> { { "theme", "dark" } });
            await prefs.PatchPreferencesAsync("t" + Run, "all", "u" + Run, new Dictionary<string, string> { { "layout", "grid" } });

            var stored = await new UserPreferencesAzureTableRepository().FetchPreferencesAsync("t" + Run, "all", "u" + Run);
            Assert.Equal("dark", stored.Preferences["theme"]);
            Assert.Equal("grid", stored.Preferences["layout"]);
        }

        [Fact]
        public void SecureCookieHoldsItsValuesEncrypted()
        {
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
            AppManager.Cookie.SetValue(new Dictionary<string, string> { { "UserId", "u1" }, { "Authorized", "true" } });
            var cookie = HttpContext.Current.Response.Cookies["zenlatro"];
            Assert.DoesNotContain("u1", cookie.Value);

            // The browser sends it back with the next request.
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
            HttpContext.Current.Request.Cookies.Add(cookie);
            Assert.Equal("u1", AppManager.Cookie.GetAkUniqueId());
            Assert.True(AppManager.Cookie.IsAuthorized());
        }

        [Fact]
        public async Task ServiceNowQueryReachesTheConnectorsTableApiWithItsAccount()
        {
            var snow = ObjectFactory.Get<IServiceNowService>();
            using (var server = new EchoServer())
            {
                await snow.UpsertConnectorAsync(new ServiceNowConnector { TenantId = "t" + Run, SiteId = "s" + Run, ServiceNowUserId = "svc", ServiceNowTableApiUrl = server.Url + "api/now/table" });
                await snow.SetConnectorPasswordAsync("t" + Run, "s" + Run, "pw", null);

                var page = (await snow.QueryAsync(new ServiceNowFilter { TenantId = "t" + Run, SiteId = "s" + Run, TableName = "incident", Query = "active=true" })).Data;

                var row = page.Contents.Single();
                Assert.Equal("/api/now/table/incident", row["path"]);
                Assert.Equal("active=true^ORDERBYsys_id", row["query"]);
                Assert.Equal("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("svc:pw")), row["auth"]);
                // Deletes are refused while the connector does not allow them.
                await Assert.ThrowsAsync<ApiException>(() => snow.DeleteTableItemAsync("t" + Run, "s" + Run, "incident", "1"));
            }
        }

        /// <summary>A loopback HTTP server answering each request with its own path, query and Authorization header as a one-row result.</summary>
        sealed class EchoServer : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            public readonly string Url;

            public EchoServer()
            {
                var port = new Random().Next(20000, 40000);
                Url = "http://127.0.0.1:" + port + "/";
                listener.Prefixes.Add(Url);
                listener.Start();
                Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        var ctx = await listener.GetContextAsync();
                        var body = Newtonsoft.Json.JsonConvert.SerializeObject(new { result = new[] { new { path = ctx.Request.Url.AbsolutePath, query = ctx.Request.QueryString["sysparm_query"], auth = ctx.Request.Headers["Authorization"] } } });
                        var bytes = Encoding.UTF8.GetBytes(body);
                        ctx.Response.ContentType = "application/json";
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        ctx.Response.Close();
                    }
                });
            }

            public void Dispose() => listener.Close();
        }
    }
}
