/*
 * A WinForms dialog that edits a ParamBinding in place. The user picks a capture node, a parameter
 * kind, a CAD address and parameter, a source kind and key, an expression and a units policy. The
 * constructor fills each control from the binding and wires node and kind changes to
 * RefreshCadParams, which rebuilds the CAD parameter list from the selected node's captured
 * parameters. OnCadParamPicked copies a picked parameter's name into the address field, and the
 * _syncing flag keeps it quiet while the list is rebuilt. Only the OK button calls
 * TryApplyToBinding, which checks the input, writes every field back to Binding and assigns an id
 * if there was none.
 */
using Cpq.Core.Capture;
using Cpq.Core.ModelRules;
using Cpq.UI;

namespace Cpq.Cad;

public sealed class RuleEditDialog : Form
{
    /// <summary>
    /// Supplies the node list: the _node labels are built from it, and SelectedNode searches it by
    /// id.
    /// </summary>
    private readonly CaptureGraph _capture;
    private readonly IReadOnlyList<ProjectEntityRef> _entities;
    private readonly string? _projectId;
    private readonly ComboBox _node;
    private readonly ComboBox _kind;
    private readonly TextBox _address;
    private readonly ComboBox _cadParam;
    private readonly Label _cadParamHint;
    private readonly ComboBox _targetKind;
    private readonly TextBox _targetKey;
    private readonly TextBox _expression;
    private readonly ComboBox _units;
    /// <summary>
    /// True while RefreshCadParams rebuilds _cadParam, so OnCadParamPicked returns early on every
    /// selection change made by that rebuild.
    /// </summary>
    private bool _syncing;

    /// <summary>
    /// The same object the caller passed in; TryApplyToBinding changes it directly, so the caller
    /// reads the edited values from it after DialogResult.OK.
    /// </summary>
    public ParamBinding Binding { get; }

    public RuleEditDialog(CaptureGraph capture, ParamBinding binding,
        IReadOnlyList<ProjectEntityRef>? entities = null, string? projectId = null)
    {
        _capture = capture;
        _entities = entities ?? Array.Empty<ProjectEntityRef>();
        _projectId = projectId;
        Binding = binding;
        // An empty Id marks a new rule, which picks the title here and in the header, and also
        // decides whether the expression builder opens on Shown.
        Text = string.IsNullOrEmpty(binding.Id) ? "Создать правило" : "Изменить правило";
        GalleryDialogShell.PrepareForm(this, GalleryDialogShell.DialogSize.Form);

        var header = GalleryDialogShell.CreateHeader(
            string.IsNullOrEmpty(binding.Id) ? "Создать правило" : "Изменить правило",
            $"Capture → выражение через редактор");

        var (body, stack) = GalleryDialogShell.CreateFormBody(true);

        _node = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = CpqTheme.UiFont };
        // Each item is the label "id · name"; SelectedNode gets the id back by splitting the label
        // at the middle dot.
        foreach (var n in capture.Nodes)
            _node.Items.Add($"{n.Id} · {n.Name}");
        var nodeIx = capture.Nodes.FindIndex(n => n.Id == binding.CaptureNodeId);
        _node.SelectedIndex = nodeIx >= 0 ? nodeIx : 0;
        stack.Controls.Add(WorkspaceChrome.CreateFieldGroup("Компонент", _node, ctrlHeight: 32));

        _kind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = CpqTheme.UiFont };
        _kind.Items.AddRange(new object[] { "dimension", "feature", "customProperty", "fileName", "suppress", "instance" });
        // A null ParamKind starts the dialog on "dimension", and a value not in the list falls
        // back to index 0.
        var kindIx = _kind.Items.IndexOf(binding.ParamKind ?? "dimension");
        _kind.SelectedIndex = kindIx >= 0 ? kindIx : 0;
        stack.Controls.Add(WorkspaceChrome.CreateFieldGroup("Тип параметра", _kind, ctrlHeight: 32));

        // The address is prefilled from CadAddress, then from CadParameterId, then left empty.
        stack.Controls.Add(WorkspaceChrome.CreateFieldGroup("Адрес CAD", out _address, out _, binding.CadAddress ?? binding.CadParameterId ?? ""));

        _cadParam = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = CpqTheme.UiFont,
        };
        stack.Controls.Add(WorkspaceChrome.CreateFieldGroup("Параметр CAD", _cadParam, ctrlHeight: 32));
        // Shown in place of _cadParam when the kind needs no CAD parameter or the node has no
        // captured parameters.
        _cadParamHint = new Label
        {
            Height = 32,
            Margin = new Padding(0, 0, 0, 4),
            ForeColor = CpqTheme.Muted,
            Font = CpqTheme.StatusFont,
            Visible = false,
        };
        stack.Controls.Add(_cadParamHint);

        _targetKind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = CpqTheme.UiFont };
        _targetKind.Items.AddRange(new object[] { "ui", "var", "const", "table" });
        var tk = _targetKind.Items.IndexOf(binding.TargetKind ?? "ui");
        _targetKind.SelectedIndex = tk >= 0 ? tk : 0;
        stack.Controls.Add(WorkspaceChrome.CreateFieldGroup("Источник", _targetKind, ctrlHeight: 32));

        stack.Controls.Add(WorkspaceChrome.CreateFieldGroup("Ключ", out _targetKey, out _, binding.TargetKey ?? ""));

        var exprRow = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 2,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 0, 0, 8),
            BackColor = Color.Transparent,
        };
        exprRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        exprRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 116F));
        exprRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
        exprRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));
        var exprLabel = new Label
        {
            Text = "Выражение",
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.BottomLeft,
            Font = CpqTheme.StatusFont,
            ForeColor = CpqTheme.Muted,
        };
        exprRow.Controls.Add(exprLabel, 0, 0);
        exprRow.SetColumnSpan(exprLabel, 2);

        // Read-only, so the expression text changes only through the property builder.
        _expression = new TextBox
        {
            Dock = DockStyle.Fill,
            Font = CpqTheme.UiFont,
            Text = binding.Expression ?? "",
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            ReadOnly = true,
            BackColor = Color.White,
            Margin = new Padding(0, 2, 8, 0),
        };
        // Double-clicking the text and the Редактор… button both open the same builder.
        _expression.DoubleClick += (_, _) => OpenPropertyBuilder();

        var builderBtn = WorkspaceChrome.PrimaryButton("Редактор…", 112, 32);
        builderBtn.Margin = new Padding(0, 2, 0, 0);
        builderBtn.Click += (_, _) => OpenPropertyBuilder();

        exprRow.Controls.Add(_expression, 0, 1);
        exprRow.Controls.Add(builderBtn, 1, 1);
        stack.Controls.Add(exprRow);

        _units = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = CpqTheme.UiFont };
        _units.Items.AddRange(new object[] { "model", "document", "mm", "inch" });
        var ui = _units.Items.IndexOf(binding.UnitsPolicy ?? "model");
        _units.SelectedIndex = ui >= 0 ? ui : 0;
        stack.Controls.Add(WorkspaceChrome.CreateFieldGroup("Единицы", _units, ctrlHeight: 32));

        // These handlers are attached only after every control is filled, so the SelectedIndex
        // assignments above don't start a refresh. The first refresh below passes the binding's
        // saved id and address so that its parameter is selected again.
        _node.SelectedIndexChanged += (_, _) => RefreshCadParams(null, null);
        _kind.SelectedIndexChanged += (_, _) => RefreshCadParams(null, null);
        _cadParam.SelectedIndexChanged += (_, _) => OnCadParamPicked();
        RefreshCadParams(binding.CadParameterId, binding.CadAddress);

        var ok = WorkspaceChrome.PrimaryButton("OK", 90, 32);
        ok.Click += (_, _) =>
        {
            if (!TryApplyToBinding()) return;
            DialogResult = DialogResult.OK;
            Close();
        };

        var cancel = WorkspaceChrome.SecondaryButton("Отмена", 100, 32);
        cancel.DialogResult = DialogResult.Cancel;

        var footer = WorkspaceChrome.CreateDialogFooter(ok, cancel);
        AcceptButton = ok;
        CancelButton = cancel;

        GalleryDialogShell.Mount(this, header, body, footer);

        // For a new rule with an empty expression, the builder opens as soon as the dialog
        // appears; BeginInvoke runs it after the Shown handler returns.
        Shown += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(binding.Expression) && string.IsNullOrEmpty(binding.Id))
                BeginInvoke(OpenPropertyBuilder);
        };
    }

    private void OpenPropertyBuilder()
    {
        // A null result from the builder leaves the current expression as it was.
        var edited = PropertyBuilderDialog.Edit(this, _expression.Text, _entities, _projectId);
        if (edited != null)
            _expression.Text = edited;
    }

    private CaptureNode? SelectedNode()
    {
        // For example, the label "n3 · Frame" splits to "n3". With no selection the label is empty
        // and yields the id "".
        var label = _node.SelectedItem?.ToString() ?? "";
        var nodeId = label.Split('·')[0].Trim();
        return _capture.Nodes.FirstOrDefault(n => n.Id == nodeId);
    }

    private ParamKind SelectedKind() => ParamKindUtil.Parse(_kind.SelectedItem?.ToString());

    /// <summary>
    /// preferId and preferName come only from the constructor's call. Changing the node or kind
    /// passes nulls, so the first parameter is selected.
    /// </summary>
    private void RefreshCadParams(string? preferId, string? preferName)
    {
        _syncing = true;
        try
        {
        var kind = SelectedKind();
        var needsParam = ParamKindUtil.RequiresCadParameter(kind);
        var node = SelectedNode();

        _cadParam.Items.Clear();
        // Kinds with no CAD parameter use the address instead. A default label is written only
        // when the address is blank, so a typed address is kept.
        if (!needsParam)
        {
            _cadParam.Visible = false;
            _cadParam.Enabled = false;
            _cadParamHint.Visible = true;
            _cadParamHint.Text = $"Не требуется — для {ParamKindUtil.DisplayName(kind)} используется адрес CAD (как имя файла в DriveWorks).";
            if (string.IsNullOrWhiteSpace(_address.Text))
                _address.Text = kind switch
                {
                    ParamKind.FileName => "Имя файла",
                    ParamKind.Suppress => "Подавление",
                    ParamKind.Instance => "Экземпляр",
                    _ => _address.Text,
                };
            return;
        }

        _cadParamHint.Visible = false;
        _cadParam.Visible = true;
        _cadParam.Enabled = true;
        // A missing node or a node with zero captured parameters leaves the list empty and shows
        // the hint.
        if (node == null || node.Parameters.Count == 0)
        {
            _cadParamHint.Visible = true;
            _cadParam.Visible = false;
            _cadParamHint.Text = "У компонента нет захваченных параметров. Сначала Capture → параметры узла.";
            return;
        }

        var selectIx = -1;
        for (var i = 0; i < node.Parameters.Count; i++)
        {
            var p = node.Parameters[i];
            _cadParam.Items.Add(new ParamItem(p));
            // preferId must equal a parameter Id exactly, with case kept. preferName matches
            // either Name or Id, ignoring case. The first parameter that matches wins.
            if (selectIx < 0 &&
                ((!string.IsNullOrEmpty(preferId) && string.Equals(p.Id, preferId, StringComparison.Ordinal)) ||
                 (!string.IsNullOrEmpty(preferName) &&
                  (string.Equals(p.Name, preferName, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(p.Id, preferName, StringComparison.OrdinalIgnoreCase)))))
            {
                selectIx = i;
            }
        }

        // A saved id that no captured parameter has anymore gets a plain string placeholder at the
        // top. It is not a ParamItem, so OnCadParamPicked ignores it and TryApplyToBinding rejects
        // it until the user picks a real parameter.
        if (selectIx < 0 && !string.IsNullOrEmpty(preferId))
        {
            _cadParam.Items.Insert(0, $"(параметр не найден в Capture — выберите заново)");
            _cadParam.SelectedIndex = 0;
            return;
        }

        _cadParam.SelectedIndex = selectIx >= 0 ? selectIx : 0;
        OnCadParamPicked();
        }
        finally
        {
            _syncing = false;
        }
    }

    private void OnCadParamPicked()
    {
        if (_syncing) return;
        if (_cadParam.SelectedItem is not ParamItem pi) return;
        // The address is replaced only if it is blank or still equals the binding's original
        // CadAddress or CadParameterId. For example, if the original address is "D1" and the user
        // typed "Width", picking a parameter keeps "Width".
        if (string.IsNullOrWhiteSpace(_address.Text) ||
            string.Equals(_address.Text, Binding.CadAddress, StringComparison.Ordinal) ||
            string.Equals(_address.Text, Binding.CadParameterId, StringComparison.Ordinal))
        {
            _address.Text = pi.Param.Name ?? pi.Param.Id ?? "";
        }
    }

    /// <summary>
    /// Returning false keeps the dialog open after the alert has been shown.
    /// </summary>
    private bool TryApplyToBinding()
    {
        var node = SelectedNode();
        if (node == null)
        {
            UiMsg.Alert(this, "Выберите компонент из Capture.", Text);
            return false;
        }

        var kind = SelectedKind();
        Binding.CaptureNodeId = node.Id;
        // Turns the parsed kind back into its stored string form.
        Binding.ParamKind = ParamKindUtil.ToWire(kind);
        Binding.CadAddress = _address.Text.Trim();
        Binding.TargetKind = _targetKind.SelectedItem?.ToString() ?? "ui";
        Binding.TargetKey = _targetKey.Text.Trim();
        Binding.Expression = string.IsNullOrWhiteSpace(_expression.Text) ? null : _expression.Text.Trim();
        Binding.UnitsPolicy = _units.SelectedItem?.ToString() ?? "model";

        // For kinds that need a CAD parameter, the id always comes from the picked capture
        // parameter. A blank address falls back to that parameter's name, then to its id.
        if (ParamKindUtil.RequiresCadParameter(kind))
        {
            if (_cadParam.SelectedItem is not ParamItem pi)
            {
                UiMsg.Alert(this, "Выберите параметр CAD из списка Capture.\nID не вводится вручную — он берётся из захвата модели.", Text);
                return false;
            }
            Binding.CadParameterId = pi.Param.Id ?? "";
            if (string.IsNullOrWhiteSpace(Binding.CadAddress))
                Binding.CadAddress = pi.Param.Name ?? pi.Param.Id;
        }
        else
        {
            // For other kinds, a blank address becomes the kind's stored name, and CadParameterId
            // copies the address so both fields hold the same value.
            if (string.IsNullOrWhiteSpace(Binding.CadAddress))
                Binding.CadAddress = ParamKindUtil.ToWire(kind);
            Binding.CadParameterId = Binding.CadAddress;
        }
        // Runs after every field has been written, so it sees the final values before any id is
        // given.
        BindingResolve.NormalizeLegacy(Binding);

        // New rules get "b_" plus the first 8 of the 32 hex digits of a GUID in "N" format, for
        // example "b_3f2a9c1d".
        if (string.IsNullOrEmpty(Binding.Id))
            Binding.Id = "b_" + Guid.NewGuid().ToString("N")[..8];

        return true;
    }

    /// <summary>
    /// Wraps a CadParameter so the combo shows readable text while SelectedItem still holds the
    /// parameter. Its type also tells real entries apart from the placeholder string.
    /// </summary>
    private sealed class ParamItem
    {
        public CadParameter Param { get; }
        public ParamItem(CadParameter p) => Param = p;
        public override string ToString()
        {
            // A parameter with an id shows as "Name  ·  Id"; without one it shows just its name,
            // or "" if the name is null.
            if (!string.IsNullOrEmpty(Param.Id))
                return $"{Param.Name}  ·  {Param.Id}";
            return Param.Name ?? "";
        }
    }
}
