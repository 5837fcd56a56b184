/*
 * Wraps a WebView2 in a panel and gives it single-flight, retrying initialization plus helpers to
 * show a local HTML file and post JSON to the page. EnsureReadyAsync shares one InitAsync task
 * among callers, and a semaphore serializes the init body; init tries a shared user data folder,
 * then a per-process one. NavigateFileAsync first ensures readiness, then maps the file's folder
 * to a virtual https host and navigates there. PostJsonToPage does nothing until initialization
 * has produced a core.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Cpq.Core;

namespace Cpq.Viewer;

internal sealed class ViewerWebViewHost : IDisposable
{
    private readonly string _suffix;
    private readonly string _virtualHost;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private CoreWebView2Environment? _env;
    private Task? _init;
    private bool _disposed;

    public Panel Host { get; }
    public WebView2 WebView { get; }

    public ViewerWebViewHost(string userDataSuffix)
    {
        _suffix = userDataSuffix;
        // For example, "viewer-shell" gives "cpq.viewer-shell"; underscores become hyphens and the
        // name is lower-cased.
        _virtualHost = "cpq." + userDataSuffix.Replace('_', '-').ToLowerInvariant();
        Host = new Panel { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.White };
        WebView = new WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = System.Drawing.Color.White,
            CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = UserDataFolder(userDataSuffix) },
        };
        Host.Controls.Add(WebView);
    }

    /// <summary>
    /// Returns at once after disposal or when ready. Concurrent callers await the same task, and a
    /// faulted task is replaced so a later call retries.
    /// </summary>
    public async Task EnsureReadyAsync()
    {
        if (_disposed || WebView.CoreWebView2 is not null)
            return;
        if (_init is null || _init.IsFaulted)
            _init = InitAsync();
        await _init;
    }

    /// <summary>
    /// Returns without navigating if initialization produced no core.
    /// </summary>
    public async Task NavigateFileAsync(string absolutePath)
    {
        await EnsureReadyAsync();
        var core = WebView.CoreWebView2;
        if (core is null)
            return;

        var full = Path.GetFullPath(absolutePath);
        var dir = Path.GetDirectoryName(full) ?? throw new InvalidOperationException("Invalid path");
        var file = Path.GetFileName(full);

        try
        {
            // Allow grants the page full access to every file in that folder under the virtual
            // host name.
            core.SetVirtualHostNameToFolderMapping(_virtualHost, dir, CoreWebView2HostResourceAccessKind.Allow);
        }
        catch (ArgumentException ex)
        {
            // Wraps the error with the folder path so the caller sees which directory failed.
            throw new InvalidOperationException("Folder mapping failed: " + dir + " (" + ex.Message + ")", ex);
        }

        // The name is escaped, so "my view.html" becomes "my%20view.html".
        core.Navigate($"https://{_virtualHost}/{Uri.EscapeDataString(file)}");
    }

    /// <summary>
    /// Without a core, for example before initialization or after disposal, the message is dropped.
    /// </summary>
    public void PostJsonToPage(string json) =>
        WebView.CoreWebView2?.PostWebMessageAsJson(json);

    /// <summary>
    /// The semaphore and the core re-check keep two overlapping calls from creating two
    /// environments.
    /// </summary>
    private async Task InitAsync()
    {
        await _lock.WaitAsync();
        try
        {
            if (WebView.CoreWebView2 is not null)
                return;

            // Reading Handle creates the control's window before the browser is attached.
            if (!WebView.IsHandleCreated)
                _ = WebView.Handle;

            Exception? last = null;
            foreach (var userData in new[]
            {
                UserDataFolder(_suffix),
                UserDataFolder(_suffix + "_pid" + Environment.ProcessId),
            })
            {
                // Four tries per folder with delays of 150, 300, 450 and 600 ms; both catch
                // branches retry any exception.
                for (var attempt = 0; attempt < 4; attempt++)
                {
                    try
                    {
                        _env = await CoreWebView2Environment.CreateAsync(userDataFolder: userData);
                        await WebView.EnsureCoreWebView2Async(_env);
                        WebView.AllowExternalDrop = false;
                        return;
                    }
                    catch (System.Runtime.InteropServices.COMException ex)
                        when (ex.HResult == unchecked((int)0x80070005)
                              || ex.HResult == unchecked((int)0x800700AA)
                              || ex.HResult == unchecked((int)0x8007139F))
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

            // After eight failed attempts the last exception faults _init, so the next
            // EnsureReadyAsync starts a new try.
            throw last ?? new InvalidOperationException("WebView2 initialization failed");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// For example, suffix "viewer-shell" gives LocalAppData/CadDesktop/WebView2viewer-shell,
    /// created if absent.
    /// </summary>
    private static string UserDataFolder(string suffix)
    {
        var root = Path.Combine(ProductDirs.LocalAppData, "CadDesktop", "WebView2" + suffix);
        Directory.CreateDirectory(root);
        return root;
    }

    /// <summary>
    /// A second call does nothing; after disposal EnsureReadyAsync returns without initializing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        try { WebView.Dispose(); } catch { /* ignore */ }
        _lock.Dispose();
    }
}
