using System.Net.Http;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Interfaces;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation;

/// <summary>
/// A tenant's filter served over HTTP (a container app at the configured URL): each record is
/// posted with the tenant and its kind; the answer is the record to keep, an empty answer drops it.
/// </summary>
public class ContainerCustomFilter : ICustomFilter
{
    private static readonly HttpClient Client = new();
    private readonly string _containerUrl;
    private readonly TenantInfo _tenantInfo;
    private readonly ILogger _log;

    public ContainerCustomFilter(string containerUrl, TenantInfo tenantInfo, ILogger log)
    {
        _containerUrl = new Uri(containerUrl).ToString();
        _tenantInfo = tenantInfo;
        _log = log;
    }

    public dynamic UserFilter(dynamic item) => Filter("user", item);

    public dynamic GroupFilter(dynamic item) => Filter("group", item);

    private object Filter(string kind, object item)
    {
        var body = JsonConvert.SerializeObject(new { _tenantInfo.TenantId, _tenantInfo.ZenlatroUrl, Type = kind, Item = item });
        using var request = new HttpRequestMessage(HttpMethod.Post, _containerUrl) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        using var response = Client.Send(request);
        response.EnsureSuccessStatusCode();
        var answer = new StreamReader(response.Content.ReadAsStream()).ReadToEnd();
        _log.LogInformation($"ContainerCustomFilter : {kind} filtered by {_containerUrl} - kept = {!string.IsNullOrWhiteSpace(answer) && answer.Trim() != "null"}");
        return string.IsNullOrWhiteSpace(answer) ? null : JsonConvert.DeserializeObject(answer, item.GetType());
    }
}
