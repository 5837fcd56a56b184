/*
 * Wraps a WebView2 control in a bordered panel and manages its one-time initialization, local-file
 * navigation and messages to the page. Both navigate methods await EnsureReadyAsync, while
 * PostJsonToPage silently drops messages until the core exists. Initialization is serialized by a
 * semaphore and retried across a shared and a per-process user data folder. Local files are served
 * through a virtual https host name mapped onto the file's folder.
 */
using System.Drawing;
using System.Windows.Forms;
using Cpq.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Cpq.Cad;

/// <summary>WebView2 host for the shared desktop HTML shell inside WinForms.</summary>
public sealed class CadWebViewHost : IDisposable
{
    private readonly string _suffix;
    public Panel Host { get; } = new()
    {
        Dock = DockStyle.Fill,
        BackColor = Color.White,
        Padding = new Padding(1),
        BorderStyle = BorderStyle.FixedSingle,
    };
    public WebView2 WebView { get; }
    private CoreWebView2Environment? _env;
    /// <summary>
    /// Pending or finished initialization task, shared by concurrent callers of EnsureReadyAsync.
    /// </summary>
    private Task? _init;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private bool _disposed;

    public CadWebViewHost(string userDataSuffix)
    {
        _suffix = userDataSuffix;
        WebView = new WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = Color.White,
            CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = UserDataFolder(userDataSuffix),
            }
        };
        Host.Controls.Add(WebView);
    }

    public async Task EnsureReadyAsync()
    {
        if (_disposed || WebView.CoreWebView2 is not null) return;
        // Reuses the in-flight or completed task unless it faulted. A faulted task is replaced, so
        // a later call retries from scratch.
        if (_init is { IsFaulted: false })
        {
            await _init;
            return;
        }

        _init = InitAsync();
        await _init;
    }

    public async Task NavigateHtmlAsync(string html)
    {
        await EnsureReadyAsync();
        if (WebView.CoreWebView2 is not null)
            WebView.NavigateToString(html);
    }

    public async Task NavigateFileAsync(string absolutePath)
    {
        await EnsureReadyAsync();
        var core = WebView.CoreWebView2;
        if (core is null) return;
        var full = Path.GetFullPath(absolutePath);
        var directory = Path.GetDirectoryName(full)
            ?? throw new InvalidOperationException("Invalid path");
        var file = Path.GetFileName(full);
        var hostName = "cpq." + _suffix.Replace('_', '-').ToLowerInvariant();
        try
        {
            core.SetVirtualHostNameToFolderMapping(
                hostName,
                directory,
                CoreWebView2HostResourceAccessKind.Allow);
        }
        catch (ArgumentException)
        {
            // already mapped (to an earlier file's folder): map it to this one
            core.ClearVirtualHostNameToFolderMapping(hostName);
            core.SetVirtualHostNameToFolderMapping(
                hostName,
                directory,
                CoreWebView2HostResourceAccessKind.Allow);
        }

        // Only the file name is escaped, and an escaped backslash is turned back into a slash.
        core.Navigate($"https://{hostName}/{Uri.EscapeDataString(file).Replace("%5C", "/")}");
    }

    public void PostJsonToPage(string json)
    {
        if (WebView.CoreWebView2 is not null)
            WebView.CoreWebView2.PostWebMessageAsJson(json);
    }

    private async Task InitAsync()
    {
        await _lock.WaitAsync();
        try
        {
            if (WebView.CoreWebView2 is not null)
                return;
            // Reading Handle forces the control's window to be created before initialization
            // starts.
            if (!WebView.IsHandleCreated)
                _ = WebView.Handle;

            Exception? last = null;
            // The shared folder is tried first. If it stays unusable, a folder suffixed with this
            // process id is tried, e.g. WebView2cad-shell_pid4120.
            var userDataFolders = new[]
            {
                UserDataFolder(_suffix),
                UserDataFolder(_suffix + "_pid" + Environment.ProcessId),
            };
            foreach (var userData in userDataFolders)
            {
                // Each folder gets four attempts with growing waits of 150, 300, 450 and 600 ms,
                // eight attempts in all. The listed COM codes and any other exception are retried
                // the same way, and the last error is rethrown once every attempt has failed.
                for (var attempt = 0; attempt < 4; attempt++)
                {
                    try
                    {
                        _env = await CoreWebView2Environment.CreateAsync(null, userData);
                        await WebView.EnsureCoreWebView2Async(_env);
                        WebView.AllowExternalDrop = false;
                        return;
                    }
                    catch (System.Runtime.InteropServices.COMException ex)
                        when (unchecked((uint)ex.HResult) is
                              0x80070005u or 0x800700AAu or 0x8007139Fu)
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
            throw last ?? new InvalidOperationException("WebView2 initialization failed");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Creates the folder on every call, so WebView2 always receives an existing directory under
    /// the product's local app data.
    /// </summary>
    private static string UserDataFolder(string suffix)
    {
        var dir = Path.Combine(ProductDirs.LocalAppData, "CadDesktop", $"WebView2{suffix}");
        Directory.CreateDirectory(dir);
        return dir;
    }

    public void Dispose()
    {
        // Guarded by _disposed, so repeated calls do nothing; EnsureReadyAsync also returns early
        // once disposed.
        if (_disposed) return;
        _disposed = true;
        try { WebView.Dispose(); } catch { /* ignore */ }
        _lock.Dispose();
    }
}
