/*
 * Exercises the viewer's RPC hub and its local static file server. Call serializes the parameters,
 * invokes a hub method, and round-trips the reply through SerializeRpcResult to read its result
 * field. Get sends raw HTTP/1.0 over a socket, so paths reach the server undecoded. The tests open
 * a demo .cpq through the hub, fetch the served page and model, and check RPC errors and refusal
 * of paths that escape the server root.
 */
extern alias viewer;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Cpq.Core.Adapters;
using Cpq.Core.Models;
using Cpq.Core.Pipeline;
using viewer::Cpq.Viewer;
using Xunit;

namespace Cpq.Tests;

public class ViewerTests
{
    private static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cpq_viewer_" + Guid.NewGuid().ToString("N"))).FullName;

    private static JsonElement Call(ViewerAppRpcHub hub, string method, object? parms = null)
    {
        using var p = JsonDocument.Parse(JsonSerializer.Serialize(parms ?? new { }));
        var json = ViewerAppRpcHub.SerializeRpcResult(1, hub.Invoke(method, p.RootElement));
        // Clone detaches the element from the parsed document, so the caller holds a standalone
        // value.
        return JsonDocument.Parse(json).RootElement.GetProperty("result").Clone();
    }

    /// <summary>Raw GET (no client-side path normalisation): status code, content type, body.</summary>
    private static (int Status, string ContentType, byte[] Body) Get(string url)
    {
        var uri = new Uri(url);
        // The path starts at the first slash after the scheme and host:port, so percent-escapes
        // stay exactly as written.
        var path = url.Substring(url.IndexOf('/', "http://".Length));
        using var tcp = new TcpClient("127.0.0.1", uri.Port);
        var stream = tcp.GetStream();
        var req = Encoding.ASCII.GetBytes($"GET {path} HTTP/1.0\r\nHost: 127.0.0.1\r\n\r\n");
        stream.Write(req, 0, req.Length);
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        var all = ms.ToArray();
        var split = Encoding.ASCII.GetString(all).IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var head = Encoding.ASCII.GetString(all, 0, split).Split(new[] { "\r\n" }, StringSplitOptions.None);
        var type = head.FirstOrDefault(h => h.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))?.Substring(13).Trim() ?? "";
        // The status code is the second space-separated token of the status line. The body starts
        // after the 4-byte blank-line separator.
        return (int.Parse(head[0].Split(' ')[1]), type, all.Skip(split + 4).ToArray());
    }

    [Fact]
    public void OpenArchive_GivesTitleTrisAndSceneUrlServingPageAndModel_ErrorsForMissingAndDamaged()
    {
        var dir = TempDir();
        var cpq = Path.Combine(dir, "Model.cpq");
        Assert.True(new ExportPipeline(new DemoCadAdapter("Шкаф"), null, ToolPaths.LoadPreviewAsset)
            .Run(new ExportOptions { OutputPath = cpq, Title = "Шкаф-1" }, null).Success);
        using var hub = new ViewerAppRpcHub(new Form(), (_, _) => { });

        Assert.Equal(JsonValueKind.Null, Call(hub, "openArchive", new { path = cpq }).ValueKind);
        var state = Call(hub, "getViewerState");
        // The status joins the package title and the triangle count with a spaced middle dot. The
        // demo model gives 24 triangles.
        Assert.Equal("Шкаф-1  ·  tris 24", state.GetProperty("status").GetString());
        var url = state.GetProperty("sceneUrl").GetString()!;
        Assert.StartsWith("http://127.0.0.1:", url);
        var page = Get(url);
        Assert.Equal(200, page.Status);
        Assert.Contains("three.module.js", Encoding.UTF8.GetString(page.Body));
        // The model URL is formed by cutting the scene URL at "preview/" and appending model.glb,
        // so the page and the model share one base.
        var glb = Get(url.Substring(0, url.IndexOf("preview/", StringComparison.Ordinal)) + "model.glb");
        Assert.Equal("model/gltf-binary", glb.ContentType);
        Assert.Equal("glTF", Encoding.ASCII.GetString(glb.Body, 0, 4));

        // A missing file throws out of Invoke. A damaged archive instead comes back through the
        // viewer status, with the scene URL cleared.
        var missing = Assert.Throws<InvalidOperationException>(() => Call(hub, "openArchive", new { path = Path.Combine(dir, "nope.cpq") }));
        Assert.Equal("Файл не найден", missing.Message);

        var damaged = Path.Combine(dir, "Damaged.cpq");
        File.WriteAllText(damaged, "not a zip");
        Call(hub, "openArchive", new { path = damaged });
        state = Call(hub, "getViewerState");
        Assert.StartsWith("Error: ", state.GetProperty("status").GetString());
        Assert.Equal(JsonValueKind.Null, state.GetProperty("sceneUrl").ValueKind);
    }

    [Fact]
    public void ExportDemo_BuildsAndOpensDemoPackage_NoPathIsRpcError()
    {
        var path = Path.Combine(TempDir(), "Demo.cpq");
        using var hub = new ViewerAppRpcHub(new Form(), (_, _) => { });

        Call(hub, "exportDemo", new { path });

        Assert.True(File.Exists(path));
        Assert.Equal("Demo Assembly  ·  tris 24", Call(hub, "getViewerState").GetProperty("status").GetString());
        var glb = Cpq.Core.Archive.CpqPackage.Open(path).GlbBytes!;
        // In a GLB, the JSON chunk length is the int32 at byte 12. Its data starts at byte 20,
        // after the 12-byte header and the 8-byte chunk header.
        var gltf = System.Text.Json.Nodes.JsonNode.Parse(Encoding.UTF8.GetString(glb, 20, BitConverter.ToInt32(glb, 12)))!;
        // Each mesh's first primitive names a material index, and the demo's meshes must resolve
        // to Steel and then Door, in that order.
        Assert.Equal(new[] { "Steel", "Door" }, gltf["meshes"]!.AsArray().Select(m => (string)gltf["materials"]![(int)m!["primitives"]![0]!["material"]!]!["name"]!));
        var error = Assert.Throws<InvalidOperationException>(() => Call(hub, "exportDemo"));
        Assert.Contains("\"error\":", ViewerAppRpcHub.SerializeRpcError(2, error.Message));
        Assert.Equal("Укажите путь сохранения", error.Message);
    }

    [Fact]
    public void About_GivesVersionText()
    {
        using var hub = new ViewerAppRpcHub(new Form(), (_, _) => { });
        // The expected text is built from the hub assembly's own version, so the test does not
        // depend on a fixed number.
        var version = typeof(ViewerAppRpcHub).Assembly.GetName().Version!.ToString();
        Assert.Equal($"Платформа CPQ · Viewer  v{version}\n\nПросмотр пакетов .cpq", Call(hub, "about").GetProperty("text").GetString());
    }

    [Fact]
    public void LocalStaticServer_ServesUnderRootWithContentTypes_RefusesOutside_404ForMissing()
    {
        var dir = TempDir();
        var root = Directory.CreateDirectory(Path.Combine(dir, "root")).FullName;
        Directory.CreateDirectory(Path.Combine(root, "preview"));
        File.WriteAllText(Path.Combine(root, "preview", "index.html"), "<html></html>");
        File.WriteAllText(Path.Combine(root, "app.js"), "export {}");
        File.WriteAllText(Path.Combine(dir, "secret.txt"), "secret");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "root-old")).FullName, "app.js"), "old");
        using var server = new LocalStaticServer(root);
        var baseUrl = server.Start();

        // The root has no index.html of its own, yet the bare base URL must answer 200 with an
        // HTML content type.
        Assert.Equal((200, "text/html; charset=utf-8"), (Get(baseUrl).Status, Get(baseUrl).ContentType));
        Assert.Equal("text/javascript; charset=utf-8", Get(baseUrl + "app.js").ContentType);
        // %252f decodes once to %2f and twice to a slash. A server that decoded twice would climb
        // out of the root to secret.txt, so 404 is required instead.
        Assert.Equal(404, Get(baseUrl + "..%252fsecret.txt").Status);
        Assert.Equal(404, Get(baseUrl + "..%252froot-old%252fapp.js").Status); // sibling folder whose name starts with the root's
        Assert.Equal(404, Get(baseUrl + "missing.glb").Status);
    }
}
