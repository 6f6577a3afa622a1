/*
 * Integration tests that run user, preference, cookie, connector, taxonomy, workflow, search,
 * table, sign-in, security, app, directory and translation services against a live site host and
 * table store, resolving each through ObjectFactory. Site URLs, tenants, keys and table names get
 * the per-run suffix Run, so data from earlier runs in these shared stores does not match what a
 * test asserts. Most tests call CompositionRoot.BeginRequest first so that session, cookie and
 * HttpContext.Current belong to a fresh request. The ServiceNow test points a connector at an
 * in-process LoopbackServer that echoes back each request's path, query and Authorization header
 * as a one-row result.
 */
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
using Zenlatro.Interchange.Services.Directory;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Entities.Security;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Interchange.Core;
using Microsoft.SharePoint.Client;
using Zenlatro.Interchange.Services.Storage;
using Authorization = Zenlatro.Interchange.Core.Entities.Authorization;

namespace Zenlatro.Interchange.Services.Tests
{
    public class PeopleTests
    {
        /// <summary>
        /// The first 8 of the 32 hex digits of a new GUID, fixed once per class load and appended
        /// to every name these tests create.
        /// </summary>
        static readonly string Run = Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Access token each service gets through Service&lt;T&gt;, carrying the editor account's
        /// credential as JSON.
        /// </summary>
        const string Editor = "Credential {\"UserName\":\"editor@contoso.com\",\"Password\":\"p\",\"Domain\":\"\"}";

        /// <summary>
        /// A static constructor runs once, before the first test of the class, so wiring is in
        /// place for every test.
        /// </summary>
        static PeopleTests()
        {
            CompositionRoot.Wire();
        }

        /// <summary>
        /// Resolves T from the factory and gives it a site URL and the editor token; T must
        /// implement IBaseService or the cast throws InvalidCastException.
        /// </summary>
        static T Service<T>(string siteUrl)
        {
            var service = ObjectFactory.Get<T>();
            ((IBaseService)service).SpCurrentSiteUrl = siteUrl;
            ((IBaseService)service).SpAccessToken = Editor;
            return service;
        }

        [Fact]
        public void CurrentUserIsReadFromTheSiteAndKeptInSession()
        {
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
            // The site URL is unique to this run, so the user is read from a site no other test
            // touches.
            var user = Service<IUserService>("http://127.0.0.1/sites/people" + Run).GetCurrent();

            Assert.Equal("editor@contoso.com", user.Email);
            // Assert.Same checks reference identity: the session holds the very object GetCurrent
            // returned, not an equal copy.
            Assert.Same(user, AppManager.SessionState.Get<MappingUser>(Zenlatro.Interchange.Core.InterChangeKeys.CurrentUser));
        }

        [Fact]
        public async Task UserPreferencesArePatchedIntoTheTable()
        {
            var prefs = ObjectFactory.Get<IUserPreferencesService>();
            // The two patches set different keys; the test expects both keys afterwards, so a
            // patch merges into the stored preferences rather than replacing them.
            await prefs.PatchPreferencesAsync("t" + Run, "all", "u" + Run, new Dictionary<string, string> { { "theme", "dark" } });
            await prefs.PatchPreferencesAsync("t" + Run, "all", "u" + Run, new Dictionary<string, string> { { "layout", "grid" } });

            // Read back through the repository itself, not the service, so the assertions check
            // what was stored in the table.
            var stored = await new UserPreferencesAzureTableRepository().FetchPreferencesAsync("t" + Run, "all", "u" + Run);
            Assert.Equal("dark", stored.Preferences["theme"]);
            Assert.Equal("grid", stored.Preferences["layout"]);
        }

        [Fact]
        public void SecureCookieHoldsItsValuesEncrypted()
        {
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
            // Neither the user id nor the flag may show up in plain text in the outgoing cookie
            // value.
            AppManager.Cookie.SetValue(new Dictionary<string, string> { { "UserId", "u1" }, { "Authorized", "true" } });
            var cookie = HttpContext.Current.Response.Cookies["zenlatro"];
            Assert.DoesNotContain("u1", cookie.Value);

            // The browser sends it back with the next request.
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
            // The response cookie from the first request is added to the second request, just as a
            // browser would send it.
            HttpContext.Current.Request.Cookies.Add(cookie);
            Assert.Equal("u1", AppManager.Cookie.GetAkUniqueId());
            Assert.True(AppManager.Cookie.IsAuthorized());
        }

        [Fact]
        public void DeletedCookieIsSentBackExpired()
        {
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
            // The request carries an empty cookie of the same name, so Delete has a cookie to
            // expire.
            HttpContext.Current.Request.Cookies.Add(new HttpCookie("zenlatro", ""));
            AppManager.Cookie.Delete();
            // An Expires time before now is what makes a browser drop the cookie.
            Assert.True(HttpContext.Current.Response.Cookies["zenlatro"].Expires < DateTime.Now);
        }

        [Fact]
        public async Task ServiceNowQueryReachesTheConnectorsTableApiWithItsAccount()
        {
            var snow = ObjectFactory.Get<IServiceNowService>();
            // Disposing the server at the end of the block closes its listener.
            using (var server = EchoServer())
            {
                // The table API URL points at the echo server, so the query's outgoing request can
                // be inspected.
                await snow.UpsertConnectorAsync(new ServiceNowConnector { TenantId = "t" + Run, SiteId = "s" + Run, ServiceNowUserId = "svc", ServiceNowTableApiUrl = server.Url + "api/now/table" });
                // The password is set apart from the upsert; the Basic header asserted below only
                // holds once both calls have run.
                await snow.SetConnectorPasswordAsync("t" + Run, "s" + Run, "pw", null);

                // The echo server answers any request with one row, so Contents has exactly one
                // entry.
                var page = (await snow.QueryAsync(new ServiceNowFilter { TenantId = "t" + Run, SiteId = "s" + Run, TableName = "incident", Query = "active=true" })).Data;

                var row = page.Contents.Single();
                Assert.Equal("/api/now/table/incident", row["path"]);
                // The query is sent as sysparm_query with an ordering by sys_id appended after the
                // caller's own filter.
                Assert.Equal("active=true^ORDERBYsys_id", row["query"]);
                // Basic authentication is the Base64 of user, colon and password, here of
                // "svc:pw".
                Assert.Equal("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("svc:pw")), row["auth"]);
                // Deletes are refused while the connector does not allow them.
                await Assert.ThrowsAsync<ApiException>(() => snow.DeleteTableItemAsync("t" + Run, "s" + Run, "incident", "1"));
            }
        }

        [Fact]
        public void TermSetsFromTheTermsXmlLandInTheSiteCollectionGroup()
        {
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
            var terms = Service<ITermStoreService>("http://127.0.0.1/sites/taxonomy" + Run);

            // France is nested under Europe, so the checks below show that terms below the top
            // level are created and found as well.
            terms.AddTermSets("<termsets><termset name=\"Regions\"><terms><term name=\"Europe\"><terms><term name=\"France\"/></terms></term></terms></termset></termsets>");

            Assert.True(terms.DoesTermExist("Regions", "Europe"));
            Assert.True(terms.DoesTermExist("Regions", "France"));
            // DeleteTerm reports success with true, and the term is then gone.
            Assert.True(terms.DeleteTerm("Regions", "France"));
            Assert.False(terms.DoesTermExist("Regions", "France"));
        }

        [Fact]
        public void WorkflowDefinitionsAreEmptyWithoutAWorkflowEngine()
        {
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
            // A unique site, so its workflow state starts empty.
            var workflows = Service<IWorkflowService>("http://127.0.0.1/sites/workflow" + Run);

            // The site is not connected to workflow services: nothing is published, so no subscription can be added.
            Assert.Empty(workflows.GetPublishedWorkflowDefinitions());
        }

        [Fact]
        public void KeywordSearchFindsAListItemOfTheSite()
        {
            var siteUrl = "http://127.0.0.1/sites/search" + Run;
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
            // The list and item are made through the client object model directly, outside the
            // services under test.
            using (var ctx = new ClientContext(siteUrl))
            {
                var list = ctx.Web.Lists.Add(new ListCreationInformation { Title = "News" });
                var item = list.AddItem(new ListItemCreationInformation());
                item["Title"] = "Quarterly" + Run;
                item.Update();
                // ExecuteQuery sends the queued list, item and field changes in one round trip.
                ctx.ExecuteQuery();
            }

            var search = Service<ISearchService>(siteUrl);
            // Search needs an application context with a "content" app entry; an empty list is
            // enough for this query.
            search.Context = new ApplicationContext { Config = new ApplicationConfiguration { Apps = new Dictionary<string, List<AppConfiguration>> { { "content", new List<AppConfiguration>() } } } };
            var found = search.Search(new KeywordQueryCriteria { QueryText = "Quarterly" + Run });

            // Single fails if the run-unique title matched no result or more than one.
            Assert.Equal("Quarterly" + Run, found.RelevantResults.Single().Title);
        }

        [Fact]
        public async Task AzureTableQueryFiltersTheRows()
        {
            var name = "query" + Run;
            // The table is created first, so the insert below has a table to write to.
            Microsoft.Azure.Cosmos.Table.CloudStorageAccountExtensions.CreateCloudTableClient(Microsoft.Azure.Cosmos.Table.CloudStorageAccount.Parse(AppSettings.RemoteStorageConnection)).GetTableReference(name).CreateIfNotExists();
            await new AzureTableStorage().InsertOrMergeDataAsync(name, new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "PartitionKey", "p" }, { "RowKey", "1" }, { "Dept", "Sales" } },
                new Dictionary<string, object> { { "PartitionKey", "p" }, { "RowKey", "2" }, { "Dept", "Legal" } }
            });

            // Of the two rows, only RowKey "2" has Dept equal to "Legal", so exactly one row
            // should come back.
            var result = await new AzureTableQueryService().SearchAsync(new GenericPropertyQueryCriteria { SourceName = name, Filter = new StringPropertyExpression("Dept").EqualTo("Legal") });

            Assert.Equal("Legal", result.RelevantResults.Single()["Dept"]);
        }

        [Fact]
        public void WindowsSignInIsRecordedInTheSession()
        {
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
            var login = ObjectFactory.Get<ILoginService>();

            // The login name is given in domain-backslash-user form.
            Assert.True(login.SignIn("http://127.0.0.1/sites/login" + Run, "CONTOSO\\editor", "p"));
            // After a successful sign-in, the session holds true under this key.
            Assert.True(AppManager.SessionState.Get<bool>(Zenlatro.Interchange.Core.InterChangeKeys.AuthHighTrustLoggedIn));
        }

        [Fact]
        public void AppCreatePermissionFollowsTheUsersGroups()
        {
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
            var security = Service<ISecurityService>("http://127.0.0.1/sites/security" + Run);
            // news grants Create to Everyone, so any signed-in user may create.
            var news = new AppConfiguration { Id = "news" + Run, InstanceId = "news" + Run, Type = "content", Authorization = new List<Authorization> { new Authorization(StandardPermission.Create, "Everyone") } };
            // hr grants Create only to Owners but Delete to Everyone.
            var hr = new AppConfiguration { Id = "hr" + Run, InstanceId = "hr" + Run, Type = "content", Authorization = new List<Authorization> { new Authorization(StandardPermission.Create, "Owners"), new Authorization(StandardPermission.Delete, "Everyone") } };
            ((IBaseService)security).Context = new ApplicationContext { Config = new ApplicationConfiguration { Apps = new Dictionary<string, List<AppConfiguration>> { { "content", new List<AppConfiguration> { news, hr } } } } };

            Assert.True(security.CheckAppSecurity(StandardPermission.Create, new App { Id = news.Id, InstanceId = news.InstanceId }));
            // Only roles granted the permission asked for count: Everyone's Delete grant lets a non-owner delete.
            Assert.True(security.CheckAppSecurity(StandardPermission.Delete, new App { Id = hr.Id, InstanceId = hr.InstanceId }));
        }

        [Fact]
        public void AppPermissionOfAnotherUserFollowsThatUsersGroups()
        {
            var siteUrl = "http://127.0.0.1/sites/principal" + Run;
            string owners;
            using (var ctx = new ClientContext(siteUrl))
            {
                // The added user goes into the site's associated owner group.
                var group = ctx.Web.AssociatedOwnerGroup;
                group.Users.AddUser(ctx.Web.EnsureUser("ann@contoso.com"));
                ctx.Load(group, g => g.Title);
                ctx.ExecuteQuery();
                // The group title is read back so the app below is authorized for the group by its
                // actual name.
                owners = group.Title;
            }
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
            var security = Service<ISecurityService>(siteUrl);
            var payroll = new AppConfiguration { Id = "payroll" + Run, InstanceId = "payroll" + Run, Type = "content", Authorization = new List<Authorization> { new Authorization(StandardPermission.Create, owners) } };
            ((IBaseService)security).Context = new ApplicationContext { Config = new ApplicationConfiguration { Apps = new Dictionary<string, List<AppConfiguration>> { { "content", new List<AppConfiguration> { payroll } } } } };

            // Ann is an owner, the calling editor is not: Ann's access is read from her groups.
            Assert.True(security.CheckAppSecurity("ann@contoso.com", StandardPermission.Create, new App { Id = payroll.Id, InstanceId = payroll.InstanceId }));
            // The calling editor is not in that group, so the same check without a user name is
            // refused.
            Assert.False(security.CheckAppSecurity(StandardPermission.Create, new App { Id = payroll.Id, InstanceId = payroll.InstanceId }));
        }

        [Fact]
        public async Task AppAskedForByIdIsMissingWhenItsListIsGone()
        {
            // The site has no News list, the app's target; everyone is an administrator.
            ContentTests.NewSite();
            // Site and web ids of the current site, in the piped form the DSS store is keyed by.
            var siteId = Zenlatro.Interchange.Core.Utilities.CoreUtility.GetPipedSiteIdWebId();
            ContentTests.SaveDss(siteId, "<appSettings><add key='AdministratorGroup' value='Everyone'/></appSettings>" +
                "<apps type='content'><app name='News' appid='news'><location><list id='News' name='/News/'/></location></app></apps>");
            var query = new Criteria();
            // Filter on the app id "News", the app whose list the site lacks.
            query.AddFilter("id", Zenlatro.Interchange.Core.Enums.RelationalOperator.Equals, "News");

            // The app is dropped from the result rather than returned with a missing list.
            Assert.Empty(await ObjectFactory.Get<IAppService>().GetList(query, false));
        }

        [Fact]
        public async Task DirectoryGroupsOfAUserAreReadFromTheUserGroupsTable()
        {
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
            var people = new PeopleLegacyQuery();
            // The table name comes from the people data settings, the same table PeopleLegacyQuery
            // reads.
            await new AzureTableStorage().InsertOrMergeDataAsync(AppSettings.GetPeopleDataEntity().UserGroups, new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "PartitionKey", Run }, { "RowKey", "1" }, { "mail", "ann" + Run + "@contoso.com" }, { "groupName", "Finance" } },
                new Dictionary<string, object> { { "PartitionKey", Run }, { "RowKey", "2" }, { "mail", "ann" + Run + "@contoso.com" }, { "groupName", "Staff" } }
            });

            // Looks up the groups of the user whose "mail" value matches, following the "memberof"
            // relation.
            var groups = await people.GetGroupsAsync("mail", "ann" + Run + "@contoso.com", "memberof");

            // Sorted first, because the assertion compares order and the query's order is not
            // relied on.
            Assert.Equal(new[] { "Finance", "Staff" }, groups.OrderBy(g => g));
        }

        [Fact]
        public void ItemFieldsAreMachineTranslated()
        {
            // The Translator stand-in (stubs/Translator), at the addresses of the test settings.
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
            // A single string field, whose Value is replaced in place by the translation.
            var fields = new List<ItemField> { new ItemField { Id = "Title", Name = "Title", Type = typeof(string), Value = "Hello" } };
            var translator = Service<IMachineTranslatorService>("http://127.0.0.1/sites/translate" + Run);
            // A token is fetched before any field is translated.
            translator.GetAccessToken("key");
            translator.TranslateItemFields(fields, "fr");
            // The expected text carries the source and target languages before the original value.
            Assert.Equal("[en>fr] Hello", fields[0].Value);
        }

        /// <summary>A loopback HTTP server answering each request with its own path, query and Authorization header as a one-row result.</summary>
        static LoopbackServer EchoServer() => new LoopbackServer((ctx, _) =>
        {
            // JSON, so the ServiceNow client parses the body as a table API result.
            ctx.Response.ContentType = "application/json";
            // Echoes only the sysparm_query parameter (null if absent) and the raw Authorization
            // header, wrapped in a one-element result array.
            return Newtonsoft.Json.JsonConvert.SerializeObject(new { result = new[] { new { path = ctx.Request.Url.AbsolutePath, query = ctx.Request.QueryString["sysparm_query"], auth = ctx.Request.Headers["Authorization"] } } });
        });
    }

    /// <summary>A loopback HTTP server: each request is answered with what the handler returns for it and its body.</summary>
    sealed class LoopbackServer : IDisposable
    {
        /// <summary>
        /// Owned by this server and closed in Dispose.
        /// </summary>
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Field initializers run before the constructor body, so Url already has its port when the
        /// prefix is added.
        /// </summary>
        public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";

        /// <summary>
        /// Binding to port 0 makes the OS pick a free loopback port, which is read back and
        /// released.
        /// </summary>
        static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// answer receives the request context and the full request body and returns the response
        /// text.
        /// </summary>
        public LoopbackServer(Func<HttpListenerContext, string, string> answer)
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            // Requests are served one at a time on a background task for as long as the listener
            // is listening.
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var ctx = await listener.GetContextAsync();
                    // The body is read to the end as text before the handler runs, and the reply
                    // is sent back as UTF-8.
                    var bytes = Encoding.UTF8.GetBytes(answer(ctx, new StreamReader(ctx.Request.InputStream).ReadToEnd()));
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    // Closing the response sends it and ends the exchange for the client.
                    ctx.Response.Close();
                }
            });
        }

        /// <summary>
        /// Closing the listener stops it listening, which ends the serving loop.
        /// </summary>
        public void Dispose() => listener.Close();
    }
}
