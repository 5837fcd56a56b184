/*
 * Shows a captured CAD model's components as a checkable tree beside a grid of parameter rows, and
 * lets the user attach, edit, rename, reorder and delete rule bindings that are kept in a
 * per-project binding map. The capture graph and the map are loaded from their stores in the
 * constructor and reloaded on demand. Every view change goes through RefreshGrid. RefreshGrid
 * rebuilds rows from the checked nodes, then applies the entity group, the search text, the
 * per-column filters and the sort. Edits change the shared map in place and are written to disk
 * only when the user presses save. Remapping recomputes binding health against the project's
 * entity references.
 */
using Cpq.Core.Capture;
using Cpq.Core.ModelRules;
using Cpq.UI;
using System.Diagnostics;
using System.IO;

namespace Cpq.Cad;

/// <summary>Правила модели — Cpq.UI.</summary>
public sealed class ModelRulesForm : UserControl
{
    /// <summary>
    /// Blank or whitespace ids become "untitled", so the stores are always called with a non-empty
    /// key.
    /// </summary>
    private readonly string _projectId;
    /// <summary>
    /// Maps a column index to the exact cell text rows must match, compared case-insensitively. A
    /// null value or a missing key both mean no filter on that column.
    /// </summary>
    private readonly Dictionary<int, string?> _columnFilters = new();
    /// <summary>
    /// Column captions. The order must match CellText and the order of sub-items in RefreshGrid,
    /// because filters and sorting address columns by this index.
    /// </summary>
    private readonly string[] _baseHeaders = { "Имя", "Компонент", "Тип", "Значение", "Правило", "Комментарий", "Адрес" };
    /// <summary>
    /// Ids of checked tree nodes. An empty set means no restriction in VisibleNodes, so every
    /// captured node is shown.
    /// </summary>
    private readonly HashSet<string> _checked = new(StringComparer.Ordinal);
    private readonly TreeView _tree;
    private readonly ListView _grid;
    private readonly TextBox _search;
    private readonly Label _status;
    private readonly FlowLayoutPanel _entityStrip;
    private readonly ImageList _kindIcons;
    /// <summary>
    /// Replaced only by ReloadCapture, and only when the store returns a graph.
    /// </summary>
    private CaptureGraph _capture;
    private BindingMap _map;
    /// <summary>
    /// Set while the tree is rebuilt or bulk-checked, so AfterCheck does not edit _checked or
    /// refresh the grid once per node.
    /// </summary>
    private bool _suppressCheck;
    private RuleEntityGroup _entityGroup = RuleEntityGroup.All;
    /// <summary>
    /// -1 with SortOrder.None means rows keep the order BuildRows produced.
    /// </summary>
    private int _sortColumn = -1;
    private SortOrder _sortOrder = SortOrder.None;

    public ModelRulesForm(string projectId)
    {
        _projectId = string.IsNullOrWhiteSpace(projectId) ? "untitled" : projectId.Trim();
        // When nothing has been captured yet, an empty graph keeps the tree and grid code free of
        // null checks; AddOrBuild uses its empty Nodes list to block rule creation.
        _capture = CaptureStore.Load(_projectId) ?? new CaptureGraph
        {
            ProjectId = _projectId,
            CaptureId = "empty",
            Master = new MasterRef { Name = "(нет захвата)" },
            Nodes = new List<CaptureNode>(),
        };
        _map = BindingsStore.Load(_projectId) ?? new BindingMap { ProjectId = _projectId };
        BackColor = CpqTheme.Background;
        Font = CpqTheme.UiFont;
        _search = WorkspaceChrome.CreateSearchBox("Поиск правил");
        _search.TextChanged += (_, _) => RefreshGrid();

        FlowLayoutPanel row1 = WorkspaceChrome.CreateCommandStrip();
        row1.Controls.Add(_search);
        row1.Controls.Add(Mk("Создать", 88, primary: false, (_, _) => AddOrBuild()));
        row1.Controls.Add(Mk("Имя…", 72, primary: false, (_, _) => RenameSelected()));
        row1.Controls.Add(Mk("Удалить", 88, primary: false, (_, _) => DeleteSelected()));
        WorkspaceChrome.AddStripGap(row1);
        row1.Controls.Add(Mk("Правило", 88, primary: false, (_, _) => EditRule()));
        row1.Controls.Add(Mk("Вычислить", 100, primary: false, (_, _) => Calculate()));
        WorkspaceChrome.AddStripGap(row1);
        row1.Controls.Add(Mk("Сохранить", 100, primary: true, (_, _) =>
        {
            BindingsStore.Save(_map);
            UiMsg.Snack(this, "Правила сохранены");
        }));

        FlowLayoutPanel row2 = WorkspaceChrome.CreateCommandStrip();
        row2.Controls.Add(Mk("Открыть CAD", 110, primary: false, (_, _) => OpenInCad()));
        row2.Controls.Add(MkIcon("▲", (_, _) => MoveSelected(-1)));
        row2.Controls.Add(MkIcon("▼", (_, _) => MoveSelected(1)));
        // The MinValue and MaxValue deltas are sentinels that MoveSelected treats as move to the
        // start and move to the end.
        row2.Controls.Add(MkIcon("⤒", (_, _) => MoveSelected(int.MinValue)));
        row2.Controls.Add(MkIcon("⤓", (_, _) => MoveSelected(int.MaxValue)));
        WorkspaceChrome.AddStripGap(row2);
        row2.Controls.Add(Mk("Обновить", 96, primary: false, (_, _) => ReloadCapture()));
        row2.Controls.Add(Mk("Развернуть", 100, primary: false, (_, _) => _tree.ExpandAll()));
        row2.Controls.Add(Mk("Свернуть", 96, primary: false, (_, _) => _tree.CollapseAll()));
        WorkspaceChrome.AddStripGap(row2);
        row2.Controls.Add(Mk("Выбрать все", 110, primary: false, (_, _) => SetAllChecked(true)));
        row2.Controls.Add(Mk("Снять", 80, primary: false, (_, _) => SetAllChecked(false)));

        // Local helpers that build a themed button and wire its click handler. The lambdas above
        // run only after the constructor finishes, so they can use fields assigned further down.
        Control Mk(string text, int w, bool primary, EventHandler click)
        {
            Control b = primary
                ? WorkspaceChrome.PrimaryButton(text, w)
                : WorkspaceChrome.SecondaryButton(text, w);
            b.Click += click;
            return b;
        }

        Control MkIcon(string text, EventHandler click)
        {
            Button b = WorkspaceChrome.IconButton(text);
            b.Click += click;
            return b;
        }

        Panel header = WorkspaceChrome.CreateCommandHost(row1, row2);

        _tree = new TreeView { CheckBoxes = true };
        WorkspaceChrome.StyleTreeView(_tree);
        _tree.AfterCheck += OnTreeAfterCheck;
        _tree.AfterSelect += (_, _) => RefreshGrid();
        SplitContainer split = SplitLayout.Create(Orientation.Vertical, panel1MinSize: 220, panel2MinSize: 140, initialDistance: 320);
        split.Panel1.Controls.Add(WorkspaceChrome.CreatePane("Компоненты", _tree));

        _kindIcons = ModelRulesEntityUi.CreateImageList();
        _grid = new ListView();
        WorkspaceChrome.StyleListView(_grid);
        _grid.Dock = DockStyle.Fill;
        _grid.SmallImageList = _kindIcons;
        _grid.GridLines = true;
        _grid.FullRowSelect = true;
        _grid.MultiSelect = false;
        _grid.HeaderStyle = ColumnHeaderStyle.Clickable;
        _grid.Columns.Add(_baseHeaders[0], 150);
        _grid.Columns.Add(_baseHeaders[1], 160);
        _grid.Columns.Add(_baseHeaders[2], 130);
        _grid.Columns.Add(_baseHeaders[3], 140);
        _grid.Columns.Add(_baseHeaders[4], 280);
        _grid.Columns.Add(_baseHeaders[5], 110);
        _grid.Columns.Add(_baseHeaders[6], 120);
        _grid.DoubleClick += (_, _) => EditRule();
        _grid.KeyDown += OnGridKeyDown;
        _grid.ColumnClick += OnColumnClick;
        _entityStrip = ModelRulesEntityUi.CreateEntityStrip(
            _kindIcons,
            () => _entityGroup,
            g => { _entityGroup = g; RefreshGrid(); });
        Panel rulesHost = new()
        {
            Dock = DockStyle.Fill,
            BackColor = CpqTheme.Surface,
        };
        rulesHost.Controls.Add(_grid);
        rulesHost.Controls.Add(_entityStrip);
        split.Panel2.Controls.Add(WorkspaceChrome.CreatePane(
            "Правила модели",
            rulesHost));

        _status = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 28,
            Font = CpqTheme.StatusFont,
            ForeColor = CpqTheme.Muted,
            Padding = new Padding(12, 4, 12, 4),
        };

        // Docking is laid out in reverse order of addition, so the status label and header, added
        // after the filling split, take their space first.
        Controls.Add(split);
        Controls.Add(_status);
        Controls.Add(header);

        // Building the tree and remapping wait until the control is loaded, so all child controls
        // and the status label exist.
        Load += (_, _) =>
        {
            BuildTree();
            DoRemap();
        };
    }

    private void OnTreeAfterCheck(object? sender, TreeViewEventArgs e)
    {
        // Nodes without a string id tag are ignored. Checking a node does not cascade to its
        // children; each node is tracked on its own.
        if (_suppressCheck || e.Node?.Tag is not string id)
            return;
        if (e.Node.Checked)
            _checked.Add(id);
        else
            _checked.Remove(id);
        RefreshGrid();
    }

    private void OnGridKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Delete)
        {
            DeleteSelected();
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.F2)
        {
            RenameSelected();
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Enter)
        {
            EditRule();
            e.Handled = true;
        }
    }

    private void BuildTree()
    {
        // Snapshot of the previous checks, taken before Nodes.Clear, so the user's selection
        // survives a rebuild. When the snapshot is empty, every node starts checked, which is what
        // happens on first load.
        HashSet<string> prev = new(_checked, StringComparer.Ordinal);
        _suppressCheck = true;
        _tree.BeginUpdate();
        _tree.Nodes.Clear();
        if (prev.Count == 0)
            _checked.Clear();
        AddTreeNodes(null, _tree.Nodes, prev);
        _tree.ExpandAll();
        _tree.EndUpdate();
        _suppressCheck = false;
        RefreshGrid();
    }

    private void AddTreeNodes(string? parentId, TreeNodeCollection nodes, HashSet<string> prevChecked)
    {
        // A null ParentId and an empty one both mean root, so both are normalised to "" on both
        // sides. Children are sorted by name at every level, and the method recurses into each
        // node.
        foreach (CaptureNode node in _capture.Nodes.Where(x => (x.ParentId ?? "") == (parentId ?? "")).OrderBy(x => x.Name))
        {
            string text = node.Name;
            if (!string.IsNullOrWhiteSpace(node.Kind))
                text += $" ({node.Kind.ToLowerInvariant() switch { "assembly" => "сборка", "part" => "деталь", "fragment" => "фрагмент", _ => node.Kind }})";
            TreeNode tn = new(text)
            {
                Tag = node.Id,
                Checked = prevChecked.Count == 0 || prevChecked.Contains(node.Id),
            };
            if (tn.Checked)
                _checked.Add(node.Id);
            nodes.Add(tn);
            AddTreeNodes(node.Id, tn.Nodes, prevChecked);
        }
    }

    private void SetAllChecked(bool value)
    {
        // The set is cleared first. Checking everything re-adds each tagged id, and unchecking
        // everything leaves it empty, which VisibleNodes also reads as show all nodes.
        _suppressCheck = true;
        _checked.Clear();
        Walk(_tree.Nodes);
        _suppressCheck = false;
        RefreshGrid();

        void Walk(TreeNodeCollection nodes)
        {
            foreach (TreeNode tn in nodes)
            {
                tn.Checked = value;
                if (value && tn.Tag is string id)
                    _checked.Add(id);
                Walk(tn.Nodes);
            }
        }
    }

    private void DoRemap()
    {
        // The remapper works on the shared map and returns an error count that is appended to the
        // status line. The status text written by RefreshGrid is overwritten here.
        int errors = BindingRemapper.Remap(_map, _capture, LoadEntities());
        RefreshGrid();
        _status.Text = FormatStatus() + " · ошибок=" + errors;
    }

    private void Calculate()
    {
        DoRemap();
        UiMsg.Snack(this, "Вычисление", "Значения обновлены", 1.5f);
    }

    private void ReloadCapture()
    {
        // A failed load keeps the current graph or map instead of clearing them, so unsaved edits
        // in _map survive when the bindings file is missing.
        _capture = CaptureStore.Load(_projectId) ?? _capture;
        _map = BindingsStore.Load(_projectId) ?? _map;
        BuildTree();
        DoRemap();
    }

    private List<ProjectEntityRef> LoadEntities() => ProjectStore.LoadEntityRefs(_projectId);

    private IEnumerable<CaptureNode> VisibleNodes()
    {
        IEnumerable<CaptureNode> scope =
            _checked.Count == 0 ? _capture.Nodes : _capture.Nodes.Where(n => _checked.Contains(n.Id));
        return scope.Where(n => n.Captured);
    }

    private List<RuleRow> BuildRows()
    {
        List<RuleRow> rows = new();
        // Each node yields a synthetic Name row, a Path row only when it has a file path, and then
        // one row per CAD parameter. Rows are rebuilt from scratch on each call, so RuleRow
        // objects do not persist between refreshes.
        foreach (CaptureNode node in VisibleNodes().OrderBy(n => n.Name))
        {
            rows.Add(MakeSynthetic(node, ParamKind.Name, "Имя файла", "Name"));
            if (!string.IsNullOrWhiteSpace(node.FilePath))
                rows.Add(MakeSynthetic(node, ParamKind.Path, "Относительный путь", "Path"));
            foreach (CadParameter p in node.Parameters)
            {
                ParamKind kind = GuessParamKind(p);
                // A parameter with a blank name falls back to its id, for both the shown name and
                // the address used to match bindings.
                string name = string.IsNullOrWhiteSpace(p.Name) ? p.Id : p.Name;
                string address = string.IsNullOrWhiteSpace(p.Name) ? p.Id : p.Name;
                RuleRow row = new() { Node = node, Param = p, Kind = kind, Name = name, Address = address };
                row.Binding = FindBinding(node.Id, p.Id, address, kind);
                rows.Add(row);
            }
        }
        return rows;
    }

    private static ParamKind GuessParamKind(CadParameter p)
        => ParamKindUtil.FromCadType(p.CadType, p.Name, p.Value);

    private RuleRow MakeSynthetic(CaptureNode node, ParamKind kind, string name, string address)
    {
        RuleRow r = new()
        {
            Node = node,
            Param = null,
            Kind = kind,
            Name = name,
            Address = address,
            Binding = FindBinding(node.Id, address, address, kind),
        };
        return r;
    }

    private ParamBinding? FindBinding(string nodeId, string? paramId, string address, ParamKind kind)
    {
        // Scans in list order and returns the first match, so the order changed by MoveSelected
        // decides which of two matching bindings a row shows. An exact ordinal parameter-id match
        // is tried first; after that, a case-insensitive match of the address against CadAddress
        // or CadParameterId is accepted.
        foreach (ParamBinding b in _map.Bindings)
        {
            if (!string.Equals(b.CaptureNodeId, nodeId, StringComparison.Ordinal))
                continue;
            // Called before the field comparisons, so legacy bindings are normalised in place
            // before their fields are read. This changes the shared map simply by looking up rows.
            BindingResolve.NormalizeLegacy(b);
            if (!string.IsNullOrEmpty(paramId) &&
                string.Equals(b.CadParameterId, paramId, StringComparison.Ordinal))
                return b;
            if (string.Equals(b.CadAddress, address, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(b.CadParameterId, address, StringComparison.OrdinalIgnoreCase))
                return b;
        }
        return null;
    }

    private void OnColumnClick(object? sender, ColumnClickEventArgs e)
    {
        ShowColumnFilterMenu(e.Column);
    }

    private void ShowColumnFilterMenu(int column)
    {
        // Indexes outside the base headers are ignored, which keeps CellText and the filter
        // dictionary within the seven known columns.
        if (column < 0 || column >= _baseHeaders.Length)
            return;
        ContextMenuStrip menu = new() { Font = CpqTheme.UiFont };
        menu.Items.Add(new ToolStripLabel("Колонка: " + _baseHeaders[column]) { ForeColor = CpqTheme.Muted });
        menu.Items.Add(new ToolStripSeparator());
        ToolStripMenuItem sortAsc = new("Сортировать А → Я");
        sortAsc.Click += (_, _) =>
        {
            _sortColumn = column;
            _sortOrder = SortOrder.Ascending;
            RefreshGrid();
        };
        ToolStripMenuItem sortDesc = new("Сортировать Я → А");
        sortDesc.Click += (_, _) =>
        {
            _sortColumn = column;
            _sortOrder = SortOrder.Descending;
            RefreshGrid();
        };
        menu.Items.Add(sortAsc);
        menu.Items.Add(sortDesc);
        menu.Items.Add(new ToolStripSeparator());

        ToolStripMenuItem resetCol = new("Сбросить фильтр колонки");
        resetCol.Enabled = _columnFilters.TryGetValue(column, out string? existing) && existing != null;
        resetCol.Click += (_, _) =>
        {
            _columnFilters.Remove(column);
            RefreshGrid();
        };
        menu.Items.Add(resetCol);

        ToolStripMenuItem resetAll = new("Сбросить все фильтры колонок");
        resetAll.Enabled = _columnFilters.Count > 0;
        resetAll.Click += (_, _) =>
        {
            _columnFilters.Clear();
            RefreshGrid();
        };
        menu.Items.Add(resetAll);

        menu.Items.Add(new ToolStripSeparator());
        ToolStripMenuItem allItem = new("(Все значения)");
        allItem.Checked = !_columnFilters.ContainsKey(column) || _columnFilters[column] == null;
        allItem.Click += (_, _) =>
        {
            _columnFilters.Remove(column);
            RefreshGrid();
        };
        menu.Items.Add(allItem);

        // The value list is built with every other column's filter applied but not this column's
        // own, so the user can switch to another value here. At most 80 values are listed,
        // distinct and sorted case-insensitively, and blanks are left out.
        List<string> distinct = BuildFilteredRows(applyColumnFilters: true, skipColumn: column)
            .Select(r => CellText(r, column))
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
            .Take(80)
            .ToList();
        foreach (string value in distinct)
        {
            // Long values are cut for display only. A 75-character value shows as its first 57
            // characters plus an ellipsis, while the click handler still stores the full value as
            // the filter.
            string label = value.Length > 60 ? value[..57] + "…" : value;
            ToolStripMenuItem item = new(label)
            {
                Checked = _columnFilters.TryGetValue(column, out string? cur)
                          && string.Equals(cur, value, StringComparison.OrdinalIgnoreCase),
            };
            item.Click += (_, _) =>
            {
                _columnFilters[column] = value;
                RefreshGrid();
            };
            menu.Items.Add(item);
        }

        if (distinct.Count == 0)
        {
            ToolStripMenuItem empty = new("(нет значений)");
            empty.Enabled = false;
            menu.Items.Add(empty);
        }

        // Disposal is posted through BeginInvoke, so it runs after the Closed event has returned
        // instead of inside it.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        menu.Show(Cursor.Position);
    }

    private List<RuleRow> BuildFilteredRows(
        bool applyColumnFilters,
        int? skipColumn = null)
    {
        // The search is a trimmed case-insensitive substring test against name, address, rule
        // text, component name, comment and kind display name; a row matches if any one of them
        // contains the text.
        string q = (_search.Text ?? "").Trim();
        List<RuleRow> rows = BuildRows()
            .Where(r => ParamKindUtil.MatchesGroup(r.Kind, _entityGroup))
            .ToList();

        if (q.Length > 0)
        {
            rows = rows.Where(r =>
                Contains(r.Name, q) ||
                Contains(r.Address, q) ||
                Contains(FormatRule(r), q) ||
                Contains(r.Node.Name, q) ||
                Contains(r.Binding?.Comment, q) ||
                Contains(ParamKindUtil.DisplayName(r.Kind), q)).ToList();
        }

        if (applyColumnFilters)
        {
            foreach (KeyValuePair<int, string?> kv in _columnFilters)
            {
                // Filters on the same column combine by exact equality, so one value per column is
                // active. skipColumn lets the filter menu list the values still available for its
                // own column.
                if (kv.Value == null || (skipColumn.HasValue && kv.Key == skipColumn.Value))
                    continue;
                int col = kv.Key;
                string want = kv.Value;
                rows = rows.Where(r => string.Equals(CellText(r, col), want, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
        }

        if (_sortColumn >= 0 && _sortOrder != SortOrder.None)
        {
            // Sorting compares displayed cell text case-insensitively, so numeric values sort as
            // strings, for example "10" before "9".
            rows = _sortOrder == SortOrder.Ascending
                ? rows.OrderBy(r => CellText(r, _sortColumn), StringComparer.OrdinalIgnoreCase).ToList()
                : rows.OrderByDescending(r => CellText(r, _sortColumn), StringComparer.OrdinalIgnoreCase).ToList();
        }

        return rows;
    }

    private static string CellText(RuleRow r, int column)
        => column switch
        {
            0 => r.Name,
            1 => ComponentLabel(r.Node),
            2 => ParamKindUtil.DisplayName(r.Kind),
            3 => FormatValue(r),
            4 => FormatRule(r),
            5 => r.Binding?.Comment ?? "",
            6 => r.Address,
            _ => "",
        };

    private void UpdateHeaderCaptions()
    {
        for (int i = 0; i < _grid.Columns.Count && i < _baseHeaders.Length; i++)
        {
            string text = _baseHeaders[i];
            if (_columnFilters.TryGetValue(i, out string? filter) && filter != null)
                text += " ▾";
            if (_sortColumn == i)
                text += _sortOrder == SortOrder.Ascending ? " ▲" : " ▼";
            _grid.Columns[i].Text = text;
        }
    }

    private void RefreshGrid()
    {
        // inGroup ignores search and column filters and is only used for the count in the status
        // line.
        List<RuleRow> inGroup = BuildRows()
            .Where(r => ParamKindUtil.MatchesGroup(r.Kind, _entityGroup))
            .ToList();
        List<RuleRow> rows = BuildFilteredRows(applyColumnFilters: true);

        ModelRulesEntityUi.RefreshStrip(_entityStrip, _entityGroup);
        UpdateHeaderCaptions();
        // Rows are rebuilt as new objects, so the selection is carried over by composite key
        // rather than by reference.
        string? selectedKey = SelectedRowKey();
        _grid.BeginUpdate();
        _grid.Items.Clear();
        int i = 0;
        foreach (RuleRow r in rows)
        {
            ListViewItem item = new(r.Name)
            {
                ImageIndex = ModelRulesEntityUi.ImageIndex(r.Kind),
                Tag = r,
            };
            item.SubItems.Add(ComponentLabel(r.Node));
            item.SubItems.Add(ParamKindUtil.DisplayName(r.Kind));
            item.SubItems.Add(FormatValue(r));
            item.SubItems.Add(FormatRule(r));
            item.SubItems.Add(r.Binding?.Comment ?? "");
            item.SubItems.Add(r.Address);
            // Alternating row background by position in the filtered list. Bindings whose health
            // is not Ok get a distinct foreground colour.
            item.BackColor = i++ % 2 == 0 ? Color.White : Color.FromArgb(241, 245, 249);
            if (r.Binding != null && r.Binding.Health != BindingHealth.Ok)
                item.ForeColor = Color.FromArgb(185, 28, 28);
            _grid.Items.Add(item);
        }
        _grid.EndUpdate();

        if (selectedKey != null)
        {
            foreach (ListViewItem item in _grid.Items)
            {
                if (item.Tag is RuleRow row && RowKey(row) == selectedKey)
                {
                    item.Selected = true;
                    item.EnsureVisible();
                    break;
                }
            }
        }

        string groupName = ParamKindUtil.GroupDisplayName(_entityGroup);
        _status.Text = $"Показано: {rows.Count} · в группе «{groupName}»: {inGroup.Count} · захват {_capture.CaptureId} · {_capture.Master?.Name}"
            + $"  · клик по шапке колонки — фильтр / сортировка";
    }

    private string FormatStatus()
        => $"Показано правил: {_grid.Items.Count}, всего: {BuildRows().Count}";

    private static bool Contains(string? hay, string needle)
        => !string.IsNullOrEmpty(hay) && hay.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;

    private static string ComponentLabel(CaptureNode n)
    {
        if (string.IsNullOrWhiteSpace(n.Kind))
            return n.Name;
        string kindRu = n.Kind.ToLowerInvariant() switch
        {
            "assembly" => "сборка",
            "part" => "деталь",
            "fragment" => "фрагмент",
            _ => n.Kind,
        };
        return $"{n.Name} ({kindRu})";
    }

    private static string FormatRule(RuleRow r)
    {
        ParamBinding? b = r.Binding;
        if (b == null)
            return "";
        // An expression wins over a target. It is trimmed and given a leading "=" if missing, so
        // "A+1" shows as "=A+1". Without one, a target shows as "=kind.key", for example
        // "=ui.width", or as "=key" when the kind is blank.
        if (!string.IsNullOrWhiteSpace(b.Expression))
        {
            string ex = b.Expression.Trim();
            if (!ex.StartsWith('='))
                ex = "=" + ex;
            return ex;
        }
        if (!string.IsNullOrWhiteSpace(b.TargetKey))
        {
            string kind = string.IsNullOrWhiteSpace(b.TargetKind) ? b.TargetKey : $"{b.TargetKind}.{b.TargetKey}";
            return "=" + kind;
        }
        return "";
    }

    private static string FormatValue(RuleRow r)
    {
        // A captured parameter value wins. Synthetic Name rows show the file name without
        // extension, falling back to the node name. Path rows show the raw path. Rows with a rule
        // but no value show "…".
        if (r.Param != null && !string.IsNullOrWhiteSpace(r.Param.Value))
            return r.Param.Value;
        if (r.Kind == ParamKind.Name)
            return Path.GetFileNameWithoutExtension(r.Node.FilePath ?? r.Node.Name) ?? r.Node.Name;
        if (r.Kind == ParamKind.Path)
            return r.Node.FilePath ?? "";
        if (!string.IsNullOrEmpty(FormatRule(r)))
            return "…";
        return "";
    }

    private static string RowKey(RuleRow r)
        => r.Node.Id + "|" + ParamKindUtil.ToWire(r.Kind) + "|" + r.Address + "|" + r.Param?.Id;

    private string? SelectedRowKey()
    {
        RuleRow? row = SelectedRow();
        return row == null ? null : RowKey(row);
    }

    private RuleRow? SelectedRow()
        => _grid.SelectedItems.Count > 0 ? _grid.SelectedItems[0].Tag as RuleRow : null;

    private CaptureNode? SelectedTreeNode()
    {
        if (_tree.SelectedNode?.Tag is string id)
            return _capture.Nodes.FirstOrDefault(n => n.Id == id);
        // With no tree selection, the first node without a parent is used, or null if every node
        // has one.
        return _capture.Nodes.FirstOrDefault(n => string.IsNullOrEmpty(n.ParentId));
    }

    private ParamBinding EnsureBinding(RuleRow row)
    {
        // Otherwise a new binding is added to the map at once, before any dialog, and stored on
        // the row so later FindBinding calls return it. The id is "b_" plus the first 8 hex digits
        // of a new GUID. For synthetic rows the parameter id holds the address.
        if (row.Binding != null)
            return row.Binding;
        ParamBinding b = new()
        {
            Id = "b_" + Guid.NewGuid().ToString("N")[..8],
            CaptureNodeId = row.Node.Id,
            ParamKind = ParamKindUtil.ToWire(row.Kind),
            CadAddress = row.Address,
            CadParameterId = row.Param?.Id ?? row.Address,
            TargetKind = "ui",
            TargetKey = "",
            UnitsPolicy = "model",
        };
        _map.Bindings.Add(b);
        row.Binding = b;
        return b;
    }

    private void AddOrBuild()
    {
        if (_capture.Nodes.Count == 0)
        {
            UiMsg.Alert(this, "Сначала выполните захват модели.", "Правила модели");
            return;
        }
        // With a grid row selected, Create behaves like editing that row; only without a selection
        // is a fresh binding built for the selected or first component.
        if (SelectedRow() != null)
        {
            EditRule();
            return;
        }
        CaptureNode node = SelectedTreeNode() ?? _capture.Nodes.First();
        ParamBinding b = new()
        {
            CaptureNodeId = node.Id,
            ParamKind = "dimension",
            TargetKind = "ui",
            TargetKey = "",
            UnitsPolicy = "model",
        };
        using RuleEditDialog dlg = new(_capture, b, LoadEntities(), _projectId);
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;
        // Nothing is added to the map unless the dialog returns OK, unlike EditRule, which adds
        // the binding before the dialog opens.
        _map.Bindings.Add(dlg.Binding);
        DoRemap();
    }

    private void EditRule()
    {
        RuleRow? row = SelectedRow();
        if (row == null)
        {
            UiMsg.Alert(this, "Выберите параметр в таблице.", "Правила модели");
            return;
        }
        ParamBinding binding = EnsureBinding(row);
        using RuleEditDialog dlg = new(_capture, binding, LoadEntities(), _projectId);
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            // A cancelled dialog on a binding that has neither an expression nor a target is
            // removed, which drops the placeholder EnsureBinding added. A binding that already
            // carried a rule is kept.
            if (string.IsNullOrWhiteSpace(binding.Expression) && string.IsNullOrWhiteSpace(binding.TargetKey))
                _map.Bindings.Remove(binding);
            RefreshGrid();
            return;
        }
        DoRemap();
    }

    private void RenameSelected()
    {
        RuleRow? row = SelectedRow();
        if (row == null)
            return;
        ParamBinding binding = EnsureBinding(row);
        // The value offered for editing is the binding's CAD address if set, otherwise the row's
        // name. An empty answer or a cancel leaves the binding unchanged; for a new row, the
        // binding EnsureBinding added stays in the map.
        string cur = string.IsNullOrWhiteSpace(binding.CadAddress) ? row.Name : binding.CadAddress;
        if (!SimpleInputDialog.TryGet(this, "Переименовать", "Имя", cur ?? "", out string name))
            return;
        if (string.IsNullOrEmpty(name))
            return;
        binding.CadAddress = name;
        // For synthetic rows the parameter id is pinned to the row address, so FindBinding still
        // matches the row after CadAddress changes.
        if (row.Param == null)
            binding.CadParameterId = row.Address;
        RefreshGrid();
    }

    private void DeleteSelected()
    {
        RuleRow? row = SelectedRow();
        // Rows without a binding have nothing to delete; the row itself comes back on the next
        // rebuild, unbound.
        if (row?.Binding == null)
            return;
        _map.Bindings.Remove(row.Binding);
        row.Binding = null;
        RefreshGrid();
    }

    private void MoveSelected(int delta)
    {
        RuleRow? row = SelectedRow();
        if (row?.Binding == null)
            return;
        ParamBinding binding = row.Binding;
        int idx = _map.Bindings.IndexOf(binding);
        if (idx < 0)
            return;
        // The binding is removed before the target is computed, so clamping against the shorter
        // list keeps the insert index valid. With 5 bindings, moving index 4 down clamps 5 to 4
        // and it stays last; moving index 0 up clamps -1 to 0.
        _map.Bindings.RemoveAt(idx);
        int next;
        if (delta == int.MinValue)
            next = 0;
        else if (delta == int.MaxValue)
            next = _map.Bindings.Count;
        else
            next = Math.Clamp(idx + delta, 0, _map.Bindings.Count);
        _map.Bindings.Insert(next, binding);
        RefreshGrid();
    }

    /// <summary>Открытие локального файла модели.</summary>
    private void OpenInCad()
    {
        CaptureNode? node = SelectedRow()?.Node ?? SelectedTreeNode();
        // The selected grid row's component is used first, then the selected tree node or the
        // root. If that node has no file path, the capture's master path is used.
        string? path = node?.FilePath ?? _capture.Master?.Path;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            UiMsg.Alert(this, "Нет локального файла модели для открытия.\nПуть: " + (path ?? "—"), "Открыть CAD");
            return;
        }
        try
        {
            // Shell execution opens the file with whatever application the system associates with
            // it; launch failures are shown to the user instead of being thrown.
            _ = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            UiMsg.Alert(this, ex.Message, "Открыть CAD");
        }
    }

    /// <summary>
    /// One grid line: a component plus either a captured parameter or, when Param is null, a
    /// synthetic Name or Path entry. Binding is mutable so EnsureBinding and DeleteSelected can
    /// update the row without rebuilding it.
    /// </summary>
    private sealed class RuleRow
    {
        public required CaptureNode Node { get; init; }
        public CadParameter? Param { get; init; }
        public required ParamKind Kind { get; init; }
        public required string Name { get; init; }
        public required string Address { get; init; }
        public ParamBinding? Binding { get; set; }
    }
}
