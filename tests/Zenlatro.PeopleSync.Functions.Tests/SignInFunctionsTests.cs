using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using PeopleSyncFunctions;
using Xunit;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Utilities;
using Zenlatro.Tests;

namespace Zenlatro.PeopleSync.Functions.Tests;

/// <summary>
/// The functions that sign in to Entra ID and read Graph, against the stand-in (stubs/EntraGraph) that the app settings
/// point at, with the seeded tenant's application.
/// </summary>
[Collection("functions")]
public class SignInFunctionsTests(HostFixture fixture)
{
    private static readonly DateTime SecretEnd = DateTime.UtcNow.Date.AddDays(200);

    /// <summary>Before the host reads its settings (once per process).</summary>
    [ModuleInitializer]
    internal static void StartStandIn()
    {
        var graph = new EntraGraph(new JObject(), SecretEnd);
        Environment.SetEnvironmentVariable("MicrosoftLoginUri", graph.Endpoint + "/{0}");
        Environment.SetEnvironmentVariable("MicrosoftGraphUri", graph.Endpoint);
        Environment.SetEnvironmentVariable("AzureManagementUri", graph.Endpoint + "/");
    }

    [Fact]
    public async Task Client_expiry_report_stores_the_end_of_the_tenants_application_secret_read_from_Graph()
    {
        var tenants = new TableManager(Environment.GetEnvironmentVariable("ZenlatroConnection"), "tenants");
        var tenant = tenants.RetrieveEntity<TenantConfig>(new TenantConfig().PartitionKey, Seed.TenantId) ?? throw new InvalidOperationException("no seeded tenant");
        tenant.ApplicationSecretExpiry = null;
        tenants.InsertOrReplaceEntity(tenant);

        Assert.Equal(0, await fixture.Host.RunAsync("ClientExpiryTrigger"));

        Assert.Equal(SecretEnd, tenants.RetrieveEntity<TenantConfig>(tenant.PartitionKey, tenant.RowKey).ApplicationSecretExpiry?.ToUniversalTime());
    }
}
