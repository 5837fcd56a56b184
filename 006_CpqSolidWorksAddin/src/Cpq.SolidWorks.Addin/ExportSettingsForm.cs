/*
 * Builds a modal dialog that gathers export choices for a .cpq package and, on confirmation, packs
 * them into an ExportOptions object read through ResultOptions. The constructor lays out the
 * controls, then restores the previous choices from the current user's registry, then refreshes
 * the detail hint. AcceptExport checks and normalises the path, creates its folder, builds the
 * options and saves the current choices back to the registry. ResultOptions is set only on that
 * path, so it stays null when the dialog is cancelled or closed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Cpq.Addin.Gallery;
using Cpq.Core.Models;
using Microsoft.Win32;

namespace Cpq.SolidWorks.Addin;

/// <summary>Configure glTF/JSX export for the active document.</summary>
internal sealed class ExportSettingsForm : Form
{
    /// <summary>
    /// Settings are written only under this key; LegacyRegPath is used solely for reading, when
    /// this key does not exist.
    /// </summary>
    private const string RegPath = @"SOFTWARE\PlatformaCPQ\CadDesktop\ExportSettings";
    private const string LegacyRegPath = @"SOFTWARE\MidaNex\CadDesktop\ExportSettings";

    private readonly TextBox _path;
    private readonly RadioButton _lodUltra;
    private readonly RadioButton _lodFine;
    private readonly RadioButton _lodMedium;
    private readonly RadioButton _lodCoarse;
    private readonly Label _lodHint;
    private readonly ComboBox _coordSystem;
    private readonly CheckBox _textures;
    private readonly CheckBox _hidden;
    private readonly CheckBox _jsx;
    private readonly CheckBox _openViewer;
    /// <summary>
    /// File name taken from the suggested path; both the browse dialog and the restored last folder
    /// reuse it.
    /// </summary>
    private readonly string _defaultFileName;

    /// <summary>
    /// Null until AcceptExport succeeds; the caller should read it only after a DialogResult.OK.
    /// </summary>
    public ExportOptions ResultOptions { get; private set; }

    public ExportSettingsForm(string documentTitle, string suggestedPath)
    {
        _defaultFileName = Path.GetFileName(suggestedPath);
        Text = "Экспорт";
        // Prepared before any controls are added, so the body, header and footer built below mount
        // into a form that is already sized.
        AddinDialogLayout.PrepareForm(this, 600, 640);

        var header = AddinDialogLayout.CreateHeader("Экспорт в .cpq", documentTitle);
        var (bodyPanel, body) = AddinDialogLayout.CreateFormBody();

        var browse = AddinChrome.OutlineButton("Обзор…", 96, (_, _) => BrowsePath());
        body.Controls.Add(AddinDialogLayout.CreatePathPickerRow("Файл архива", out _path, suggestedPath, browse));

        _lodUltra = MakeLodRadio("Максимум — как в CAD (рекомендуется)", true);
        _lodFine = MakeLodRadio("Высокое — почти как CAD, быстрее", false);
        _lodMedium = MakeLodRadio("Среднее — крупные сборки", false);
        _lodCoarse = MakeLodRadio("Быстрое — только превью (заметна аппроксимация)", false);
        _lodHint = new Label
        {
            AutoSize = true,
            ForeColor = AddinDialogLayout.Cta,
            Font = AddinDialogLayout.CaptionFont,
            MaximumSize = new Size(520, 0),
            Margin = new Padding(4, 8, 4, 0),
        };
        // All four radios share one handler because checking one unchecks another, and the hint
        // must follow whichever ends up checked.
        _lodUltra.CheckedChanged += (_, _) => UpdateLodHint();
        _lodFine.CheckedChanged += (_, _) => UpdateLodHint();
        _lodMedium.CheckedChanged += (_, _) => UpdateLodHint();
        _lodCoarse.CheckedChanged += (_, _) => UpdateLodHint();

        var lodPanel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
            BackColor = Color.Transparent,
        };
        lodPanel.Controls.AddRange(new Control[] { _lodUltra, _lodFine, _lodMedium, _lodCoarse, _lodHint });
        body.Controls.Add(AddinDialogLayout.CreateBorderedSection("Качество геометрии (детализация)", lodPanel));

        _coordSystem = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = AddinDialogLayout.UiFont,
        };
        _coordSystem.Items.AddRange(new object[]
        {
            "Z вверх — как в SOLIDWORKS / инженерная СК",
            "Y вверх — glTF / Three.js",
            "Как в экспорте CAD (без доп. поворота)",
        });
        // Index 0 is the default; the order of these items must match SelectedCoordinateSystem and
        // IndexOfCoordinateSystem.
        _coordSystem.SelectedIndex = 0;
        body.Controls.Add(AddinDialogLayout.CreateFieldGroup("Система координат", _coordSystem, 34));

        _textures = MakeCheckBox("Экспортировать текстуры / материалы", true);
        _hidden = MakeCheckBox("Включать скрытые объекты", false);
        _jsx = MakeCheckBox("Генерировать Model.jsx", true);
        _openViewer = MakeCheckBox("Открыть в Viewer после экспорта", true);
        body.Controls.AddRange(new Control[] { _textures, _hidden, _jsx, _openViewer });

        var ok = AddinChrome.PrimaryButton("Экспорт", 104, (_, _) => AcceptExport());
        var cancel = AddinChrome.OutlineButton("Отмена", 96);
        cancel.DialogResult = DialogResult.Cancel;

        var footer = AddinDialogLayout.CreateFooter(ok, cancel);
        AcceptButton = ok;
        CancelButton = cancel;

        AddinDialogLayout.Mount(this, header, bodyPanel, footer);
        // Runs after every control exists, so stored values replace the constructor defaults; the
        // hint is then refreshed explicitly so it matches the restored detail level even when no
        // radio changed.
        LoadSettings();
        UpdateLodHint();
    }

    private static RadioButton MakeLodRadio(string text, bool check)
    {
        return new RadioButton
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            Checked = check,
            ForeColor = AddinDialogLayout.Ink,
            Font = AddinDialogLayout.UiFont,
            Margin = new Padding(0, 2, 0, 2),
        };
    }

    private static CheckBox MakeCheckBox(string text, bool check)
    {
        return new CheckBox
        {
            Text = text,
            Checked = check,
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            ForeColor = AddinDialogLayout.Ink,
            Font = AddinDialogLayout.UiFont,
            Margin = new Padding(0, 4, 0, 4),
        };
    }

    /// <summary>
    /// Falls through to the Coarse text whenever none of the first three radios is checked.
    /// </summary>
    private void UpdateLodHint()
    {
        if (_lodUltra.Checked)
            _lodHint.Text = "Приоритет: визуальное совпадение с SOLIDWORKS. Угол ≈1°, допуск ≈0.005. Крупные сборки: дольше экспорт и выше нагрузка на CPU/GPU.";
        else if (_lodFine.Checked)
            _lodHint.Text = "Высокая детализация для большинства деталей. Чуть легче, чем «Максимум».";
        else if (_lodMedium.Checked)
            _lodHint.Text = "Баланс для сборок. Мелкий крепёж и фаски могут упрощаться.";
        else
            _lodHint.Text = "Быстрый просмотр. Круги/цилиндры могут выглядеть многогранниками — не для финальной проверки.";
    }

    /// <summary>
    /// Maps the checked radio to a preset, and returns Coarse when none of the other three is
    /// checked.
    /// </summary>
    private LodPreset SelectedLod
    {
        get
        {
            if (_lodUltra.Checked) return LodPreset.Ultra;
            if (_lodFine.Checked) return LodPreset.Fine;
            if (_lodMedium.Checked) return LodPreset.Medium;
            return LodPreset.Coarse;
        }
    }

    /// <summary>
    /// Any index other than 1 or 2, including -1 for no selection, gives ZUp. This mapping and
    /// IndexOfCoordinateSystem must stay exact inverses of each other.
    /// </summary>
    private CoordinateSystemPreset SelectedCoordinateSystem =>
        _coordSystem.SelectedIndex switch
        {
            1 => CoordinateSystemPreset.YUp,
            2 => CoordinateSystemPreset.Unchanged,
            _ => CoordinateSystemPreset.ZUp,
        };

    private static int IndexOfCoordinateSystem(CoordinateSystemPreset cs) => cs switch
    {
        CoordinateSystemPreset.YUp => 1,
        CoordinateSystemPreset.Unchanged => 2,
        _ => 0,
    };

    private void BrowsePath()
    {
        // The file name offered is the name from the current text, or the default name when the
        // box is blank; the starting folder is used only if it exists.
        using var dlg = new SaveFileDialog
        {
            Filter = "Пакет модели (*.cpq)|*.cpq",
            FileName = string.IsNullOrWhiteSpace(_path.Text)
                ? _defaultFileName
                : Path.GetFileName(_path.Text),
            Title = "Сохранить .cpq",
            InitialDirectory = TryDir(_path.Text),
        };
        if (dlg.ShowDialog(this) == DialogResult.OK)
            _path.Text = dlg.FileName;
    }

    /// <summary>
    /// Returns null instead of throwing when the path is empty, malformed, or its folder is absent,
    /// which leaves the choice of starting folder to the save dialog.
    /// </summary>
    private static string? TryDir(string path)
    {
        try
        {
            var dir = Path.GetDirectoryName(path);
            return Directory.Exists(dir) ? dir : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Stops with a message and leaves the dialog open when the path is blank or its folder cannot
    /// be created.
    /// </summary>
    private void AcceptExport()
    {
        var output = (_path.Text ?? "").Trim();
        if (string.IsNullOrEmpty(output))
        {
            MessageBox.Show(this, "Укажите путь к файлу .cpq.", "Платформа CPQ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Adds the extension only when it is missing, so "C:\out\model" becomes "C:\out\model.cpq"
        // while "model.CPQ" is kept unchanged.
        if (!output.EndsWith(".cpq", StringComparison.OrdinalIgnoreCase))
            output += ".cpq";

        try
        {
            var dir = Path.GetDirectoryName(output);
            // A bare file name has no directory part, and then no folder is created.
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Не удалось создать папку:\n" + ex.Message, "Платформа CPQ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Only the detail level, axes, textures, hidden objects, JSX and viewer flags come from
        // the form; the GLB, drive JSON, preview and instance flags are always set to true. The
        // title is the output name without its extension.
        ResultOptions = new ExportOptions
        {
            OutputPath = output,
            Lod = SelectedLod,
            CoordinateSystem = SelectedCoordinateSystem,
            ExportTextures = _textures.Checked,
            IncludeHidden = _hidden.Checked,
            WriteJsx = _jsx.Checked,
            WriteGlb = true,
            WriteDriveJson = true,
            EmbedPreview = true,
            GltfJsxInstance = true,
            OpenInViewer = _openViewer.Checked,
            Title = Path.GetFileNameWithoutExtension(output),
        };

        // Settings are saved only when an export is accepted, so a cancelled dialog leaves the
        // stored choices as they were.
        SaveSettings();
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Each value is applied only when it is present and has the expected registry type, and any
    /// exception stops further restoring without an error.
    /// </summary>
    private void LoadSettings()
    {
        try
        {
            using var rk = Registry.CurrentUser.OpenSubKey(RegPath)
                           ?? Registry.CurrentUser.OpenSubKey(LegacyRegPath);
            if (rk == null) return;

            // Enum.TryParse also accepts numeric strings, so a stored "7" can parse to a value
            // that no radio matches; the check below then falls back to Ultra.
            if (rk.GetValue("Lod") is string lod && Enum.TryParse<LodPreset>(lod, true, out var preset))
            {
                _lodUltra.Checked = preset == LodPreset.Ultra;
                _lodFine.Checked = preset == LodPreset.Fine;
                _lodMedium.Checked = preset == LodPreset.Medium;
                _lodCoarse.Checked = preset == LodPreset.Coarse;
                if (!_lodUltra.Checked && !_lodFine.Checked && !_lodMedium.Checked && !_lodCoarse.Checked)
                    _lodUltra.Checked = true;
            }
            if (rk.GetValue("Textures") is int tex) _textures.Checked = tex != 0;
            if (rk.GetValue("Hidden") is int hid) _hidden.Checked = hid != 0;
            if (rk.GetValue("Jsx") is int js) _jsx.Checked = js != 0;
            if (rk.GetValue("OpenViewer") is int ov) _openViewer.Checked = ov != 0;
            if (rk.GetValue("CoordinateSystem") is string cs && Enum.TryParse<CoordinateSystemPreset>(cs, true, out var csp))
                _coordSystem.SelectedIndex = IndexOfCoordinateSystem(csp);
            // Replaces the suggested path with the remembered folder and the default file name,
            // but only if that folder still exists.
            if (rk.GetValue("LastDir") is string dir && Directory.Exists(dir))
                _path.Text = Path.Combine(dir, _defaultFileName);
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Flags are stored as 1 or 0 DWORDs and the enums as their names, which are the same forms
    /// LoadSettings reads back.
    /// </summary>
    private void SaveSettings()
    {
        try
        {
            using var rk = Registry.CurrentUser.CreateSubKey(RegPath);
            if (rk == null) return;
            rk.SetValue("Lod", SelectedLod.ToString());
            rk.SetValue("CoordinateSystem", SelectedCoordinateSystem.ToString());
            rk.SetValue("Textures", _textures.Checked ? 1 : 0);
            rk.SetValue("Hidden", _hidden.Checked ? 1 : 0);
            rk.SetValue("Jsx", _jsx.Checked ? 1 : 0);
            rk.SetValue("OpenViewer", _openViewer.Checked ? 1 : 0);
            // The remembered folder comes from the text box as typed, before trimming and before
            // the extension is added.
            var dir = Path.GetDirectoryName(_path.Text);
            if (!string.IsNullOrEmpty(dir))
                rk.SetValue("LastDir", dir);
        }
        catch
        {
            /* ignore */
        }
    }
}
