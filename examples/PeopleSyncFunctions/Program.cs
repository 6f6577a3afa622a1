// Example: the PeopleSync Functions app (011 + 012) without the Functions host. Builds the app's host as its Program.cs does and
// invokes the functions named on the command line as the host would (a timer once; a queue trigger on each message of its queue);
// "all" runs every timer, then drains the queues the timers and the steps fill. Seeds one environment and tenant first (Seed.cs).
using Newtonsoft.Json;
using PeopleSyncFunctions;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Common.Enums.PeopleSync;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Utilities;

var host = new FunctionsHost();
Seed.Environment();
var names = args.Length == 0 || args[0] == "all"
    ? host.Functions.Keys.Where(f => !host.IsQueueTriggered(f) && host.Functions[f].GetParameters().Any(p => p.ParameterType == typeof(Microsoft.Azure.Functions.Worker.TimerInfo))).ToList()
    : args.ToList();
var failures = 0;
foreach (var name in names)
{
    // "Function:Step" first hands the queue function one message of that step for the seeded tenant, as the chain's step before it would.
    var (function, step) = name.Split(':') is [var f, var s] ? (f, s) : (name, null);
    if (step != null)
    {
        var tenant = new TableManager(Environment.GetEnvironmentVariable("ZenlatroConnection"), "tenants").RetrieveEntity<TenantConfig>(new TenantConfig().PartitionKey, Seed.TenantId);
        await host.QueueOf(function).SendMessageAsync(JsonConvert.SerializeObject(new PeopleSyncQueueData(tenant.PartitionKey, tenant.RowKey, tenant.TenantId, Enum.Parse<QueueType>(step), "", step, false, tenant.CurrentRequestId)));
    }
    failures += await host.RunAsync(function);
}
if (args.Length == 0 || args[0] == "all")
{
    for (var round = 0; round < 5; round++)
    {
        foreach (var queueFunction in host.Functions.Keys.Where(host.IsQueueTriggered))
        {
            failures += await host.RunAsync(queueFunction);
        }
    }
}
Console.WriteLine($"[host] done, {failures} failed invocation(s)");
