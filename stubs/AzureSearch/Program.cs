// Stand-in for an Azure AI Search service on loopback https (127.0.0.1:5444): index, data-source and indexer
// definitions as the callers send them, indexer runs that read their Azure table (Azurite) into the index, documents
// as uploaded, and search with the OData filter, Lucene query, select, order, paging and facets that the callers send,
// evaluated on the stored documents (Query.cs). It keeps everything in memory. Both path forms are served: the REST
// one (/indexes/x/docs/search) and the SDK's (/indexes('x')/docs/search.post.search).
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Azure.Data.Tables;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Zenlatro.Stubs.AzureSearch;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("https://127.0.0.1:5444");
var certificate = builder.Configuration["certificate"] ?? "/tmp/zenlatro-servers/tls/server.pfx";
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h =>
    h.ServerCertificate = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(certificate, builder.Configuration["certificate-password"] ?? "zenlatro")));
// --api-key: the admin key callers must send; without it any non-empty key is taken.
var apiKey = builder.Configuration["api-key"];
var app = builder.Build();

var indexes = new Dictionary<string, SearchIndex>();
var dataSources = new Dictionary<string, JsonObject>();
var indexers = new Dictionary<string, Indexer>();
var gate = new object();

app.Run(async context =>
{
    var key = context.Request.Headers["api-key"].ToString();
    if (key == "" || (apiKey != null && key != apiKey))
    {
        await Reply(context, 403, Error("Access denied: a valid api-key is required."));
        return;
    }
    // /indexes('x')/search.status -> indexes/x/status
    var path = Regex.Replace(Uri.UnescapeDataString(context.Request.Path.Value ?? ""), @"\('([^']*)'\)", "/$1");
    var parts = path.Trim('/').Split('/').Select(p => p.StartsWith("search.") ? p[(p.LastIndexOf('.') + 1)..] : p).ToArray();
    var method = context.Request.Method;
    JsonObject body = null;
    if (context.Request.ContentLength > 0 || context.Request.Headers.TransferEncoding.Count > 0)
        body = JsonNode.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync()) as JsonObject;
    int status; JsonNode answer;
    lock (gate)
        (status, answer) = Handle(method, parts, body, context);
    await Reply(context, status, answer);
});

app.Run();

(int, JsonNode) Handle(string method, string[] parts, JsonObject body, HttpContext context)
{
    var kind = parts[0];
    var name = parts.Length > 1 ? parts[1] : body?["name"]?.GetValue<string>();
    switch (kind)
    {
        case "indexes" when parts.Length >= 3 && parts[2] == "docs":
            if (!indexes.TryGetValue(name, out var index)) return (404, Error($"The index '{name}' was not found."));
            if (parts.Length == 3 || parts[3] == "search")
                return Search.Run(index, body ?? QueryBody(context.Request.Query), $"https://{context.Request.Host}/indexes('{name}')/docs/search.post.search");
            if (parts[3] == "index") return IndexDocuments(index, body?["value"]?.AsArray() ?? []);
            if (parts[3] == "$count") return (200, JsonValue.Create(index.Documents.Count));
            return index.Documents.TryGetValue(parts[3], out var found) ? (200, found.DeepClone()) : (404, null);
        case "indexes":
            return Definitions(method, name, body, parts.Length > 1, indexes.ToDictionary(i => i.Key, i => i.Value.Definition),
                d => indexes[d["name"]!.GetValue<string>()] = new SearchIndex(d, indexes.GetValueOrDefault(d["name"]!.GetValue<string>())?.Documents),
                n => indexes.Remove(n));
        case "datasources":
            return Definitions(method, name, body, parts.Length > 1, dataSources, d => dataSources[d["name"]!.GetValue<string>()] = d, n => dataSources.Remove(n));
        case "indexers" when parts.Length >= 3:
            if (!indexers.TryGetValue(name, out var indexer)) return (404, Error($"Indexer '{name}' was not found."));
            switch (parts[2])
            {
                case "status": return (200, indexer.Status());
                // Every run reads the whole table, so a reset has no tracking state to clear.
                case "reset": return (204, null);
                // The run happens synchronously, before the 202 reply, so the table is already in
                // the index when the caller hears back. The service accepts the request and runs
                // the indexer in the background.
                case "run": RunIndexer(indexer); return (202, null);
            }
            break;
        case "indexers":
            var created = method != "GET" && method != "DELETE" && !indexers.ContainsKey(name ?? "");
            var result = Definitions(method, name, body, parts.Length > 1, indexers.ToDictionary(i => i.Key, i => i.Value.Definition),
                d => indexers[d["name"]!.GetValue<string>()] = new Indexer(d, indexers.GetValueOrDefault(d["name"]!.GetValue<string>())), n => indexers.Remove(n));
            // A new indexer runs at once, as the service runs it when it is created.
            if (created && result.Item1 < 300) RunIndexer(indexers[name]);
            return result;
        case "servicestats":
            return (200, new JsonObject { ["counters"] = new JsonObject { ["indexesCount"] = new JsonObject { ["usage"] = indexes.Count } } });
    }
    return (404, Error($"Not served: {method} /{string.Join('/', parts)}"));
}

// Create (POST), create-or-update (PUT), read, list and delete of one kind of definition.
(int, JsonNode) Definitions(string method, string name, JsonObject body, bool named, Dictionary<string, JsonObject> store, Action<JsonObject> save, Action<string> delete)
{
    switch (method)
    {
        case "GET" when named:
            return store.TryGetValue(name, out var one) ? (200, one.DeepClone()) : (404, Error($"No resource '{name}' was found."));
        case "GET":
            return (200, new JsonObject { ["value"] = new JsonArray(store.Values.Select(v => v.DeepClone()).ToArray()) });
        case "DELETE":
            if (!store.ContainsKey(name)) return (404, Error($"No resource '{name}' was found."));
            delete(name);
            return (204, null);
        case "POST" or "PUT":
            if (string.IsNullOrEmpty(name)) return (400, Error("The request has no name."));
            if (method == "POST" && store.ContainsKey(name)) return (409, Error($"Cannot create '{name}' because it already exists."));
            var existed = store.ContainsKey(name);
            // The body is stored as sent. This stub checks no field types, key field or other part
            // of a definition, where the service rejects an invalid one with 400. It also ignores
            // If-Match and If-None-Match, which the service checks against the etag.
            var definition = (JsonObject)body.DeepClone();
            definition["name"] = name;
            definition["@odata.etag"] = $"\"0x{DateTime.UtcNow.Ticks:X}\"";
            save(definition);
            return (existed ? 200 : 201, definition.DeepClone());
    }
    return (405, Error($"{method} is not served here."));
}

// The actions of a docs/index batch on the stored documents: upload, merge, mergeOrUpload, delete.
(int, JsonNode) IndexDocuments(SearchIndex index, JsonArray batch)
{
    var results = new JsonArray();
    foreach (var item in batch.Select(b => b.AsObject()))
    {
        var action = item["@search.action"]?.GetValue<string>() ?? "upload";
        var document = new JsonObject(item.Where(p => p.Key != "@search.action").Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone())));
        var unknown = document.Select(p => p.Key).FirstOrDefault(f => index.Field(f) == null);
        if (unknown != null) return (400, Error($"The request is invalid. The property '{unknown}' does not exist on type 'search.documentFields'."));
        var key = document[index.KeyField]?.ToString();
        if (string.IsNullOrEmpty(key)) return (400, Error($"The document has no value for the key field '{index.KeyField}'."));
        var exists = index.Documents.TryGetValue(key, out var stored);
        var status = 200;
        switch (action)
        {
            case "delete": index.Documents.Remove(key); break;
            case "merge" when !exists: status = 404; break;
            case "merge" or "mergeOrUpload" when exists:
                foreach (var p in document) stored[p.Key] = p.Value?.DeepClone();
                break;
            default: index.Documents[key] = document; status = exists ? 200 : 201; break;
        }
        results.Add(new JsonObject { ["key"] = key, ["status"] = status < 300, ["errorMessage"] = status == 404 ? "Document not found." : null, ["statusCode"] = status });
    }
    return (results.Any(r => !(bool)r["status"]!) ? 207 : 200, new JsonObject { ["value"] = results });
}

// One run: every row of the data source's table becomes a document (columns named as index fields, values in the
// field's type); rows whose soft-delete column holds the marker are removed instead. The run's outcome is its status.
void RunIndexer(Indexer indexer)
{
    var started = DateTimeOffset.UtcNow;
    int processed = 0, failed = 0;
    string error = null;
    try
    {
        var source = dataSources.GetValueOrDefault(indexer.Definition["dataSourceName"]!.GetValue<string>())
                     ?? throw new InvalidOperationException("The data source of the indexer does not exist.");
        var index = indexes.GetValueOrDefault(indexer.Definition["targetIndexName"]!.GetValue<string>())
                    ?? throw new InvalidOperationException("The target index of the indexer does not exist.");
        if (source["type"]?.GetValue<string>() != "azuretable")
            throw new NotSupportedException($"Data sources of type '{source["type"]}' are not read by this stand-in.");
        var table = new TableServiceClient(source["credentials"]!["connectionString"]!.GetValue<string>())
            .GetTableClient(source["container"]!["name"]!.GetValue<string>());
        var softDelete = source["dataDeletionDetectionPolicy"];
        foreach (var row in table.Query<TableEntity>(source["container"]?["query"]?.GetValue<string>()))
        {
            processed++;
            var document = new JsonObject();
            foreach (var column in row)
            {
                // Columns go to the index field of the same name, ignoring case. This stub reads
                // no fieldMappings from the indexer definition, which the service applies.
                var field = index.Field(column.Key);
                if (field != null) document[field["name"]!.GetValue<string>()] = Search.ToFieldValue(column.Value, field["type"]!.GetValue<string>());
            }
            var key = document[index.KeyField]?.ToString();
            // A row that yields no key only raises itemsFailed; the errors array stays empty here.
            // The service lists each failed item there.
            if (string.IsNullOrEmpty(key)) { failed++; continue; }
            if (softDelete != null && row.TryGetValue(softDelete["softDeleteColumnName"]!.GetValue<string>(), out var marker)
                && marker?.ToString() == softDelete["softDeleteMarkerValue"]?.GetValue<string>())
                index.Documents.Remove(key);
            else
                index.Documents[key] = document;
        }
    }
    catch (Exception e)
    {
        error = e.Message;
    }
    indexer.Record(new JsonObject
    {
        ["status"] = error == null ? "success" : "transientFailure",
        ["errorMessage"] = error,
        ["startTime"] = started.ToString("o"),
        ["endTime"] = DateTimeOffset.UtcNow.ToString("o"),
        ["errors"] = new JsonArray(),
        ["warnings"] = new JsonArray(),
        ["itemsProcessed"] = processed,
        ["itemsFailed"] = failed,
        ["initialTrackingState"] = null,
        ["finalTrackingState"] = null,
    });
}

JsonObject QueryBody(IQueryCollection query) =>
    new(query.Where(q => q.Key != "api-version").Select(q => KeyValuePair.Create(q.Key.TrimStart('$'), (JsonNode)JsonValue.Create(q.Value.ToString()))));

static JsonObject Error(string message) => new() { ["error"] = new JsonObject { ["code"] = "", ["message"] = message } };

static async Task Reply(HttpContext context, int status, JsonNode answer)
{
    context.Response.StatusCode = status;
    if (answer == null) return;
    context.Response.ContentType = "application/json; odata.metadata=minimal";
    await context.Response.WriteAsync(answer.ToJsonString());
}

namespace Zenlatro.Stubs.AzureSearch
{
    /// <summary>An index: its definition as sent and its documents by key.</summary>
    public class SearchIndex(JsonObject definition, Dictionary<string, JsonObject> documents)
    {
        public JsonObject Definition { get; } = definition;
        public Dictionary<string, JsonObject> Documents { get; } = documents ?? new();
        public IEnumerable<JsonObject> Fields => Definition["fields"]?.AsArray().Select(f => f.AsObject()) ?? [];
        public string KeyField => Fields.FirstOrDefault(f => f["key"]?.GetValue<bool>() == true)?["name"]?.GetValue<string>();
        public JsonObject Field(string name) => Fields.FirstOrDefault(f => string.Equals(f["name"]?.GetValue<string>(), name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>An indexer: its definition and its run history, newest first.</summary>
    public class Indexer(JsonObject definition, Indexer previous)
    {
        readonly List<JsonObject> history = previous?.history ?? new();
        public JsonObject Definition { get; } = definition;

        public void Record(JsonObject run) => history.Insert(0, run);

        public JsonObject Status() => new()
        {
            ["name"] = Definition["name"]?.GetValue<string>(),
            ["status"] = "running",
            ["lastResult"] = history.FirstOrDefault()?.DeepClone(),
            ["executionHistory"] = new JsonArray(history.Select(h => h.DeepClone()).ToArray()),
            ["limits"] = new JsonObject { ["maxRunTime"] = "PT2H", ["maxDocumentExtractionSize"] = 16777216, ["maxDocumentContentCharactersToExtract"] = 32768 },
        };
    }
}
