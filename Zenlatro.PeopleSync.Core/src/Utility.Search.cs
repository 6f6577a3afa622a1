using System.Net;
using System.Text;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.AzureSearch;
using Zenlatro.PeopleSync.Core.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zenlatro.PeopleSync.Core;

public static partial class Utility
{
    private const string SearchApiVersion = "api-version=2020-06-30";
    private static readonly HttpClient SearchClient = new HttpClient();

    /// <summary>
    /// The search service of the storage settings: AzureSearchServiceName is the service's name,
    /// or its full address when it starts with "http". Null when no service is configured.
    /// </summary>
    private static string GetSearchEndpoint(SyncRequest request)
    {
        var name = request.StorageConfiguration.AzureSearchServiceName;
        if (string.IsNullOrEmpty(name))
            return null;
        return name.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? name.TrimEnd('/') : $"https://{name}.search.windows.net";
    }

    private static async Task<JObject> SendSearchRequest(SyncRequest request, HttpMethod method, string path, object body = null)
    {
        var message = new HttpRequestMessage(method, $"{GetSearchEndpoint(request)}/{path}{(path.Contains('?') ? "&" : "?")}{SearchApiVersion}");
        message.Headers.Add("api-key", request.StorageConfiguration.AzureSearchServiceApiKey);
        if (body != null)
            message.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

        using var response = await SearchClient.SendAsync(message);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync();
        return string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
    }

    /// <summary>
    /// Resets the indexer of the index (named as the index) and runs it, so it reads every row
    /// again. Nothing happens without a search service.
    /// </summary>
    public static async Task ResetIndexer(SyncRequest request, string indexName)
    {
        if (GetSearchEndpoint(request) == null)
            return;
        await SendSearchRequest(request, HttpMethod.Post, $"indexers/{indexName}/reset");
        await SendSearchRequest(request, HttpMethod.Post, $"indexers/{indexName}/run");
    }

    /// <summary>
    /// End time of the indexer's last run; DateTime.MinValue when it has not run or there is no
    /// search service.
    /// </summary>
    public static async Task<DateTime> IndexerLastRunTime(SyncRequest request, string indexName)
    {
        if (GetSearchEndpoint(request) == null)
            return DateTime.MinValue;
        var status = await SendSearchRequest(request, HttpMethod.Get, $"indexers/{indexName}/status");
        var endTime = status?["lastResult"]?["endTime"];
        return endTime == null || endTime.Type == JTokenType.Null ? DateTime.MinValue : endTime.ToObject<DateTime>();
    }

    /// <summary>
    /// The index definition; null when the index does not exist.
    /// </summary>
    public static async Task<dynamic> GetSearchIndexDetails(SyncRequest request, string indexName)
    {
        return await SendSearchRequest(request, HttpMethod.Get, $"indexes/{indexName}");
    }

    /// <summary>
    /// The users of the partition that match the persona's criteria, read page by page from the
    /// users index, as the persona's membership rows of the site: the object id becomes the user
    /// id, the row key is site, persona (lower case, no spaces) and user joined by hyphens, and
    /// each row is in the partition and marked live. The user's own keys are dropped, so the row
    /// gets keys of its own.
    /// </summary>
    public static async Task<List<Dictionary<string, object>>> GetSearchResultsAsync(string personaName, GenericPropertyQueryCriteria criteria, SyncRequest request, string siteId, string partitionKey)
    {
        var fields = request.StorageConfiguration.Fields;
        var persona = GetPersonaName(personaName);
        var result = new List<Dictionary<string, object>>();
        var query = new AzureSearchQueryFilterRequestBuilder(criteria).Build(out _);
        var filter = $"{request.StorageConfiguration.Fields.PartitionKey} eq '{partitionKey.Replace("'", "''")}'"
                     + (string.IsNullOrWhiteSpace(query.QueryText) ? string.Empty : $" and ({query.QueryText})");
        const int pageSize = 1000;
        int skip = 0;
        List<Dictionary<string, object>> page;
        do
        {
            var response = await SendSearchRequest(request, HttpMethod.Post, $"indexes/{request.StorageConfiguration.SearchIndex.Users}/docs/search",
                                                   new { search = "*", filter, top = pageSize, skip });
            page = response?["value"]?.ToObject<List<Dictionary<string, object>>>() ?? new List<Dictionary<string, object>>();
            foreach (var document in page)
            {
                document[fields.UserId] = document[fields.ObjectId];
                document.Remove(fields.ObjectId);
                document.Remove(fields.AkKey);
                document[fields.PartitionKey] = partitionKey;
                document["TenantId"] = partitionKey;
                document[fields.RowKey] = $"{siteId}-{persona.ToLower().Replace(" ", "")}-{document[fields.UserId]}";
                document[fields.SiteId] = siteId;
                document[fields.PersonaName] = persona;
                document[fields.SoftDeleted] = "false";
                document[fields.IsDeleted] = "false";
            }
            result.AddRange(page);
            skip += pageSize;
        }
        while (page.Count == pageSize);
        return result;
    }

    /// <summary>
    /// Deletes from the index the tenant's documents whose property value is not one of uniqueIds.
    /// </summary>
    public static async Task RemoveStaleData(string tenantId, SyncRequest request, List<string> uniqueIds, string property, string indexName)
    {
        if (GetSearchEndpoint(request) == null)
            return;
        var key = request.StorageConfiguration.Fields.AkKey;
        var response = await SendSearchRequest(request, HttpMethod.Post, $"indexes/{indexName}/docs/search",
                                               new { search = "*", filter = $"{request.StorageConfiguration.Fields.PartitionKey} eq '{tenantId.Replace("'", "''")}'", select = $"{key},{property}", top = 100000 });
        var stale = (response?["value"] as JArray ?? new JArray())
                        .Where(d => !uniqueIds.Contains(d[property]?.ToString()))
                        .Select(d => new Dictionary<string, object> { { "@search.action", "delete" }, { key, d[key]?.ToString() } })
                        .ToList();
        if (stale.Count > 0)
            await SendSearchRequest(request, HttpMethod.Post, $"indexes/{indexName}/docs/index", new { value = stale });
    }

    /// <summary>
    /// Asks each Zenlatro site of the tenant to drop its cached entries for the given users.
    /// </summary>
    public static Task ClearCache(SyncRequest request, List<string> keys)
    {
        return PostToZenlatro(request, "clearcache", new { Keys = keys });
    }

    /// <summary>
    /// Asks each Zenlatro site of the tenant to drop its cached members of the given personas.
    /// </summary>
    public static Task ClearPersonaCache(SyncRequest request, List<string> personaNames)
    {
        return PostToZenlatro(request, "clearpersonacache", new { Personas = personaNames });
    }

    /// <summary>
    /// Posts to the v2 external API of each AppManagerUrl of the tenant, signed like EmailManager's
    /// calls with the hashed daily code.
    /// </summary>
    private static async Task PostToZenlatro(SyncRequest request, string action, object body)
    {
        foreach (var urls in request.TenantConfiguration?.ZenlatroUrls ?? new List<Dictionary<string, string>>())
        {
            if (!urls.TryGetValue("AppManagerUrl", out string appManagerUrl) || string.IsNullOrEmpty(appManagerUrl))
                continue;

            var url = $"{appManagerUrl}/api/v2/external/{action}";
            var message = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            };
            message.Headers.Add("x-zenlatro-authcode", HashPasscode($"{new Uri(url).Host}:{request.TenantConfiguration.TenantId}:{DateTimeOffset.Now.ToString("MM-dd-yyyy")}"));
            using var response = await SearchClient.SendAsync(message);
            ConsoleLogger.ShowInfo($"{action} for {request.TenantConfiguration.TenantId}: {(int)response.StatusCode}");
        }
    }
}
