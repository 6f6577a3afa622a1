using Newtonsoft.Json.Linq;

namespace Zenlatro.Tests;

/// <summary>
/// The sign-in / Graph / Resource Manager / Key Vault stand-in (stubs/EntraGraph) in this process on a free loopback
/// https port with the loopback certificate of .ci/certs, serving the data it is given.
/// </summary>
public class EntraGraph
{
    public const string TenantId = "11111111-2222-3333-4444-555555555555";
    public const string ClientId = "00000000-0000-0000-0000-000000000001";
    public const string Secret = "entra-standin-secret";

    public string Endpoint { get; }

    /// <summary>The data with the tenant and one application whose secret ends on the given day.</summary>
    public EntraGraph(JObject data, DateTime? secretEnd = null)
    {
        data["tenantId"] = TenantId;
        data["applications"] ??= new JArray(new JObject
        {
            ["appId"] = ClientId,
            ["passwordCredentials"] = new JArray(new JObject { ["keyId"] = Guid.NewGuid(), ["endDateTime"] = (secretEnd ?? DateTime.UtcNow.AddYears(1)).ToString("o"), ["secretText"] = Secret })
        });
        var file = Path.Combine(Path.GetTempPath(), $"entra-{Guid.NewGuid():N}.json");
        File.WriteAllText(file, data.ToString());
        Endpoint = StandIn.Start("EntraGraph", "https", "--data", file);
    }
}
