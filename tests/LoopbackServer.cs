using System.Net;
using System.Net.Sockets;

namespace Konigsturm.Launcher.Tests;

// Serves HTTP on 127.0.0.1 at a free port for the tests; every request goes to the test's
// handler, one at a time, and the response is closed after it.
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener listener = new();

    public string Url { get; }

    public LoopbackServer(Func<HttpListenerContext, Task> handle)
    {
        Url = $"http://127.0.0.1:{FreePort()}";
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; } // stopped by Dispose
                try { await handle(context); }
                catch (Exception) { context.Response.StatusCode = 500; }
                finally { context.Response.Close(); }
            }
        });
    }

    // A port nothing listens on right now, for this server or for a test of an unreachable one.
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static async Task WriteAsync(HttpListenerContext context, int status, byte[] body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentLength64 = body.Length;
        await context.Response.OutputStream.WriteAsync(body);
    }

    public void Dispose() => listener.Close();
}
