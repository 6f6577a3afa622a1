/*
 * Runs the people-sync functions host against its seeded storage and checks what each function
 * leaves behind: queue messages, table entities, mails and durable orchestration instances.
 * HostFixture is built once for the collection. It sets the environment variables before it
 * creates the host and seeds the environment, and MailSink gathers outgoing mail. Each test first
 * empties the queues it reads, because every test shares them, and then calls RunAsync and expects
 * 0. Tests that read mail pick their message by its subject through MailSink.NextAsync.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using Azure.Storage.Queues;
using Microsoft.DurableTask.Client;
using Newtonsoft.Json;
using PeopleSyncFunctions;
using Xunit;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Common.Enums.PeopleSync;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Enums;
using Zenlatro.Portal.Common.Utilities;

namespace Zenlatro.PeopleSync.Functions.Tests;

/// <summary>
/// One host for the run: the processors read their settings once per process. A tenant written
/// just now would wait DeltaSyncSleepTime minutes, so the tests run with 0.
/// </summary>
public class HostFixture
{
    public FunctionsHost Host { get; }
    /// <summary>
    /// This initialiser runs before the constructor body, so the receiver is listening and Port is
    /// known when EmailSettings is written.
    /// </summary>
    public MailSink Mail { get; } = new();

    public HostFixture()
    {
        Environment.SetEnvironmentVariable("DeltaSyncSleepTime", "0");
        // The app's mail goes to this run's own receiver (the settings are read once per process).
        Environment.SetEnvironmentVariable("EmailSettings", JsonConvert.SerializeObject(new { SmtpHost = "127.0.0.1", SmtpPort = Mail.Port.ToString(), NotifyFrom = "peoplesync@example.com" }));
        Host = new FunctionsHost();
        Seed.Environment();
    }
}

/// <summary>
/// A loopback SMTP receiver: each mail's text (quoted-printable soft line breaks joined) is handed on.
/// </summary>
public class MailSink
{
    /// <summary>
    /// Port 0 lets the OS choose a free loopback port, and Port reads it back.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// TryWrite on an unbounded channel always accepts, so mails wait here until NextAsync reads
    /// them.
    /// </summary>
    private readonly Channel<string> _mails = Channel.CreateUnbounded<string>();
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public MailSink()
    {
        _listener.Start();
        // The accept loop runs for the rest of the process, and each client is served on its own
        // task, so several connections can be open at once.
        _ = Task.Run(async () => { while (true) { var client = await _listener.AcceptTcpClientAsync(); _ = Task.Run(() => ServeAsync(client)); } });
    }

    /// <summary>The next mail holding the given text; earlier ones are passed over.</summary>
    public async Task<string> NextAsync(string text)
    {
        // If no matching mail arrives within 30 seconds, ReadAsync throws
        // OperationCanceledException, which fails the test instead of letting it hang.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        while (true)
        {
            // Mails that don't match are consumed here, so a later NextAsync call cannot see them.
            var mail = await _mails.Reader.ReadAsync(timeout.Token);
            if (mail.Contains(text)) return mail;
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var reader = new StreamReader(client.GetStream());
        var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
        await writer.WriteLineAsync("220 sink");
        StringBuilder data = null;
        for (var line = await reader.ReadLineAsync(); line != null; line = await reader.ReadLineAsync())
        {
            // A line ending in '=' is a quoted-printable soft break: the '=' is dropped and the
            // next line is joined on. For example, "abc=" then "def" become "abcdef\n". A lone "."
            // ends the mail, and its text is handed to the channel.
            if (data != null && line != ".") data.Append(line.EndsWith('=') ? line[..^1] : line + "\n");
            else if (data != null) { _mails.Writer.TryWrite(data.ToString()); data = null; await writer.WriteLineAsync("250 queued"); }
            else if (line.StartsWith("DATA")) { data = new(); await writer.WriteLineAsync("354 go on"); }
            else await writer.WriteLineAsync(line.StartsWith("QUIT") ? "221 bye" : "250 ok");
        }
    }
}

/// <summary>
/// Every class marked Collection("functions") shares one HostFixture instance, and xUnit does not
/// run tests of the same collection in parallel.
/// </summary>
[CollectionDefinition("functions")]
public class FunctionsCollection : ICollectionFixture<HostFixture> { }

[Collection("functions")]
public class FunctionsTests(HostFixture fixture)
{
    private readonly FunctionsHost _host = fixture.Host;
    /// <summary>
    /// The tenants table that the host reads. Tests insert their own tenant and persona rows here.
    /// </summary>
    private readonly TableManager _tenants = new(Environment.GetEnvironmentVariable("ZenlatroConnection"), "tenants");

    private async Task<QueueClient> EmptyQueueOf(string function)
    {
        var queue = _host.QueueOf(function);
        await queue.ClearMessagesAsync();
        return queue;
    }

    [Fact]
    public async Task Delta_timer_queues_a_group_sync_of_the_tenant()
    {
        // The queue is cleared first so that the peek below sees only the message this run queued.
        var queue = await EmptyQueueOf("PeopleSyncQueueTrigger");
        Assert.Equal(0, await _host.RunAsync("PeopleSyncDeltaTrigger"));
        // Peek reads the first message without removing it.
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
        // A count of zero means the step was consumed without queuing a further one.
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

    [Fact]
    public async Task Monitor_mails_the_tenants_whose_users_have_not_synced_for_hours()
    {
        Assert.Equal(0, await _host.RunAsync("PeopleSyncMonitorTrigger"));
        // The subject names environment dev, and the body has to list the seeded tenant.
        var mail = await fixture.Mail.NextAsync("Subject: Alert - PeopleSync Monitoring mail for environment dev");
        Assert.Contains(Seed.TenantId, mail);
    }

    [Fact]
    public async Task Client_expiry_report_mails_the_secrets_expiring_within_30_days()
    {
        var tenant = new TenantConfig { TenantId = "expiring-tenant", ApplicationId = "expiring-app", ApplicationSecret = "secret-value-1234", ApplicationSecretExpiry = DateTime.UtcNow.AddDays(9.5), ZenlatroUrls = [new ZenlatroUrl { AppManagerUrl = "www.expiring.example" }] };
        tenant.AssignRowKey();
        _tenants.InsertOrReplaceEntity(tenant);
        Assert.Equal(0, await _host.RunAsync("ClientExpiryTrigger"));
        var mail = await fixture.Mail.NextAsync("Subject: Client Expiry Report - dev");
        Assert.Contains("<td>expiring-tenant</td><td>expiring-app</td><td>secr*********1234</td>", mail);
        Assert.Contains("Expiring in 9 day(s).</td><td>expiring.example</td>", mail);
        // The seeded tenant must not appear in this report.
        Assert.DoesNotContain(Seed.TenantId, mail);
    }

    [Fact]
    public async Task Force_full_sync_asks_a_reset_of_the_tenants_set_for_a_daily_full_sync()
    {
        var tenant = new TenantConfig { TenantId = "daily-full-sync-tenant", ForceDailyFullSync = true };
        tenant.AssignRowKey();
        _tenants.InsertOrReplaceEntity(tenant);
        Assert.Equal(0, await _host.RunAsync("ForceFullSyncTrigger"));
        // The seeded tenant shares the partition, and its row key is Seed.TenantId.
        Assert.True(_tenants.RetrieveEntity<TenantConfig>(tenant.PartitionKey, tenant.RowKey).IsResetTenantRequire);
        Assert.False(_tenants.RetrieveEntity<TenantConfig>(tenant.PartitionKey, Seed.TenantId).IsResetTenantRequire);
    }

    [Fact]
    public async Task Persona_job_from_the_poison_queue_goes_from_detach_to_attach_to_remove_and_marks_the_persona_done()
    {
        var tenant = new TenantConfig { TenantId = "persona-tenant" };
        tenant.AssignRowKey();
        _tenants.InsertOrReplaceEntity(tenant);
        var queue = await EmptyQueueOf("PersonaTaskQueueTrigger");
        var poison = await EmptyQueueOf("PersonaTaskPoisonQueueTrigger");
        // Nothing new, removed or to reprocess: each stage hands on to the next without touching the people data.
        var persona = new PersonaSettings { TenantId = tenant.TenantId, SiteId = "site1", PersonaName = "Sales", QueueType = QueueType.DetachPersonaForAllUsers, InitialSync = false };
        persona.AssignPartitionKey();
        persona.AssignRowKey();
        _tenants.InsertOrReplaceEntity(persona);
        // The job starts from the poison queue, which sends it back to the task queue with a minute's delay.
        await poison.SendMessageAsync(JsonConvert.SerializeObject(persona));
        Assert.Equal(0, await _host.RunAsync("PersonaTaskPoisonQueueTrigger"));
        // Waiting 61 seconds takes the run past the minute's delay, so the returned message is
        // visible to the task trigger.
        await Task.Delay(TimeSpan.FromSeconds(61));
        // Each run handles the current stage and queues the next: detach leads to attach, and
        // attach leads to remove. Peek leaves that message in place for the following run.
        foreach (var stage in new[] { QueueType.AttachPersonaForAllUsers, QueueType.RemovePersonaMarkedAsDeleted })
        {
            Assert.Equal(0, await _host.RunAsync("PersonaTaskQueueTrigger"));
            var next = JsonConvert.DeserializeObject<PersonaSettings>((await queue.PeekMessageAsync()).Value.Body.ToString());
            Assert.Equal((stage, "Sales", "site1"), (next.QueueType, next.PersonaName, next.SiteId));
        }
        // The remove stage is the last one: it marks the persona completed and queues nothing
        // after it.
        Assert.Equal(0, await _host.RunAsync("PersonaTaskQueueTrigger"));
        Assert.True(_tenants.RetrieveEntity<PersonaSettings>(persona.PartitionKey, persona.RowKey).IsPersonaProcessCompleted);
        Assert.Equal(0, (await queue.GetPropertiesAsync()).Value.ApproximateMessagesCount);
    }

    [Fact]
    public async Task Purge_removes_old_completed_runs_and_keeps_recent_failures()
    {
        _host.Durable.Instances.Clear();
        // Both runs are two days old, so only their status decides which one is purged.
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
        // Only the start of the orchestration is checked here, not what the soft delete does.
        await queue.SendMessageAsync(JsonConvert.SerializeObject(new DocumentQueueData { Operation = DocumentQueueType.MarkSoftDelete, TenantId = Seed.TenantId, Entity = new DocumentStatusEntity { Id = "t1", PartitionKey = "P-1" } }));
        Assert.Equal(0, await _host.RunAsync("DocumentVectorQueueTrigger"));
        Assert.Equal("DocumentVectorOrchestrator", Assert.Single(_host.Durable.Instances).Name);
    }

    [Fact]
    public async Task Persona_message_that_is_not_json_fails_and_leaves_the_task_slot_free()
    {
        // One job at a time (PersonaProcessCount 1): the second message would wait for the slot the first one took.
        for (var i = 0; i < 2; i++)
        {
            // WaitAsync raises TimeoutException after 30 seconds. A timeout on the second pass
            // would mean the first failure kept the only slot.
            var failure = await Assert.ThrowsAnyAsync<Exception>(() => _host.InvokeAsync("PersonaTaskQueueTrigger", "not json").WaitAsync(TimeSpan.FromSeconds(30)));
            Assert.IsNotType<TimeoutException>(failure);
        }
    }
}
