/*
 * Tests of the host functions that sign in to Entra ID and call Graph, Resource Manager and Key
 * Vault. A module initializer starts an in-process EntraGraph service with fixed users, groups and
 * memberships, and points the host's login, Graph and management settings at it before the host
 * reads any setting. The expiry test clears the seeded tenant's stored expiry, runs
 * ClientExpiryTrigger and compares the stored value with the end date handed to EntraGraph. The
 * connectivity test points the environment row's Key Vault at a second EntraGraph, captures the
 * app's log lines through LogLines, and restores the row in a finally block so later tests see the
 * seeded value.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Azure.Storage.Blobs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using PeopleSyncFunctions;
using Xunit;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Entities;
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
    /// <summary>
    /// Computed once per process, so the end date given to EntraGraph and the value the expiry test
    /// expects are the same instant; taking only the UTC date leaves no time of day to round away
    /// in storage.
    /// </summary>
    private static readonly DateTime SecretEnd = DateTime.UtcNow.Date.AddDays(200);

    /// <summary>Before the host reads its settings (once per process).</summary>
    [ModuleInitializer]
    internal static void StartStandIn()
    {
        // The groups the group sync reads (PeopleSyncJobTests): Platform (one user) is a member of Engineering.
        var graph = new EntraGraph(JObject.Parse("""
            { "users": [ { "id": "e2e00001-0000-0000-0000-000000000001", "displayName": "Ada Lovelace", "userPrincipalName": "ada@contoso.example", "accountEnabled": true } ],
              "groups": [ { "id": "e2e0000a-0000-0000-0000-000000000001", "displayName": "Engineering", "description": "All engineers" },
                          { "id": "e2e0000a-0000-0000-0000-000000000002", "displayName": "Platform", "description": "The platform team" } ],
              "members": { "e2e0000a-0000-0000-0000-000000000001": [ "e2e0000a-0000-0000-0000-000000000002" ], "e2e0000a-0000-0000-0000-000000000002": [ "e2e00001-0000-0000-0000-000000000001" ] } }
            """), SecretEnd);
        // These must be set here, before the host reads its settings. The login setting ends in a
        // {0} format slot and the management setting in a slash, while Graph gets the bare
        // endpoint.
        Environment.SetEnvironmentVariable("MicrosoftLoginUri", graph.Endpoint + "/{0}");
        Environment.SetEnvironmentVariable("MicrosoftGraphUri", graph.Endpoint);
        Environment.SetEnvironmentVariable("AzureManagementUri", graph.Endpoint + "/");
    }

    [Fact]
    public async Task Client_expiry_report_stores_the_end_of_the_tenants_application_secret_read_from_Graph()
    {
        var tenants = new TableManager(Environment.GetEnvironmentVariable("ZenlatroConnection"), "tenants");
        // Fails at once with a clear message if the seed made no tenant, instead of a null
        // reference on the next line.
        var tenant = tenants.RetrieveEntity<TenantConfig>(new TenantConfig().PartitionKey, Seed.TenantId) ?? throw new InvalidOperationException("no seeded tenant");
        // Clearing the expiry first means a match afterwards can only come from the trigger's own
        // write.
        tenant.ApplicationSecretExpiry = null;
        tenants.InsertOrReplaceEntity(tenant);

        Assert.Equal(0, await fixture.Host.RunAsync("ClientExpiryTrigger"));

        // ToUniversalTime aligns the read-back value with SecretEnd, a UTC midnight; a null expiry
        // fails the comparison.
        Assert.Equal(SecretEnd, tenants.RetrieveEntity<TenantConfig>(tenant.PartitionKey, tenant.RowKey).ApplicationSecretExpiry?.ToUniversalTime());
    }

    /// <summary>What the app logs.</summary>
    private sealed class LogLines : ILoggerProvider, ILogger
    {
        /// <summary>
        /// The host may log from several threads at once, hence the concurrent queue.
        /// </summary>
        public readonly ConcurrentQueue<string> Lines = new();
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        /// <summary>
        /// Each entry is stored already formatted, so the tests match on message text.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) => Lines.Enqueue(formatter(state, exception));
        public void Dispose() { }
    }

    /// <summary>
    /// The check reads the environment's Key Vault secret (its address a setting of the environment row) and validates the
    /// storage it names, which makes the check's container there, and its Redis cache (the loopback Redis).
    /// </summary>
    [Fact]
    public async Task Connectivity_check_reads_the_environments_Key_Vault_secret_and_validates_the_storage_and_Redis_it_names()
    {
        var storage = Environment.GetEnvironmentVariable("ZenlatroConnection");
        // A second EntraGraph serving one Key Vault secret, whose value is a JSON string naming
        // the host's own storage and a Redis on loopback port 6379.
        var vault = new EntraGraph(new JObject { ["secrets"] = new JObject { ["peoplesync-dev"] = new JObject { ["RemoteStorageConnection"] = storage, ["PrimaryRedisConnection"] = "127.0.0.1:6379" }.ToString() } });
        var log = new LogLines();
        // Adding the provider to the running host's logger factory makes LogLines receive the log
        // lines of the run below.
        fixture.Host.Host.Services.GetRequiredService<ILoggerFactory>().AddProvider(log);
        var subscriptions = new TableManager(storage, "Subscriptions");
        var environment = subscriptions.RetrieveEntity<EnvironmentConfig>($"Type eq 'EC' and RowKey eq '{Environment.GetEnvironmentVariable("DNSName")}-{Environment.GetEnvironmentVariable("EnvironmentName")}'");
        var keyVault = environment.KeyVault;
        // The original address is kept in keyVault and written back in the finally block.
        environment.KeyVault = vault.Endpoint + "/secrets/peoplesync-dev";
        subscriptions.InsertOrReplaceEntity(environment);
        var container = new BlobContainerClient(storage, "validator");
        // Deleted first, so the container existing afterwards shows that the check created it.
        await container.DeleteIfExistsAsync();
        try
        {
            Assert.Equal(0, await fixture.Host.RunAsync("ServiceConnectivityValidatorTrigger"));
        }
        finally
        {
            environment.KeyVault = keyVault;
            subscriptions.InsertOrReplaceEntity(environment);
        }

        Assert.True((await container.ExistsAsync()).Value);
        // The Redis result is only visible in the log, so the captured lines are searched by
        // prefix.
        Assert.Contains(log.Lines, l => l.StartsWith("Redis Cache connection successful"));
    }
}
