// Part of the stand-ins in stubs/CadAxis and stubs/LibraryApi (the platform's servers can't be had here):
// the HTTP loop they share, an HttpListener on 127.0.0.1 / localhost answering JSON or raw bytes.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cpq.Stubs;

public abstract class StubHttpServer : IDisposable
{
    private static readonly JsonSerializerOptions JsonOut = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    protected readonly object Gate = new();
    private HttpListener? _listener;
    private Thread? _thread;

    public int Port { get; private set; }
    public Action<string>? Log { get; set; }

    /// <summary>Answers one request (called under one lock): a status and a JSON node or raw bytes.</summary>
    protected abstract (int, object) Handle(HttpListenerRequest req);

    protected abstract JsonObject Error(string message);

    /// <summary>Listens on 127.0.0.1 and localhost at <paramref name="port"/> (0 = a free port).</summary>
    public void Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        Port = port;
        _listener = new HttpListener();
        _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        _listener.Prefixes.Add("http://localhost:" + port + "/");
        _listener.Start();
        _thread = new Thread(Serve) { IsBackground = true, Name = GetType().Name };
        _thread.Start();
    }

    public void Dispose()
    {
        try { _listener?.Stop(); _listener?.Close(); } catch { }
        _thread?.Join(2000);
    }

    private void Serve()
    {
        while (_listener is { IsListening: true })
        {
            HttpListenerContext ctx;
            try { ctx = _listener.GetContext(); } catch { break; }
            int status;
            object body;
            try
            {
                lock (Gate)
                    (status, body) = Handle(ctx.Request);
            }
            catch (Exception ex)
            {
                (status, body) = (500, Error(ex.Message));
            }

            Log?.Invoke($"{ctx.Request.HttpMethod} {ctx.Request.Url?.PathAndQuery} -> {status}");
            try
            {
                var bytes = body as byte[] ?? Encoding.UTF8.GetBytes(((JsonNode)body).ToJsonString(JsonOut));
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = body is byte[] ? "application/octet-stream" : "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch
            {
                // client went away
            }
        }
    }
}
