/*
 * Edits the condition list of one CadGenTask in place. The left list shows the conditions,
 * double-clicking a toolbox entry adds a new condition of that kind, and the property fields edit
 * the selected one. Selecting a row copies its values into the text boxes through LoadSelected,
 * and Apply or OK writes them back through SaveSelected. List rows line up one-to-one with
 * _task.Conditions because every change calls RefreshList, which rebuilds the rows in collection
 * order. Additions and removals go straight into the task object, so they persist even if the
 * dialog closes without OK.
 */
using Cpq.Core.GenerationTasks;
using Cpq.UI;

namespace Cpq.Cad;

public sealed class TaskConditionsDialog : Form
{
    /// <summary>
    /// Catalog order is the toolbox order, because AddFromToolbox maps the toolbox's selected index
    /// directly into this array; LoadSelected looks up Hint by Kind, ignoring case.
    /// </summary>
    private static readonly (string Kind, string Label, string Hint)[] Catalog =
    {
        ("valueNotEmpty", "Value is not empty", "Source key must resolve to a non-empty computed value."),
        ("valueEquals", "Value equals", "Source key must equal Expected."),
        ("expr", "Expression", "Use key==value in Expression, or Source key as not-empty.")
    };

    private readonly CadGenTask _task;
    private readonly ListBox _list;
    private readonly ListBox _toolbox;
    private readonly TextBox _kind;
    private readonly TextBox _source;
    private readonly TextBox _expected;
    private readonly TextBox _expr;
    private readonly Label _hint;

    public TaskConditionsDialog(CadGenTask task)
    {
        _task = task;
        // The title falls back to the task Type when DisplayName is null; the header below uses
        // the same fallback.
        Text = "Условия — " + (task.DisplayName ?? task.Type);
        GalleryDialogShell.PrepareForm(this, GalleryDialogShell.DialogSize.Small);

        var split = SplitLayout.Create(Orientation.Vertical, 280, 140, 160);
        _list = new ListBox { Dock = DockStyle.Fill, Font = CpqTheme.UiFont };
        _list.SelectedIndexChanged += (_, _) => LoadSelected();
        split.Panel1.Controls.Add(_list);
        // The Top-docked caption is added after the Fill-docked list so WinForms docks it first,
        // and the list fills only the space beneath it.
        split.Panel1.Controls.Add(new Label
        {
            Text = "Условия",
            Dock = DockStyle.Top,
            Height = 22,
            Font = CpqTheme.StatusFont,
            ForeColor = CpqTheme.Muted
        });

        var detail = SplitLayout.Create(Orientation.Horizontal, 160, 80, 80);
        _toolbox = new ListBox { Dock = DockStyle.Fill, Font = CpqTheme.UiFont };
        // Each toolbox row reads "label  [kind]", for example "Value equals  [valueEquals]".
        foreach (var (kind, label, _) in Catalog)
            _toolbox.Items.Add(label + "  [" + kind + "]");
        _toolbox.DoubleClick += (_, _) => AddFromToolbox();
        detail.Panel1.Controls.Add(_toolbox);
        detail.Panel1.Controls.Add(new Label
        {
            Text = "Панель (двойной щелчок)",
            Dock = DockStyle.Top,
            Height = 22,
            Font = CpqTheme.StatusFont,
            ForeColor = CpqTheme.Muted
        });

        var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        // Fields sit 32 pixels apart at y 8, 40, 72 and 104; AddField places each caption at x 8
        // and its box at x 100.
        _kind = AddField(right, "Kind", 8);
        _source = AddField(right, "Source key", 40);
        _expected = AddField(right, "Expected", 72);
        _expr = AddField(right, "Expression", 104);
        _hint = new Label
        {
            Dock = DockStyle.Fill,
            Font = CpqTheme.StatusFont,
            ForeColor = CpqTheme.Muted,
            Padding = new Padding(0, 8, 0, 8),
            Text = ""
        };
        var apply = WorkspaceChrome.SecondaryButton("Применить", 110, 32);
        apply.Dock = DockStyle.Bottom;
        apply.Click += (_, _) => SaveSelected();
        right.Controls.Add(_hint);
        right.Controls.Add(apply);

        detail.Panel2.Controls.Add(right);
        detail.Panel2.Controls.Add(new Label
        {
            Text = "Свойства",
            Dock = DockStyle.Top,
            Height = 22,
            Font = CpqTheme.StatusFont,
            ForeColor = CpqTheme.Muted
        });
        split.Panel2.Controls.Add(detail);

        var remove = WorkspaceChrome.SecondaryButton("Удалить", 100, 32);
        remove.Click += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected, so removal is skipped then.
            if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _task.Conditions.Count)
                return;
            _task.Conditions.RemoveAt(_list.SelectedIndex);
            // RefreshList clears the items, so no row stays selected after a removal.
            RefreshList();
        };
        var ok = WorkspaceChrome.PrimaryButton("OK", 90, 32);
        ok.DialogResult = DialogResult.OK;
        // OK saves the selected row before the form closes with DialogResult.OK; with no row
        // selected, SaveSelected returns without changes.
        ok.Click += (_, _) => SaveSelected();
        var footer = WorkspaceChrome.CreateDialogFooterBar(remove, ok);
        var header = GalleryDialogShell.CreateHeader("Условия задания", task.DisplayName ?? task.Type);
        GalleryDialogShell.Mount(this, header, split, footer);
        // Fills the list once at startup, so existing conditions are visible before any selection.
        RefreshList();
    }

    /// <summary>
    /// Adds a caption label and an empty 240-pixel text box at row y and returns the box; the
    /// caption is offset 3 pixels down to align with the box text.
    /// </summary>
    private static TextBox AddField(Control parent, string label, int y)
    {
        parent.Controls.Add(new Label
        {
            Text = label,
            Location = new Point(8, y + 3),
            AutoSize = true,
            Font = CpqTheme.StatusFont,
            ForeColor = CpqTheme.Muted
        });
        var box = new TextBox
        {
            Location = new Point(100, y),
            Width = 240,
            Font = CpqTheme.UiFont
        };
        parent.Controls.Add(box);
        return box;
    }

    private void AddFromToolbox()
    {
        // Guards against a double-click when no toolbox entry is selected.
        if (_toolbox.SelectedIndex < 0 || _toolbox.SelectedIndex >= Catalog.Length)
            return;
        var entry = Catalog[_toolbox.SelectedIndex];
        // The Id is "c_" plus the first 6 hex characters of a new GUID, for example "c_3f9a2b". An
        // expr condition starts with no SourceKey, the other kinds default to "ui:width", and only
        // valueEquals gets an empty Expected.
        _task.Conditions.Add(new TaskCondition
        {
            Id = "c_" + Guid.NewGuid().ToString("N")[..6],
            Kind = entry.Kind,
            SourceKey = entry.Kind == "expr" ? null : "ui:width",
            Expected = entry.Kind == "valueEquals" ? "" : null
        });
        RefreshList();
        // Selecting the new last row raises SelectedIndexChanged, so LoadSelected shows it in the
        // fields at once.
        _list.SelectedIndex = _task.Conditions.Count - 1;
    }

    private void RefreshList()
    {
        _list.Items.Clear();
        foreach (var c in _task.Conditions)
            _list.Items.Add(c.Kind + " · " + (c.SourceKey ?? c.Expression ?? ""));
    }

    private void LoadSelected()
    {
        if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _task.Conditions.Count)
            return;
        var c = _task.Conditions[_list.SelectedIndex];
        _kind.Text = c.Kind ?? "";
        _source.Text = c.SourceKey ?? "";
        _expected.Text = c.Expected ?? "";
        _expr.Text = c.Expression ?? "";
        // When Kind is not in the catalog, FirstOrDefault returns the default tuple whose Hint is
        // null, so the generic skip message is shown.
        var meta = Catalog.FirstOrDefault(x => string.Equals(x.Kind, c.Kind, StringComparison.OrdinalIgnoreCase));
        _hint.Text = string.IsNullOrEmpty(meta.Hint) ? "Failing condition skips the task in Run / Debug." : meta.Hint;
    }

    private void SaveSelected()
    {
        // The index is captured first because RefreshList clears the list and resets
        // SelectedIndex.
        var index = _list.SelectedIndex;
        if (index < 0 || index >= _task.Conditions.Count)
            return;
        var c = _task.Conditions[index];
        // A blank kind becomes valueNotEmpty; the other fields are trimmed, and blank input
        // becomes null rather than an empty string.
        c.Kind = string.IsNullOrWhiteSpace(_kind.Text) ? "valueNotEmpty" : _kind.Text.Trim();
        c.SourceKey = string.IsNullOrWhiteSpace(_source.Text) ? null : _source.Text.Trim();
        c.Expected = string.IsNullOrWhiteSpace(_expected.Text) ? null : _expected.Text.Trim();
        c.Expression = string.IsNullOrWhiteSpace(_expr.Text) ? null : _expr.Text.Trim();
        RefreshList();
        // Reselecting the row fires LoadSelected, so the boxes show the trimmed, stored values.
        _list.SelectedIndex = index;
    }
}
