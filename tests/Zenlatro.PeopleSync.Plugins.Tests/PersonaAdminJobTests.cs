/*
 * Runs the console's persona admin flags against Azurite storage made fresh for each test. The
 * constructor creates a blob container and users and persona tables under a random prefix. Each
 * test seeds rows or persona blobs. RunConsoleWithFetchProperties then writes config.json naming
 * that prefix as tenant, entity prefix and root container, calls the console's Main with the flags
 * and captures its console output. The assertions read the tables, blobs or output afterwards.
 */
using System.Reflection;
using Azure.Data.Tables;
using Azure.Storage.Blobs;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Utilities;

// Every job test writes the one config.json beside the console and Main's console output is
// global, so the test classes of this assembly run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenlatro.PeopleSync.Plugins.Tests;

/// <summary>
/// The persona admin flags run from the console's own start (PersonaAdmin in 013, the Azure
/// storage plug-ins of 016 on Azurite: bash .ci/servers start). Each test has its own table and
/// container prefix and its own tenant.
/// </summary>
public class PersonaAdminJobTests
{
    /// <summary>
    /// Azurite's development account with its local blob, queue and table endpoints; the same
    /// string goes into every config.json written below.
    /// </summary>
    private const string Storage = "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1;QueueEndpoint=http://127.0.0.1:10001/devstoreaccount1;TableEndpoint=http://127.0.0.1:10002/devstoreaccount1;EndpointSuffix=core.windows.net";
    /// <summary>
    /// Gives "p" plus eight lower-case hex digits, e.g. "p3fa85f64". It begins with a letter and
    /// stays lower-case alphanumeric, as table and container names need, and keeps each test's
    /// storage and tenant apart.
    /// </summary>
    private readonly string _prefix = "p" + Guid.NewGuid().ToString("N")[..8];
    private readonly BlobContainerClient _root;
    private readonly TableClient _users, _personas;

    public PersonaAdminJobTests()
    {
        // xUnit makes a new instance per test, so each test gets its own container and tables.
        // Their names are the prefix plus "root", "users" and "persona", matching
        // RootBlobContainer and PeopleDataEntityPrefix in the config.
        _root = new BlobContainerClient(Storage, _prefix + "root");
        _root.CreateIfNotExists();
        _users = new TableClient(Storage, _prefix + "users");
        _users.CreateIfNotExists();
        _personas = new TableClient(Storage, _prefix + "persona");
        _personas.CreateIfNotExists();
    }

    /// <summary>Runs Main with a config for this test's tenant; answers what it wrote to the console.</summary>
    private string RunConsole(params string[] args) => RunConsoleWithFetchProperties(
        """{ "UserProperties": "objectId,department", "UserExtendedProperties": "", "GroupProperties": "objectId", "ExpandProperties": "", "BooleanProperties": "accountEnabled" }""", args);

    /// <summary>Runs Main with this tenant's config and the given FetchProperties; answers what it wrote to the console.</summary>
    private string RunConsoleWithFetchProperties(string fetchProperties, params string[] args)
    {
        // In the $$ raw string only doubled braces interpolate, so the JSON's own braces stay
        // literal. The tenant id is the prefix, the same partition key the seeded rows use.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "config.json"), $$"""
        {
          "SyncConfiguration": { "ExitConsoleWhenDone": true, "SourceProvider": "FlatFile" },
          "FetchProperties": {{fetchProperties}},
          "StorageConfiguration": { "AzureStorageConnectionString": "{{Storage}}", "PeopleDataEntityPrefix": "{{_prefix}}", "RootBlobContainer": "{{_prefix}}root" },
          "Environments": [ { "Name": "dev", "TenantConfigurations": [ { "TenantId": "{{_prefix}}", "ApplicationId": "peoplesync" } ] } ]
        }
        """);
        var output = new StringWriter();
        var console = Console.Out;
        // Main writes to the process-wide Console.Out. The finally puts the old writer back even
        // when the assertion fails.
        Console.SetOut(output);
        try
        {
            // Main's single string[] parameter goes in as one element of the object array. The
            // cast needs Main to return int, and 0 is required.
            Assert.Equal(0, (int)Assembly.Load("Zenlatro.PeopleSync").EntryPoint.Invoke(null, new object[] { args }));
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    /// <summary>
    /// Builds the row key "site1-" + lower-cased name + "-a", e.g. "Engineers" gives
    /// "site1-engineers-a", which the tests read back. SoftDeleted starts as "false".
    /// </summary>
    private void AddPersonaRow(string persona) =>
        _personas.UpsertEntity(new TableEntity(_prefix, "site1-" + persona.ToLower() + "-a")
            { { "userId", "a" }, { "siteid", "site1" }, { "personaname", persona }, { "SoftDeleted", "false" } });

    /// <summary>
    /// Serializes the criteria and stores them as base64 text under persona/{prefix}/site1/{name}.
    /// </summary>
    private void AddPersona(string name, Expression filter) => _root.GetBlobClient($"persona/{_prefix}/site1/{name}")
        .Upload(BinaryData.FromString(Convert.ToBase64String(Serializer.Serialize(new GenericPropertyQueryCriteria { Filter = filter }))));

    [Fact]
    public void ForceExportPersonaFieldsMergesTheUsersColumnsIntoTheFieldFile()
    {
        // The row holds two strings and a bool, while the stored field file calls department and
        // jobTitle hidden bools.
        _users.UpsertEntity(new TableEntity(_prefix, "a") { { "department", "Engineering" }, { "accountEnabled", true }, { "jobTitle", "Director" } });
        _root.GetBlobClient("personaqueryfields.json").Upload(BinaryData.FromString(
            """[ { "Name": "department", "DataType": "bool", "Visible": false }, { "Name": "jobTitle", "DataType": "bool", "Visible": false } ]"""));

        RunConsole("/ForceExportPersonaFields:department");

        // Maps each field name to "DataType Visible"; Json.NET writes a true boolean as "True",
        // hence "string True".
        var fields = JArray.Parse(_root.GetBlobClient("personaqueryfields.json").DownloadContent().Value.Content.ToString())
                           .ToDictionary(f => (string)f["Name"], f => $"{f["DataType"]} {f["Visible"]}");
        Assert.Equal("string True", fields["department"]);   // forced
        Assert.Equal("bool False", fields["jobTitle"]);       // kept as stored
        Assert.Equal("bool True", fields["accountEnabled"]);  // added
        Assert.Equal("string False", fields["PartitionKey"]);
    }

    [Fact]
    public void ForceUserPersonaUpdateSoftDeletesTheTenantsPersonaRows()
    {
        AddPersonaRow("Engineers");

        // The tenant flag names this test's tenant, whose partition is the prefix.
        RunConsole("/ForceUserPersonaUpdate", "/Tenant:" + _prefix);

        var row = _personas.GetEntity<TableEntity>(_prefix, "site1-engineers-a").Value;
        Assert.Equal("true", row.GetString("SoftDeleted"));
        Assert.NotNull(row.GetString("SoftDeleteOn"));
    }

    [Fact]
    public void ExportPersonaFieldsStatusRemovesTheRowsOfADeletedPersona()
    {
        AddPersonaRow("Engineers");
        AddPersonaRow("Sales");
        // Only Engineers gets a deleted marker, so the run must remove it and leave just the Sales
        // row.
        var marker = _root.GetBlobClient($"personadeleted/{_prefix}/site1/Engineers");
        marker.Upload(BinaryData.FromString("deleted"));

        RunConsole("/ExportPersonaFieldsStatus");

        Assert.False(marker.Exists());
        Assert.Equal(new[] { "Sales" }, _personas.Query<TableEntity>().Select(e => e.GetString("personaname")));
    }

    [Fact]
    public void ViewPersonaFieldReportsTheValuesThePersonasUse()
    {
        // Only Directors filters on jobTitle, so one persona uses the field. The output must hold
        // a line for its value "Director" and one with blank type and value.
        AddPersona("Directors", new StringPropertyExpression("department").EqualTo("Engineering").And(new StringPropertyExpression("jobTitle").EqualTo("Director")));
        AddPersona("Engineers", new StringPropertyExpression("department").EqualTo("Engineering"));

        var output = RunConsole("/ViewPersonaField:jobTitle");

        Assert.Contains("Total persona criteria using jobTitle field are:1", output);
        Assert.Contains($"Tenant Id:{_prefix}  Persona Field: jobTitle  Field Datatype: String  Field Value: Director  Persona Count: 1", output);
        Assert.Contains($"Tenant Id:{_prefix}  Persona Field: jobTitle  Field Datatype:   Field Value:   Persona Count: 1", output);
    }

    [Fact]
    public void AConfigWithoutTheOptionalFetchPropertiesStillRunsItsJob()
    {
        AddPersonaRow("Engineers");

        // This FetchProperties carries only UserProperties; the run must still return 0 and soft
        // delete the row.
        RunConsoleWithFetchProperties("""{ "UserProperties": "objectId,department" }""", "/ForceUserPersonaUpdate", "/Tenant:" + _prefix);

        Assert.Equal("true", _personas.GetEntity<TableEntity>(_prefix, "site1-engineers-a").Value.GetString("SoftDeleted"));
    }

    [Fact]
    public void ViewPersonaFieldCountsThePersonasAfterOneUsingALongerFieldName()
    {
        // "departmentNumber" begins with "department", and Accounts lists before Engineers.
        // Engineers must still be counted under department.
        AddPersona("Accounts", new StringPropertyExpression("departmentNumber").EqualTo("42"));
        AddPersona("Engineers", new StringPropertyExpression("department").EqualTo("Engineering"));

        var output = RunConsoleWithFetchProperties("""{ "UserProperties": "objectId,department", "UserExtendedProperties": "", "GroupProperties": "objectId", "ExpandProperties": "" }""",
                                                   "/ViewPersonaField:department");

        Assert.Contains($"Tenant Id:{_prefix}  Persona Field: department  Field Datatype: String  Field Value: Engineering  Persona Count: 1", output);
    }
}
