using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace Zenlatro.Tests;

/// <summary>Starts a stand-in of stubs/ in this process on a free loopback port, and waits until it answers.</summary>
public static class StandIn
{
    public static string Start(string assembly, string scheme, params string[] arguments)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var endpoint = $"{scheme}://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var main = Assembly.Load(assembly).EntryPoint;
        _ = Task.Run(() => main.Invoke(null, [new[] { "--urls", endpoint }.Concat(arguments).ToArray()]));
        for (var i = 0; i < 100; i++)
        {
            try { new HttpClient().GetAsync(endpoint).Wait(); break; } catch { Thread.Sleep(100); }
        }
        return endpoint;
    }
}
