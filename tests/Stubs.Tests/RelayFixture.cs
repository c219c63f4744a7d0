using System.Net;
using System.Net.Sockets;
using Scry.Stubs.RelayServer;

namespace Stubs.Tests;

/// <summary>The relay stand-in, started in this process on a free 127.0.0.1 port (its top-level Program through the
/// assembly entry point); the process ending stops it.</summary>
public sealed class RelayFixture
{
    public string BaseUrl { get; }

    public RelayFixture()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        var main = typeof(RelayState).Assembly.EntryPoint!;
        Exception? failed = null;
        new Thread(() => { try { main.Invoke(null, [new[] { "--urls", BaseUrl }]); } catch (Exception e) { failed = e; } }) { IsBackground = true }.Start();
        using var http = new HttpClient();
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            try { if (http.GetAsync(BaseUrl + "/health").Result.IsSuccessStatusCode) return; }
            catch (AggregateException) when (DateTime.UtcNow < deadline) { }
            if (failed is not null) throw new InvalidOperationException("relay stand-in did not start", failed);
            if (DateTime.UtcNow >= deadline) throw new TimeoutException("relay stand-in did not answer /health");
            Thread.Sleep(100);
        }
    }
}
