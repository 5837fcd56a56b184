/*
 * Modal dialog that edits the shared device profile and binds the device. Fields are filled from
 * the profile on construction. Persist copies them back and saves to disk, and runs on Done, on
 * token reset and at the start of pairing. Pairing sends the code with the device name,
 * capabilities and tags through CadAxisClient. On success it stores the returned token and project
 * id.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cpq.Cad;
using Cpq.UI;
using MaterialSurface;

namespace Cpq.Autopilot;

public sealed class AutopilotSettingsForm : Form
{
    private readonly AutopilotProfile _profile;
    private readonly TextBox _api;
    private readonly TextBox _device;
    private readonly ComboBox _cad;
    private readonly TextBox _tags;
    private readonly TextBox _code;
    private readonly Label _status;

    /// <summary>
    /// Set by pairing and token reset so the owner can log the outcome after the dialog closes.
    /// Only the latest message is kept.
    /// </summary>
    public string? LastMessage { get; private set; }

    public AutopilotSettingsForm(AutopilotProfile profile)
    {
        _profile = profile;
        Text = "Настройки";
        GalleryDialogShell.PrepareForm(this);
        ShowInTaskbar = false;

        var header = GalleryDialogShell.CreateHeader("Настройки", "API · привязка устройства");

        var btnSave = WorkspaceChrome.PrimaryButton("Готово", 120, 32);
        // Done saves all fields before closing, so the caller's shared profile is already updated
        // when ShowDialog returns.
        btnSave.Click += (_, _) =>
        {
            Persist();
            DialogResult = DialogResult.OK;
            Close();
        };
        var footer = WorkspaceChrome.CreateDialogFooterPrimaryOnly(btnSave);

        var (scrollHost, body) = GalleryDialogShell.CreateFormBody();

        body.Controls.Add(WorkspaceChrome.CreateSectionHeading("Подключение"));
        body.Controls.Add(WorkspaceChrome.CreateFieldGroup("Адрес API", out _api, out _, _profile.ApiBaseUrl));
        body.Controls.Add(WorkspaceChrome.CreateFieldGroup("Имя устройства", out _device, out _, _profile.DeviceName));
        _cad = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Height = 28, Font = CpqTheme.UiFont };
        _cad.Items.AddRange(new object[] { "SOLIDWORKS", "T-FLEX" });
        var cur = _profile.CadSystem ?? "";
        // Any stored CAD name containing T-FLEX or TFlex, in any case, selects the second item.
        // Everything else, including null or empty, selects SOLIDWORKS.
        _cad.SelectedIndex = cur.IndexOf("T-FLEX", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             cur.IndexOf("TFlex", StringComparison.OrdinalIgnoreCase) >= 0
            ? 1
            : 0;
        body.Controls.Add(WorkspaceChrome.CreateFieldGroup("CAD", _cad, 32));
        body.Controls.Add(WorkspaceChrome.CreateFieldGroup("Теги очереди (cad-sw, cad-tflex)", out _tags, out _, string.Join(",", _profile.Tags)));
        body.Controls.Add(WorkspaceChrome.CreateFieldGroup("Код привязки из Кабинета", out _code, out _, ""));

        var btnPair = WorkspaceChrome.PrimaryButton("Привязать", 140, 32);
        // The button stays disabled while the request runs and is re-enabled in finally even on
        // failure. ConfigureAwait(true) keeps the continuation on the UI thread, where the
        // controls may be touched.
        btnPair.Click += async (_, _) =>
        {
            btnPair.Enabled = false;
            try
            {
                await PairAsync().ConfigureAwait(true);
            }
            finally
            {
                btnPair.Enabled = true;
            }
        };
        // While pairing is in flight the button is disabled, so any close attempt, Done included,
        // is cancelled. The |= keeps a cancel already set by another handler.
        FormClosing += (_, e) => e.Cancel |= !btnPair.Enabled;
        var btnReset = WorkspaceChrome.TertiaryButton("Сбросить токен", 140, 32);
        // Clears only the token, but Persist also saves whatever the other fields currently hold.
        btnReset.Click += (_, _) =>
        {
            _profile.DeviceToken = null;
            Persist();
            RefreshStatus();
            LastMessage = "Токен сброшен";
            Snackbar.MakeSnackbar(this, LastMessage, "", duration: 2f);
        };
        var pairRow = WorkspaceChrome.CreateFormActionStrip();
        pairRow.Dock = DockStyle.None;
        pairRow.Controls.Add(btnPair);
        pairRow.Controls.Add(btnReset);
        body.Controls.Add(pairRow);

        _status = new Label
        {
            Height = 36,
            Font = CpqTheme.StatusFont,
            ForeColor = CpqTheme.Muted,
            BackColor = Color.Transparent,
            Text = StatusText()
        };
        ApplyStatusStyle();
        body.Controls.Add(_status);

        GalleryDialogShell.Mount(this, header, scrollHost, footer);

        AcceptButton = btnSave;
    }

    private string StatusText()
    {
        if (string.IsNullOrWhiteSpace(_profile.DeviceToken))
            return "Статус: не привязан — введите код из Кабинета и нажмите «Привязать».";
        var token = _profile.DeviceToken;
        // Shows at most the last 8 characters. A 20-character token shows characters 13–20, and a
        // 5-character token shows all 5.
        var tail = token[^Math.Min(8, token.Length)..];
        return "Статус: привязан · …" + tail;
    }

    private void ApplyStatusStyle()
    {
        _status.ForeColor = !string.IsNullOrWhiteSpace(_profile.DeviceToken)
            ? CpqTheme.Success
            : CpqTheme.Warning;
        _status.Text = StatusText();
    }

    private void Persist()
    {
        _profile.ApiBaseUrl = _api.Text.Trim();
        // A blank device name falls back to the machine name.
        _profile.DeviceName = string.IsNullOrWhiteSpace(_device.Text) ? Environment.MachineName : _device.Text.Trim();
        _profile.CadSystem = _cad.SelectedItem?.ToString() ?? "SOLIDWORKS";
        // Tags are split on commas or semicolons, trimmed, and blanks are dropped. For example, "
        // a, ;b " becomes [a, b].
        _profile.Tags = _tags.Text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();
        AutopilotProfileStore.Save(_profile);
    }

    private void RefreshStatus()
    {
        ApplyStatusStyle();
    }

    /// <summary>
    /// Saves first so pairing uses the edited address, name, CAD system and tags. If the address or
    /// code is blank, it shows a dialog and stops.
    /// </summary>
    private async Task PairAsync()
    {
        Persist();
        if (string.IsNullOrWhiteSpace(_profile.ApiBaseUrl))
        {
            Dialog.Show(this, "Укажите адрес API.", "Платформа CPQ · Autopilot", Buttons.OK);
            return;
        }

        if (string.IsNullOrWhiteSpace(_code.Text))
        {
            Dialog.Show(this, "Введите код привязки из Кабинета.", "Платформа CPQ · Autopilot", Buttons.OK);
            return;
        }

        try
        {
            using var client = new CadAxisClient(_profile.ApiBaseUrl);
            var result = await client.PairWithCodeAsync(
                _code.Text.Trim(),
                _profile.DeviceName,
                AutopilotCapabilities.Current(_profile.CadSystem),
                _profile.Tags).ConfigureAwait(true);
            // On failure the stored token and project stay unchanged. The server message, or a
            // default text, becomes LastMessage.
            if (!result.Ok)
            {
                LastMessage = result.Message ?? "Привязка не удалась";
                Dialog.Show(this, LastMessage, "Платформа CPQ · Autopilot", Buttons.OK);
                return;
            }

            // On success the token and project id are saved, so the main window's chip shows the
            // binding once the dialog closes.
            _profile.DeviceToken = result.DeviceToken;
            _profile.ProjectId = result.ProjectId;
            AutopilotProfileStore.Save(_profile);
            LastMessage = "Привязано · " + result.DeviceId;
            RefreshStatus();
            Snackbar.MakeSnackbar(this, "Привязка выполнена", "", duration: 2.5f);
        }
        catch (Exception ex)
        {
            // Exceptions are shown in a dialog instead of reaching the click handler.
            LastMessage = ex.Message;
            Dialog.Show(this, LastMessage, "Платформа CPQ · Autopilot", Buttons.OK);
        }
    }
}
