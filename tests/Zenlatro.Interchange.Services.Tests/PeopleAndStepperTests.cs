/*
 * Integration tests for stepper plans, the content app, personas, the people directory and
 * sign-in. They reuse ContentTests' site helpers and the same process-wide request and session.
 * The stepper and people tests go through async services and check stored statistics or query
 * results. The sign-in tests run against ClaimsServer, a LoopbackServer that plays both the
 * SharePoint authentication pages and the identity provider, and they check which group claims end
 * up cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenlatro.Common;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Examples.InterchangeServices;
using Zenlatro.Infrastructure.SharePoint.Authentication;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Entities.Persona;
using Zenlatro.Interchange.Core.Entities.Stepper;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Interfaces.Stepper;
using Zenlatro.Interchange.Core.Utilities;

namespace Zenlatro.Interchange.Services.Tests
{
    public class PeopleAndStepperTests
    {
        static PeopleAndStepperTests()
        {
            // Wires the same container ContentTests uses, in case this class runs first.
            CompositionRoot.Wire();
        }

        [Fact]
        public async Task PublishedPlanStartsAnInstanceThatClosesWithItsLastStep()
        {
            var siteUrl = ContentTests.NewSite();
            // Creates the lists the stepper services store plans and instances in, before any plan
            // is written.
            ContentTests.Service<IConfigurationService>(siteUrl).CreateRequiredLists();
            var plans = ObjectFactory.Get<IStepperPlansService>();

            // Creation returns the id and version that UpdateStepsAsync takes next.
            var plan = (await plans.CreateAsync(new PlanMetadata(null, "Onboarding"))).Data;
            // There is a single step, so completing it completes the instance.
            await plans.UpdateStepsAsync(plan.Id, plan.Version, new List<Step> { new Step { Name = "Sign contract", PctCompleted = 100, Content = new StepContent() } }, null);
            await plans.PublishAsync(plan.Id, null);
            var instances = ObjectFactory.Get<IStepperInstancesService>();
            var ann = new IdName("ann@contoso.com", "Ann");
            // The same person is passed for both person arguments.
            var instance = (await instances.CreateAsync(ann, ann, plan.Id, null)).Data;
            // The step id is taken from the instance's only step instance.
            var closed = (await instances.CompleteStepAsync(ann, instance.Id, instance.StepInstances.Single().Step.Id, null)).Data;

            Assert.True(closed.IsCompleted);
            var stats = (await plans.FindByIdAsync(plan.Id, null)).Data.InstanceStatistics;
            // The plan counts one created and one completed instance. The 1u literals give the
            // tuple the same unsigned element type as the counts.
            Assert.Equal((1u, 1u), (stats.CreatedCount, stats.CompletedCount));
        }

        [Fact]
        public void ContentAppListsTheItemsOfItsList()
        {
            var siteUrl = ContentTests.NewSite("News");
            using (var ctx = new ClientContext(siteUrl))
            {
                var item = ctx.Web.Lists.GetByTitle("News").AddItem(new ListItemCreationInformation());
                item["Title"] = "Hello";
                item.Update();
                ctx.ExecuteQuery();
            }
            // The piped id of the current site, as set by NewSite, decides which settings file
            // SaveDss writes.
            var siteId = CoreUtility.GetPipedSiteIdWebId();
            // The settings define one content app, id news, bound to the News list.
            ContentTests.SaveDss(siteId, "<apps type='content'><app name='News' appid='news'><location><list id='News' name='/News/'/></location></app></apps>");
            // The route of the app's page names the app.
            HttpContext.Current.Request.RequestContext.RouteData.Values["id"] = "news";
            var apps = ObjectFactory.Get<IContentAppService>();

            // GetItem reads item 1 from the list the routed app points at and exposes Title among
            // its fields.
            Assert.Equal("Hello", apps.GetItem("1").Fields.Single(f => f.Id == "Title").Value);
        }

        [Fact]
        public void PersonaIsAddedAsATermAndAListItemAndShownToItsGroup()
        {
            var siteUrl = ContentTests.NewSite();
            ContentTests.Service<IConfigurationService>(siteUrl).CreateRequiredLists();
            // An empty Persona term set gives AddPersona somewhere to add its term.
            var terms = ContentTests.Service<ITermStoreService>(siteUrl);
            terms.AddTermSets("<termsets><termset name=\"Persona\"><terms/></termset></termsets>");
            var personas = ContentTests.Service<IPersonaService>(siteUrl);

            Assert.True(personas.AllowCreatingPersonas());
            // Everyone as the authorization means the current user sees the persona in the
            // access-filtered list.
            personas.AddPersona(new Persona { Name = "Sales", PersonaAuthorization = "Everyone", Query = "[{\"dept\":\"Sales\"}]" }, terms);

            Assert.True(terms.DoesTermExist("Persona", "Sales"));
            Assert.Equal("Sales", personas.GetPersonasListByUserAccess().Single().Name);
        }

        [Fact]
        public async Task PeopleFetchedFromTheProfilesAreStoredAndFound()
        {
            // A host of its own, so the profiles are this site's users alone.
            var siteUrl = ContentTests.Launch("http://127.0.0.2/sites/people" + Guid.NewGuid().ToString("N").Substring(0, 8));
            using (var ctx = new ClientContext(siteUrl))
            {
                // The user is ensured on the site so that the profiles list it.
                ctx.Web.EnsureUser("ann@contoso.com");
                ctx.ExecuteQuery();
            }
            var fetcher = ObjectFactory.Get<IPeopleDirectoryUserFetcher>();
            var storage = ObjectFactory.Get<IPeopleDirectoryUserStorageHandler>();

            PeopleDirectoryFetchResult page;
            // Fetching is paged. Each page is written to storage before the next is requested,
            // until IsComplete, and any error page fails the test with its message.
            do
            {
                page = fetcher.FetchUsers();
                Assert.False(page.IsError, page.Message);
                storage.Write(page);
            } while (!page.IsComplete);

            // Looks the user up by exact mail, with the same arguments the legacy query test below
            // uses.
            var found = await ObjectFactory.Get<IPeopleQuery>().GetUsersAsync(MailIs("ann@contoso.com"), 10, 1, "displayname");
            Assert.Equal("ann", found.Users.Single().GetValueForProperty("displayname"));
        }

        [Fact]
        public async Task PeopleAreFoundInTheUsersTable()
        {
            // A plain request with no site launch.
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
            // The query's first use creates the people tables.
            var people = new Zenlatro.Interchange.Services.Directory.PeopleLegacyQuery();
            // The mail is unique per run, so Single cannot trip over rows written before.
            var mail = "bo" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@contoso.com";
            await new Zenlatro.Interchange.Services.Storage.AzureTableStorage().InsertOrMergeDataAsync(AppSettings.GetPeopleDataEntity().Users, new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "PartitionKey", "tests" }, { "RowKey", Guid.NewGuid().ToString() }, { "mail", mail }, { "displayName", "Bo" } }
            });

            var found = await people.GetUsersAsync(MailIs(mail), 10, 1, "displayname");

            Assert.Equal("Bo", found.Users.Single().GetValueForProperty("displayName"));
        }

        /// <summary>
        /// A filter body of one equals condition on mail, shaped as the JObject GetUsersAsync
        /// takes.
        /// </summary>
        static JObject MailIs(string mail) => JObject.FromObject(new { Filters = new[] { new { Property = "mail", Values = new[] { mail }, Operator = "equals" } } });

        [Fact]
        public void FormSignInKeepsTheTokensGroupClaimsInTheSession()
        {
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
            // The server stays up only for the sign-in and its assertion. The test ends by
            // disposing it.
            using (var sharePoint = ClaimsServer())
            {
                // Form sign-in walks the redirect, the login form and the token post. GroupClaims
                // then holds Finance from ClaimsToken.
                Assert.True(ObjectFactory.Get<ILoginService>().SignIn(sharePoint.Url, "ann@contoso.com", "secret"));
                Assert.Equal(new[] { "Finance" }, SpOnlineClaimsHelper.GroupClaims);
            }
        }

        [Fact]
        public void TokenFromTheIdentityProviderSignsIn()
        {
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
            using (var sharePoint = ClaimsServer())
            {
                // Hands ClaimsToken straight to the site with the wsignin1.0 action, skipping the
                // login form.
                Assert.True(ObjectFactory.Get<ILoginService>().SignInViaToken(sharePoint.Url, "wsignin1.0", "ctx", ClaimsToken));
                Assert.Equal(new[] { "Finance" }, ADFSClaimsHelper.GetCachedClaims());
            }
        }

        [Fact]
        public void MailClientSignInIsKeptUnderItsTokenUntilSignOut()
        {
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
            var login = ObjectFactory.Get<ILoginService>();
            var id = Guid.NewGuid().ToString();
            using (var sharePoint = ClaimsServer())
            {
                // The first call signs in with credentials and keeps the sign-in under id.
                Assert.True(login.SignInFromMailClient(sharePoint.Url, "ann@contoso.com", "secret", id));
            }
            // Later calls bring the token identifier alone.
            Assert.True(login.SignInFromMailClient("http://127.0.0.1/", "", "", id));
            Assert.True(login.SignOutFromMailClient(id));
            Assert.False(login.SignInFromMailClient("http://127.0.0.1/", "", "", id));
        }

        /// <summary>
        /// A minimal token response with one groups attribute whose value is Finance. ClaimsServer
        /// compares wresult against it exactly.
        /// </summary>
        const string ClaimsToken = "<RequestSecurityTokenResponse><Attribute Name=\"http://schemas.microsoft.com/ws/2008/06/identity/claims/groups\"><AttributeValue>Finance</AttributeValue></Attribute></RequestSecurityTokenResponse>";

        /// <summary>
        /// A loopback SharePoint with its identity provider: Authenticate.aspx sends the visitor to
        /// the sign-in form, which for ann's password answers with the token form posting to
        /// /_trust/, which sets the FedAuth cookie.
        /// </summary>
        static LoopbackServer ClaimsServer() => new LoopbackServer((ctx, text) =>
        {
            // Every request body is parsed as form data. A GET yields an empty collection.
            var form = HttpUtility.ParseQueryString(text);
            switch (ctx.Request.Url.AbsolutePath)
            {
                case "/_layouts/15/Authenticate.aspx":
                    // Sends the visitor on to the login form.
                    ctx.Response.StatusCode = 302;
                    ctx.Response.RedirectLocation = "/idp/login";
                    break;
                case "/idp/login":
                    // Only this exact login and password get the token form. Any other pair falls
                    // through to an empty body.
                    if (form["login"] == "ann@contoso.com" && form["passwd"] == "secret")
                        return "<form method=\"post\" action=\"" + ctx.Request.Url.GetLeftPart(UriPartial.Authority) + "/_trust/\"><input type=\"hidden\" name=\"wa\" value=\"wsignin1.0\"/>"
                            + "<input type=\"hidden\" name=\"wresult\" value=\"" + HttpUtility.HtmlAttributeEncode(ClaimsToken) + "\"/><input type=\"hidden\" name=\"wctx\" value=\"rm=0\"/></form>";
                    break;
                case "/_trust/":
                    // FedAuth is set only when the posted wresult matches ClaimsToken, so a
                    // changed token leaves no cookie.
                    if (form["wresult"] == ClaimsToken)
                        ctx.Response.AppendHeader("Set-Cookie", "FedAuth=" + Guid.NewGuid().ToString("N") + "; path=/");
                    break;
            }
            // Every other case answers with an empty body and whatever status was set above.
            return "";
        });
    }
}
