using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace Zenlatro.Ai.Tests;

/// <summary>Runs the embeddings stand-in (stubs/AiServices) in this process on a free loopback port.</summary>
public class AiServicesFixture
{
    public string Endpoint { get; }

    public AiServicesFixture()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Endpoint = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var main = Assembly.Load("AiServices").EntryPoint;
        _ = Task.Run(() => main.Invoke(null, [new[] { "--urls", Endpoint }]));
        for (var i = 0; i < 100; i++)
        {
            try { new HttpClient().GetAsync(Endpoint).Wait(); return; } catch { Thread.Sleep(100); }
        }
    }
}
