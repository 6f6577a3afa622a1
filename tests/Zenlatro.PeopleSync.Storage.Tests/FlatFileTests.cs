/*
 * Runs the flat-file source and storage on the console's sample config. UploadPath is redirected
 * to a temp file or directory so the sample files stay untouched.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Sharepoint;

namespace Zenlatro.PeopleSync.Storage.Tests;

/// <summary>
/// The flat-file source and storage (015) on the console's sample configuration.
/// </summary>
public class FlatFileTests(OktaFixture okta) : IClassFixture<OktaFixture>
{
    [Fact]
    public void FlatFileWithUsersOnlyIsRead()
    {
        var config = Samples.Load("config.json", okta, out var tenant);
        var request = Utility.GetSyncRequest(config, "dev", tenant, false);
        // Keeps only the users array, so the source reads a file that has no other sections.
        var people = JObject.Parse(File.ReadAllText(request.StorageConfiguration.ExternalConnection.UploadPath));
        request.StorageConfiguration.ExternalConnection.UploadPath = Path.GetTempFileName();
        File.WriteAllText(request.StorageConfiguration.ExternalConnection.UploadPath, new JObject { ["users"] = people["users"] }.ToString());

        // Passes null and two empty collections for the remaining query arguments.
        var users = new FlatFileSource(request).QueryUsers("users", null, [], []);

        Assert.Equal(people["users"].Count(), users.Count);
    }

    [Fact]
    public void FlatFilePersonaDeleteKeepsRowsMergedBeforeAndAfterIt()
    {
        var config = Samples.Load("config.json", okta, out var tenant);
        var request = Utility.GetSyncRequest(config, "dev", tenant, false);
        // For storage, UploadPath is a directory that receives persona.json.
        request.StorageConfiguration.ExternalConnection.UploadPath = Directory.CreateTempSubdirectory().FullName;
        var storage = new FlatFileStorage(request, "persona.json", string.Empty);

        storage.InsertOrReplace(tenant, "persona", new JObject { ["objectId"] = "u1" }, request);
        storage.InsertOrReplace(tenant, "persona", new JObject { ["objectId"] = "u2" }, request);
        storage.DeleteEntity(tenant, "u2", "persona", request);
        storage.InsertOrReplace(tenant, "persona", new JObject { ["objectId"] = "u3" }, request);
        // The file is checked only after CompleteProcess, which writes the rows.
        storage.CompleteProcess(tenant);

        var rows = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(File.ReadAllText(Path.Combine(request.StorageConfiguration.ExternalConnection.UploadPath, "persona.json")));
        // Rows are keyed by the configured RowKey field and sorted, so write order does not
        // matter.
        Assert.Equal(["u1", "u3"], rows.Select(r => r[request.StorageConfiguration.Fields.RowKey]).OrderBy(k => k));
    }
}
