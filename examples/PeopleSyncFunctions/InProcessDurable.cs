/*
 * Runs durable orchestrations in-process. ScheduleNewOrchestrationInstanceAsync invokes the
 * orchestrator function through FunctionsHost.InvokeAsync with an InProcessOrchestrationContext,
 * and that context's CallActivityAsync invokes each activity function through the same host.
 * Inputs and results pass through JSON round trips, so each side gets its own copy. The schedule
 * call returns only after the orchestration has ended and been recorded in Instances as Completed
 * or Failed, so the Get and Wait methods find the finished record at once. The other control
 * operations throw NotSupportedException.
 */
using Microsoft.DurableTask;
using Microsoft.DurableTask.Client;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace PeopleSyncFunctions;

/// <summary>
/// The durable task backend the host would run, in process: an orchestration runs at once to its
/// end, each activity called as the app's activity function with its input and output passed
/// through JSON; the instances are kept for the purge.
/// </summary>
public class InProcessDurableClient(FunctionsHost host) : DurableTaskClient("inprocess")
{
    public List<OrchestrationMetadata> Instances { get; } = [];

    public override async Task<string> ScheduleNewOrchestrationInstanceAsync(TaskName orchestratorName, object input = null, StartOrchestrationOptions options = null, CancellationToken cancellation = default)
    {
        // The caller's instance id is used when given; otherwise a new one is made in "N" format
        // (32 hex digits, no dashes). Duplicate ids are not checked: scheduling one id twice adds
        // two records, and GetInstancesAsync returns the first.
        var instanceId = options?.InstanceId ?? Guid.NewGuid().ToString("N");
        // Stays Completed unless the orchestrator throws; the exception is swallowed, so the
        // caller always gets the instance id and reads the outcome from the record.
        var status = OrchestrationRuntimeStatus.Completed;
        try
        {
            // The input is serialized once here and read back by GetInput<T> as whatever type the
            // orchestrator asks for; a null input becomes the JSON "null". The orchestrator gets a
            // null trigger input, and the context binds to its TaskOrchestrationContext parameter.
            await host.InvokeAsync(orchestratorName.Name, null, orchestration: new InProcessOrchestrationContext(host, orchestratorName, instanceId, JsonConvert.SerializeObject(input)));
        }
        catch (Exception ex)
        {
            // The reflective call in InvokeAsync wraps an exception thrown synchronously in a
            // TargetInvocationException, so the inner exception carries the orchestrator's own
            // message.
            Console.WriteLine($"[durable] {orchestratorName.Name} {instanceId}: failed - {(ex.InnerException ?? ex).Message}");
            status = OrchestrationRuntimeStatus.Failed;
        }
        // The record is added after the run ends, so CreatedAt is the end time, and the purge's
        // CreatedFrom and CreatedTo bounds are compared against it.
        Instances.Add(new OrchestrationMetadata(orchestratorName.Name, instanceId) { RuntimeStatus = status, CreatedAt = DateTimeOffset.UtcNow, LastUpdatedAt = DateTimeOffset.UtcNow });
        return instanceId;
    }

    public override Task<PurgeResult> PurgeAllInstancesAsync(PurgeInstancesFilter filter, PurgeInstanceOptions options = null, CancellationToken cancellation = default)
    {
        // A null bound or a null status list matches everything; for example, Statuses =
        // [Completed] with no dates removes every Completed record, keeps the Failed ones, and
        // reports the count removed.
        var purged = Instances.RemoveAll(i => (filter.CreatedFrom == null || i.CreatedAt >= filter.CreatedFrom) && (filter.CreatedTo == null || i.CreatedAt <= filter.CreatedTo)
            && (filter.Statuses == null || filter.Statuses.Contains(i.RuntimeStatus)));
        return Task.FromResult(new PurgeResult(purged));
    }

    public override Task<PurgeResult> PurgeAllInstancesAsync(PurgeInstancesFilter filter, CancellationToken cancellation = default) => PurgeAllInstancesAsync(filter, null, cancellation);

    /// <summary>
    /// An unknown id gives null. The Wait methods below return this lookup at once, because the run
    /// has already finished inside the schedule call.
    /// </summary>
    public override Task<OrchestrationMetadata> GetInstancesAsync(string instanceId, bool getInputsAndOutputs = false, CancellationToken cancellation = default) => Task.FromResult(Instances.FirstOrDefault(i => i.InstanceId == instanceId));
    public override AsyncPageable<OrchestrationMetadata> GetAllInstancesAsync(OrchestrationQuery filter = null) => throw new NotSupportedException();
    public override Task RaiseEventAsync(string instanceId, string eventName, object eventPayload = null, CancellationToken cancellation = default) => throw new NotSupportedException();
    public override Task<OrchestrationMetadata> WaitForInstanceStartAsync(string instanceId, bool getInputsAndOutputs = false, CancellationToken cancellation = default) => GetInstancesAsync(instanceId, getInputsAndOutputs, cancellation);
    public override Task<OrchestrationMetadata> WaitForInstanceCompletionAsync(string instanceId, bool getInputsAndOutputs = false, CancellationToken cancellation = default) => GetInstancesAsync(instanceId, getInputsAndOutputs, cancellation);
    public override Task SuspendInstanceAsync(string instanceId, string reason = null, CancellationToken cancellation = default) => throw new NotSupportedException();
    public override Task ResumeInstanceAsync(string instanceId, string reason = null, CancellationToken cancellation = default) => throw new NotSupportedException();
    public override Task<PurgeResult> PurgeInstanceAsync(string instanceId, PurgeInstanceOptions options = null, CancellationToken cancellation = default) => throw new NotSupportedException();
    public override ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>
/// One orchestration's context: its input, and its activities called in turn.
/// </summary>
public class InProcessOrchestrationContext(FunctionsHost host, TaskName name, string instanceId, string input) : TaskOrchestrationContext
{
    public override TaskName Name => name;
    public override string InstanceId => instanceId;
    public override ParentOrchestrationInstance Parent => null;
    /// <summary>
    /// Wall-clock time, read afresh on each call; this is fine because nothing is ever replayed.
    /// </summary>
    public override DateTime CurrentUtcDateTime => DateTime.UtcNow;
    public override bool IsReplaying => false;
    /// <summary>
    /// IsReplaying is always false, so replay-safe loggers made from this factory write every line
    /// through the host's console logger.
    /// </summary>
    protected override ILoggerFactory LoggerFactory => (ILoggerFactory)host.Host.Services.GetService(typeof(ILoggerFactory));

    public override T GetInput<T>() => JsonConvert.DeserializeObject<T>(input);

    /// <summary>
    /// Options such as retry policies are not applied here: an activity that throws fails straight
    /// into the orchestrator.
    /// </summary>
    public override async Task<TResult> CallActivityAsync<TResult>(TaskName activity, object activityInput = null, TaskOptions options = null)
    {
        // The activity's first parameter type decides what its input becomes. For example, an
        // anonymous object is serialized and then deserialized into the record type the activity
        // takes. The activity name must be a key of host.Functions and the method must have at
        // least one parameter.
        var parameter = host.Functions[activity.Name].GetParameters()[0].ParameterType;
        var result = await host.InvokeAsync(activity.Name, JsonConvert.DeserializeObject(JsonConvert.SerializeObject(activityInput), parameter));
        // Activities run with dequeue count 1 and no orchestration context; the result is
        // serialized and read back as TResult, so the orchestrator never shares an object with the
        // activity.
        return JsonConvert.DeserializeObject<TResult>(JsonConvert.SerializeObject(result));
    }

    public override Task<TResult> CallSubOrchestratorAsync<TResult>(TaskName orchestratorName, object input = null, TaskOptions options = null) => throw new NotSupportedException();
    /// <summary>
    /// Waits in real time until fireAt, or completes at once if it has already passed; for example,
    /// a timer five minutes ahead holds the whole schedule call for five minutes.
    /// </summary>
    public override Task CreateTimer(DateTime fireAt, CancellationToken cancellationToken) => Task.Delay(fireAt - DateTime.UtcNow > TimeSpan.Zero ? fireAt - DateTime.UtcNow : TimeSpan.Zero, cancellationToken);
    public override Task<T> WaitForExternalEvent<T>(string eventName, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public override void SendEvent(string instanceId, string eventName, object payload) => throw new NotSupportedException();
    /// <summary>
    /// The custom status is discarded; no record keeps it.
    /// </summary>
    public override void SetCustomStatus(object customStatus) { }
    public override void ContinueAsNew(object newInput = null, bool preserveUnprocessedEvents = true) => throw new NotSupportedException();
    public override Guid NewGuid() => Guid.NewGuid();
}
