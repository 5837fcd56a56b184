/*
 * Main window for Autopilot. It loads the saved profile and builds a header with a device/project
 * chip and a settings button, a Start/Pause/Stop strip, a log pane, and a tray icon that offers
 * the same commands. Queue buttons and tray items all go through SetQueue, which records the mode,
 * drives the AutopilotHost and repaints the status bar. The host and the settings dialog share one
 * profile instance, so edits made in settings are seen by both. Log may be called from any thread
 * and reposts itself to the UI thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Cpq.Cad;
using Cpq.Core;
using Cpq.Core.AppSuite;
using Cpq.UI;
using MaterialSurface;

namespace Cpq.Autopilot;

public sealed class AutopilotMainForm : Form
{
    private readonly AutopilotHost _host;
    private readonly AutopilotProfile _profile;
    private readonly ListBox _log;
    private readonly Label _chipLabel;
    private readonly Label _status;
    private readonly NotifyIcon _tray;
    /// <summary>
    /// This is UI state only and is not persisted. It starts as Stop so the first RefreshChrome
    /// shows the stopped text.
    /// </summary>
    private QueueMode _mode = QueueMode.Stop;

    public AutopilotMainForm()
    {
        _profile = AutopilotProfileStore.Load();
        Text = "Платформа CPQ · Autopilot";
        MinimumSize = new Size(880, 560);
        Size = new Size(1040, 680);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = CpqTheme.Background;
        Font = CpqTheme.UiFont;
        // Uses the executable's own icon for the window and, through Icon, for the tray. Any
        // failure keeps the default icon.
        try
        {
            var exe = System.Windows.Forms.Application.ExecutablePath;
            var icon = System.Drawing.Icon.ExtractAssociatedIcon(exe);
            if (icon != null)
                Icon = icon;
        }
        catch
        {
            /* остаётся иконка по умолчанию */
        }

        var header = CpqTheme.CreateHeaderCard(56);
        header.Padding = new Padding(16, 10, 16, 10);
        header.Controls.Add(new Label
        {
            AutoSize = true,
            Text = "Платформа CPQ · Autopilot",
            Font = CpqTheme.BrandFont,
            ForeColor = CpqTheme.Primary,
            Location = new Point(16, 16),
            BackColor = Color.Transparent
        });
        var chip = WorkspaceChrome.CreateProjectChip(ChipText(), out _chipLabel);
        chip.Location = new Point(280, 14);
        header.Controls.Add(chip);

        var btnSettings = WorkspaceChrome.PrimaryButton("Настройки", 120, 32);
        btnSettings.Click += (_, _) => OpenSettings();
        header.Controls.Add(btnSettings);

        // Pins the settings button 16 px from the right edge and stretches the chip to end 12 px
        // before it, never narrower than 160. With a client width of 1040, the button's Left is
        // 904 and the chip is 904 − 280 − 12 = 612 wide.
        header.Resize += (_, _) =>
        {
            btnSettings.Left = header.ClientSize.Width - btnSettings.Width - 16;
            btnSettings.Top = 12;
            chip.Width = Math.Max(160, btnSettings.Left - chip.Left - 12);
            _chipLabel.Width = chip.Width;
        };

        _status = WorkspaceChrome.CreateStatusBar("Остановлен");
        var strip = WorkspaceChrome.CreateCommandStrip();
        var btnStart = WorkspaceChrome.PrimaryButton("Старт", 120, 32);
        btnStart.Click += (_, _) => SetQueue(QueueMode.Run);
        var btnPause = WorkspaceChrome.SecondaryButton("Пауза", 120, 32);
        btnPause.Click += (_, _) => SetQueue(QueueMode.Pause);
        var btnStop = WorkspaceChrome.SecondaryButton("Стоп", 120, 32);
        btnStop.Click += (_, _) => SetQueue(QueueMode.Stop);
        strip.Controls.Add(btnStart);
        strip.Controls.Add(btnPause);
        strip.Controls.Add(btnStop);
        var tips = new ToolTip();
        tips.SetToolTip(btnStart, "Брать задания из очереди Generate");
        tips.SetToolTip(btnPause, "Оставаться онлайн, но не брать новые задания");
        tips.SetToolTip(btnStop, "Выключить очередь: без heartbeat, устройство офлайн");
        var stripHint = WorkspaceChrome.CreateStripHint("Старт — брать задания. Пауза — онлайн, новые не брать. Стоп — очередь выключена.");

        var body = WorkspaceChrome.CreateTabBody(out var paneArea);
        _log = new ListBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = CpqTheme.Surface,
            ForeColor = CpqTheme.Text,
            Font = CpqTheme.StatusFont,
            IntegralHeight = false
        };
        var logPane = WorkspaceChrome.CreatePane("Журнал", _log);
        paneArea.Controls.Add(logPane);
        body.Controls.Add(paneArea);
        body.Controls.Add(_status);
        body.Controls.Add(stripHint);
        body.Controls.Add(strip);

        Controls.Add(body);
        Controls.Add(header);

        // The host reads the profile through a delegate that returns the same instance the
        // settings dialog edits. It reports through Log, which may be invoked off the UI thread.
        _host = new AutopilotHost(() => _profile, Log);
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
        menu.Items.Add("Настройки…", null, (_, _) => OpenSettings());
        menu.Items.Add("Открыть", null, (_, _) =>
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        });
        menu.Items.Add("Выход", null, (_, _) => Close());
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) =>
        {
            Show();
            WindowState = FormWindowState.Normal;
        };

        // Runs on every close, including Exit from the tray menu. The tray icon is hidden first so
        // it leaves the notification area, then the host is disposed.
        FormClosing += (_, _) =>
        {
            _tray.Visible = false;
            _host.Dispose();
        };

        RefreshChrome();
        Log("Платформа CPQ · Autopilot");
    }

    /// <summary>
    /// With no token the chip says "not bound" whatever the project id is. A blank name or project
    /// shows a dash.
    /// </summary>
    private string ChipText()
    {
        var device = string.IsNullOrWhiteSpace(_profile.DeviceName) ? "—" : _profile.DeviceName.Trim();
        var project = string.IsNullOrWhiteSpace(_profile.ProjectId) ? "—" : _profile.ProjectId.Trim();
        if (string.IsNullOrWhiteSpace(_profile.DeviceToken))
            return "Устройство: " + device + " · не привязано";
        return "Устройство: " + device + " · " + project;
    }

    private void RefreshChrome()
    {
        _chipLabel.Text = ChipText();
        // Run counts as active only when a token exists. Run without a token gets its own text
        // and, like Pause and Stop, the muted colour.
        _status.Text = _mode switch
        {
            QueueMode.Run when !string.IsNullOrWhiteSpace(_profile.DeviceToken) => "Работает · очередь активна",
            QueueMode.Run => "Очередь запущена · нет привязки",
            QueueMode.Pause => "Пауза · новые задания не берутся",
            _ => "Остановлен"
        };
        _status.ForeColor = _mode == QueueMode.Run && !string.IsNullOrWhiteSpace(_profile.DeviceToken)
            ? CpqTheme.Success
            : CpqTheme.Muted;
    }

    private void OpenSettings()
    {
        // The dialog edits _profile in place. After it closes, RefreshChrome picks up a changed
        // name or token, and the dialog's last message goes to the log.
        using var dlg = new AutopilotSettingsForm(_profile);
        dlg.ShowDialog(this);
        RefreshChrome();
        if (!string.IsNullOrWhiteSpace(dlg.LastMessage))
            Log(dlg.LastMessage);
    }

    private enum QueueMode
    {
        Stop,
        Pause,
        Run
    }

    private void SetQueue(QueueMode mode)
    {
        // The mode is stored before the host call so RefreshChrome reflects the request. Anything
        // other than Run or Pause stops the host.
        _mode = mode;
        switch (mode)
        {
            case QueueMode.Run:
                _host.Start();
                break;
            case QueueMode.Pause:
                _host.Pause();
                break;
            default:
                _host.Stop();
                break;
        }

        RefreshChrome();
    }

    private void Log(string line)
    {
        // Calls from other threads are queued with BeginInvoke rather than blocking, so a logging
        // worker never waits on the UI.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => Log(line)));
            return;
        }

        _log.Items.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + line);
        // Scrolls so the newest entry stays in view.
        _log.TopIndex = Math.Max(0, _log.Items.Count - 1);
    }
}
