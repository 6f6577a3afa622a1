// The host's part for the example and the tests: app settings from local.settings.json, a logger, HTTP requests as a trigger
// hands them over.
using System.Collections.Concurrent;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

public static class PortalHost
{
    /// <summary>Sets each value of local.settings.json as an environment variable, as the Functions host does; values already set win.</summary>
    public static void LoadSettings()
    {
        var values = (JObject)JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "local.settings.json")))["Values"];
        foreach (var (key, value) in values)
        {
            Environment.SetEnvironmentVariable(key, Environment.GetEnvironmentVariable(key) ?? value.ToString());
        }
    }

    public static HttpRequest Request(string body, params (string Name, string Value)[] headers)
    {
        var request = new DefaultHttpContext().Request;
        request.Method = "POST";
        request.Body = new MemoryStream(Encoding.UTF8.GetBytes(body));
        foreach (var (name, value) in headers)
        {
            request.Headers[name] = value;
        }
        return request;
    }
}

public class ConsoleLog(string name) : ILogger
{
    public ConcurrentQueue<string> Lines { get; } = new();

    public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
        var line = $"{logLevel}: {formatter(state, exception)}";
        Lines.Enqueue(line);
        Console.WriteLine($"  [{name}] {line.Split('\n')[0]}");
    }
}
