using System.Net;
using System.Net.Sockets;

namespace ValriNor.Tests;

/// <summary>Starts the tests' HTTP listeners on a free port of 127.0.0.1.</summary>
static class Loopback
{
    /// <summary>Starts the listener and returns its address, ending in "/".</summary>
    public static string Listen(HttpListener listener)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var url = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(url);
        listener.Start();
        return url;
    }
}
