using Microsoft.Extensions.Hosting;

// The isolated worker: the Functions host starts this process and hands it each trigger (timers,
// queues, the document vector orchestration); the functions take only the logger factory and the
// durable task client, which the worker defaults and the DurableTask extension register.
var host = new HostBuilder()
    .ConfigureFunctionsWorkerDefaults()
    .Build();

host.Run();
