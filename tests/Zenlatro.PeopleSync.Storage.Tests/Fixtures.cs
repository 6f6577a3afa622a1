using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;

using Zenlatro.Tests;

namespace Zenlatro.PeopleSync.Storage.Tests;

/// <summary>
/// The Okta stand-in (stubs/OktaApi) in this process on a free loopback port, serving 205 users
/// (more than one page of 200) and two groups.
/// </summary>
public class OktaFixture
{
    public const string Token = "00okta-standin-token";

    public string Endpoint { get; }

    public List<string> UserIds { get; } = Enumerable.Range(0, 205).Select(i => $"00u{i:D4}").ToList();

    public OktaFixture()
    {
        var data = new JObject
        {
            ["apiToken"] = Token,
            ["users"] = new JArray(UserIds.Select(id => new JObject
            {
                ["id"] = id,
                ["status"] = "ACTIVE",
                ["profile"] = new JObject { ["firstName"] = "First" + id, ["lastName"] = "Last" + id, ["login"] = id + "@contoso.example", ["email"] = id + "@contoso.example" }
            })),
            ["groups"] = new JArray(
                new JObject { ["id"] = "00g1eng", ["profile"] = new JObject { ["name"] = "Engineering" } },
                new JObject { ["id"] = "00g2ops", ["profile"] = new JObject { ["name"] = "Operations" } }),
            ["members"] = new JObject { ["00g1eng"] = new JArray("00u0000", "00u0001"), ["00g2ops"] = new JArray("00u0204") }
        };
        var file = Path.Combine(Path.GetTempPath(), $"okta-{Guid.NewGuid():N}.json");
        File.WriteAllText(file, data.ToString());

        Endpoint = StandIn.Start("OktaApi", "http", "--data", file);
    }
}

public static class Samples
{
    /// <summary>
    /// A part's sample configuration as the console reads it, pointed at the Okta stand-in, with a
    /// tenant and a table prefix of its own so that runs do not meet, and no wait for queue readers.
    /// </summary>
    public static Configuration Load(string file, OktaFixture okta, out string tenantId)
    {
        var config = JsonConvert.DeserializeObject<Configuration>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, file)));
        var unique = Guid.NewGuid().ToString("N")[..10];
        tenantId = "t" + unique;
        config.DequeueProcessRunTime = 0;
        config.StorageConfiguration.PeopleDataEntityPrefix = "p" + unique;
        foreach (var tenant in config.Environments.SelectMany(e => e.TenantConfigurations)
                     .Concat(config.GraphPreferencesSettings?.SyncRequests.Select(r => r.TenantConfiguration) ?? []))
        {
            tenant.TenantId = tenantId;
            tenant.ExternalLoginUri = okta.Endpoint;
        }
        if (config.StorageConfiguration.ExternalConnection != null)
            config.StorageConfiguration.ExternalConnection.Database = "ks" + unique;
        config.ConfigPath = AppContext.BaseDirectory;
        return Utility.ValidateConfiguration(config);
    }
}
