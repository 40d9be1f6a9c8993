/*
 * Hosts an HttpListener on a free loopback port, maps each request path to a file under Root, and
 * gives tests a temporary folder to install into. The constructor starts listening before it sets
 * EMO_SERVER_URL, then runs the serve loop in the background. Dispose closes the listener, which
 * ends that loop, and deletes the temporary folder.
 */
using System.Net;
using System.Net.Sockets;

namespace EmoDownloader.Tests;

/// <summary>
/// Serves the stand-in's stubs/server folder on 127.0.0.1 and points EMO_SERVER_URL at it.
/// </summary>
public sealed class StubServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public string Root { get; } = Path.Combine(AppContext.BaseDirectory, "server");

    public string TempDir { get; } = Directory.CreateTempSubdirectory().FullName;

    public StubServer()
    {
        string url = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(url);
        _listener.Start();
        Environment.SetEnvironmentVariable("EMO_SERVER_URL", url);
        _ = Task.Run(Serve);
    }

    /// <summary>
    /// A loopback port that nothing listens on.
    /// </summary>
    public static int FreePort()
    {
        // Port 0 lets the system pick an unused port, which is read back and then released.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, and returning ends the
            // loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // The path maps directly: /1.0.1/files.json is read from Root\1.0.1\files.json.
            string file = Path.Combine(Root, context.Request.Url!.AbsolutePath.TrimStart('/'));
            if (File.Exists(file))
                await context.Response.OutputStream.WriteAsync(File.ReadAllBytes(file));
            else
                context.Response.StatusCode = 404;
            // Close sends the response, including an empty-bodied 404.
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Close();
        Directory.Delete(TempDir, true);
    }
}
