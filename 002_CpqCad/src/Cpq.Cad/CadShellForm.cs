/*
 * Hosts the CAD desktop HTML shell in a WebView2 control and connects it to native code. On load
 * it resolves the cad entry page, creates the RPC hub, waits for WebView2, subscribes to web
 * messages and navigates to the page; any failure shows a message and closes the form. Incoming
 * rpc messages are parsed in the event handler and dispatched to the hub on the UI thread, and the
 * result or error is posted back under the same id. The hub pushes its own events through
 * PostPush.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using Cpq.UI;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Cpq.Cad;

/// <summary>CAD desktop — single HTML shell (<c>cad.html</c>).</summary>
public sealed class CadShellForm : Form
{
    private readonly CadWebViewHost _shellHost;
    /// <summary>
    /// Created only in BootShellAsync, before web messages are subscribed, so OnWebMessage can
    /// assume it is set.
    /// </summary>
    private CadAppRpcHub? _hub;

    public CadShellForm()
    {
        Text = CpqTheme.ProductCadWithBuild(GetType().Assembly);
        MinimumSize = new Size(1040, 720);
        Size = new Size(1240, 820);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = CpqTheme.Background;
        Font = CpqTheme.UiFont;

        try
        {
            // The window icon is taken from the executable; any failure keeps the default icon.
            var exeIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (exeIcon is not null)
                Icon = exeIcon;
        }
        catch
        {
            // icon optional
        }

        _shellHost = new CadWebViewHost("cad-shell")
        {
            Host = { Dock = DockStyle.Fill }
        };
        Controls.Add(_shellHost.Host);
        Load += async (_, _) => await BootShellAsync();
        FormClosed += (_, _) =>
        {
            // The hub may still be null here if boot stopped before creating it.
            _hub?.Dispose();
            _shellHost.Dispose();
        };
    }

    private async Task BootShellAsync()
    {
        if (!DesktopShellAssets.TryResolveEntryHtml("cad", out var index))
        {
            MessageBox.Show(
                "Не найден Assets/desktop-shell/cad.html.\n" +
                "Соберите оболочку: pnpm --filter @cpq/desktop-shell build\n" +
                "Или запустите Electron: pnpm --filter @cpq/cad-electron start",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Close();
            return;
        }

        try
        {
            _hub = new CadAppRpcHub(this, PostPush);
            await _shellHost.EnsureReadyAsync();
            var wv = _shellHost.WebView;
            var core = wv.CoreWebView2 ?? throw new InvalidOperationException("WebView2 not ready");
            core.Settings.AreDefaultContextMenusEnabled = true;
            core.Settings.AreDevToolsEnabled = true;
            // Removing the handler first keeps exactly one subscription even if boot runs more
            // than once.
            core.WebMessageReceived -= OnWebMessage;
            core.WebMessageReceived += OnWebMessage;
            await _shellHost.NavigateFileAsync(index);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Не удалось загрузить HTML-оболочку CAD:\n\n" + ex.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            string? raw;
            try { raw = e.TryGetWebMessageAsString() ?? e.WebMessageAsJson; }
            catch (ArgumentException) { raw = e.WebMessageAsJson; } // posted as an object, not a string
            if (string.IsNullOrWhiteSpace(raw)) return;
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            var type = root.TryGetProperty("type", out var tEl) ? tEl.GetString() : null;
            // ready messages need no reply, and any type other than rpc is ignored.
            if (string.Equals(type, "ready", StringComparison.OrdinalIgnoreCase)) return;
            if (string.Equals(type, "rpc", StringComparison.OrdinalIgnoreCase))
            {
                // A missing id or method throws and is swallowed by the outer catch, so the page
                // gets no reply at all.
                var id = root.GetProperty("id").GetInt32();
                var method = root.GetProperty("method").GetString() ?? "";
                // Params are copied out as raw text because doc is disposed when this handler
                // returns, before the queued call runs. Absent params become an empty object.
                var paramsJson = root.TryGetProperty("params", out var pEl)
                    ? pEl.GetRawText()
                    : "{}";
                // BeginInvoke queues the hub call on the UI thread without blocking the event.
                // Exceptions from the hub go back to the page as an rpc error with the same id.
                BeginInvoke(new Action(() =>
                {
                    try
                    {
                        using var pDoc = JsonDocument.Parse(paramsJson);
                        var result = _hub!.Invoke(method, pDoc.RootElement);
                        ReplyRpc(id, result);
                    }
                    catch (Exception ex)
                    {
                        ReplyRpcError(id, ex.Message);
                    }
                }));
            }
        }
        catch
        {
            // ignore malformed messages
        }
    }

    private void ReplyRpc(int id, object? result) =>
        _shellHost.PostJsonToPage(CadAppRpcHub.SerializeRpcResult(id, result));

    private void ReplyRpcError(int id, string error) =>
        _shellHost.PostJsonToPage(CadAppRpcHub.SerializeRpcError(id, error));

    private void PostPush(string eventName, object? payload) =>
        _shellHost.PostJsonToPage(CadAppRpcHub.SerializePush(eventName, payload));
}
