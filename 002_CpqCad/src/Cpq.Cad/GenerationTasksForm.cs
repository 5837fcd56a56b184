/*
 * A WinForms user control for editing a project's CAD generation tasks, which are grouped into six
 * fixed phases. The constructor loads the capture graph and the stored task map, or starts an
 * empty map, and builds the toolbar, context list, sequence list, toolbox and key=value property
 * box. It fills the lists only when the control loads. Tasks come in from the toolbox, by
 * double-click or by dragging onto the sequence, or by paste, and PlaceTask checks each toolbox
 * addition before adding it. Each edit changes _map in memory and rebuilds the sequence; nothing
 * is written until Save. The selected sequence row is what the property box, loop counter,
 * conditions, copy, move and delete act on.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using Cpq.Core.Capture;
using Cpq.Core.GenerationTasks;
using Cpq.UI;

namespace Cpq.Cad;

public sealed class GenerationTasksForm : UserControl
{
    /// <summary>
    /// Trimmed project id, or "untitled" when blank; every CaptureStore.Load call in this class
    /// uses it.
    /// </summary>
    private readonly string _projectId;
    private GenerationTaskMap _map;
    /// <summary>
    /// The order of this array sets the order of the phase groups in the sequence list. A task
    /// whose Phase matches none of these, ignoring case, stays in _map but gets no row.
    /// </summary>
    private static readonly string[] Phases = ["preCopy", "postCopy", "preDrive", "postDrive", "preClose", "postClose"];

    private readonly ListBox _context;
    private readonly ListBox _sequence;
    private readonly ListBox _toolbox;
    private readonly TextBox _toolboxFilter;
    private readonly TextBox _props;
    private readonly NumericUpDown _loop;
    private readonly Label _status;
    /// <summary>
    /// Either "modelSpecific" or "typeSpecific". New tasks copy it as ContextKind, and it decides
    /// whether they get a ComponentId or a TargetType.
    /// </summary>
    private string _contextMode = "modelSpecific";
    /// <summary>
    /// Holds a separate copy made by a JSON round trip, so editing or deleting the source task
    /// afterwards does not change what gets pasted.
    /// </summary>
    private CadGenTask? _clipboard;
    /// <summary>
    /// Where the left button went down in the toolbox; ToolboxMouseMove measures the drag threshold
    /// from this point.
    /// </summary>
    private Point _toolboxDown;

    public GenerationTasksForm(string projectId)
    {
        _projectId = string.IsNullOrWhiteSpace(projectId) ? "untitled" : projectId.Trim();
        var graph = CaptureStore.Load(_projectId);
        // A stored map takes priority. Otherwise the new map takes the capture's id, or "" when
        // there is no capture.
        _map = GenerationTasksStore.Load(_projectId) ?? new GenerationTaskMap { ProjectId = _projectId, CaptureId = graph?.CaptureId ?? "" };

        BackColor = CpqTheme.Background;
        Font = CpqTheme.UiFont;

        var toolbar = WorkspaceChrome.CreateCommandStrip(48, true);
        Btn("Модель", 96, false, (_, _) => { _contextMode = "modelSpecific"; RefreshContext(); });
        Btn("Тип", 80, false, (_, _) => { _contextMode = "typeSpecific"; RefreshContext(); });
        Btn("Условия", 96, false, (_, _) => EditConditions());
        WorkspaceChrome.AddStripGap(toolbar, 8);
        Btn("Копия", 72, false, (_, _) => CopySelected());
        Btn("Вставка", 80, false, (_, _) => PasteClipboard());
        var up = WorkspaceChrome.IconButton("▲");
        up.Click += (_, _) => MoveSelected(-1);
        toolbar.Controls.Add(up);
        var down = WorkspaceChrome.IconButton("▼");
        down.Click += (_, _) => MoveSelected(1);
        toolbar.Controls.Add(down);
        Btn("Удалить", 88, false, (_, _) => DeleteSelected());
        WorkspaceChrome.AddStripGap(toolbar, 8);
        // ApplyProps runs first so the selected task takes the current property text and loop
        // value before the whole map is saved.
        Btn("Сохранить", 100, primary: true, (_, _) =>
        {
            ApplyProps();
            GenerationTasksStore.Save(_map);
            UiMsg.Snack(this, "Задачи сохранены", duration: 2f);
        });
        toolbar.Controls.Add(WorkspaceChrome.StripLabel("Цикл"));
        _loop = new NumericUpDown { Width = 52, Margin = new Padding(0, 4, 0, 0), Minimum = 1, Maximum = 99, Value = 1 };
        // Writes the counter straight into the selected task and redraws the list, keeping the
        // same row selected. With no task selected, such as a header row, the change is ignored.
        _loop.ValueChanged += (_, _) =>
        {
            var t = SelectedTask();
            if (t is null) return;
            t.LoopCount = (int)_loop.Value;
            RefreshSequence(keepSelection: true);
        };
        toolbar.Controls.Add(_loop);

        var outer = SplitLayout.Create(Orientation.Horizontal, 220, 120, 200);

        _context = new ListBox { Dock = DockStyle.Fill, Font = CpqTheme.UiFont, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 22 };
        _context.DrawItem += DrawContextItem;
        outer.Panel1.Controls.Add(_context);
        outer.Panel1.Controls.Add(new Label { Text = "Контекст", Dock = DockStyle.Top, Height = 22, Font = CpqTheme.StatusFont, ForeColor = CpqTheme.Muted });

        var inner = SplitLayout.Create(Orientation.Horizontal, 420, 160, 200);

        _sequence = new ListBox { Dock = DockStyle.Fill, Font = CpqTheme.UiFont, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 22, IntegralHeight = false, AllowDrop = true };
        _sequence.DrawItem += DrawSequenceItem;
        _sequence.SelectedIndexChanged += (_, _) => ShowProps();
        _sequence.DragOver += SequenceDragOver;
        _sequence.DragDrop += SequenceDragDrop;
        inner.Panel1.Controls.Add(_sequence);
        inner.Panel1.Controls.Add(new Label { Text = "Последовательность", Dock = DockStyle.Top, Height = 22, Font = CpqTheme.StatusFont, ForeColor = CpqTheme.Muted });

        var right = SplitLayout.Create(Orientation.Vertical, 260, 100, 80);

        var tbHost = new Panel { Dock = DockStyle.Fill };
        _toolboxFilter = new TextBox { Dock = DockStyle.Top };
        _toolboxFilter.TextChanged += (_, _) => RefreshToolbox();
        _toolbox = new ListBox { Dock = DockStyle.Fill, Font = CpqTheme.UiFont };
        _toolbox.DoubleClick += (_, _) => AddFromToolbox(PhaseAtPointer() ?? TaskPhase.PreDrive);
        _toolbox.MouseDown += ToolboxMouseDown;
        _toolbox.MouseMove += ToolboxMouseMove;
        tbHost.Controls.Add(_toolbox);
        tbHost.Controls.Add(_toolboxFilter);
        right.Panel1.Controls.Add(tbHost);
        right.Panel1.Controls.Add(new Label { Text = "Панель задач", Dock = DockStyle.Top, Height = 22, Font = CpqTheme.StatusFont, ForeColor = CpqTheme.Muted });

        _props = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            Font = CpqTheme.UiFont,
            ScrollBars = ScrollBars.Vertical
        };
        _props.Leave += (_, _) => ApplyProps();
        right.Panel2.Controls.Add(_props);
        right.Panel2.Controls.Add(new Label { Text = "Свойства (ключ=значение)", Dock = DockStyle.Top, Height = 22, Font = CpqTheme.StatusFont, ForeColor = CpqTheme.Muted });

        inner.Panel2.Controls.Add(right);
        outer.Panel2.Controls.Add(inner);

        _status = new Label { Dock = DockStyle.Bottom, Height = 28, Font = CpqTheme.StatusFont, ForeColor = CpqTheme.Muted, Padding = new Padding(12, 4, 12, 4) };
        Controls.Add(outer);
        Controls.Add(_status);
        Controls.Add(toolbar);

        // The lists fill on Load rather than in the constructor, after all child controls have
        // been added.
        Load += (_, _) =>
        {
            RefreshContext();
            RefreshToolbox();
            RefreshSequence();
        };

        // A local function that closes over toolbar, so each button it makes is added to the strip
        // in call order.
        void Btn(string text, int width, bool primary, EventHandler handler)
        {
            Control button = primary ? WorkspaceChrome.PrimaryButton(text, width, 32) : WorkspaceChrome.SecondaryButton(text, width, 32);
            button.Click += handler;
            toolbar.Controls.Add(button);
        }
    }

    /// <summary>
    /// Rebuilds the toolbox from TaskCatalog.All and tags each entry with [stub] or [не
    /// реализовано]. The filter is matched, ignoring case, against the whole rendered line, so
    /// typing "stub" keeps only the stub entries.
    /// </summary>
    private void RefreshToolbox()
    {
        var filter = (_toolboxFilter.Text ?? "").Trim();
        // The device profile is reloaded on every refresh, so a change of CAD system shows up the
        // next time the filter changes.
        var sys = DeviceProfileStore.Load().CadSystem;
        _toolbox.Items.Clear();
        foreach (var entry in TaskCatalog.All)
        {
            var enabled = GenerationTasksTflexFilter.ToolboxEnabled(entry, sys);
            var impl = entry.ImplementedOnTFlex || entry.ImplementedOnSolidWorks;
            var line = $"{entry.Category} · {entry.DisplayName}{(impl ? "" : " [stub]")}{(enabled ? "" : " [не реализовано]")}";
            if (filter.Length > 0 && !line.Contains(filter, StringComparison.OrdinalIgnoreCase))
                continue;
            _toolbox.Items.Add(new ToolboxItem(entry, line));
        }
    }

    /// <summary>
    /// The first row is always the mode label. Type mode adds two fixed rows. Model mode lists each
    /// captured node as "id · name", with ↻ when any task for that node loops more than once.
    /// Clearing the list drops the selection, which is why RefreshSequence restores it.
    /// </summary>
    private void RefreshContext()
    {
        _context.Items.Clear();
        _context.Items.Add($"Режим: {_contextMode}");
        var graph = CaptureStore.Load(_projectId);
        if (_contextMode == "typeSpecific")
        {
            _context.Items.Add("Все сборки");
            _context.Items.Add("Все детали");
        }
        else if (graph is not null)
        {
            foreach (var n in graph.Nodes)
            {
                // A task counts for a node only when its ComponentId equals the node id exactly,
                // case included.
                var looped = _map.Tasks.Any(t => t.LoopCount > 1 && string.Equals(t.ComponentId, n.Id, StringComparison.Ordinal));
                _context.Items.Add($"{n.Id} · {n.Name}{(looped ? "  ↻" : "")}");
            }
        }
        else
            _context.Items.Add("(нет захвата)");
        RefreshStatus();
    }

    /// <summary>
    /// Builds one header row for each phase, followed by that phase's tasks in their _map order.
    /// Refresh paths that do not ask for keepSelection leave nothing selected.
    /// </summary>
    private void RefreshSequence(bool keepSelection = false)
    {
        // The selected id is read before Clear, because clearing the list drops the selection.
        var selId = keepSelection ? SelectedTask()?.Id : null;
        _sequence.Items.Clear();
        foreach (var phase in Phases)
        {
            var tasks = _map.Tasks.Where(x => string.Equals(x.Phase, phase, StringComparison.OrdinalIgnoreCase)).ToList();
            // The is-pattern binds tighter than &&, so a header is framed only for the preDrive or
            // postDrive phase and only when one of its tasks loops. Task rows with LoopCount above
            // 1 are framed in any phase.
            var loopFrame = tasks.Any(t => t.LoopCount > 1) && phase is "preDrive" or "postDrive";
            _sequence.Items.Add(new SeqRow { IsHeader = true, Phase = phase, LoopFrame = loopFrame });
            foreach (var t in tasks)
                _sequence.Items.Add(new SeqRow { Phase = phase, Task = t, LoopFrame = loopFrame || t.LoopCount > 1 });
        }
        if (selId is not null)
        {
            for (var i = 0; i < _sequence.Items.Count; i++)
                if (_sequence.Items[i] is SeqRow r && r.Task?.Id == selId)
                {
                    _sequence.SelectedIndex = i;
                    break;
                }
        }

        RefreshStatus();
        // The context list is rebuilt so its ↻ marks follow loop changes. The old index is put
        // back when it is still in range, and -1 stays no selection.
        var ctx = _context.SelectedIndex;
        RefreshContext();
        if (ctx < _context.Items.Count) _context.SelectedIndex = ctx;
    }

    /// <summary>
    /// Shows the task count and the selected task's type; header rows add no type.
    /// </summary>
    private void RefreshStatus()
        => _status.Text = $"Задач={_map.Tasks.Count}{(SelectedTask() is { } st ? $" · selected {st.Type}" : "")} · drag toolbox onto a phase header";

    /// <summary>
    /// Reads the phase of the selected row, header or task, and not the mouse position. It returns
    /// null with nothing selected, so a double-click then falls back to PreDrive.
    /// </summary>
    private TaskPhase? PhaseAtPointer()
        => _sequence.SelectedItem is SeqRow sr ? TaskPhaseUtil.Parse(sr.Phase) : null;

    /// <summary>
    /// Turns the screen drop point into a list row and uses that row's phase. A drop below the last
    /// row gets no index and falls back to PreDrive.
    /// </summary>
    private TaskPhase PhaseFromDrop(DragEventArgs e)
    {
        var pt = _sequence.PointToClient(new Point(e.X, e.Y));
        var idx = _sequence.IndexFromPoint(pt);
        if (idx >= 0 && idx < _sequence.Items.Count && _sequence.Items[idx] is SeqRow row)
            return TaskPhaseUtil.Parse(row.Phase);
        return TaskPhase.PreDrive;
    }

    private void ToolboxMouseDown(object? sender, MouseEventArgs e) => _toolboxDown = e.Location;

    private void ToolboxMouseMove(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        if (_toolbox.SelectedItem is not ToolboxItem ti) return;
        // The pointer must move 5 pixels or more on some axis before a drag starts, so plain
        // clicks and double-clicks still reach the toolbox.
        if (Math.Abs(e.X - _toolboxDown.X) < 5 && Math.Abs(e.Y - _toolboxDown.Y) < 5) return;
        // The payload is only the task type string, which DragTaskType reads back on drop.
        _toolbox.DoDragDrop(ti.Entry.Type, DragDropEffects.Copy);
    }

    /// <summary>
    /// Accepts a plain string or either text format, so text dragged from outside the toolbox is
    /// offered too. PlaceTask then drops any type that TaskCatalog.Find does not know.
    /// </summary>
    private static string? DragTaskType(IDataObject? data)
    {
        if (data is null) return null;
        if (data.GetDataPresent(typeof(string))) return data.GetData(typeof(string)) as string;
        if (data.GetDataPresent(DataFormats.UnicodeText)) return data.GetData(DataFormats.UnicodeText) as string;
        if (data.GetDataPresent(DataFormats.Text)) return data.GetData(DataFormats.Text) as string;
        return null;
    }

    private void SequenceDragOver(object? sender, DragEventArgs e)
    {
        e.Effect = DragTaskType(e.Data) is not null ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private void SequenceDragDrop(object? sender, DragEventArgs e)
    {
        var type = DragTaskType(e.Data);
        if (string.IsNullOrWhiteSpace(type)) return;
        PlaceTask(type, PhaseFromDrop(e));
    }

    private void AddFromToolbox(TaskPhase phase)
    {
        if (_toolbox.SelectedItem is not ToolboxItem ti) return;
        PlaceTask(ti.Entry.Type, phase);
    }

    /// <summary>
    /// The shared path for toolbox double-click and drop. It checks the catalog, support on the
    /// current CAD system, the allowed phase and that a capture exists, and it stops at the first
    /// failure, mostly with a snack message.
    /// </summary>
    private void PlaceTask(string type, TaskPhase phase)
    {
        var entry = TaskCatalog.Find(type);
        if (entry is null) return;
        var sys = DeviceProfileStore.Load().CadSystem;
        if (!GenerationTasksTflexFilter.ToolboxEnabled(entry, sys))
        {
            UiMsg.Snack(this, "Задача не реализована для T-FLEX", duration: 2.5f);
            return;
        }

        if (!TaskCatalog.IsPhaseAllowed(type, phase))
        {
            UiMsg.Snack(this, "Задачу нельзя поместить в эту фазу", duration: 2.5f);
            return;
        }

        var graph = CaptureStore.Load(_projectId);
        if (graph is null || graph.Nodes.Count == 0)
        {
            UiMsg.Snack(this, "Нет захвата — Capture в T-FLEX", duration: 2.5f);
            return;
        }

        // Defaults to the first root node, meaning one with an empty ParentId, and otherwise to
        // the first node. A context row such as "n12 · Frame  ↻" overrides that with "n12", the
        // text before the first '·'. The mode label has no " · ", so it never overrides.
        var compId = graph.Nodes.FirstOrDefault(n => string.IsNullOrEmpty(n.ParentId))?.Id ?? graph.Nodes.First().Id;
        if (_context.SelectedItem is string s && s.Contains(" · "))
            compId = s.Split('·')[0].Trim();
        // The id is "t_" plus a hyphen-free GUID cut to 10 characters, which leaves 8 hex digits.
        // In type mode only the "Все детали" row gives "part"; any other row, the mode label
        // included, gives "assembly".
        var task = new CadGenTask
        {
            Id = $"t_{Guid.NewGuid():N}"[..10],
            Type = entry.Type,
            ContextKind = _contextMode,
            TargetType = _contextMode == "typeSpecific" ? (Equals(_context.SelectedItem, "Все детали") ? "part" : "assembly") : null,
            ComponentId = _contextMode == "modelSpecific" ? compId : null,
            Phase = TaskPhaseUtil.ToWire(phase),
            LoopCount = 1,
            DisplayName = entry.DisplayName
        };
        _map.Tasks.Add(task);
        RefreshSequence();
        UiMsg.Snack(this, $"Добавлено {entry.DisplayName} → {task.Phase}", duration: 2f);
    }

    /// <summary>
    /// Header rows have no Task, so this returns null for them as well as for no selection.
    /// </summary>
    private CadGenTask? SelectedTask()
        => _sequence.SelectedItem is SeqRow { Task: not null } row ? row.Task : null;

    /// <summary>
    /// Setting _loop.Value can fire its ValueChanged handler, which writes the value back and
    /// rebuilds the list. The clamp keeps a stored count inside the counter's 1..99 range.
    /// </summary>
    private void ShowProps()
    {
        var t = SelectedTask();
        if (t is null)
        {
            _props.Text = "";
            return;
        }

        _loop.Value = Math.Clamp(t.LoopCount, 1, 99);
        _props.Text = string.Join("\r\n", t.Properties.Select(kv => $"{kv.Key}={kv.Value}"));
        RefreshStatus();
    }

    /// <summary>
    /// Replaces the selected task's properties completely and splits each line at its first '='.
    /// For example, "depth = 5=x" becomes key "depth" and value "5=x". Lines with no '=', or with
    /// '=' first, are skipped, and a repeated key keeps its last value.
    /// </summary>
    private void ApplyProps()
    {
        var t = SelectedTask();
        if (t is null) return;
        t.LoopCount = (int)_loop.Value;
        t.Properties.Clear();
        foreach (var line in (_props.Text ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = line.IndexOf('=');
            if (eq <= 0) continue;
            t.Properties[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }
    }

    /// <summary>
    /// The modal dialog edits the task object in place; nothing else is changed here.
    /// </summary>
    private void EditConditions()
    {
        var t = SelectedTask();
        if (t is null)
        {
            UiMsg.Alert(this, "Выберите задачу в последовательности.", Text);
            return;
        }

        using var dlg = new TaskConditionsDialog(t);
        dlg.ShowDialog(this);
        RefreshStatus();
    }

    private void DeleteSelected()
    {
        var t = SelectedTask();
        if (t is null) return;
        // Removes by reference, so only this task object goes, even if another task has the same
        // fields.
        _map.Tasks.Remove(t);
        RefreshSequence();
    }

    private void CopySelected()
    {
        var t = SelectedTask();
        if (t is null) return;
        var json = JsonSerializer.Serialize(t);
        _clipboard = JsonSerializer.Deserialize<CadGenTask>(json);
        UiMsg.Snack(this, $"Скопировано {t.Type}", duration: 1.5f);
    }

    /// <summary>
    /// Each paste makes a new copy with a fresh id, so repeated pastes are independent. With a row
    /// selected, the copy moves to that row's phase after the allowance check; otherwise it keeps
    /// the copied phase unchecked. It is appended, so it ends up last in its phase.
    /// </summary>
    private void PasteClipboard()
    {
        if (_clipboard is null)
        {
            UiMsg.Snack(this, "Буфер пуст", duration: 1.5f);
            return;
        }

        var clone = JsonSerializer.Deserialize<CadGenTask>(JsonSerializer.Serialize(_clipboard));
        if (clone is null) return;
        clone.Id = $"t_{Guid.NewGuid():N}"[..10];
        if (_sequence.SelectedItem is SeqRow sr)
        {
            if (!TaskCatalog.IsPhaseAllowed(clone.Type, TaskPhaseUtil.Parse(sr.Phase)))
            {
                UiMsg.Snack(this, "Задачу нельзя поместить в эту фазу", duration: 2.5f);
                return;
            }
            clone.Phase = sr.Phase;
        }
        _map.Tasks.Add(clone);
        RefreshSequence();
    }

    /// <summary>
    /// Moves a task past its neighbour within the same phase by translating positions back to _map
    /// indices. With [A pre, B post, C pre], moving A down gives list [A, C] and to = 2. Removing A
    /// leaves [B, C], and inserting at 2 gives [B, C, A]. Moving past either end does nothing.
    /// </summary>
    private void MoveSelected(int delta)
    {
        var t = SelectedTask();
        if (t is null) return;
        var list = _map.Tasks.Where(x => string.Equals(x.Phase, t.Phase, StringComparison.OrdinalIgnoreCase)).ToList();
        var idx = list.IndexOf(t);
        var next = idx + delta;
        if (idx < 0 || next < 0 || next >= list.Count) return;
        var from = _map.Tasks.IndexOf(t);
        var to = _map.Tasks.IndexOf(list[next]);
        _map.Tasks.RemoveAt(from);
        _map.Tasks.Insert(to, t);
        RefreshSequence(keepSelection: true);
    }

    /// <summary>
    /// Loop-framed rows get a light green wash, alpha 36, and a 3-pixel green bar along the left
    /// edge before the text.
    /// </summary>
    private void DrawSequenceItem(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0) return;
        e.DrawBackground();
        if (_sequence.Items[e.Index] is not SeqRow row) return;
        var green = Color.FromArgb(22, 163, 74);
        if (row.LoopFrame)
        {
            using var wash = new SolidBrush(Color.FromArgb(36, green));
            e.Graphics.FillRectangle(wash, e.Bounds);
            using var barPen = new Pen(green, 3);
            e.Graphics.DrawLine(barPen, e.Bounds.Left + 2, e.Bounds.Top, e.Bounds.Left + 2, e.Bounds.Bottom);
        }

        // Task rows show the type, a ↻count when looping, then DisplayName, or the id when
        // DisplayName is null.
        var text = row.IsHeader
            ? $"── {row.Phase}{(row.LoopFrame ? "  ↻ loop ──" : " ──")}"
            : $"   {row.Task!.Type}{(row.Task.LoopCount > 1 ? $"  ↻{row.Task.LoopCount}" : "")} · {row.Task.DisplayName ?? row.Task.Id}";
        var fore = row.IsHeader ? CpqTheme.Muted : CpqTheme.Text;
        // Selected task rows draw in white; header rows stay muted even when selected.
        if ((e.State & DrawItemState.Selected) != 0 && !row.IsHeader) fore = Color.White;
        TextRenderer.DrawText(e.Graphics, text, CpqTheme.UiFont, e.Bounds, fore, TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// Context rows carrying the ↻ mark draw green unless selected.
    /// </summary>
    private void DrawContextItem(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0) return;
        e.DrawBackground();
        var text = _context.Items[e.Index]?.ToString() ?? "";
        var fore = text.Contains("↻") ? Color.FromArgb(22, 163, 74) : CpqTheme.Text;
        if ((e.State & DrawItemState.Selected) != 0) fore = Color.White;
        TextRenderer.DrawText(e.Graphics, text, CpqTheme.UiFont, e.Bounds, fore, TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// Pairs a catalog entry with its rendered line; ToString supplies the text the ListBox shows
    /// and the filter matches.
    /// </summary>
    private sealed class ToolboxItem
    {
        public TaskCatalogEntry Entry { get; }
        public string Line { get; }

        public ToolboxItem(TaskCatalogEntry entry, string line)
        {
            Entry = entry;
            Line = line;
        }

        public override string ToString() => Line;
    }

    /// <summary>
    /// A sequence row. Header rows have IsHeader set and Task null, while task rows carry the task
    /// and its phase.
    /// </summary>
    private sealed class SeqRow
    {
        public bool IsHeader;
        public CadGenTask? Task;
        public bool LoopFrame;
        public string Phase = "";
    }
}
