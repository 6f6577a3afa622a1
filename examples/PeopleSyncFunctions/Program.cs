// Example: the PeopleSync Functions app (011 + 012) without the Functions host. Builds the app's host as its Program.cs does and
// invokes the functions named on the command line as the host would (a timer once; a queue trigger on each message of its queue);
// "all" runs every timer, then drains the queues the timers and the steps fill. Seeds one environment and tenant first (Seed.cs).
using PeopleSyncFunctions;

var host = new FunctionsHost();
Seed.Environment();
var names = args.Length == 0 || args[0] == "all"
    ? host.Functions.Keys.Where(f => !host.IsQueueTriggered(f) && host.Functions[f].GetParameters().Any(p => p.ParameterType == typeof(Microsoft.Azure.Functions.Worker.TimerInfo))).ToList()
    : args.ToList();
var failures = 0;
foreach (var name in names)
{
    failures += await host.RunAsync(name);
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
