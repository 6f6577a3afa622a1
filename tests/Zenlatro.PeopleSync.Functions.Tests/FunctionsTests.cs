using Azure.Storage.Queues;
using Microsoft.DurableTask.Client;
using Newtonsoft.Json;
using PeopleSyncFunctions;
using Xunit;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Common.Enums.PeopleSync;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Enums;

namespace Zenlatro.PeopleSync.Functions.Tests;

/// <summary>
/// One host for the run: the processors read their settings once per process. A tenant written
/// just now would wait DeltaSyncSleepTime minutes, so the tests run with 0.
/// </summary>
public class HostFixture
{
    public FunctionsHost Host { get; }

    public HostFixture()
    {
        Environment.SetEnvironmentVariable("DeltaSyncSleepTime", "0");
        Host = new FunctionsHost();
        Seed.Environment();
    }
}

[CollectionDefinition("functions")]
public class FunctionsCollection : ICollectionFixture<HostFixture> { }

[Collection("functions")]
public class FunctionsTests(HostFixture fixture)
{
    private readonly FunctionsHost _host = fixture.Host;

    private async Task<QueueClient> EmptyQueueOf(string function)
    {
        var queue = _host.QueueOf(function);
        await queue.ClearMessagesAsync();
        return queue;
    }

    [Fact]
    public async Task Delta_timer_queues_a_group_sync_of_the_tenant()
    {
        var queue = await EmptyQueueOf("PeopleSyncQueueTrigger");
        Assert.Equal(0, await _host.RunAsync("PeopleSyncDeltaTrigger"));
        var request = JsonConvert.DeserializeObject<PeopleSyncQueueData>((await queue.PeekMessageAsync()).Value.Body.ToString());
        Assert.Equal(Seed.TenantId, request.TenantId);
        Assert.Equal(QueueType.SyncGroup, request.QueueType);
    }

    [Fact]
    public async Task People_sync_step_of_a_superseded_request_is_dropped()
    {
        var queue = await EmptyQueueOf("PeopleSyncQueueTrigger");
        await queue.SendMessageAsync(JsonConvert.SerializeObject(new PeopleSyncQueueData("p", Seed.TenantId, Seed.TenantId, QueueType.SyncGroup, "", "old", false, "superseded")));
        Assert.Equal(0, await _host.RunAsync("PeopleSyncQueueTrigger"));
        Assert.Equal(0, (await queue.GetPropertiesAsync()).Value.ApproximateMessagesCount);
    }

    [Theory]
    [InlineData("PeopleSyncTaskPoisonQueueTrigger", "PeopleSyncTaskQueueTrigger")]
    [InlineData("PersonaTaskPoisonQueueTrigger", "PersonaTaskQueueTrigger")]
    public async Task Poison_message_goes_back_to_its_task_queue(string poisonFunction, string taskFunction)
    {
        var poison = await EmptyQueueOf(poisonFunction);
        var task = await EmptyQueueOf(taskFunction);
        await poison.SendMessageAsync(JsonConvert.SerializeObject(new QueueData("p", Seed.TenantId, Seed.TenantId, QueueType.GROUP_DELETE, "g1", "group", false)));
        Assert.Equal(0, await _host.RunAsync(poisonFunction));
        // Sent back with a minute's delay, so it is counted but not yet visible.
        Assert.Equal(1, (await task.GetPropertiesAsync()).Value.ApproximateMessagesCount);
    }

    [Theory]
    [InlineData("PeopleSyncMonitorTrigger")]
    [InlineData("ClientExpiryTrigger")]
    [InlineData("ForceFullSyncTrigger")]
    public async Task Timer_job_runs(string function)
    {
        Assert.Equal(0, await _host.RunAsync(function));
    }

    [Fact]
    public async Task Purge_removes_old_completed_runs_and_keeps_recent_failures()
    {
        _host.Durable.Instances.Clear();
        _host.Durable.Instances.Add(new OrchestrationMetadata("DocumentVectorOrchestrator", "done") { RuntimeStatus = OrchestrationRuntimeStatus.Completed, CreatedAt = DateTimeOffset.UtcNow.AddDays(-2) });
        _host.Durable.Instances.Add(new OrchestrationMetadata("DocumentVectorOrchestrator", "failed") { RuntimeStatus = OrchestrationRuntimeStatus.Failed, CreatedAt = DateTimeOffset.UtcNow.AddDays(-2) });
        Assert.Equal(0, await _host.RunAsync("PurgeDocumentVectorHistoryTrigger"));
        Assert.Equal("failed", Assert.Single(_host.Durable.Instances).InstanceId);
    }

    [Fact]
    public async Task Queued_document_starts_its_orchestration()
    {
        _host.Durable.Instances.Clear();
        var queue = await EmptyQueueOf("DocumentVectorQueueTrigger");
        await queue.SendMessageAsync(JsonConvert.SerializeObject(new DocumentQueueData { Operation = DocumentQueueType.MarkSoftDelete, TenantId = Seed.TenantId, Entity = new DocumentStatusEntity { Id = "t1", PartitionKey = "P-1" } }));
        Assert.Equal(0, await _host.RunAsync("DocumentVectorQueueTrigger"));
        Assert.Equal("DocumentVectorOrchestrator", Assert.Single(_host.Durable.Instances).Name);
    }
}
