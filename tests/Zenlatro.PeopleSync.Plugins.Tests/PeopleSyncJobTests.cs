/*
 * Runs the PeopleSync console in process: each run writes config.json beside the test binaries and
 * invokes the console assembly's entry point, with a flat file of people as the source and storage
 * on Azurite's loopback endpoints. Each test instance gets a random prefix that names its tables,
 * queues, blob container and tenant, plus a temp file that serves as the flat-file source, so
 * tests don't read each other's data. A test seeds tables or blobs, writes the people file, runs
 * the console with a switch, then reads back the per-stage queues or the stored rows and blobs.
 */
using System.Reflection;
using Azure.Data.Tables;
using Azure.Storage.Blobs;
using Azure.Storage.Queues;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Utilities;

namespace Zenlatro.PeopleSync.Plugins.Tests;

/// <summary>
/// The console's jobs run from its own start (Main, config.json beside it) with the flat-file
/// source (015) and the Azure storage plug-ins (016) on Azurite (bash .ci/servers start). Each test
/// has its own table, queue and container prefix and its own tenant.
/// </summary>
public class PeopleSyncJobTests
{
    private const string Storage = "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1;QueueEndpoint=http://127.0.0.1:10001/devstoreaccount1;TableEndpoint=http://127.0.0.1:10002/devstoreaccount1;EndpointSuffix=core.windows.net";
    /// <summary>
    /// "p" plus eight hex digits, so names made from it begin with a letter, as table names
    /// require, and stay short.
    /// </summary>
    private readonly string _prefix = "p" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// An empty temp file that the config's UploadPath names; WritePeople or the test fills it
    /// before each run.
    /// </summary>
    private readonly string _peopleFile = Path.GetTempFileName();

    /// <summary>
    /// A test's options are merged over the base config, so it adds only what differs, such as
    /// FetchOptions; the int returned is the console's exit code, which every test expects to be 0.
    /// </summary>
    private int RunConsole(JObject options, params string[] args)
    {
        // The $$ raw string takes {{...}} as interpolation, so single braces stay literal JSON;
        // the tenant id and the root container are both derived from the prefix.
        var config = JObject.Parse($$"""
        {
          "DequeueProcessRunTime": 0,
          "SyncConfiguration": { "ExitConsoleWhenDone": true, "SourceProvider": "FlatFile",
                                 "SyncSourceAssemblyType": "Zenlatro.PeopleSync.Sharepoint, Zenlatro.PeopleSync.Sharepoint.FlatFileSource" },
          "FetchProperties": { "UserProperties": "objectId,displayName,userPrincipalName,department,accountEnabled", "UserExtendedProperties": "Manager",
                               "GroupProperties": "objectId,displayName,mailNickname", "ExpandProperties": "", "PersonaUserProperties": "department" },
          "StorageConfiguration": { "AzureStorageConnectionString": "{{Storage}}", "PeopleDataEntityPrefix": "{{_prefix}}",
                                    "RootBlobContainer": "{{_prefix}}root", "ExternalConnection": { "UploadPath": "{{_peopleFile}}" } },
          "Environments": [ { "Name": "dev", "TenantConfigurations": [ { "TenantId": "{{_prefix}}", "ApplicationId": "peoplesync", "FrontEndStorageConnection": "{{Storage}}" } ] } ],
          "GraphPreferencesSettings": { "SyncRequests": [ { "TenantConfiguration": { "TenantId": "{{_prefix}}", "ApplicationId": "peoplesync" } } ] }
        }
        """);
        // Merge adds new properties and recurses into existing objects, so a FetchOptions object
        // lands beside the base sections.
        config.Merge(options);
        // The file sits beside the test binaries and is rewritten before each run, so runs in one
        // process must not overlap.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "config.json"), config.ToString());
        // The entry point takes string[] args, passed wrapped in an object array; its boxed int
        // result is unboxed here.
        return (int)Assembly.Load("Zenlatro.PeopleSync").EntryPoint.Invoke(null, new object[] { args });
    }

    /// <summary>
    /// bDepartment sets user b's department and aEnabled sets user a's accountEnabled, the two
    /// values the delta test changes between runs; user b has user a as manager, and both belong to
    /// group -g.
    /// </summary>
    private void WritePeople(string bDepartment, bool aEnabled)
    {
        // The bool is lowercased because C# prints True and False, which are not JSON literals.
        File.WriteAllText(_peopleFile, $$"""
        { "users": [ { "objectId": "{{_prefix}}-a", "displayName": "Ada", "userPrincipalName": "ada@{{_prefix}}.example", "department": "Engineering", "accountEnabled": {{aEnabled.ToString().ToLower()}} },
                     { "objectId": "{{_prefix}}-b", "displayName": "Alan", "userPrincipalName": "alan@{{_prefix}}.example", "department": "{{bDepartment}}", "accountEnabled": true,
                       "manager": { "id": "{{_prefix}}-a", "userPrincipalName": "ada@{{_prefix}}.example" } } ],
          "groups": [ { "objectId": "{{_prefix}}-g", "displayName": "Engineering", "mailNickname": "engineering" } ],
          "usertogroups": [ { "userId": "{{_prefix}}-a", "groupId": "{{_prefix}}-g" }, { "userId": "{{_prefix}}-b", "groupId": "{{_prefix}}-g" } ] }
        """);
    }

    /// <summary>The queued entries of one sync stage, oldest first.</summary>
    private List<JObject> Stage(string stage)
    {
        // Each stage has its own queue, named prefix + "queue-" + stage.
        var queue = new QueueClient(Storage, $"{_prefix}queue-{stage}");
        var messages = new List<JObject>();
        // Takes at most 32 messages, the service's limit per call; received messages stay
        // invisible for the visibility timeout, so a later call soon after sees only messages
        // queued since.
        foreach (var m in queue.ReceiveMessages(32).Value)
            messages.Add(JObject.Parse(m.Body.ToString()));
        return messages;
    }

    /// <summary>
    /// Keeps entries whose Action.ActionType equals actionType and whose Content is an object, then
    /// reads one field of Content. For the first run's usersync stage with type 0 this gives
    /// ["Engineering", "Research"].
    /// </summary>
    private static List<string> Content(List<JObject> entries, string field, int actionType) =>
        entries.Where(e => (int?)e["Action"]?["ActionType"] == actionType && e["Action"]["Content"] is JObject)
               .Select(e => (string)e["Action"]["Content"][field]).ToList();

    [Fact]
    public void FlatFileSyncQueuesUsersGroupsMembershipsAndPersonasThenTheDelta()
    {
        // The users table row a queue consumer has stored for Ada, and a persona of engineers.
        var users = new TableClient(Storage, _prefix + "users");
        // Partition "flatfile" with user a's id as RowKey and a stored department, which the
        // persona criteria below match on.
        users.CreateIfNotExists();
        users.UpsertEntity(new TableEntity("flatfile", _prefix + "-a") { { "department", "Engineering" } });
        // The persona: department equals Engineering, serialized, base64 encoded and uploaded to
        // persona/<tenant>/site1/Engineers.
        var criteria = new GenericPropertyQueryCriteria { Filter = new StringPropertyExpression("department").EqualTo("Engineering") };
        var root = new BlobContainerClient(Storage, _prefix + "root");
        root.CreateIfNotExists();
        root.GetBlobClient($"persona/{_prefix}/site1/Engineers").Upload(BinaryData.FromString(Convert.ToBase64String(Serializer.Serialize(criteria))));

        WritePeople("Research", true);
        Assert.Equal(0, RunConsole(new JObject(), "/SyncPersonaFieldsOnly"));

        Assert.Equal(new[] { "Engineering", "Research" }, Content(Stage("usersync"), "department", 0));
        Assert.Equal(new[] { "Engineering" }, Content(Stage("groupsync"), "displayName", 0));
        // One membership entry per usertogroups row, each with the group's id in members.
        Assert.Equal(2, Content(Stage("membershipsync"), "members", 0).Count(g => g == _prefix + "-g"));
        // Keyed by user RowKey, with site1's persona list as JSON text, so "Engineers" is checked
        // by substring and an empty list reads "[]".
        var personas = Stage("personasync").Where(e => e["Action"]["Content"] is JObject).ToDictionary(e => (string)e["Action"]["Content"]["RowKey"], e => e["Action"]["Content"]["_Personas"]["site1"].ToString());
        Assert.Contains("Engineers", personas[_prefix + "-a"]);
        Assert.Equal("[]", personas[_prefix + "-b"]);

        // The delta: Alan moves department, Ada is disabled and so removed.
        WritePeople("Sales", false);
        Assert.Equal(0, RunConsole(new JObject(), "/SyncPersonaFieldsOnly"));

        // The first run's messages were received above and are still hidden, so this reads only
        // entries from the second run.
        var userSync = Stage("usersync");
        // Only user b's new department appears as type 0; user a, now disabled, appears once as
        // type 1 by objectId.
        Assert.Equal(new[] { "Sales" }, Content(userSync, "department", 0));
        Assert.Equal(new[] { _prefix + "-a" }, Content(userSync, "objectId", 1));
    }

    [Fact]
    public void MembershipsCarryTheUsersNormalizedKey()
    {
        // A mixed-case objectId, so the membership alias can be checked for lowercasing.
        File.WriteAllText(_peopleFile, $$"""
        { "users": [ { "objectId": "{{_prefix}}-Ada", "displayName": "Ada", "userPrincipalName": "ada@{{_prefix}}.example", "department": "Engineering", "accountEnabled": true } ],
          "groups": [ { "objectId": "{{_prefix}}-g", "displayName": "Engineering", "mailNickname": "engineering" } ],
          "usertogroups": [ { "userId": "{{_prefix}}-Ada", "groupId": "{{_prefix}}-g" } ] }
        """);
        Assert.Equal(0, RunConsole(new JObject(), "/SyncPersonaFieldsOnly"));

        // The expected alias is the objectId lowercased: prefix + "-Ada" becomes prefix + "-ada".
        Assert.Equal(new[] { _prefix + "-ada" }, Content(Stage("membershipsync"), "alias", 0));
    }

    [Fact]
    public void PictureOnlyRunStoresAPictureForEveryUser()
    {
        WritePeople("Research", true);
        // JObject.Parse accepts single quotes; this adds
        // FetchOptions.ProcessOnlyProfilePictureList to the merged config.
        Assert.Equal(0, RunConsole(JObject.Parse("{ 'FetchOptions': { 'ProcessOnlyProfilePictureList': true } }"), "/SyncPersonaFieldsOnly"));

        // profilepictures is a fixed name that all tests share; blob names are objectIds, which
        // carry the prefix.
        var pictures = new BlobContainerClient(Storage, "profilepictures");
        Assert.True(pictures.GetBlobClient(_prefix + "-a").Exists());
        // A length above zero shows that user b's picture has content, not only that the blob
        // exists.
        Assert.True(pictures.GetBlobClient(_prefix + "-b").GetProperties().Value.ContentLength > 0);
    }

    [Fact]
    public void PreferenceSyncWritesTheUsersLanguageIntoTheirRow()
    {
        var users = new TableClient(Storage, _prefix + "users");
        users.CreateIfNotExists();
        // The row's userPrincipalName equals the UserId on the preference row below; the run is
        // expected to add aklanguageid to this row.
        users.UpsertEntity(new TableEntity(_prefix, "ada") { { "objectId", "ada" }, { "userPrincipalName", "ada@contoso.example" } });
        // akuserpreferences is shared between tests; the partition prefix + "all" keeps each
        // test's rows apart.
        var preferences = new TableClient(Storage, "akuserpreferences");
        preferences.CreateIfNotExists();
        // Preferences holds a JSON string; the aklanguageid value in it is the one expected back
        // on the users row.
        preferences.UpsertEntity(new TableEntity(_prefix + "all", "ada") { { "UserId", "ada@contoso.example" }, { "Preferences", "{\"aklanguageid\":\"1036\"}" } });

        Assert.Equal(0, RunConsole(new JObject(), "/ProcessUserPreferencesOnly"));

        Assert.Equal("1036", users.GetEntity<TableEntity>(_prefix, "ada").Value.GetString("aklanguageid"));
    }
}
