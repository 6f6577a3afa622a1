/*
 * Runs the console's Entra ID sign-in jobs from its real entry point. Each test builds an
 * EntraGraph server seeded with its data and loads a sample config from the output directory. It
 * points the config's sign-in and resource URIs at that server, then writes it as config.json
 * before calling Main. The AAD test then drains the Azurite queues the sync wrote and counts what
 * each stage holds. The backup test captures the console output and looks for the lines naming
 * each account and subscription.
 */
using System.Reflection;
using Azure.Storage.Blobs;
using Azure.Storage.Queues;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenlatro.Tests;

namespace Zenlatro.PeopleSync.Plugins.Tests;

/// <summary>
/// The console's jobs that sign in to Entra ID, from its own start with their sample configuration pointed at the stand-in
/// (stubs/EntraGraph) and Azurite: the AAD source (010) and the AzureContainer backup (003).
/// </summary>
public class SignInJobTests
{
    /// <summary>
    /// "s" plus eight hex digits name this test's queues and root container.
    /// </summary>
    private readonly string _prefix = "s" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Main reads config.json from the base directory, so the file is written first. The args go in
    /// as Main's single string[] argument.
    /// </summary>
    private static int RunConsole(JObject config, params string[] args)
    {
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "config.json"), config.ToString());
        return (int)Assembly.Load("Zenlatro.PeopleSync").EntryPoint.Invoke(null, new object[] { args });
    }

    private static JObject Sample(string file) => JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, file)));

    /// <summary>
    /// The Azurite connection comes from the sample, and the queues are reached through it as well.
    /// </summary>
    private static string Storage(JObject config) => (string)config["StorageConfiguration"]["AzureStorageConnectionString"];

    /// <summary>The entries queued for one sync stage to be created.</summary>
    private List<JObject> Stage(JObject config, string stage)
    {
        // Uses one queue per stage, e.g. "s1a2b3c4dqueue-usersync".
        var queue = new QueueClient(Storage(config), $"{_prefix}queue-{stage}");
        var entries = new List<JObject>();
        // Takes at most 32 messages a call until a call comes back empty. Received messages are
        // hidden for the visibility timeout, not deleted, so a second Stage call on the same queue
        // soon after would miss them.
        for (var page = queue.ReceiveMessages(32).Value; page.Length > 0; page = queue.ReceiveMessages(32).Value)
            entries.AddRange(page.Select(m => JObject.Parse(m.Body.ToString())).Where(m => (int)m["Action"]["ActionType"] == 0));
        return entries;
    }

    [Fact]
    public void AadSourceQueuesTheDirectorysUsersGroupsAndMemberships()
    {
        // 120 users: more than Graph's page of 100, so the source follows @odata.nextLink.
        var users = Enumerable.Range(0, 120).Select(i => new JObject
        {
            ["id"] = $"{_prefix}-u{i:D3}", ["displayName"] = $"Person {i}", ["userPrincipalName"] = $"Person{i}@{_prefix}.example",
            ["department"] = i < 60 ? "Engineering" : "Operations", ["accountEnabled"] = true
        }).ToList();
        var graph = new EntraGraph(new JObject
        {
            ["users"] = new JArray(users),
            ["groups"] = new JArray(new JObject { ["id"] = $"{_prefix}-g1", ["displayName"] = "Engineering", ["mailNickname"] = "engineering", ["groupTypes"] = new JArray("Unified") },
                                    new JObject { ["id"] = $"{_prefix}-g2", ["displayName"] = "Night shift", ["mailNickname"] = "nightshift", ["groupTypes"] = new JArray() }),
            ["members"] = new JObject { [$"{_prefix}-g1"] = new JArray($"{_prefix}-u000", $"{_prefix}-u001"), [$"{_prefix}-g2"] = new JArray($"{_prefix}-u119") }
        });
        var config = Sample("config.aad.json");
        config["DequeueProcessRunTime"] = 0;
        // These overrides send the run's output to this test's own queues and container.
        config["StorageConfiguration"]["PeopleDataEntityPrefix"] = _prefix;
        config["StorageConfiguration"]["RootBlobContainer"] = _prefix + "root";
        var environment = config["Environments"][0];
        // The "{0}" placeholder stays in the URI for the console to fill.
        environment["TenantConfigurations"][0]["LoginUri"] = graph.Endpoint + "/{0}";
        environment["SyncRequests"][0]["SyncSourceConfiguration"]["MicrosoftGraphResourceUri"] = graph.Endpoint;

        Assert.Equal(0, RunConsole(config, "/SyncPersonaFieldsOnly"));

        var userSync = Stage(config, "usersync");
        Assert.Equal(120, userSync.Count);
        // Users 60 to 119 are in Operations, so 60 of the 120 entries.
        Assert.Equal(60, userSync.Count(e => (string)e["Action"]["Content"]["department"] == "Operations"));
        Assert.Equal(new[] { "Engineering", "Night shift" }, Stage(config, "groupsync").Select(e => (string)e["Action"]["Content"]["displayName"]).Order());
        var memberships = Stage(config, "membershipsync").Select(e => e["Action"]["Content"].ToString()).ToList();
        // Two members of g1 plus one of g2 make three.
        Assert.Equal(3, memberships.Count);
        Assert.Single(memberships, m => m.Contains($"{_prefix}-u119") && m.Contains($"{_prefix}-g2"));
    }

    [Fact]
    public void AzureContainerBackupSignsInAndListsTheAccountsToCopy()
    {
        // Each account gets two keys, each the base64 of 16 random bytes.
        JObject Account(string name) => new() { ["name"] = name, ["keys"] = new JArray(Convert.ToBase64String(Guid.NewGuid().ToByteArray()), Convert.ToBase64String(Guid.NewGuid().ToByteArray())) };
        JObject Subscription(string id, params JObject[] groups) => new() { ["subscriptionId"] = id, ["displayName"] = "Subscription " + id, ["resourceGroups"] = new JArray(groups) };
        // Subscription s1 holds three accounts across two resource groups, one of them "backups";
        // s2 is excluded below.
        var graph = new EntraGraph(new JObject
        {
            ["subscriptions"] = new JArray(
                Subscription(_prefix + "-s1",
                    new JObject { ["name"] = "rg-web", ["storageAccounts"] = new JArray(Account(_prefix + "web"), Account("backups")) },
                    new JObject { ["name"] = "rg-data", ["storageAccounts"] = new JArray(Account(_prefix + "data")) }),
                Subscription(_prefix + "-s2", new JObject { ["name"] = "rg-old", ["storageAccounts"] = new JArray(Account(_prefix + "old")) }))
        });
        var config = Sample("config.backup.json");
        var backup = config["BackupSettings"];
        backup["TenantId"] = EntraGraph.TenantId;
        backup["ApplicationId"] = EntraGraph.ClientId;
        backup["ApplicationSecret"] = EntraGraph.Secret;
        backup["LoginUri"] = graph.Endpoint + "/{0}";
        backup["AzureManagementUri"] = graph.Endpoint + "/";
        // Json.NET accepts the single quotes, and the doubled braces of the interpolated string
        // become literal ones.
        backup["ExcludeSubscription"] = JArray.Parse($"[{{ 'SubscriptionId': '{_prefix}-s2' }}]");
        var output = new StringWriter();
        var console = Console.Out;
        // The output is captured so the run's progress lines can be checked; the finally restores
        // the old writer.
        Console.SetOut(output);
        try
        {
            Assert.Equal(0, RunConsole(config, "/SyncBackup"));
        }
        finally
        {
            Console.SetOut(console);
        }

        // The accounts of the first subscription but the backup container's namesake, with their keys; the excluded
        // subscription is skipped. Each copy then goes to the sample's
        // StorageAccountConnectionString (Azurite), which holds none of these accounts.
        var lines = output.ToString();
        Assert.Contains($"Completed collection of StorageAccount \"{_prefix}web\"", lines);
        Assert.Contains($"Completed collection of StorageAccount \"{_prefix}data\"", lines);
        Assert.Contains("Storage Account \"backups\" Skipped", lines);
        Assert.Contains($"Skipping subscription \"Subscription {_prefix}-s2({_prefix}-s2)\"", lines);
        // With "backups" skipped, the data account is the second of the two accounts to copy.
        Assert.Contains($"Starting Backup of \"{_prefix}data\" ({_prefix}-s1) // 2 of 2", lines);
    }
}
