/*
 * Hosts the rule editor page in a WebView2 inside a modal form and returns the edited expression.
 * On Load, BootAsync prepares the web view, subscribes to page messages and opens either the
 * shell's index.html from disk or generated fallback HTML. When the page sends "ready", the dialog
 * replies with an init message holding the initial expression and the project snapshot. An "apply"
 * message stores the expression and closes with OK, and "cancel" closes with Cancel. Edit wraps
 * the whole exchange and returns null unless the result is OK.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Cpq.Core.Capture;
using Cpq.Core;
using Cpq.UI;

namespace Cpq.Cad;

/// <summary>
/// Оболочка rule-editor-shell во встроенном WebView2.
/// </summary>
public sealed class PropertyBuilderDialog : Form
{
    private readonly CadWebViewHost _host;
    private readonly string _initial;
    private readonly IReadOnlyList<ProjectEntityRef> _entities;
    private readonly string? _projectId;
    /// <summary>
    /// Set before the dialog closes itself, so the FormClosing handler leaves the chosen
    /// DialogResult alone.
    /// </summary>
    private bool _closing;

    public string Expression { get; private set; }

    public PropertyBuilderDialog(string initialExpression, IReadOnlyList<ProjectEntityRef> entities,
        string? projectId = null)
    {
        _initial = initialExpression ?? "";
        _entities = entities;
        // Starts as the initial text, so Expression is defined even if the page never sends
        // "apply".
        Expression = _initial;
        _projectId = projectId;

        Text = "Редактор правил";
        Size = new Size(1100, 720);
        MinimumSize = new Size(800, 520);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = CpqTheme.Background;
        Font = CpqTheme.UiFont;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = false;
        ShowInTaskbar = false;

        _host = new CadWebViewHost("rulebuilder");
        _host.Host.Dock = DockStyle.Fill;
        Controls.Add(_host.Host);
        Load += async (_, _) => await BootAsync();
        // Closing through the window frame leaves DialogResult at None, and that case is turned
        // into Cancel.
        FormClosing += (_, _) =>
        {
            if (_closing) return;
            if (DialogResult == DialogResult.None) DialogResult = DialogResult.Cancel;
        };
        // The web view host is disposed only after the form has fully closed.
        FormClosed += (_, _) => _host.Dispose();
    }

    private async Task BootAsync()
    {
        try
        {
            _host.Host.Visible = false; // Mono: a WebView2 that never starts must not get WM_PAINT (its BeginPaint is user32)
            await _host.EnsureReadyAsync();
            _host.Host.Visible = true;
            var core = _host.WebView.CoreWebView2 ?? throw new InvalidOperationException("WebView2 not ready");
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            // Removing the handler before adding it keeps a single subscription if boot runs more
            // than once.
            core.WebMessageReceived -= OnWebMessage;
            core.WebMessageReceived += OnWebMessage;

            // When no shell file is found, generated HTML is used with the same initial expression
            // and an entity catalog.
            var indexPath = ResolveShellIndexPath();
            if (indexPath == null || !File.Exists(indexPath))
            {
                // нет собранной оболочки: встроенная страница редактора (те же сообщения ready / cancel / apply)
                await _host.NavigateHtmlAsync(RuleBuilderHtml.Build(_initial, RuleBuilderHtml.BuildCatalog(_entities)));
                return;
            }
            await _host.NavigateFileAsync(indexPath);
        }
        catch (Exception ex)
        {
            // Any boot failure shows an alert and closes the dialog with Cancel, with _closing set
            // first.
            UiMsg.Alert(this, "Не удалось открыть редактор правил (WebView2).\n" + ex.Message, Text);
            DialogResult = DialogResult.Cancel;
            _closing = true;
            Close();
        }
    }

    private static string? ResolveShellIndexPath()
    {
        var baseDir = AppContext.BaseDirectory;
        // The candidate paths are checked in order, and the first existing file is used.
        var candidates = new[]
        {
            Path.Combine(baseDir, "Assets", "rule-editor-shell", "index.html"),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "Assets", "rule-editor-shell", "index.html")),
        };
        foreach (var cand in candidates)
            if (File.Exists(cand)) return cand;
        return null;
    }

    private void SendInit()
    {
        object? snapshotObj = null;
        var snap = ProjectStore.LoadSnapshotElement(_projectId);
        if (snap is { } s)
        {
            // The snapshot is turned back into an object so the serializer nests it as JSON rather
            // than a quoted string. If parsing fails, project becomes null.
            try { snapshotObj = JsonSerializer.Deserialize<object>(s.GetRawText()); }
            catch { snapshotObj = null; }
        }

        var init = JsonSerializer.Serialize(new
        {
            type = "init",
            expression = _initial,
            project = snapshotObj,
        });

        _host.PostJsonToPage(init);
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // The message text is accepted either as a plain string or in its JSON form.
            var raw = e.TryGetWebMessageAsString() ?? e.WebMessageAsJson;
            if (string.IsNullOrWhiteSpace(raw)) return;
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // A non-string "type" makes GetString throw, and the outer catch then ignores the
            // whole message.
            var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;
            if (string.Equals(type, "ready", StringComparison.OrdinalIgnoreCase))
            {
                // BeginInvoke moves the work onto the form's UI thread, and it runs after this
                // handler returns.
                BeginInvoke(new Action(SendInit));
                return;
            }
            if (string.Equals(type, "cancel", StringComparison.OrdinalIgnoreCase))
            {
                BeginInvoke(new Action(() =>
                {
                    DialogResult = DialogResult.Cancel;
                    _closing = true;
                    Close();
                }));
                return;
            }
            if (string.Equals(type, "apply", StringComparison.OrdinalIgnoreCase))
            {
                // A missing expression still applies and closes with OK, returning an empty
                // string.
                var expr = root.TryGetProperty("expression", out var x) ? (x.GetString() ?? "") : "";
                BeginInvoke(new Action(() =>
                {
                    Expression = expr;
                    DialogResult = DialogResult.OK;
                    _closing = true;
                    Close();
                }));
            }
        }
        catch
        {
            // ignore
        }
    }

    public static string? Edit(IWin32Window owner, string expression, IReadOnlyList<ProjectEntityRef> entities,
        string? projectId = null)
    {
        // The dialog is disposed when Edit returns, after Expression has been read.
        using var dlg = new PropertyBuilderDialog(expression, entities, projectId);
        return dlg.ShowDialog(owner) == DialogResult.OK ? dlg.Expression : null;
    }
}
