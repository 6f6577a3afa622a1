using Azure.Storage.Queues;
using Newtonsoft.Json;
using Xunit;
using Zenlatro.Portal.AzureFunctions.Core;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Enums;
using Zenlatro.Portal.Common.Utilities;

namespace Zenlatro.Portal.Functions.Tests;

/// <summary>Cases of issue 31's mends in the portal processors, against Azurite (.ci/servers start).</summary>
public class MendsPortalTests
{
    private static string Setting(string name) => Environment.GetEnvironmentVariable(name);

    /// <summary>A deployment that reported failure reaches the provision queue once and is not put back on it.</summary>
    [Fact]
    public async Task Byoc_request_whose_deployment_failed_is_not_queued_again()
    {
        var byoc = new ByocRequest { TenantId = "tenant-mends", SiteName = "byoc.mends.example", RequestType = ByocRequestType.Update, Status = ByocRequestStatus.Failed };
        byoc.AssignPartitionKey();
        byoc.AssignRowKey();
        new TableManager(Setting("AzureConnectionString"), "ByocRequests").InsertOrReplaceEntity(byoc);
        var queue = new QueueClient(Setting("AzureConnectionString"), "byocprovision" + Setting("Region"));
        queue.CreateIfNotExists();
        var queued = queue.GetProperties().Value.ApproximateMessagesCount;

        await ByocProcessor.Instance.Provision(JsonConvert.SerializeObject(byoc), new ConsoleLog("byocprovision"));

        Assert.Equal(queued, queue.GetProperties().Value.ApproximateMessagesCount);
    }
}
