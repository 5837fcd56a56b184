/*
 * Hosts the Autopilot UI as an HTML page in a WebView and acts as a small RPC server for it. The
 * page posts JSON messages with type "rpc", an id, a method and optional params, and each one is
 * answered with an "rpc-result" or "rpc-error" carrying the same id. Queue mode changes come from
 * the page or from the tray menu, and both go through SetQueue to start, pause or stop the
 * AutopilotHost queue. After each mode change, new log line or successful call, the form posts an
 * "autopilotState" event that holds only the event name. The page then reads the full state with
 * getAutopilotState.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cpq.Autopilot;
using Microsoft.Web.WebView2.Core;
using Cpq.Cad;
using Cpq.UI;

namespace Cpq.Autopilot;

public sealed class AutopilotShellForm : Form
{
    static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    readonly CadWebViewHost _host;
    readonly AutopilotHost _queue;
    readonly AutopilotProfile _profile;
    /// <summary>
    /// The form's own record of the mode, reported to the page; it starts as Stop, and only
    /// SetQueue changes it.
    /// </summary>
    QueueMode _mode = QueueMode.Stop;
    readonly NotifyIcon _tray;
    /// <summary>
    /// Timestamped log lines shown in the page, capped at 200 by Log.
    /// </summary>
    readonly List<string> _log = new();

    enum QueueMode { Stop, Pause, Run }

    public AutopilotShellForm()
    {
        _profile = AutopilotProfileStore.Load();
        // The queue gets a callback rather than the profile itself, so it reads _profile through
        // the lambda each time it needs it.
        _queue = new AutopilotHost(() => _profile, Log);
        _host = new CadWebViewHost("autopilot-shell");

        Text = "Платформа CPQ · Autopilot";
        MinimumSize = new Size(880, 560);
        Size = new Size(1040, 680);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = CpqTheme.Background;
        Font = CpqTheme.UiFont;
        try
        {
            var ico = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (ico != null) Icon = ico;
        }
        catch { /* ignore */ }

        _host.Host.Dock = DockStyle.Fill;
        Controls.Add(_host.Host);

        _tray = new NotifyIcon
        {
            Text = "Платформа CPQ · Autopilot",
            Visible = true,
            Icon = Icon ?? SystemIcons.Application
        };
        var menu = new ContextMenuStrip { Font = CpqTheme.UiFont };
        menu.Items.Add("Старт", null, (_, _) => SetQueue(QueueMode.Run));
        menu.Items.Add("Пауза", null, (_, _) => SetQueue(QueueMode.Pause));
        menu.Items.Add("Стоп", null, (_, _) => SetQueue(QueueMode.Stop));
        menu.Items.Add("Выход", null, (_, _) => Close());
        _tray.ContextMenuStrip = menu;

        Load += async (_, _) => await BootAsync();
        // On close the tray icon is hidden, then the queue and the WebView host are disposed.
        FormClosed += (_, _) =>
        {
            _tray.Visible = false;
            _queue.Dispose();
            _host.Dispose();
        };
        Log("Платформа CPQ · Autopilot");
    }

    async Task BootAsync()
    {
        // If the entry HTML can't be resolved, the user is warned and the form closes before the
        // WebView is initialised.
        if (!DesktopShellAssets.TryResolveEntryHtml("autopilot", out var entry))
        {
            MessageBox.Show(
                "Не найден Assets/desktop-shell/autopilot.html.\nСоберите: pnpm --filter @cpq/desktop-shell build",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Close();
            return;
        }

        await _host.EnsureReadyAsync();
        // The handler is attached after EnsureReadyAsync and before navigation, so messages from
        // the page are caught once it loads. If CoreWebView2 is null, no handler is attached.
        if (_host.WebView.CoreWebView2 is { } core)
            core.WebMessageReceived += OnWebMessage;

        await _host.NavigateFileAsync(entry);
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // A string message is used as it is; otherwise the message's JSON form is parsed.
            var json = e.TryGetWebMessageAsString() ?? e.WebMessageAsJson;
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!string.Equals(root.GetProperty("type").GetString(), "rpc", StringComparison.OrdinalIgnoreCase))
                return;
            var id = root.GetProperty("id").GetInt32();
            var method = root.GetProperty("method").GetString() ?? "";
            // Params are copied as raw text because doc is disposed when this method returns,
            // while the delegate below runs later.
            var paramsJson = root.TryGetProperty("params", out var prm) ? prm.GetRawText() : "{}";
            // BeginInvoke runs HandleRpc on the UI thread, since it can open a modal dialog and
            // changes form state.
            BeginInvoke(() =>
            {
                using var pdoc = JsonDocument.Parse(paramsJson);
                HandleRpc(id, method, pdoc.RootElement);
            });
        }
        catch { /* malformed message from page — drop */ }
    }

    private void HandleRpc(int id, string method, JsonElement parms)
    {
        try
        {
            // getAutopilotState returns the state object. openSettings and setQueue reply with a
            // null result. Any other method throws, so the page gets an rpc-error with "Unknown: "
            // and the method name.
            object? result = method switch
            {
                "getAutopilotState" => BuildState(),
                "openSettings" => RunVoid(OpenSettings),
                "setQueue" => RunVoid(() =>
                {
                    // A missing or null "mode" counts as "stop", and any value other than "run" or
                    // "pause" also maps to Stop. For example, {"mode":"pause"} gives Pause and
                    // {"mode":"RUN"} gives Stop.
                    var raw = parms.TryGetProperty("mode", out var m) ? m.GetString() ?? "stop" : "stop";
                    var mode = raw switch
                    {
                        "run" => QueueMode.Run,
                        "pause" => QueueMode.Pause,
                        _ => QueueMode.Stop
                    };
                    SetQueue(mode);
                }),
                _ => throw new InvalidOperationException("Unknown: " + method)
            };
            Reply(id, result);
            // A state event follows only a successful reply; after an error, only the rpc-error is
            // sent.
            PushState();
        }
        catch (Exception ex)
        {
            ReplyError(id, ex.Message);
        }
    }

    /// <summary>
    /// Wraps a void action so it can sit in the switch expression, which needs a value in each arm.
    /// </summary>
    private static object? RunVoid(Action a) { a(); return null; }

    private object BuildState() => new
    {
        chip = ChipText(),
        status = StatusText(),
        mode = _mode.ToString().ToLowerInvariant(),
        log = _log.ToArray(),
    };

    private void OpenSettings()
    {
        using var dlg = new AutopilotSettingsForm(_profile);
        dlg.ShowDialog(this);
        // A non-blank LastMessage left by the settings dialog is copied into the log.
        if (!string.IsNullOrWhiteSpace(dlg.LastMessage)) Log(dlg.LastMessage);
    }

    private void SetQueue(QueueMode mode)
    {
        _mode = mode;
        switch (mode)
        {
            case QueueMode.Pause: _queue.Pause(); break;
            case QueueMode.Run: _queue.Start(); break;
            default: _queue.Stop(); break;
        }
        PushState();
    }

    private string ChipText()
    {
        // A blank device name shows as "—", and the name is trimmed otherwise.
        var dev = string.IsNullOrWhiteSpace(_profile.DeviceName) ? "—" : _profile.DeviceName.Trim();
        if (string.IsNullOrWhiteSpace(_profile.DeviceToken))
            return "Устройство: " + dev + " · не привязано";
        return "Устройство: " + dev;
    }

    private string StatusText() => _mode switch
    {
        QueueMode.Run when string.IsNullOrWhiteSpace(_profile.DeviceToken) => "Очередь запущена · нет привязки",
        QueueMode.Run => "Работает · очередь активна",
        QueueMode.Pause => "Пауза · новые задания не берутся",
        _ => "Остановлен"
    };

    private void Log(string line)
    {
        _log.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + line);
        while (_log.Count > 200) _log.RemoveAt(0);
        PushState();
    }

    private void Reply(int id, object? result)
    {
        var payload = new { type = "rpc-result", id, result };
        _host.PostJsonToPage(JsonSerializer.Serialize(payload, JsonOpts));
    }

    private void ReplyError(int id, string error)
    {
        var payload = new { type = "rpc-error", id, error };
        _host.PostJsonToPage(JsonSerializer.Serialize(payload, JsonOpts));
    }

    private void PushState()
    {
        // Posts only the event name, and @event is used because "event" is a C# keyword.
        _host.PostJsonToPage(JsonSerializer.Serialize(new { @event = "autopilotState" }, JsonOpts));
    }
}
