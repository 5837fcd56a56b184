/*
 * Serves the viewer's RPC methods by mapping a method name to a state query, opening a .cpq
 * package, or building and opening a demo package. Opening extracts the package to a directory and
 * copies the bundled preview files into it. It then serves that directory through a local static
 * server and builds a scene URL from the server root and the manifest's preview entry. The status,
 * busy flag, scene URL, extract directory and server are kept between calls. Each busy change is
 * announced through the push callback, so the client re-reads state with getViewerState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cpq.Core.Adapters;
using Cpq.Core.Archive;
using Cpq.Core.Models;
using Cpq.Core.Pipeline;

namespace Cpq.Viewer;

internal sealed class ViewerAppRpcHub : IDisposable
{
    private readonly Form _owner;
    /// <summary>
    /// SetBusy always sends "viewerState" with a null payload, so listeners must query
    /// getViewerState for the actual values.
    /// </summary>
    private readonly Action<string, object?> _push;
    private LocalStaticServer? _server;
    private string? _extractDir;
    private bool _busy;
    private string? _sceneUrl;
    private string _status = "Откройте пакет модели .cpq";

    public ViewerAppRpcHub(Form owner, Action<string, object?> push)
    {
        _owner = owner;
        _push = push;
    }

    public void Dispose() => CleanupExtract();

    /// <summary>
    /// Unknown names throw, and the runner turns the exception message into an rpc-error reply.
    /// </summary>
    public object? Invoke(string method, JsonElement parms)
    {
        return method switch
        {
            "getViewerState" => new { status = _status, busy = _busy, sceneUrl = _sceneUrl },
            "openArchive" => RunOpen(parms),
            "exportDemo" => RunExportDemo(parms),
            "about" => new { text = $"Платформа CPQ · Viewer  v{typeof(ViewerAppRpcHub).Assembly.GetName().Version}\n\nПросмотр пакетов .cpq" },
            _ => throw new InvalidOperationException("Unknown: " + method),
        };
    }

    private object? RunOpen(JsonElement parms)
    {
        // A missing "path" property gives null, which is rejected below.
        var path = parms.TryGetProperty("path", out var p) ? p.GetString() : null;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            throw new InvalidOperationException("Файл не найден");
        }

        // This blocks until opening ends. OpenArchiveAsync records its own failures in _status, so
        // this returns null even when extraction fails.
        OpenArchiveAsync(path).GetAwaiter().GetResult();
        return null;
    }

    private object? RunExportDemo(JsonElement parms)
    {
        var path = parms.TryGetProperty("path", out var p) ? p.GetString() : null;
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException("Укажите путь сохранения");
        }

        // Export failures propagate as exceptions, but a failure while opening the exported
        // archive appears only in the status.
        ExportDemoAsync(path).GetAwaiter().GetResult();
        return null;
    }

    private async Task OpenArchiveAsync(string path)
    {
        try
        {
            SetBusy(true, $"Loading {Path.GetFileName(path)}…");
            // Releasing the previous server and directory first keeps only one package extracted
            // at a time.
            CleanupExtract();
            _extractDir = await Task.Run(() => CpqPackage.ExtractToDirectory(path, null)).ConfigureAwait(false);
            // Bundled preview files overwrite same-named files from the package.
            EnsurePreviewAssets(_extractDir!);
            _server?.Dispose();
            _server = new LocalStaticServer(_extractDir!);
            var root = _server.Start();
            var entry = "preview/index.html";
            var manifestPath = Path.Combine(_extractDir!, "manifest.json");
            if (File.Exists(manifestPath))
            {
                var manifest = CpqJson.Deserialize<CpqManifest>(File.ReadAllText(manifestPath));
                // For example, Title "Pump" with TriangleCount 1200 gives "Pump  ·  tris 1200".
                // Missing values fall back to the file name and 0.
                _status = $"{manifest?.Title ?? Path.GetFileName(path)}  ·  tris {manifest?.TriangleCount ?? 0}";
                if (!string.IsNullOrEmpty(manifest?.PreviewEntry))
                {
                    entry = manifest!.PreviewEntry!;
                }
            }
            else
            {
                _status = Path.GetFileName(path);
            }

            var cacheStamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            _sceneUrl = $"{root.TrimEnd('/')}/{entry.Replace('\\', '/')}?v={cacheStamp}";
        }
        catch (Exception ex)
        {
            // Errors are stored for getViewerState rather than rethrown.
            _status = "Error: " + ex.Message;
            _sceneUrl = null;
        }
        finally
        {
            SetBusy(false, null);
        }
    }

    private async Task ExportDemoAsync(string savePath)
    {
        SetBusy(true, "Building demo archive…");
        try
        {
            var webRoot = Path.Combine(AppContext.BaseDirectory, "WebAssets");
            // The parent of the app folder and the app folder itself are the roots searched for
            // the JSX runner.
            var repoRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
            var pipeline = new ExportPipeline(
                new DemoCadAdapter("DemoAssembly"),
                GltfJsxLocator.CreateRunner(new[] { repoRoot, AppContext.BaseDirectory }),
                rel =>
                {
                    // Relative asset paths use '/' and are mapped into WebAssets. A missing file
                    // yields null.
                    var p = Path.Combine(webRoot, rel.Replace('/', Path.DirectorySeparatorChar));
                    return File.Exists(p) ? File.ReadAllBytes(p) : null;
                });

            var result = await Task.Run(() => pipeline.Run(new ExportOptions
            {
                OutputPath = savePath,
                WriteDriveJson = true,
                WriteGlb = true,
                WriteJsx = true,
                EmbedPreview = true,
                Title = "Demo Assembly",
                PartNumber = "DEMO-001",
            }, null)).ConfigureAwait(false);

            if (!result.Success)
            {
                throw new InvalidOperationException(result.ErrorSummary ?? "Export failed");
            }

            // The nested open sets and clears busy itself, so the client sees busy go false here
            // and again in the finally below.
            await OpenArchiveAsync(result.ArchivePath).ConfigureAwait(false);
        }
        finally
        {
            // On failure the status stays "Building demo archive…", because a null status keeps
            // the previous text.
            SetBusy(false, null);
        }
    }

    /// <summary>
    /// A null status leaves the current text unchanged, and every call pushes an update.
    /// </summary>
    private void SetBusy(bool busy, string? status = null)
    {
        _busy = busy;
        if (status is not null)
        {
            _status = status;
        }

        _push("viewerState", null);
    }

    private static void EnsurePreviewAssets(string extractDir)
    {
        // The preview folder is created even when no bundled source folder exists.
        var destPreview = Path.Combine(extractDir!, "preview");
        Directory.CreateDirectory(destPreview);
        var srcPreview = Path.Combine(AppContext.BaseDirectory, "WebAssets", "preview");
        if (!Directory.Exists(srcPreview))
        {
            return;
        }

        foreach (var file in Directory.GetFiles(srcPreview))
        {
            // Only top-level files are copied; subfolders of the source are not.
            File.Copy(file, Path.Combine(destPreview, Path.GetFileName(file)), overwrite: true);
        }
    }

    /// <summary>
    /// Deletion errors are swallowed and the path is forgotten anyway, so a leftover folder is
    /// never retried.
    /// </summary>
    private void CleanupExtract()
    {
        _server?.Dispose();
        _server = null;
        _sceneUrl = null;
        if (_extractDir is not null && Directory.Exists(_extractDir))
        {
            try
            {
                Directory.Delete(_extractDir, recursive: true);
            }
            catch
            {
            }
        }

        _extractDir = null;
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// This produces {"type":"rpc-result","id":…,"result":…}. Error replies have the same shape
    /// with "error" in place of "result".
    /// </summary>
    public static string SerializeRpcResult(int id, object? result) =>
        JsonSerializer.Serialize(new { type = "rpc-result", id, result }, JsonOpts);

    public static string SerializeRpcError(int id, string error) =>
        JsonSerializer.Serialize(new { type = "rpc-error", id, error }, JsonOpts);

    public static string SerializePush(string eventName, object? payload) =>
        JsonSerializer.Serialize(new Dictionary<string, object?> { ["event"] = eventName, ["payload"] = payload }, JsonOpts);
}
