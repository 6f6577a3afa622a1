// Plays the Functions host's part for the PeopleSync app: its settings, its timer and queue triggers, its durable orchestration.
using System.Reflection;
using Azure.Storage.Queues;
using Microsoft.Azure.Functions.Worker;
using Microsoft.DurableTask;
using Microsoft.DurableTask.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace PeopleSyncFunctions;

/// <summary>
/// Builds the app's host as its Program.cs does and invokes its functions as the host would: a
/// timer with a TimerInfo, a queue trigger with each message of its queue (and its dequeue count),
/// an orchestration through an in-process durable client.
/// </summary>
public class FunctionsHost
{
    public IHost Host { get; }
    public InProcessDurableClient Durable { get; }
    public IReadOnlyDictionary<string, MethodInfo> Functions { get; }

    public FunctionsHost()
    {
        // The host hands the app its settings (local.settings.json's Values) as environment variables.
        var settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "local.settings.json")))["Values"]!;
        foreach (var setting in settings.Children<JProperty>())
        {
            Environment.SetEnvironmentVariable(setting.Name, Environment.GetEnvironmentVariable(setting.Name) ?? (string)setting.Value);
        }
        // As the app's Program.cs; the console logger stands for the host, which prints what the worker logs.
        Host = new HostBuilder().ConfigureFunctionsWorkerDefaults()
            .ConfigureLogging(logging => logging.AddSimpleConsole(o => o.SingleLine = true)).Build();
        Functions = typeof(Zenlatro.PeopleSync.AzureFunctions.PeopleSyncTimerTriggers).Assembly.GetTypes()
            .SelectMany(t => t.GetMethods())
            .Where(m => m.GetCustomAttribute<FunctionAttribute>() != null)
            .ToDictionary(m => m.GetCustomAttribute<FunctionAttribute>()!.Name);
        Durable = new InProcessDurableClient(this);
    }

    /// <summary>
    /// The queue a queue-triggered function reads, with its setting resolved.
    /// </summary>
    public QueueClient QueueOf(string function)
    {
        var trigger = Functions[function].GetParameters().Select(p => p.GetCustomAttribute<QueueTriggerAttribute>()).First(a => a != null)!;
        var name = Environment.GetEnvironmentVariable(trigger.QueueName.Trim('%'))!;
        // Messages are base64 on the queue, as the host's queue extension reads and writes them.
        var queue = new QueueClient(Environment.GetEnvironmentVariable(trigger.Connection!), name, new QueueClientOptions { MessageEncoding = QueueMessageEncoding.Base64 });
        queue.CreateIfNotExists();
        return queue;
    }

    public bool IsQueueTriggered(string function) => Functions[function].GetParameters().Any(p => p.GetCustomAttribute<QueueTriggerAttribute>() != null);

    /// <summary>
    /// A timer function runs once; a queue function runs once for each message now in its queue
    /// (deleted when it succeeds, left for a retry when it fails). Returns the count of failures.
    /// </summary>
    public async Task<int> RunAsync(string function)
    {
        if (!IsQueueTriggered(function))
        {
            return await TryInvokeAsync(function, null, 1) ? 0 : 1;
        }
        var queue = QueueOf(function);
        var failures = 0;
        foreach (var message in (await queue.ReceiveMessagesAsync(32)).Value)
        {
            if (await TryInvokeAsync(function, message.Body.ToString(), (int)message.DequeueCount))
            {
                await queue.DeleteMessageAsync(message.MessageId, message.PopReceipt);
            }
            else
            {
                failures++;
            }
        }
        return failures;
    }

    private async Task<bool> TryInvokeAsync(string function, object input, int dequeueCount)
    {
        try
        {
            await InvokeAsync(function, input, dequeueCount);
            Console.WriteLine($"[host] {function}: succeeded");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[host] {function}: failed - {(ex.InnerException ?? ex).GetType().Name}: {(ex.InnerException ?? ex).Message}");
            return false;
        }
    }

    /// <summary>
    /// Binds each parameter as the host does (trigger payload, context, durable client) and awaits
    /// the function's result.
    /// </summary>
    public async Task<object> InvokeAsync(string function, object input, int dequeueCount = 1, TaskOrchestrationContext orchestration = null)
    {
        var method = Functions[function];
        var context = new ExampleFunctionContext(Host.Services, function, dequeueCount);
        var arguments = method.GetParameters().Select(p =>
            p.ParameterType == typeof(FunctionContext) ? context
            : p.ParameterType == typeof(TimerInfo) ? new TimerInfo { ScheduleStatus = new ScheduleStatus { Last = DateTime.Now, Next = DateTime.Now.AddMinutes(5) } }
            : p.ParameterType == typeof(DurableTaskClient) ? Durable
            : p.ParameterType == typeof(TaskOrchestrationContext) ? orchestration
            : input).ToArray();
        var target = method.IsStatic ? null : ActivatorUtilities.CreateInstance(Host.Services, method.DeclaringType!);
        var result = method.Invoke(target, arguments);
        if (result is Task task)
        {
            await task;
            return task.GetType().IsGenericType ? task.GetType().GetProperty("Result")!.GetValue(task) : null;
        }
        return result;
    }
}
