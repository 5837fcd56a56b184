/*
 * Serves files from one root directory over HTTP on a loopback port, so an embedded browser can
 * load a preview page and its model assets. The constructor picks a free port and registers the
 * listener prefix. Start begins listening and runs a background accept loop, which hands each
 * request to its own task. That task resolves the URL path under the root and writes the whole
 * file back in one response. Dispose cancels the token and stops the listener, which makes the
 * pending accept throw and ends the loop.
 */
using System.Net;
using System.Net.Sockets;

namespace Cpq.Viewer;

/// <summary>Loopback static file server для ES-model preview + payload assets.</summary>
internal sealed class LocalStaticServer : IDisposable
{
    private readonly string _root;
    private readonly HttpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;

    public int Port { get; }

    public LocalStaticServer(string root)
    {
        _root = root;
        // The port is chosen once, so the prefix and the URL that Start returns always match.
        Port = GetFreePort();
        _listener = new HttpListener();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
    }

    /// <summary>
    /// The returned base URL ends with a slash, and callers append relative file paths to it.
    /// </summary>
    public string Start()
    {
        _listener.Start();
        _loop = Task.Run(ListenLoop);
        return $"http://127.0.0.1:{Port}/";
    }

    private async Task ListenLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await _listener.GetContextAsync();
            }
            catch when (_cts.IsCancellationRequested)
            {
                break;
            }
            catch
            {
                continue;
            }

            // Not awaited, so a slow file read does not block accepting the next request.
            _ = Task.Run(() => Serve(ctx));
        }
    }

    private void Serve(HttpListenerContext ctx)
    {
        try
        {
            var path = Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath.TrimStart('/'));
            if (string.IsNullOrEmpty(path))
            {
                // An empty path, as in a request for the bare base URL, falls back to the default
                // preview page.
                path = "preview/index.html";
            }

            var full = Path.GetFullPath(Path.Combine(_root, path.Replace('/', Path.DirectorySeparatorChar)));
            // The resolved path must start with the root plus a separator, compared
            // case-insensitively, or the server answers 404. For example, with root C:\x a request
            // for ../y.txt resolves to C:\y.txt, which lacks the prefix C:\x\, so it gets 404.
            if (!full.StartsWith(Path.GetFullPath(_root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
                return;
            }

            var bytes = File.ReadAllBytes(full);
            ctx.Response.ContentType = Mime(full);
            ctx.Response.ContentLength64 = bytes.Length;
            // Allows any origin, so pages loaded from elsewhere can still fetch these assets.
            ctx.Response.AddHeader("Access-Control-Allow-Origin", "*");
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
        catch
        {
            try
            {
                // Any failure while serving drops the connection instead of sending a partial
                // response. Errors from Abort itself are swallowed.
                ctx.Response.Abort();
            }
            catch
            {
                /* ignore */
            }
        }
    }

    /// <summary>
    /// Picks a content type from the lower-cased extension. Unknown extensions are sent as generic
    /// binary.
    /// </summary>
    private static string Mime(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".json" => "application/json",
            ".glb" => "model/gltf-binary",
            ".gltf" => "model/gltf+json",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            _ => "application/octet-stream",
        };

    private static int GetFreePort()
    {
        // Binding to port 0 makes the operating system assign a free ephemeral port. That port is
        // read back and then released.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Cancellation must come before Stop so the accept exception that Stop causes is
        // recognised as shutdown rather than retried.
        _cts.Cancel();
        try
        {
            _listener.Stop();
        }
        catch
        {
            /* ignore */
        }

        _listener.Close();
        _cts.Dispose();
    }
}
