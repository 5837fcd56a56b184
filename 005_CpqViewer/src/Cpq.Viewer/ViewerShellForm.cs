/*
 * Desktop viewer window that hosts a web page shell and a second native WebView2 that shows the
 * extracted archive's preview. The shell page drives the form through JSON messages:
 * "native-layout" places the scene overlay over a region of the page, and "rpc" calls open a file,
 * build a demo archive or show the about dialog, each answered with an rpc-result or rpc-error
 * message. Opening an archive extracts it to a directory, copies the bundled preview files into
 * it, serves it through a local static server and points the scene WebView at the preview entry.
 * Status and busy flags are shared state: every change posts a "viewerState" event, and the page
 * reads the values through the getViewerState RPC.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using MaterialSurface;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Cpq.Core;
using Cpq.Core.Adapters;
using Cpq.Core.Archive;
using Cpq.Core.Models;
using Cpq.Core.Pipeline;

namespace Cpq.Viewer;

public sealed class ViewerShellForm : Form
{
    /// <summary>
    /// Camel case turns Reply's Type, Id and Result into the "type", "id" and "result" keys the
    /// page reads.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly ViewerWebViewHost _shellHost;
    /// <summary>
    /// Hidden until the page sends a visible native-layout rectangle; it holds the scene WebView so
    /// the 3D preview sits over the shell page.
    /// </summary>
    private readonly Panel _overlay;
    private readonly WebView2 _sceneView;
    private LocalStaticServer? _server;
    private string? _extractDir;
    private CoreWebView2Environment? _sceneEnv;
    /// <summary>
    /// These two fields are what getViewerState returns; SetBusy and the open/export paths update
    /// them.
    /// </summary>
    private bool _busy;
    private string _status = "Откройте пакет модели .cpq";

    public ViewerShellForm()
    {
        Text = CpqTheme.ProductViewer;
        MinimumSize = new System.Drawing.Size(900, 560);
        Size = new System.Drawing.Size(1120, 720);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = CpqTheme.Background;
        Font = CpqTheme.UiFont;
        AllowDrop = true;

        // The shell WebView gets its own user data folder via the "viewer-shell" suffix, separate
        // from the scene's "viewer-scene" folder.
        _shellHost = new ViewerWebViewHost("viewer-shell") { Host = { Dock = DockStyle.Fill } };

        _overlay = new Panel { Visible = false, BackColor = CpqTheme.Surface };
        _sceneView = new WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = CpqTheme.Background,
            CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = WebViewUserDataFolder("viewer-scene") }
        };
        _overlay.Controls.Add(_sceneView);

        // The overlay is added before the docked shell host, and ApplyNativeLayout also calls
        // BringToFront so it stays above the fill-docked page.
        Controls.Add(_overlay);
        Controls.Add(_shellHost.Host);

        DragEnter += FileDragEnter;
        // Only the first dropped path that exists and passes IsPackageFile is opened; other drops
        // are ignored.
        DragDrop += async (_, e) =>
        {
            var path = TryGetDroppedCpq(e);
            if (path is not null)
                await OpenArchiveAsync(path);
        };
        // Load boots the shell page; the scene WebView is set up later in Shown, after the window
        // exists.
        Load += async (_, _) => await BootShellAsync();
        // Any failure while preparing the scene or opening the start-up file is shown in a dialog
        // and leaves the status at "WebView2 error".
        Shown += async (_, _) =>
        {
            try
            {
                await EnsureSceneReadyAsync();
                var args = Environment.GetCommandLineArgs();
                // args[0] is the executable, so args[1] is the first user argument, for example a
                // package path passed by double-clicking a file.
                if (args.Length > 1 && File.Exists(args[1]) && CpqPackage.IsPackageFile(args[1]))
                    await OpenArchiveAsync(args[1]);
                else
                    ShowWelcome();
            }
            catch (Exception ex)
            {
                _status = "WebView2 error";
                Dialog.Show(this, ex.Message, CpqTheme.ProductViewer, Buttons.OK);
            }
        };
        // Releases the server, the extracted directory and both WebViews when the window closes.
        FormClosed += (_, _) => Cleanup();
        Resize += (_, _) => PostLayoutSync();
    }

    /// <summary>
    /// For example, suffix "viewer-scene" gives LocalAppData/CadDesktop/WebView2viewer-scene; the
    /// folder is created if absent.
    /// </summary>
    private static string WebViewUserDataFolder(string suffix)
    {
        var root = Path.Combine(ProductDirs.LocalAppData, "CadDesktop", "WebView2" + suffix);
        Directory.CreateDirectory(root);
        return root;
    }

    /// <summary>
    /// When viewer.html cannot be found the window shows a warning and closes instead of showing an
    /// empty shell.
    /// </summary>
    private async Task BootShellAsync()
    {
        if (!UI.DesktopShellAssets.TryResolveEntryHtml("viewer", out var htmlPath))
        {
            MessageBox.Show(
                "Не найден Assets/desktop-shell/viewer.html.\npnpm --filter @cpq/desktop-shell build",
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            Close();
            return;
        }

        await _shellHost.EnsureReadyAsync();
        // If the host was already disposed there is no core and the shell stays blank.
        if (_shellHost.WebView.CoreWebView2 is not { } core)
            return;
        // Subscribing before navigation means messages the page sends while it starts up are not
        // missed.
        core.WebMessageReceived += OnShellMessage;

        await _shellHost.NavigateFileAsync(htmlPath);
    }

    /// <summary>
    /// Any malformed message, such as one missing "type", "id" or a coordinate, throws inside the
    /// try and is dropped without a reply.
    /// </summary>
    private void OnShellMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // Uses the string form of the message when there is one, otherwise the raw JSON.
            using var doc = JsonDocument.Parse(e.TryGetWebMessageAsString() ?? e.WebMessageAsJson);
            var root = doc.RootElement;
            var type = root.GetProperty("type").GetString();

            if (string.Equals(type, "native-layout", StringComparison.OrdinalIgnoreCase))
            {
                // A missing "visible" counts as false, and then the coordinates are not read at
                // all.
                var visible = root.TryGetProperty("visible", out var vEl) && vEl.GetBoolean();
                var lx = visible ? root.GetProperty("x").GetInt32() : 0;
                var ly = visible ? root.GetProperty("y").GetInt32() : 0;
                // Width and height are raised to at least 80, so a reported width of 50 becomes
                // 80.
                var lw = visible ? Math.Max(80, root.GetProperty("width").GetInt32()) : 0;
                var lh = visible ? Math.Max(80, root.GetProperty("height").GetInt32()) : 0;
                // BeginInvoke queues the change on the form's message loop, so the message handler
                // returns before layout or RPC work runs.
                BeginInvoke(() => ApplyNativeLayout(visible, lx, ly, lw, lh));
                return;
            }

            if (!string.Equals(type, "rpc", StringComparison.OrdinalIgnoreCase))
                return;

            var id = root.GetProperty("id").GetInt32();
            var method = root.GetProperty("method").GetString() ?? "";
            // The RPC runs after the handler returns; its own try/catch turns failures into an
            // rpc-error reply.
            BeginInvoke(async () => await HandleRpcAsync(id, method));
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// x and y are relative to the shell WebView, so they are shifted by that control's position in
    /// the form.
    /// </summary>
    private void ApplyNativeLayout(bool visible, int x, int y, int w, int h)
    {
        if (!visible)
        {
            _overlay.Visible = false;
            return;
        }

        // Maps the WebView origin to screen and back to form coordinates; with the WebView at form
        // (0,0) and x=200, the overlay's left edge is 200.
        var p = _shellHost.WebView.PointToScreen(System.Drawing.Point.Empty);
        var client = PointToClient(p);
        _overlay.Bounds = new System.Drawing.Rectangle(client.X + x, client.Y + y, w, h);
        _overlay.Visible = true;
        _overlay.BringToFront();
    }

    /// <summary>
    /// Tells the page its size changed so it can send a fresh native-layout rectangle.
    /// </summary>
    private void PostLayoutSync()
    {
        _shellHost.PostJsonToPage(JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["event"] = "layoutSync",
        }, JsonOpts));
    }

    /// <summary>
    /// Every path sends exactly one reply with the same id: a result on success or an error
    /// carrying the exception message.
    /// </summary>
    private async Task HandleRpcAsync(int id, string method)
    {
        try
        {
            switch (method)
            {
                // Returns the current status text and busy flag, for example { status: "Error",
                // busy: false }.
                case "getViewerState":
                    Reply(id, new { status = _status, busy = _busy });
                    return;
                // Replies with null even when the user cancels the file dialog.
                case "openFile":
                    await OpenClickAsync();
                    Reply(id, null);
                    PushViewerState();
                    return;
                case "exportDemo":
                    await ExportDemoAsync();
                    Reply(id, null);
                    PushViewerState();
                    return;
                case "about":
                    ShowAbout();
                    Reply(id, null);
                    return;
                default:
                    // Unknown method names reach the catch below and come back as an rpc-error
                    // "Unknown: name".
                    throw new InvalidOperationException("Unknown: " + method);
            }
        }
        catch (Exception ex)
        {
            // The page matches this error to its call by id.
            ReplyError(id, ex.Message);
        }
    }

    private void ShowAbout()
    {
        var ver = typeof(ViewerShellForm).Assembly.GetName().Version?.ToString() ?? "?";
        Dialog.Show(
            this,
            "Платформа CPQ · Viewer  v" + ver + "\n\nПросмотр пакетов .cpq",
            CpqTheme.ProductViewer,
            Buttons.OK);
    }

    /// <summary>
    /// Cancelling the dialog returns without touching the current archive or status.
    /// </summary>
    private async Task OpenClickAsync()
    {
        using var dlg = new OpenFileDialog
        {
            Filter = "Пакет модели (*.cpq;*.logicFlow)|*.cpq;*.logicFlow|Все файлы (*.*)|*.*",
            Title = "Открыть пакет модели",
        };
        // Cancelling the dialog returns without touching the current archive or status.
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;
        await OpenArchiveAsync(dlg.FileName);
    }

    private async Task ExportDemoAsync()
    {
        using var dlg = new SaveFileDialog
        {
            Filter = "Пакет модели (*.cpq)|*.cpq",
            FileName = "Demo.cpq",
            Title = "Save demo archive",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        SetBusy(true, "Building demo archive…");
        try
        {
            // The resolver below reads files from WebAssets next to the executable; appRoot is one
            // level above it.
            var webRoot = Path.Combine(AppContext.BaseDirectory, "WebAssets");
            var appRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
            // The pipeline pairs a demo CAD adapter, a runner searched for in both folders, and a
            // callback that turns a '/'-separated relative path into the file's bytes, or null
            // when the file is missing.
            var pipeline = new ExportPipeline(
                new DemoCadAdapter("DemoAssembly"),
                GltfJsxLocator.CreateRunner(new[] { appRoot, AppContext.BaseDirectory }),
                rel =>
                {
                    var full = Path.Combine(webRoot, rel.Replace('/', Path.DirectorySeparatorChar));
                    return File.Exists(full) ? File.ReadAllBytes(full) : null;
                });

            // Runs the export off the UI thread so the window stays responsive during the build.
            var result = await Task.Run(() => pipeline.Run(new ExportOptions
            {
                OutputPath = dlg.FileName,
                WriteDriveJson = true,
                WriteGlb = true,
                WriteJsx = true,
                EmbedPreview = true,
                Title = "Demo Assembly",
                PartNumber = "DEMO-001",
            }, null));

            // On failure the dialog shows the summary and the finally block still clears the busy
            // flag.
            if (!result.Success)
            {
                Dialog.Show(this, result.ErrorSummary ?? "Export failed", "Платформа CPQ", Buttons.OK);
                return;
            }

            Snackbar.MakeSnackbar(this, "Demo archive created", "OPEN", 3.5f);
            // Opening the fresh archive sets busy again and clears it in its own finally, before
            // this method's finally runs.
            await OpenArchiveAsync(result.ArchivePath!);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Errors at any step set status "Error" and show a dialog; busy is always cleared and state
    /// pushed.
    /// </summary>
    private async Task OpenArchiveAsync(string path)
    {
        try
        {
            SetBusy(true, $"Loading {Path.GetFileName(path)}…");
            // Stops the old server and deletes the previous extraction before extracting the new
            // package.
            CleanupExtract();

            // Extraction runs on a worker thread; the returned directory becomes the root the
            // server serves.
            _extractDir = await Task.Run(() => CpqPackage.ExtractToDirectory(path));
            // Copies the app's bundled preview files into the extracted tree, overwriting any with
            // the same name.
            EnsurePreviewAssets(_extractDir);
            _server?.Dispose();
            _server = new LocalStaticServer(_extractDir);
            var url = _server.Start();

            // Used when there is no manifest or it has no PreviewEntry.
            var entry = "preview/index.html";
            var manifestPath = Path.Combine(_extractDir, "manifest.json");
            if (File.Exists(manifestPath))
            {
                var manifest = CpqJson.Deserialize<CpqManifest>(File.ReadAllText(manifestPath));
                Text = CpqTheme.ProductViewer + " — " + (manifest?.Title ?? Path.GetFileName(path));
                _status = $"{manifest?.Title ?? Path.GetFileName(path)}  ·  tris {manifest?.TriangleCount ?? 0}";
                // A non-empty PreviewEntry from the manifest replaces the default entry page.
                if (!string.IsNullOrEmpty(manifest?.PreviewEntry))
                    entry = manifest!.PreviewEntry!;
            }
            else
            {
                Text = CpqTheme.ProductViewer + " — " + Path.GetFileName(path);
                _status = Path.GetFileName(path);
            }

            await EnsureSceneReadyAsync();
            // The query value changes every second, so reopening the same path gives a different
            // URL.
            var navTick = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Backslashes become '/' and the trailing '/' of the base is trimmed, so base "B/"
            // plus "preview\index.html" gives "B/preview/index.html?v=…".
            _sceneView.CoreWebView2.Navigate($"{url.TrimEnd('/')}/{entry.Replace('\\', '/')}?v={navTick}");
            Snackbar.MakeSnackbar(this, "Archive loaded", "", 2.2f);
        }
        catch (Exception ex)
        {
            _status = "Error";
            Dialog.Show(this, ex.Message, CpqTheme.ProductViewer, Buttons.OK);
        }
        finally
        {
            SetBusy(false);
            PushViewerState();
        }
    }

    /// <summary>
    /// Built once on first use and reused on every later welcome screen.
    /// </summary>
    private static readonly Lazy<string> WelcomeHtml = new(() => """
        <!DOCTYPE html><html lang="ru"><head><meta charset="UTF-8" />
        <style>body{margin:0;height:100vh;display:flex;align-items:center;justify-content:center;font-family:Segoe UI,sans-serif;background:#f8fafc;color:#1c1917}
        .card{padding:36px;border-radius:16px;background:#fff;border:1px solid #e2e8f0;text-align:center;max-width:520px}
        h1{margin:0 0 8px;font-size:24px}p{margin:0;color:#475569}</style></head>
        <body><div class="card"><h1>Geometry archive viewer</h1><p>Откройте <b>.cpq</b> или перетащите файл в окно.</p></div></body></html>
        """);

    private void ShowWelcome()
    {
        var html = WelcomeHtml.Value;
        // If the scene WebView is not ready, nothing is shown, but the status still resets.
        if (_sceneView.CoreWebView2 is not null)
            _sceneView.NavigateToString(html);
        _status = "Откройте пакет модели .cpq";
        PushViewerState();
    }

    /// <summary>
    /// Returns at once when already set up; otherwise it tries a shared folder, then a per-process
    /// folder, up to four times each.
    /// </summary>
    private async Task EnsureSceneReadyAsync()
    {
        if (_sceneView.CoreWebView2 is not null)
            return;

        // The overlay starts hidden, so its child may not have a window yet; reading Handle
        // creates one.
        if (!_sceneView.IsHandleCreated)
            _ = _sceneView.Handle;

        Exception? last = null;
        // Second folder example: "viewer-scene_pid1234", used only when all four attempts on the
        // shared folder fail.
        foreach (var folder in new[]
        {
            WebViewUserDataFolder("viewer-scene"),
            WebViewUserDataFolder("viewer-scene_pid" + Environment.ProcessId),
        })
        {
            // Both catch branches do the same thing, so any exception is retried; delays grow as
            // 150, 300, 450 and 600 ms.
            for (var attempt = 0; attempt < 4; attempt++)
            {
                try
                {
                    _sceneEnv = await CoreWebView2Environment.CreateAsync(userDataFolder: folder);
                    await _sceneView.EnsureCoreWebView2Async(_sceneEnv);
                    // The scene WebView itself does not accept dropped files.
                    _sceneView.AllowExternalDrop = false;
                    return;
                }
                catch (System.Runtime.InteropServices.COMException ex)
                    when (ex.HResult == unchecked((int)0x80070005) || ex.HResult == unchecked((int)0x800700AA) || ex.HResult == unchecked((int)0x8007139F))
                {
                    last = ex;
                    await Task.Delay(150 * (attempt + 1));
                }
                catch (Exception ex)
                {
                    last = ex;
                    await Task.Delay(150 * (attempt + 1));
                }
            }
        }

        // After all eight attempts fail, the last exception is rethrown to the caller.
        throw last ?? new InvalidOperationException("WebView2 scene failed");
    }

    /// <summary>
    /// A null status keeps the current text, so SetBusy(false) only clears the flag.
    /// </summary>
    private void SetBusy(bool busy, string? status = null)
    {
        _busy = busy;
        if (status is not null)
            _status = status;
        PushViewerState();
    }

    /// <summary>
    /// Carries only the event name; the page gets the values through getViewerState.
    /// </summary>
    private void PushViewerState()
    {
        _shellHost.PostJsonToPage(JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["event"] = "viewerState",
        }, JsonOpts));
    }

    /// <summary>
    /// Sent as { type: "rpc-result", id, result }, where result may be null.
    /// </summary>
    private void Reply(int id, object? result)
    {
        _shellHost.PostJsonToPage(JsonSerializer.Serialize(
            new { Type = "rpc-result", Id = id, Result = result },
            JsonOpts));
    }

    /// <summary>
    /// Sent as { type: "rpc-error", id, error }.
    /// </summary>
    private void ReplyError(int id, string error)
    {
        _shellHost.PostJsonToPage(JsonSerializer.Serialize(
            new { Type = "rpc-error", Id = id, Error = error },
            JsonOpts));
    }

    /// <summary>
    /// The cursor shows Copy only when the drag holds at least one valid package file.
    /// </summary>
    private static void FileDragEnter(object? sender, DragEventArgs e)
    {
        e.Effect = TryGetDroppedCpq(e) is not null ? DragDropEffects.Copy : DragDropEffects.None;
    }

    /// <summary>
    /// Returns null when the drag holds no file list, an empty list, or no path that passes all
    /// checks.
    /// </summary>
    private static string? TryGetDroppedCpq(DragEventArgs e)
    {
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) != true)
            return null;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
            return null;

        // Picks the first path that is non-blank, exists and passes IsPackageFile.
        return paths.FirstOrDefault(f =>
            !string.IsNullOrWhiteSpace(f) && File.Exists(f) && CpqPackage.IsPackageFile(f));
    }

    /// <summary>
    /// The preview directory is created even when the bundled source folder is missing.
    /// </summary>
    private static void EnsurePreviewAssets(string extractDir)
    {
        var previewDir = Path.Combine(extractDir, "preview");
        Directory.CreateDirectory(previewDir);

        var src = Path.Combine(AppContext.BaseDirectory, "WebAssets", "preview");
        if (!Directory.Exists(src))
            return;

        // Copies only top-level files; subfolders of WebAssets/preview are not copied.
        foreach (var file in Directory.GetFiles(src))
        {
            var name = Path.GetFileName(file);
            File.Copy(file, Path.Combine(previewDir, name), overwrite: true);
        }
    }

    /// <summary>
    /// The server is disposed before the folder it serves is deleted.
    /// </summary>
    private void CleanupExtract()
    {
        _server?.Dispose();
        _server = null;
        if (_extractDir is not null && Directory.Exists(_extractDir))
        {
            // A failed delete is ignored and _extractDir is cleared anyway, so the old folder
            // stays on disk.
            try { Directory.Delete(_extractDir, recursive: true); }
            catch { /* ignore */ }
        }

        _extractDir = null;
    }

    /// <summary>
    /// Order matters: server and extraction first, then the scene WebView, then the shell host.
    /// </summary>
    private void Cleanup()
    {
        CleanupExtract();
        try { _sceneView.Dispose(); } catch { /* ignore */ }
        _shellHost.Dispose();
    }
}
