/*
 * Hosts a WebView2 browser in a themed window that opens .cpq model packages and shows their HTML
 * preview. A package can come from the Open dialog, a drag-and-drop, the first command-line
 * argument or a freshly built demo export. Every route goes through OpenArchiveAsync, which
 * extracts the package to a directory and copies the bundled preview files into it. It then starts
 * a LocalStaticServer on that directory and points the browser at the preview entry. WebView2
 * startup is shared through one cached task guarded by a semaphore, and it retries over two
 * user-data folders. Each newly opened package, and closing the form, deletes the previous
 * extraction directory and disposes its server.
 */
using Cpq.Core;
using Cpq.Core.Archive;
using Cpq.Core.Adapters;
using Cpq.Core.Models;
using Cpq.Core.Pipeline;
using Cpq.UI;
using MaterialSurface;
using Microsoft.Web.WebView2.Core;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Cpq.Viewer;

public sealed class MainForm : Form
{
    private readonly MaterialCard _headerCard;
    private readonly Label _brandLabel;
    private readonly Label _brandMark;
    private readonly GalleryButton _btnOpen;
    private readonly GalleryButton _btnDemo;
    private readonly GalleryButton _btnAbout;
    private readonly Label _statusLabel;
    private readonly MaterialProgressbar _progress;
    private readonly Panel _viewportShell;
    private readonly Panel _viewportHost;
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 _webView;
    /// <summary>
    /// Serves the current extraction directory. It is replaced on each open and disposed by
    /// CleanupExtract.
    /// </summary>
    private LocalStaticServer? _server;
    /// <summary>
    /// Directory of the currently opened package. CleanupExtract deletes it before the next package
    /// is extracted.
    /// </summary>
    private string? _extractDir;
    private CoreWebView2Environment? _webViewEnvironment;
    /// <summary>
    /// The one initialization task that every caller of EnsureWebViewReadyAsync awaits once it
    /// exists.
    /// </summary>
    private Task? _webViewInitTask;
    /// <summary>
    /// Lets only one initialization body run at a time, even if two tasks were started.
    /// </summary>
    private readonly SemaphoreSlim _webViewInitLock = new(1, 1);

    public MainForm()
    {
        Text = CpqTheme.ProductViewer;
        MinimumSize = new Size(900, 560);
        Size = new Size(1120, 720);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = CpqTheme.Background;
        Font = CpqTheme.UiFont;
        AllowDrop = true;
        DoubleBuffered = true;

        try
        {
            // The icon is taken from the executable file itself. Any failure keeps the default
            // form icon.
            var icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (icon != null)
            {
                Icon = icon;
            }
        }
        catch
        {
            /* optional brand icon */
        }

        _headerCard = new MaterialCard
        {
            Dock = DockStyle.Top,
            Height = 56,
            CardColor = CpqTheme.Surface,
            Style = MaterialCard.CardStyle.OutlinedCard,
            Radius = 1,
            ShawdowDepth = 0,
            Padding = new Padding(16, 10, 16, 10),
            Margin = new Padding(0),
        };

        _brandMark = new Label
        {
            AutoSize = false,
            Size = new Size(28, 28),
            Location = new Point(20, 22),
            Text = string.Empty,
            BackColor = Color.Transparent,
        };
        _brandMark.Paint += BrandMark_Paint;

        _brandLabel = new Label
        {
            AutoSize = true,
            Text = CpqTheme.ProductShort,
            Font = CpqTheme.BrandFont,
            ForeColor = CpqTheme.Primary,
            Location = new Point(54, 10),
            BackColor = Color.Transparent,
        };

        var brandHint = new Label
        {
            AutoSize = true,
            Text = "Geometry archive viewer",
            Font = CpqTheme.StatusFont,
            ForeColor = CpqTheme.Muted,
            Location = new Point(54, 32),
            BackColor = Color.Transparent,
        };

        _btnOpen = WorkspaceChrome.PrimaryButton("Open…", 118, 32);
        _btnOpen.Click += async (_, _) => await OpenClickAsync();

        _btnDemo = WorkspaceChrome.SecondaryButton("Export demo", 140, 32);
        _btnDemo.Click += async (_, _) => await ExportDemoAsync();

        _btnAbout = WorkspaceChrome.TertiaryButton("About", 88, 32);
        _btnAbout.Click += (_, _) =>
        {
            var asm = typeof(MainForm).Assembly;
            // Falls back to a fixed string when the assembly has no version.
            var assemblyVersion = asm.GetName().Version?.ToString() ?? "1.0.9";
            var info = asm.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
                                  .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
                                  .FirstOrDefault();
            // The informational version is shown in the title line when present, and the plain
            // assembly version is always shown on the file line.
            var displayVer = info?.InformationalVersion ?? assemblyVersion;
            Dialog.Show(this,
                $"Платформа CPQ · CAD Desktop  v{displayVer}\n" +
                $"Файл: Cpq.Viewer.exe  ({assemblyVersion})\n\n" +
                "Просмотрщик пакетов модели .cpq\n" +
                "Стиль UI: Платформа CPQ gallery chrome",
                CpqTheme.ProductViewer, Buttons.OK, hasIcon: true);
        };

        // The status bar doubles as the place where loading progress, package title and errors are
        // reported.
        _statusLabel = WorkspaceChrome.CreateStatusBar("Откройте пакет модели .cpq · drag & drop");

        _progress = new MaterialProgressbar
        {
            Dock = DockStyle.Bottom,
            Height = 4,
            Visible = false,
            PrimaryColor = CpqTheme.Cta,
            IsIndetermine = false,
        };

        var actionStrip = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Color.Transparent,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
        };
        actionStrip.Controls.Add(_btnOpen);
        actionStrip.Controls.Add(_btnDemo);
        actionStrip.Controls.Add(_btnAbout);

        _headerCard.Controls.Add(_brandMark);
        _headerCard.Controls.Add(_brandLabel);
        _headerCard.Controls.Add(brandHint);
        _headerCard.Controls.Add(actionStrip);
        _headerCard.Controls.Add(_progress);
        // Keeps the buttons right-aligned 16 px from the edge, but never left of x = 280, so they
        // cannot cover the brand labels. For example, a width of 600 with a 360 px strip gives
        // 224, which is raised to 280.
        _headerCard.Resize += (_, _) =>
        {
            actionStrip.Top = 12;
            actionStrip.Left = Math.Max(280, _headerCard.ClientSize.Width - actionStrip.Width - 16);
        };

        _viewportShell = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16, 8, 16, 16),
            BackColor = CpqTheme.Background,
        };

        _viewportHost = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = CpqTheme.Surface,
            Padding = new Padding(1),
            BorderStyle = BorderStyle.FixedSingle,
        };

        _webView = new Microsoft.Web.WebView2.WinForms.WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = CpqTheme.Background,
            CreationProperties = new Microsoft.Web.WebView2.WinForms.CoreWebView2CreationProperties
            {
                UserDataFolder = GetWebViewUserDataFolder(),
            },
        };
        _viewportHost.Controls.Add(_webView);
        _viewportShell.Controls.Add(_viewportHost);

        // The fill panel is added first, so WinForms docks it last and it takes whatever space the
        // header and status bar leave.
        Controls.Add(_viewportShell);
        Controls.Add(_statusLabel);
        Controls.Add(_headerCard);

        // Drag events go to the control under the cursor, so every layer that can be under it gets
        // the same handlers.
        WireFileDrop(this);
        WireFileDrop(_headerCard);
        WireFileDrop(_viewportShell);
        WireFileDrop(_viewportHost);
        _webView.DragEnter += FileDragEnter;
        _webView.DragDrop += FileDragDrop;

        // Opening waits for the first show so the browser has a window to attach to. After
        // initialization, a package named as the first argument is opened, and otherwise the
        // welcome page appears.
        Shown += async (_, _) =>
        {
            try
            {
                await EnsureWebViewReadyAsync();
                // Else WebView2 registers OLE; unregister can cause COMException 80010108 on close.
                _webView.AllowExternalDrop = false;

                var args = Environment.GetCommandLineArgs();
                // args[0] is the program itself, so only args[1] is checked. The file must exist
                // and be recognised as a package.
                if (args.Length > 1 && File.Exists(args[1]) && CpqPackage.IsPackageFile(args[1]))
                {
                    await OpenArchiveAsync(args[1]);
                    return;
                }

                ShowWelcome();
            }
            catch (Exception ex)
            {
                // On failure the window stays open without a usable browser, and the message
                // suggests closing other viewer instances.
                _statusLabel.Text = "WebView2 error";
                Dialog.Show(this,
                    "Не удалось инициализировать WebView2.\n\n" +
                    ex.Message +
                    "\n\nЗакройте другие окна Viewer и убедитесь, что установлен WebView2 Runtime.",
                    CpqTheme.ProductViewer, Buttons.OK, hasIcon: true);
            }
        };
        // Releases the server, extraction directory and browser when the window closes.
        FormClosed += (_, _) => Cleanup();
    }

    private void WireFileDrop(Control control)
    {
        control.AllowDrop = true;
        control.DragEnter += FileDragEnter;
        control.DragDrop += FileDragDrop;
    }

    private static void FileDragEnter(object? sender, DragEventArgs e)
    {
        // Shows the copy cursor only when at least one dropped item is an existing package file.
        e.Effect = TryGetDroppedCpq(e) != null ? DragDropEffects.Copy : DragDropEffects.None;
    }

    /// <summary>
    /// Exceptions are caught here because one escaping an async void handler would not reach any
    /// caller.
    /// </summary>
    private async void FileDragDrop(object? sender, DragEventArgs e)
    {
        var path = TryGetDroppedCpq(e);
        if (path == null)
        {
            return;
        }

        try
        {
            await OpenArchiveAsync(path);
        }
        catch (Exception ex)
        {
            Dialog.Show(this, ex.Message, CpqTheme.ProductViewer, Buttons.OK, hasIcon: true);
        }
    }

    private static string? TryGetDroppedCpq(DragEventArgs e)
    {
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) != true)
        {
            return null;
        }

        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0)
        {
            return null;
        }

        // Only the first existing package among the dropped files is opened, and the rest are
        // ignored.
        return files.FirstOrDefault(f =>
            !string.IsNullOrWhiteSpace(f)
            && File.Exists(f)
            && CpqPackage.IsPackageFile(f));
    }

    private static string GetWebViewUserDataFolder(string? suffix = null)
    {
        // The suffix is appended to the folder name. For example, process 1234 gets
        // WebView2_pid1234 beside the shared WebView2 folder.
        var dir = Path.Combine(ProductDirs.LocalAppData, "CadDesktop", "WebView2" + suffix);
        Directory.CreateDirectory(dir);
        return dir;
    }

    private async Task EnsureWebViewReadyAsync()
    {
        // Fast path once the core exists.
        if (_webView.CoreWebView2 != null)
        {
            return;
        }

        // Later callers await the same task instead of starting another. A failed task stays
        // cached, so they rethrow its exception rather than trying again.
        if (_webViewInitTask != null)
        {
            await _webViewInitTask;
            return;
        }

        _webViewInitTask = InitWebViewCoreAsync();
        await _webViewInitTask;
    }

    private async Task InitWebViewCoreAsync()
    {
        // Re-checks under the lock in case another initialization completed while this one waited.
        await _webViewInitLock.WaitAsync();
        try
        {
            if (_webView.CoreWebView2 != null)
            {
                return;
            }

            if (!_webView.IsHandleCreated)
            {
                // Reading Handle forces the control's window handle to be created before the core
                // is attached.
                _ = _webView.Handle;
            }

            Exception? last = null;
            // The shared folder is tried first, then a folder private to this process.
            string[] userDataCandidates =
            {
                GetWebViewUserDataFolder(),
                GetWebViewUserDataFolder("_pid" + Environment.ProcessId),
            };

            foreach (var userData in userDataCandidates)
            {
                // Up to four tries per folder, waiting 150, 300, 450 and 600 ms after each
                // failure. That is 1.5 s per folder and eight tries in all.
                for (var attempt = 0; attempt < 4; attempt++)
                {
                    try
                    {
                        _webViewEnvironment = await CoreWebView2Environment.CreateAsync(
                            userDataFolder: userData);

                        await _webView.EnsureCoreWebView2Async(_webViewEnvironment);
                        // External drop registers OLE IDropTarget; unregistering later can COMException on close.
                        _webView.AllowExternalDrop = false;
                        // Success returns at once, and the finally block still releases the lock.
                        return;
                    }
                    catch (System.Runtime.InteropServices.COMException ex)
                        when (ex.HResult == unchecked((int)0x80070005)
                              || ex.HResult == unchecked((int)0x800700AA)
                              || ex.HResult == unchecked((int)0x8007139F))
                    {
                        // Both catch branches record the error and back off the same way.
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

            // Reached only after all eight tries fail. It rethrows the most recent error.
            throw last ?? new InvalidOperationException("WebView2 initialization failed");
        }
        finally
        {
            _webViewInitLock.Release();
        }
    }

    /// <summary>
    /// Paints the brand mark: a 24 px circle outline with three dots, the top dot joined by lines
    /// to the two lower ones.
    /// </summary>
    private void BrandMark_Paint(object? sender, PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(CpqTheme.Cta, 1.8f);
        using var brush = new SolidBrush(CpqTheme.Cta);
        var r = new Rectangle(2, 2, 24, 24);
        e.Graphics.DrawEllipse(pen, r);
        // Topology hint: graph within world
        e.Graphics.FillEllipse(brush, 10, 4, 6, 6);
        e.Graphics.FillEllipse(brush, 5, 16, 6, 6);
        e.Graphics.FillEllipse(brush, 15, 16, 6, 6);
        e.Graphics.DrawLine(pen, 13, 10, 8, 16);
        e.Graphics.DrawLine(pen, 13, 10, 18, 16);
    }

    private async Task OpenClickAsync()
    {
        using var dlg = new OpenFileDialog
        {
            Filter = "Пакет модели (*.cpq;*.logicFlow)|*.cpq;*.logicFlow|Все файлы (*.*)|*.*",
            Title = "Открыть пакет модели",
        };

        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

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
        {
            return;
        }

        // Disables Open and Export while the demo is built. The finally block re-enables them even
        // when export fails.
        SetBusy(true, "Building demo archive…");
        try
        {
            var baseDir = AppContext.BaseDirectory;
            var webRoot = Path.Combine(baseDir, "WebAssets");
            // The parent of the application folder and the folder itself are the two places
            // searched for the glTF/JSX runner.
            var repoRoot = Path.GetFullPath(Path.Combine(baseDir, ".."));
            var pipeline = new ExportPipeline(
                new DemoCadAdapter("DemoAssembly"),
                GltfJsxLocator.CreateRunner(new[] { repoRoot, baseDir }),
                relative =>
                {
                    var file = Path.Combine(webRoot, relative.Replace('/', Path.DirectorySeparatorChar));
                    return File.Exists(file) ? File.ReadAllBytes(file) : null;
                });

            var options = new ExportOptions
            {
                OutputPath = dlg.FileName,
                WriteDriveJson = true,
                WriteGlb = true,
                WriteJsx = true,
                EmbedPreview = true,
                Title = "Demo Assembly",
                PartNumber = "DEMO-001",
            };

            // Runs on the thread pool so the window keeps painting during export.
            var result = await Task.Run(() => pipeline.Run(options, null));
            if (!result.Success)
            {
                // A failed export reports its summary and does not try to open anything.
                Dialog.Show(this, result.ErrorSummary ?? "Export failed", "Платформа CPQ", Buttons.OK, hasIcon: true);
                return;
            }

            Snackbar.MakeSnackbar(this, "Demo archive created", "OPEN", 3.5f, 0);
            // The archive just written is opened straight away through the normal open path.
            await OpenArchiveAsync(result.ArchivePath);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task OpenArchiveAsync(string path)
    {
        try
        {
            SetBusy(true, $"Loading {Path.GetFileName(path)}…");
            // The previous server is stopped and its directory deleted before the new package is
            // extracted.
            CleanupExtract();

            // Extraction runs off the UI thread, and the result becomes the new current directory.
            _extractDir = await Task.Run(() => CpqPackage.ExtractToDirectory(path, null));
            // Bundled preview files are copied in so every package is shown with the application's
            // own viewer page.
            EnsurePreviewAssets(_extractDir);
            _server?.Dispose();
            _server = new LocalStaticServer(_extractDir);
            var url = _server.Start();

            var manifestPath = Path.Combine(_extractDir, "manifest.json");
            // This default entry is replaced by the manifest's PreviewEntry only when that value
            // is non-empty.
            var entry = "preview/index.html";
            if (File.Exists(manifestPath))
            {
                var manifest = CpqJson.Deserialize<CpqManifest>(File.ReadAllText(manifestPath));
                Text = $"{CpqTheme.ProductViewer} — {manifest?.Title ?? Path.GetFileName(path)}";
                // Without a manifest title the file name is shown, and the triangle count reads 0
                // when it is missing.
                _statusLabel.Text = $"{manifest?.Title ?? Path.GetFileName(path)}  ·  tris {manifest?.TriangleCount ?? 0}";
                if (!string.IsNullOrEmpty(manifest?.PreviewEntry))
                {
                    entry = manifest.PreviewEntry;
                }
            }
            else
            {
                Text = $"{CpqTheme.ProductViewer} — {Path.GetFileName(path)}";
                _statusLabel.Text = Path.GetFileName(path);
            }

            // Awaits initialization here as well, because a drop or an Open click can happen
            // before startup finishes.
            await EnsureWebViewReadyAsync();
            var cacheStamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            _webView.CoreWebView2!.Navigate($"{url.TrimEnd('/')}/{entry.Replace('\\', '/')}?v={cacheStamp}");
            Snackbar.MakeSnackbar(this, "Archive loaded", "", 2.2f, 0);
        }
        catch (Exception ex)
        {
            // Any failure in extraction, serving or navigation ends here. The status shows Error
            // and the message appears in a dialog.
            _statusLabel.Text = "Error";
            Dialog.Show(this, ex.Message, CpqTheme.ProductViewer, Buttons.OK, hasIcon: true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void ShowWelcome()
    {
        // A fixed welcome page shown through NavigateToString, so it needs no server.
        const string html = """
<!DOCTYPE html>
<html lang="ru">
<head>
  <meta charset="UTF-8" />
  <style>
    :root {
      --color-primary: #1c1917;
      --color-cta: #b45309;
      --color-background: #f8fafc;
      --color-muted: #475569;
      --color-border: #e2e8f0;
      --color-cta-soft: rgba(180,83,9,.12);
    }
    html, body { margin:0; height:100%; background: var(--color-background);
      font-family: "Segoe UI", system-ui, sans-serif; color: var(--color-primary); }
    .wrap { height:100%; display:flex; align-items:center; justify-content:center; }
    .card {
      width: min(520px, 90vw); padding: 40px 36px; border-radius: 16px;
      background: #fff; border: 1px solid var(--color-border);
      box-shadow: 0 4px 6px rgba(15,23,42,.08); text-align:center;
    }
    .eyebrow { color: var(--color-cta); letter-spacing: .18em; font-size: 11px;
      font-weight: 600; text-transform: uppercase; margin-bottom: 10px; }
    h1 { margin: 0 0 10px; font-size: 26px; font-weight: 650; letter-spacing: -0.02em; }
    p { margin: 0; color: var(--color-muted); line-height: 1.5; }
    .pill { display:inline-block; margin-top: 18px; padding: 8px 14px; border-radius: 999px;
      background: var(--color-cta-soft); color: var(--color-cta); font-size: 13px; font-weight: 600; }
  </style>
</head>
<body>
  <div class="wrap"><div class="card">
    <div class="eyebrow">Платформа CPQ</div>
    <h1>Geometry archive viewer</h1>
    <p>Откройте файл <b>.cpq</b> или перетащите его в окно.</p>
    <div class="pill">Drag &amp; drop · MaterialSurface UI</div>
  </div></div>
</body>
</html>
""";
        // If the browser is not ready, only the status text changes.
        if (_webView.CoreWebView2 != null)
        {
            _webView.NavigateToString(html);
        }
        _statusLabel.Text = "Откройте пакет модели .cpq";
    }

    private void SetBusy(bool busy, string? status = null)
    {
        // The progress bar animates indeterminately while busy. A null status leaves the current
        // label text unchanged.
        _progress.IsIndetermine = busy;
        _progress.Visible = busy;
        _btnOpen.Enabled = !busy;
        _btnDemo.Enabled = !busy;
        if (status != null)
        {
            _statusLabel.Text = status;
        }

        UseWaitCursor = busy;
    }

    /// <summary>
    /// Overwrites same-named top-level files in the package's preview folder with the bundled ones,
    /// without recursing into subfolders. When no bundled folder exists, the package keeps its own
    /// preview files, or an empty folder.
    /// </summary>
    private static void EnsurePreviewAssets(string extractDir)
    {
        var targetPreview = Path.Combine(extractDir, "preview");
        Directory.CreateDirectory(targetPreview);

        var sourcePreview = Path.Combine(AppContext.BaseDirectory, "WebAssets", "preview");
        if (!Directory.Exists(sourcePreview))
        {
            return;
        }

        foreach (var file in Directory.GetFiles(sourcePreview))
        {
            var dest = Path.Combine(targetPreview, Path.GetFileName(file));
            File.Copy(file, dest, overwrite: true);
        }
    }

    private void CleanupExtract()
    {
        // The server is disposed first so it stops serving from the directory before that
        // directory is deleted.
        _server?.Dispose();
        _server = null;
        if (_extractDir != null && Directory.Exists(_extractDir))
        {
            try
            {
                // A deletion failure is ignored, and that directory is then no longer tracked.
                Directory.Delete(_extractDir, recursive: true);
            }
            catch
            {
                /* ignore */
            }
        }

        _extractDir = null;
    }

    private void Cleanup()
    {
        // Clears the extraction directory and its server before the browser and the lock are
        // released.
        CleanupExtract();
        try
        {
            _webView.Dispose();
        }
        catch
        {
            /* ignore */
        }

        // Disposed last, after the browser, as the final step of closing.
        _webViewInitLock.Dispose();
    }
}
