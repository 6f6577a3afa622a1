// Stand-in on loopback https for Entra ID sign-in (client credentials), Microsoft Graph (users, groups, members, photos,
// applications), Resource Manager (subscriptions, resource groups, storage accounts and keys, Front Door metrics, and what site
// provisioning writes: DNS record sets, Front Door custom domains, routes and security policies, web app bindings, deployments,
// App Insights) and Key Vault secrets: the routes the callers use, answered from the JSON data file given by --data. A token is issued for a known
// client secret and every other call must carry one; a token says nothing of a licence.
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("https://127.0.0.1:5443");
var certificate = X509CertificateLoader.LoadPkcs12FromFile(builder.Configuration["cert"] ?? "/tmp/zenlatro-servers/tls/server.pfx", builder.Configuration["cert-password"] ?? "zenlatro");
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));
var dataFile = builder.Configuration["data"] ?? throw new ArgumentException("--data <file>: the JSON of tenantId, users, groups, members, photos, applications, subscriptions, frontDoor and secrets");
var data = JsonNode.Parse(File.ReadAllText(dataFile));
List<JsonNode> List(string name) => data[name]?.AsArray().ToList() ?? [];
var users = List("users");
var groups = List("groups");
var applications = List("applications");
var subscriptions = List("subscriptions");
var members = data["members"]?.AsObject() ?? new JsonObject();
var tokens = new System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset>();
var app = builder.Build();

// Client credentials: the client is an application of the data file and the secret one of its unexpired passwordCredentials.
app.MapPost("/{tenant}/oauth2/v2.0/token", async (HttpContext context, string tenant) =>
{
    var form = await context.Request.ReadFormAsync();
    var application = applications.FirstOrDefault(a => (string)a["appId"] == form["client_id"]);
    if (form["grant_type"] != "client_credentials" || tenant != (string)data["tenantId"] && tenant != (string)data["tenantDomain"])
        return Results.Json(new { error = "invalid_request", error_description = $"AADSTS90002: Tenant '{tenant}' not found or grant '{form["grant_type"]}' not supported." }, statusCode: 400);
    if (application == null)
        return Results.Json(new { error = "unauthorized_client", error_description = $"AADSTS700016: Application with identifier '{form["client_id"]}' was not found in the directory." }, statusCode: 400);
    var credential = application["passwordCredentials"]?.AsArray().FirstOrDefault(p => (string)p["secretText"] == form["client_secret"]);
    if (credential == null || DateTimeOffset.Parse((string)credential["endDateTime"]) < DateTimeOffset.UtcNow)
        return Results.Json(new { error = "invalid_client", error_description = credential == null ? "AADSTS7000215: Invalid client secret provided." : "AADSTS7000222: The provided client secret keys are expired." }, statusCode: 401);
    // A JWT as Entra issues (header.claims.signature, base64url), signed with random bytes: only this stand-in checks it.
    var expires = DateTimeOffset.UtcNow.AddHours(1);
    // Any scope is accepted and only its /.default suffix is stripped to make the audience, where
    // Entra refuses a client credentials request whose scope lacks /.default.
    var claims = new JsonObject { ["aud"] = form["scope"].ToString().Replace("/.default", ""), ["tid"] = (string)data["tenantId"], ["appid"] = form["client_id"].ToString(), ["exp"] = expires.ToUnixTimeSeconds() };
    var token = string.Join(".", new[] { """{"typ":"JWT","alg":"RS256"}"""u8.ToArray(), System.Text.Encoding.UTF8.GetBytes(claims.ToJsonString()), System.Security.Cryptography.RandomNumberGenerator.GetBytes(32) }
        .Select(part => Convert.ToBase64String(part).TrimEnd('=').Replace('+', '-').Replace('/', '_')));
    tokens[token] = expires;
    return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
});

// Every other call carries a token issued above ("Bearer <token>"; 013's Graph client sends the bare token). Key Vault reads are
// answered unsigned: its client signs in only after a challenge whose resource is a parent domain of the vault's host, which
// no loopback address has (so it would stop there).
app.Use(async (context, next) =>
{
    var token = context.Request.Headers.Authorization.ToString().Split(' ')[^1];
    // A token passes on every route whatever its audience, so one asked for Graph also passes for
    // Resource Manager, where each real service rejects a token issued for another.
    if (context.Request.Path.Value.Contains("/oauth2/") || context.Request.Path.StartsWithSegments("/secrets")
        || tokens.TryGetValue(token, out var expires) && expires > DateTimeOffset.UtcNow)
    {
        await next();
        return;
    }
    context.Response.StatusCode = 401;
    await context.Response.WriteAsJsonAsync(new { error = new { code = "InvalidAuthenticationToken", message = "Access token is empty or not valid." } });
});

// Microsoft Graph, v1.0 and beta alike.
app.MapGet("/{version}/users", (HttpContext context) => Page(context, users));
app.MapGet("/{version}/users/delta", (HttpContext context) => Page(context, Delta(context, users)));
app.MapGet("/{version}/users/{id}", (HttpContext context, string id) => One(context, users, id));
// Only groups come back here; Graph's memberOf also lists directory roles and administrative
// units.
app.MapGet("/{version}/users/{id}/memberOf", (HttpContext context, string id) => Page(context, groups.Where(g => MemberIds(Id(g)).Contains(id)).Select(g => Typed(g, "group")).ToList()));
app.MapGet("/{version}/users/{id}/photo/$value", (string id) =>
    data["photos"]?[id] is JsonNode photo ? Results.Bytes(Convert.FromBase64String((string)photo), "image/jpeg") : NotFound($"No photo of '{id}'."));
app.MapGet("/{version}/groups", (HttpContext context) => Page(context, groups));
app.MapGet("/{version}/groups/delta", (HttpContext context) => Page(context, Delta(context, groups)));
app.MapGet("/{version}/groups/{id}", (HttpContext context, string id) => One(context, groups, id));
// Members are only the users and groups of the data file; Graph's list can also hold service
// principals, devices and contacts.
app.MapGet("/{version}/groups/{id}/members", (HttpContext context, string id) =>
    Page(context, users.Select(u => Typed(u, "user")).Concat(groups.Select(g => Typed(g, "group"))).Where(m => MemberIds(id).Contains(Id(m))).ToList()));
app.MapGet("/{version}/groups/{id}/transitiveMemberOf/microsoft.graph.group", (HttpContext context, string id) => Page(context, Parents(id, []).Select(g => Typed(g, "group")).ToList()));
app.MapGet("/{version}/groups/{id}/transitiveMembers/microsoft.graph.group", (HttpContext context, string id) => Page(context, Children(id, []).Select(g => Typed(g, "group")).ToList()));
app.MapGet("/{version}/applications", (HttpContext context) => Page(context, applications.Select(a => WithoutSecrets(a)).ToList()));

// Resource Manager: subscriptions, their resource groups and storage accounts (with keys), Front Door metrics.
JsonNode Subscription(string id) => subscriptions.FirstOrDefault(s => (string)s["subscriptionId"] == id);
JsonNode Group(string subscription, string name) => Subscription(subscription)?["resourceGroups"]?.AsArray().FirstOrDefault(g => string.Equals((string)g["name"], name, StringComparison.OrdinalIgnoreCase));
JsonNode Account(string subscription, string group, string name) => Group(subscription, group)?["storageAccounts"]?.AsArray().FirstOrDefault(a => (string)a["name"] == name);
app.MapGet("/subscriptions", () => Values(subscriptions.Select(s => new JsonObject
    { ["id"] = $"/subscriptions/{s["subscriptionId"]}", ["subscriptionId"] = (string)s["subscriptionId"], ["displayName"] = (string)s["displayName"], ["state"] = "Enabled" })));
app.MapGet("/subscriptions/{subscription}/resourcegroups", (string subscription) => Subscription(subscription) is not JsonNode s ? NotFound($"Subscription '{subscription}' not found.") :
    Values(s["resourceGroups"]?.AsArray().Select(g => new JsonObject { ["id"] = $"/subscriptions/{subscription}/resourceGroups/{g["name"]}", ["name"] = (string)g["name"], ["location"] = (string)g["location"] }) ?? []));
app.MapGet("/subscriptions/{subscription}/resourceGroups/{group}/providers/Microsoft.Storage/storageAccounts", (string subscription, string group) =>
    Group(subscription, group) is not JsonNode g ? NotFound($"Resource group '{group}' could not be found.") :
    Values(g["storageAccounts"]?.AsArray().Select(a => new JsonObject { ["id"] = $"/subscriptions/{subscription}/resourceGroups/{g["name"]}/providers/Microsoft.Storage/storageAccounts/{a["name"]}", ["name"] = (string)a["name"], ["type"] = "Microsoft.Storage/storageAccounts" }) ?? []));
app.MapPost("/subscriptions/{subscription}/resourceGroups/{group}/providers/Microsoft.Storage/storageAccounts/{account}/listKeys", (string subscription, string group, string account) =>
    Account(subscription, group, account) is not JsonNode a ? NotFound($"The Resource 'Microsoft.Storage/storageAccounts/{account}' was not found.") :
    Results.Json(new JsonObject { ["keys"] = new JsonArray(a["keys"].AsArray().Select((k, i) => (JsonNode)new JsonObject { ["keyName"] = $"key{i + 1}", ["value"] = (string)k, ["permissions"] = "FULL" }).ToArray()) }));
// Client request counts of a Front Door profile's custom domains per day (granularity P1D), within [dateTimeBegin, dateTimeEnd)
// and the protocols asked for, from the profile's requests in the data file.
app.MapGet("/subscriptions/{subscription}/resourceGroups/{group}/providers/Microsoft.Cdn/profiles/{profile}/getLogAnalyticsMetrics",
    (HttpContext context, string subscription, string group, string profile) =>
{
    var frontDoor = Profile(subscription, group, profile);
    if (frontDoor == null) return NotFound($"The Resource 'Microsoft.Cdn/profiles/{profile}' under resource group '{group}' was not found.");
    var query = context.Request.Query;
    var begin = DateTimeOffset.Parse(query["dateTimeBegin"]);
    var end = DateTimeOffset.Parse(query["dateTimeEnd"]);
    var protocols = query["protocols"].ToArray();
    var requests = frontDoor["requests"].AsArray()
        .Select(r => (Domain: (string)r["customDomain"], Day: DateTimeOffset.Parse((string)r["dateTime"]), Protocol: (string)r["protocol"] ?? "https", Count: (double)r["count"]))
        .Where(r => r.Day >= begin && r.Day < end && (protocols.Length == 0 || protocols.Contains(r.Protocol)));
    // Requests are always summed per UTC day, whatever granularity the query names; that value and
    // the metric name are only echoed back, so a finer granularity such as PT1H still gets daily
    // points.
    var series = requests.GroupBy(r => r.Domain).Select(d => (JsonNode)new JsonObject
    {
        ["metric"] = (string)query["metrics"],
        ["unit"] = "count",
        ["groups"] = new JsonArray(new JsonObject { ["name"] = "customDomain", ["value"] = d.Key }),
        ["data"] = new JsonArray(d.GroupBy(r => r.Day.UtcDateTime.Date).OrderBy(g => g.Key).Select(g => (JsonNode)new JsonObject { ["dateTime"] = g.Key, ["value"] = g.Sum(r => r.Count) }).ToArray())
    });
    return Results.Json(new JsonObject { ["dateTimeBegin"] = begin, ["dateTimeEnd"] = end, ["granularity"] = (string)query["granularity"], ["series"] = new JsonArray(series.ToArray()) });
});

// Resource Manager for site provisioning: the resource group and DNS zones of the data file with the record sets PUT into
// them; Front Door profiles (the data file's frontDoor) with their custom domains, endpoint routes and security policies;
// web app host name bindings; template deployments (the storage accounts they declare join the resource group), a
// storage account's lifecycle policy; Log Analytics workspaces and App Insights components. What a PUT or PATCH writes is
// kept in the data (in memory), so later GETs and listings read it back. Property names are matched in any case, as ARM does.
var anyCase = new JsonNodeOptions { PropertyNameCaseInsensitive = true };
async Task<JsonNode> Body(HttpContext context) => JsonNode.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync(), anyCase) ?? new JsonObject();
JsonNode Child(JsonNode parent, string list, string name) => parent?[list]?.AsArray().FirstOrDefault(c => string.Equals((string)c["name"], name, StringComparison.OrdinalIgnoreCase));
JsonNode AddChild(JsonNode parent, string list, string name)
{
    if (Child(parent, list, name) is JsonNode found) return found;
    if (parent[list] == null) parent[list] = new JsonArray();
    var child = new JsonObject { ["name"] = name };
    parent[list].AsArray().Add(child);
    return child;
}
JsonNode Profile(string subscription, string group, string profile) => data["frontDoor"]?.AsArray().FirstOrDefault(p =>
    (string)p["subscriptionId"] == subscription && string.Equals((string)p["resourceGroup"], group, StringComparison.OrdinalIgnoreCase) && string.Equals((string)p["name"], profile, StringComparison.OrdinalIgnoreCase));
IResult Resource(HttpContext context, string type, JsonNode properties, int status = 200, JsonObject extra = null)
{
    var resource = new JsonObject { ["id"] = context.Request.Path.Value, ["name"] = context.Request.Path.Value.Split('/')[^1], ["type"] = type };
    foreach (var (key, value) in extra ?? []) resource[key] = value?.DeepClone();
    resource["properties"] = properties.DeepClone();
    return Results.Json(resource, statusCode: status);
}
IResult GroupNotFound(string group) => Results.Json(new { error = new { code = "ResourceGroupNotFound", message = $"Resource group '{group}' could not be found." } }, statusCode: 404);
IResult ResourceNotFound(string type, string name) => Results.Json(new { error = new { code = "ResourceNotFound", message = $"The Resource '{type}/{name}' was not found." } }, statusCode: 404);
string NewKey() => Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(64));

app.MapGet("/subscriptions/{subscription}/resourceGroups/{group}", (HttpContext context, string subscription, string group) =>
    Group(subscription, group) is not JsonNode g ? GroupNotFound(group) : Resource(context, "Microsoft.Resources/resourceGroups", new JsonObject(), extra: new() { ["location"] = (string)g["location"] }));
app.MapGet("/subscriptions/{subscription}/resourceGroups/{group}/providers/Microsoft.Network/dnsZones/{zone}", (HttpContext context, string subscription, string group, string zone) =>
{
    // numberOfRecordSets counts only the record sets PUT here; in Azure DNS every zone also holds
    // its SOA and NS record sets, which count too.
    lock (data)
        return Child(Group(subscription, group), "dnsZones", zone) is not JsonNode z ? ResourceNotFound("Microsoft.Network/dnszones", zone) :
            Resource(context, "Microsoft.Network/dnszones", new JsonObject { ["numberOfRecordSets"] = z["recordSets"]?.AsArray().Count ?? 0 }, extra: new() { ["location"] = "global" });
});
app.MapPut("/subscriptions/{subscription}/resourceGroups/{group}/providers/Microsoft.Network/dnsZones/{zone}/{type}/{name}", async (HttpContext context, string subscription, string group, string zone, string type, string name) =>
{
    var properties = (await Body(context))["properties"]?.DeepClone() ?? new JsonObject();
    lock (data)
    {
        if (Child(Group(subscription, group), "dnsZones", zone) is not JsonNode z) return ResourceNotFound("Microsoft.Network/dnszones", zone);
        var record = AddChild(z, "recordSets", $"{type.ToUpperInvariant()}/{name}");
        record["properties"] = properties;
        properties["fqdn"] = $"{name}.{z["name"]}.";
        // The status is 200 whether the record set is new or replaced, where Azure DNS answers 201
        // for a new one.
        return Resource(context, $"Microsoft.Network/dnszones/{type.ToUpperInvariant()}", properties);
    }
});

// A custom domain is validated by the TXT record "_dnsauth.<sub domain>" holding its validation token, in the DNS zone of its host name.
string ValidationState(JsonNode domain)
{
    var host = (string)domain["hostName"];
    var zones = subscriptions.SelectMany(s => s["resourceGroups"]?.AsArray() ?? []).SelectMany(g => g["dnsZones"]?.AsArray() ?? []);
    var records = zones.Where(z => host.EndsWith("." + z["name"], StringComparison.OrdinalIgnoreCase))
        .Select(z => Child(z, "recordSets", $"TXT/_dnsauth.{host[..^(((string)z["name"]).Length + 1)]}")).Where(r => r != null);
    return records.Any(r => r["properties"]["TXTRecords"]?.AsArray().Any(t => t["value"]?.AsArray().Any(v => (string)v == (string)domain["validationToken"]) == true) == true) ? "Approved" : "Pending";
}
JsonNode DomainProperties(JsonNode domain) => new JsonObject
{
    ["hostName"] = (string)domain["hostName"], ["tlsSettings"] = domain["tlsSettings"]?.DeepClone(), ["azureDnsZone"] = domain["azureDnsZone"]?.DeepClone(),
    ["domainValidationState"] = ValidationState(domain), ["validationProperties"] = new JsonObject { ["validationToken"] = (string)domain["validationToken"] }
};
const string Cdn = "/subscriptions/{subscription}/resourceGroups/{group}/providers/Microsoft.Cdn/profiles/{profile}";
app.MapPut(Cdn + "/customDomains/{name}", async (HttpContext context, string subscription, string group, string profile, string name) =>
{
    var properties = (await Body(context))["properties"];
    lock (data)
    {
        if (Profile(subscription, group, profile) is not JsonNode p) return ResourceNotFound("Microsoft.Cdn/profiles", profile);
        var domain = AddChild(p, "customDomains", name);
        domain["hostName"] = (string)properties?["hostName"];
        domain["tlsSettings"] = properties?["tlsSettings"]?.DeepClone();
        domain["azureDnsZone"] = properties?["azureDnsZone"]?.DeepClone();
        domain["validationToken"] ??= Guid.NewGuid().ToString("N");
        return Resource(context, "Microsoft.Cdn/profiles/customdomains", DomainProperties(domain));
    }
});
app.MapGet(Cdn + "/customDomains/{name}", (HttpContext context, string subscription, string group, string profile, string name) =>
{
    lock (data)
        return Child(Profile(subscription, group, profile), "customDomains", name) is not JsonNode domain ? ResourceNotFound("Microsoft.Cdn/profiles/customdomains", name) :
            Resource(context, "Microsoft.Cdn/profiles/customdomains", DomainProperties(domain));
});
JsonNode Route(string subscription, string group, string profile, string endpoint, string route) => Child(Child(Profile(subscription, group, profile), "endpoints", endpoint), "routes", route);
// A route or security policy is read (GET) or changed (PATCH: the properties given replace the stored ones).
app.MapMethods(Cdn + "/afdEndpoints/{endpoint}/routes/{route}", ["GET", "PATCH"], async (HttpContext context, string subscription, string group, string profile, string endpoint, string route) =>
{
    var properties = HttpMethods.IsPatch(context.Request.Method) ? (await Body(context))["properties"] : null;
    lock (data)
    {
        if (Route(subscription, group, profile, endpoint, route) is not JsonNode r) return ResourceNotFound("Microsoft.Cdn/profiles/afdendpoints/routes", route);
        // Of a PATCH only customDomains is kept and returned; any other route property it sends is
        // dropped, where Resource Manager keeps it.
        if (properties?["customDomains"] is JsonNode domains) r["customDomains"] = domains.DeepClone();
        return Resource(context, "Microsoft.Cdn/profiles/afdendpoints/routes", new JsonObject { ["customDomains"] = r["customDomains"]?.DeepClone() ?? new JsonArray() });
    }
});
app.MapMethods(Cdn + "/securityPolicies/{policy}", ["GET", "PATCH"], async (HttpContext context, string subscription, string group, string profile, string policy) =>
{
    var properties = HttpMethods.IsPatch(context.Request.Method) ? (await Body(context))["properties"] : null;
    lock (data)
    {
        if (Child(Profile(subscription, group, profile), "securityPolicies", policy) is not JsonNode s) return ResourceNotFound("Microsoft.Cdn/profiles/securitypolicies", policy);
        if (properties?["parameters"] is JsonNode parameters) s["parameters"] = parameters.DeepClone();
        return Resource(context, "Microsoft.Cdn/profiles/securitypolicies", new JsonObject { ["parameters"] = s["parameters"].DeepClone() });
    }
});
// A purge is accepted for an endpoint of the profile, for paths given; the content it clears is not held here.
app.MapPost(Cdn + "/afdEndpoints/{endpoint}/purge", async (HttpContext context, string subscription, string group, string profile, string endpoint) =>
{
    var paths = (await Body(context))["contentPaths"]?.AsArray();
    lock (data)
        return Child(Profile(subscription, group, profile), "endpoints", endpoint) == null ? ResourceNotFound("Microsoft.Cdn/profiles/afdendpoints", endpoint) :
            paths == null || paths.Count == 0 ? Results.Json(new { error = new { code = "BadRequest", message = "contentPaths is required." } }, statusCode: 400) : Results.StatusCode(202);
});

const string Providers = "/subscriptions/{subscription}/resourceGroups/{group}/providers";
app.MapPut(Providers + "/Microsoft.Web/sites/{site}/hostNameBindings/{host}", async (HttpContext context, string subscription, string group, string site, string host) =>
{
    var properties = (await Body(context))["properties"]?.DeepClone() ?? new JsonObject();
    lock (data)
    {
        if (Group(subscription, group) is not JsonNode g) return GroupNotFound(group);
        if (Child(g, "webApps", site) is not JsonNode webApp) return ResourceNotFound("Microsoft.Web/sites", site);
        properties["siteName"] = site;
        AddChild(webApp, "hostNameBindings", host)["properties"] = properties;
        return Resource(context, "Microsoft.Web/sites/hostNameBindings", properties);
    }
});
// A deployment's template resources of type Microsoft.Storage/storageAccounts become storage accounts of the group (with new keys).
app.MapPut(Providers + "/Microsoft.Resources/deployments/{name}", async (HttpContext context, string subscription, string group, string name) =>
{
    var properties = (await Body(context))["properties"];
    lock (data)
    {
        if (Group(subscription, group) is not JsonNode g) return GroupNotFound(group);
        var outputs = new JsonArray();
        // Template expressions such as parameters or variables are not evaluated, so names and
        // locations are taken as written, and resources of every other type are ignored, where
        // Resource Manager deploys them all.
        foreach (var resource in properties?["template"]?["resources"]?.AsArray().Where(r => (string)r["type"] == "Microsoft.Storage/storageAccounts") ?? [])
        {
            var account = AddChild(g, "storageAccounts", (string)resource["name"]);
            account["keys"] ??= new JsonArray(NewKey(), NewKey());
            account["location"] = (string)resource["location"];
            outputs.Add(new JsonObject { ["id"] = $"/subscriptions/{subscription}/resourceGroups/{g["name"]}/providers/Microsoft.Storage/storageAccounts/{resource["name"]}" });
        }
        // The status is always 201, where Resource Manager gives 200 when a deployment of that
        // name already exists.
        return Resource(context, "Microsoft.Resources/deployments", new JsonObject { ["mode"] = (string)properties?["mode"], ["outputResources"] = outputs }, 201);
    }
});
app.MapPut(Providers + "/Microsoft.Storage/storageAccounts/{account}/managementPolicies/{policy}", async (HttpContext context, string subscription, string group, string account, string policy) =>
{
    var properties = (await Body(context))["properties"]?.DeepClone() ?? new JsonObject();
    lock (data)
    {
        if (Account(subscription, group, account) is not JsonNode a) return ResourceNotFound("Microsoft.Storage/storageAccounts", account);
        properties["lastModifiedTime"] = DateTimeOffset.UtcNow;
        a["managementPolicy"] = properties;
        return Resource(context, "Microsoft.Storage/storageAccounts/managementPolicies", properties);
    }
});
app.MapPut(Providers + "/Microsoft.OperationalInsights/workspaces/{workspace}", async (HttpContext context, string subscription, string group, string workspace) =>
{
    var body = await Body(context);
    lock (data)
    {
        if (Group(subscription, group) is not JsonNode g) return GroupNotFound(group);
        var w = AddChild(g, "workspaces", workspace);
        w["customerId"] ??= Guid.NewGuid().ToString();
        w["location"] = (string)body["location"];
        return Resource(context, "Microsoft.OperationalInsights/workspaces", new JsonObject { ["customerId"] = (string)w["customerId"], ["retentionInDays"] = body["properties"]?["retentionInDays"]?.DeepClone() },
            extra: new() { ["location"] = (string)w["location"] });
    }
});
// A component names its workspace (WorkspaceResourceId), which must be one of the group's; its AppId and InstrumentationKey are made once.
app.MapPut(Providers + "/Microsoft.Insights/components/{component}", async (HttpContext context, string subscription, string group, string component) =>
{
    var body = await Body(context);
    var workspace = ((string)body["properties"]?["WorkspaceResourceId"])?.Split('/');
    lock (data)
    {
        if (Group(subscription, group) is not JsonNode g) return GroupNotFound(group);
        if (workspace == null || workspace.Length < 9 || Child(Group(workspace[2], workspace[4]), "workspaces", workspace[^1]) == null)
            return Results.Json(new { error = new { code = "BadRequest", message = $"Workspace '{body["properties"]?["WorkspaceResourceId"]}' was not found." } }, statusCode: 400);
        var c = AddChild(g, "components", component);
        c["AppId"] ??= Guid.NewGuid().ToString();
        c["InstrumentationKey"] ??= Guid.NewGuid().ToString();
        var properties = body["properties"].DeepClone();
        properties["AppId"] = (string)c["AppId"];
        properties["InstrumentationKey"] = (string)c["InstrumentationKey"];
        // This connection string holds only the instrumentation key; the one Application Insights
        // gives also names its ingestion and live endpoints and its application id.
        properties["ConnectionString"] = $"InstrumentationKey={c["InstrumentationKey"]}";
        c["properties"] = properties.DeepClone();
        return Resource(context, "microsoft.insights/components", properties, extra: new() { ["kind"] = (string)body["kind"], ["location"] = (string)body["location"] });
    }
});

// Key Vault secrets: the latest value, or the version named (its index in the secret's list of values).
app.MapGet("/secrets/{name}/{version?}", (HttpContext context, string name, string version) =>
{
    var values = data["secrets"]?[name] is JsonNode secret ? (secret is JsonArray list ? list.Select(v => (string)v).ToList() : [(string)secret]) : [];
    var index = string.IsNullOrEmpty(version) ? values.Count - 1 : int.TryParse(version, out var v) ? v : -1;
    if (index < 0 || index >= values.Count)
        return Results.Json(new { error = new { code = "SecretNotFound", message = $"A secret with (name/id) {name}/{version} was not found in this key vault." } }, statusCode: 404);
    return Results.Json(new { value = values[index], id = $"https://{context.Request.Host}/secrets/{name}/{index}", attributes = new { enabled = true } });
});

app.Run();

string Id(JsonNode item) => (string)item["id"];

List<string> MemberIds(string groupId) => members[groupId]?.AsArray().Select(m => (string)m).ToList() ?? [];

JsonNode Typed(JsonNode item, string type)
{
    var copy = item.DeepClone();
    copy["@odata.type"] = $"#microsoft.graph.{type}";
    return copy;
}

List<JsonNode> Parents(string id, HashSet<string> seen) =>
    groups.Where(g => MemberIds(Id(g)).Contains(id) && seen.Add(Id(g))).SelectMany(g => new[] { g }.Concat(Parents(Id(g), seen))).ToList();
List<JsonNode> Children(string id, HashSet<string> seen) =>
    groups.Where(g => MemberIds(id).Contains(Id(g)) && seen.Add(Id(g))).SelectMany(g => new[] { g }.Concat(Children(Id(g), seen))).ToList();

// An application as Graph lists it: each password credential shows its hint (the secret's first three characters), not the secret.
JsonNode WithoutSecrets(JsonNode application)
{
    var copy = application.DeepClone();
    foreach (var credential in copy["passwordCredentials"]?.AsArray() ?? [])
    {
        credential["hint"] = ((string)credential["secretText"])?[..Math.Min(3, ((string)credential["secretText"]).Length)];
        credential.AsObject().Remove("secretText");
    }
    return copy;
}

IResult NotFound(string message) => Results.Json(new { error = new { code = "Request_ResourceNotFound", message } }, statusCode: 404);

IResult Values(IEnumerable<JsonNode> items) => Results.Json(new JsonObject { ["value"] = new JsonArray(items.ToArray()) });

IResult One(HttpContext context, List<JsonNode> items, string id)
{
    var item = items.FirstOrDefault(i => Id(i) == id || (string)i["userPrincipalName"] == id);
    return item != null ? Results.Json(Select(context, item)) : NotFound($"Resource '{id}' does not exist or one of its queried reference-property objects are not present.");
}

// $select keeps the properties named (id always).
JsonNode Select(HttpContext context, JsonNode item)
{
    var select = context.Request.Query["$select"].ToString();
    if (string.IsNullOrEmpty(select)) return item.DeepClone();
    var names = select.Split(',').Append("id").Append("@odata.type").ToHashSet(StringComparer.OrdinalIgnoreCase);
    return new JsonObject(item.AsObject().Where(p => names.Contains(p.Key)).Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone())));
}

// A delta round: with $deltatoken=latest (or any later token) nothing has changed since; else every item.
List<JsonNode> Delta(HttpContext context, List<JsonNode> items) =>
    string.IsNullOrEmpty(context.Request.Query["$deltatoken"].ToString() + context.Request.Query["$deltaToken"]) ? items : [];

// Graph's paging: $filter (a property "eq" a value, or a collection "/any(c:c eq ...)"), then $top items (100 by default)
// from the offset in $skiptoken, with @odata.nextLink while items remain; a delta round ends with @odata.deltaLink.
IResult Page(HttpContext context, List<JsonNode> items)
{
    var query = context.Request.Query;
    // A $filter this pattern does not match is ignored and every item is returned, where Graph
    // answers a filter it does not support with 400.
    var filter = System.Text.RegularExpressions.Regex.Match(query["$filter"].ToString(), @"^(\w+)(/any\(\w+:\w+)? eq '((?:[^']|'')*)'\)?$");
    if (filter.Success)
    {
        var value = filter.Groups[3].Value.Replace("''", "'");
        items = items.Where(i => filter.Groups[2].Success
            ? i[filter.Groups[1].Value] is JsonArray list && list.Any(v => string.Equals((string)v, value, StringComparison.OrdinalIgnoreCase))
            : string.Equals(i[filter.Groups[1].Value]?.ToString(), value, StringComparison.OrdinalIgnoreCase)).ToList();
    }
    var top = int.TryParse(query["$top"], out var t) && t > 0 ? t : 100;
    // The $skiptoken is the plain offset of the next item, where Graph's skip tokens are opaque
    // strings.
    var skip = int.TryParse(query["$skiptoken"], out var s) ? s : 0;
    var page = items.Skip(skip).Take(top).Select(i => Select(context, i)).ToArray();
    var result = new JsonObject { ["value"] = new JsonArray(page) };
    var url = $"https://{context.Request.Host}{context.Request.Path}";
    var rest = string.Join("&", query.Where(q => q.Key != "$skiptoken").Select(q => $"{q.Key}={Uri.EscapeDataString(q.Value)}"));
    if (skip + page.Length < items.Count)
        result["@odata.nextLink"] = $"{url}?{rest}{(rest.Length > 0 ? "&" : "")}$skiptoken={skip + page.Length}";
    else if (context.Request.Path.Value.EndsWith("/delta"))
        result["@odata.deltaLink"] = $"{url}?$deltatoken={items.Count}";
    return Results.Json(result);
}
