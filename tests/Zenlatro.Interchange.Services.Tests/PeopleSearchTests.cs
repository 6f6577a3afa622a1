/*
 * Checks the people search query against a users index rebuilt for the test through the search
 * REST API. MakeUsersIndex deletes and recreates the index with a key and four searchable string
 * fields, then uploads the given documents in one batch. The query must return only the current
 * tenant's users that pass a department filter, sorted by display name, and list the departments
 * found.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenlatro.Common;
using Zenlatro.Examples.InterchangeServices;
using Zenlatro.Interchange.Services.Directory;

namespace Zenlatro.Interchange.Services.Tests
{
    /// <summary>
    /// The people directory read through the search service: the Azure AI Search stand-in
    /// (stubs/AzureSearch on https://localhost:5444, bash .ci/servers start), as App.config names it.
    /// </summary>
    public class PeopleSearchTests
    {
        static PeopleSearchTests()
        {
            CompositionRoot.Wire();
        }

        /// <summary>The users index as the people sync makes it, made anew with the given users.</summary>
        static void MakeUsersIndex(params object[] users)
        {
            // The index URI is built from the configured service and index names; its query string
            // is cut off so each call can append its own api-version.
            var index = string.Format(AppSettings.AzureSearchIndexInfoUri, AppSettings.AzureSearchServiceName, AppSettings.GetSearchIndexEntity().Users).Split('?')[0];
            using (var client = new WebClient())
            {
                client.Headers["api-key"] = AppSettings.AzureSearchServiceApiKey;
                // Deleting first means every run starts from an empty index. A WebException, as
                // when the index does not exist yet, is ignored.
                try { client.UploadString(index + "?api-version=2020-06-30", "DELETE", ""); } catch (WebException) { }
                client.Headers["Content-Type"] = "application/json";
                client.UploadString(index + "?api-version=2020-06-30", "PUT", JObject.FromObject(new
                {
                    name = AppSettings.GetSearchIndexEntity().Users,
                    fields = new object[] { new { name = "akkey", type = "Edm.String", key = true, searchable = false } }
                        .Concat(new[] { "PartitionKey", "displayName", "mail", "department" }.Select(f => new { name = f, type = "Edm.String", key = false, searchable = true }))
                }).ToString());
                client.Headers["Content-Type"] = "application/json";
                // All documents are posted to the index's docs/index endpoint together, under
                // value.
                client.UploadString(index + "/docs/index?api-version=2020-06-30", "POST", JObject.FromObject(new { value = users }).ToString());
            }
        }

        /// <summary>
        /// The key joins tenant and name so users of different tenants never collide. PartitionKey
        /// holds the tenant the query filters on.
        /// </summary>
        static object User(string tenant, string name, string department) =>
            new { akkey = tenant + name, PartitionKey = tenant, displayName = name, mail = name.ToLower() + "@contoso.com", department };

        [Fact]
        public async Task PeopleSearchFindsTheTenantsUsersThatMatchTheFilters()
        {
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
            MakeUsersIndex(User("tests", "Ann", "Engineering"), User("tests", "Bo", "Sales"), User("tests", "Ada", "Engineering"), User("other", "Al", "Engineering"));
            // The filter is a JSON object of property, values and operator, the shape
            // GetUsersAsync reads.
            var filters = JObject.FromObject(new { Filters = new[] { new { Property = "department", Values = new[] { "Engineering" }, Operator = "equals" } } });

            var found = await new PeopleSearchQuery().GetUsersAsync(filters, 10, 1, "displayName");

            // The other tenant's Engineering user and the Sales user are left out, and the
            // remaining two come sorted by displayName.
            Assert.Equal(new[] { "Ada", "Ann" }, found.Users.Select(u => u.GetValueForProperty("displayName")));
            Assert.Equal(2, found.TotalCount);
            Assert.Equal(new[] { "Engineering", "Sales" }, (await new PeopleSearchQuery().GetDepartmentsAsync()).OrderBy(d => d));
        }
    }
}
