using Microsoft.Azure.Functions.Worker;

namespace PeopleSyncFunctions;

/// <summary>
/// The invocation context the host gives a function: its services (for its logger) and its trigger
/// metadata (a queue message's dequeue count).
/// </summary>
public class ExampleFunctionContext(IServiceProvider services, string function, int dequeueCount) : FunctionContext
{
    public override string InvocationId { get; } = Guid.NewGuid().ToString();
    public override string FunctionId { get; } = function;
    public override TraceContext TraceContext => null;
    public override BindingContext BindingContext { get; } = new ExampleBindingContext(dequeueCount);
    public override RetryContext RetryContext => null;
    public override IServiceProvider InstanceServices { get; set; } = services;
    public override FunctionDefinition FunctionDefinition => null;
    public override IDictionary<object, object> Items { get; set; } = new Dictionary<object, object>();
    public override IInvocationFeatures Features => null;

    private class ExampleBindingContext(int dequeueCount) : BindingContext
    {
        public override IReadOnlyDictionary<string, object> BindingData { get; } = new Dictionary<string, object> { ["DequeueCount"] = dequeueCount };
    }
}
