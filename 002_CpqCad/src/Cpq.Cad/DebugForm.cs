/*
 * Hosts a debug panel that runs a DebugSession over a project's stored CAD capture and bindings,
 * and can queue the session's computed values as a CAD job. StartSession loads the capture,
 * bindings, entity refs and generation tasks, turns the scope combo and checked nodes into a
 * PlanRequest, and creates the session. Step, Continue, Retry and Stop then act on that one shared
 * session, and each of them ends with RefreshUi redrawing the phase line, message, computed-row
 * table and log. The node list is filled from the capture when the control loads and again at
 * every start.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Cpq.Core.Adapters;
using Cpq.Core.Capture;
using Cpq.Core.Generate;
using Cpq.UI;

namespace Cpq.Cad;

public sealed class DebugForm : UserControl
{
    /// <summary>
    /// Null until StartSession succeeds. Step and Continue start a session instead of stepping
    /// while it is null, and Retry, Stop and RefreshUi do nothing.
    /// </summary>
    private DebugSession? _session;
    private readonly string _projectId;
    private readonly Label _phase, _msg;
    private readonly ListView _table;
    private readonly ListBox _log;
    private readonly ComboBox _scope;
    private readonly CheckedListBox _nodes;

    public DebugForm(string projectId)
    {
        // A blank or whitespace id falls back to "untitled", so every store call below always
        // receives a usable key.
        _projectId = string.IsNullOrWhiteSpace(projectId) ? "untitled" : projectId.Trim();
        BackColor = CpqTheme.Background;
        Font = CpqTheme.UiFont;

        var toolbar = WorkspaceChrome.CreateCommandStrip(heightPx: 48, centered: true);

        toolbar.Controls.Add(WorkspaceChrome.StripLabel("Область"));
        _scope = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 120,
            Margin = new Padding(0, 2, 10, 0),
            Font = CpqTheme.UiFont
        };
        // BuildPlanRequest switches on the selected index, so this order matters: 0 is the full
        // assembly (the default), 1 is selection, 2 is subtree and 3 is part.
        _scope.Items.AddRange(new object[] { "Вся сборка", "Выделение", "Поддерево", "Деталь" });
        _scope.SelectedIndex = 0;
        toolbar.Controls.Add(_scope);
        WorkspaceChrome.AddStripGap(toolbar, 8);

        AddToolbarButton("Старт", 80, filled: true, (_, _) => StartSession(), toolbar);
        AddToolbarButton("Шаг", 80, filled: true, (_, _) => DoStep(), toolbar);
        AddToolbarButton("Далее", 90, filled: false, (_, _) => DoContinue(), toolbar);
        // Retry and Stop are null-safe, and RefreshUi also returns early without a session, so
        // clicking them before Start changes nothing.
        AddToolbarButton("Повтор", 88, filled: false, (_, _) => { _session?.RetryCurrent(); RefreshUi(); }, toolbar);
        AddToolbarButton("Стоп", 80, filled: false, (_, _) => { _session?.Abort(); RefreshUi(); }, toolbar);
        AddToolbarButton("В очередь CAD", 130, filled: false, (_, _) => EnqueueCadJob(), toolbar);

        _phase = new Label
        {
            Dock = DockStyle.Top,
            Height = 28,
            Font = CpqTheme.UiFontBold,
            ForeColor = CpqTheme.Cta,
            Padding = new Padding(12, 4, 12, 0),
            Text = "Фаза: нет сессии"
        };
        _msg = new Label
        {
            Dock = DockStyle.Top,
            Height = 24,
            Font = CpqTheme.StatusFont,
            ForeColor = CpqTheme.Muted,
            Padding = new Padding(12, 0, 12, 4),
            Text = ""
        };

        var mainSplit = SplitLayout.Create(Orientation.Vertical, panel1MinSize: 240,
            panel2MinSize: 120, initialDistance: 160);

        _nodes = new CheckedListBox
        {
            Dock = DockStyle.Fill,
            Font = CpqTheme.UiFont,
            CheckOnClick = true,
            IntegralHeight = false,
            BorderStyle = BorderStyle.None,
            BackColor = CpqTheme.Surface
        };
        mainSplit.Panel1.Controls.Add(WorkspaceChrome.CreatePane("Узлы", _nodes));

        var side = SplitLayout.Create(Orientation.Horizontal, panel1MinSize: 320,
            panel2MinSize: 120, initialDistance: 100);

        _table = new ListView();
        WorkspaceChrome.StyleListView(_table);
        _table.Columns.Add("Элемент CAD", 120);
        _table.Columns.Add("Вид", 90);
        _table.Columns.Add("Адрес", 100);
        _table.Columns.Add("Источник", 110);
        _table.Columns.Add("Значение", 90);
        _table.Columns.Add("Фаза", 80);
        _table.Columns.Add("Статус", 80);

        _log = new ListBox
        {
            Dock = DockStyle.Fill,
            Font = CpqTheme.UiFont,
            IntegralHeight = false,
            BorderStyle = BorderStyle.None,
            BackColor = CpqTheme.Surface
        };
        side.Panel1.Controls.Add(WorkspaceChrome.CreatePane("Шаги", _table));
        side.Panel2.Controls.Add(WorkspaceChrome.CreatePane("Журнал", _log));
        mainSplit.Panel2.Controls.Add(side);

        // WinForms docks controls in reverse order of addition. Adding the fill split first and
        // the toolbar last stacks them top to bottom as toolbar, phase, message, then the split
        // filling the rest.
        Controls.Add(mainSplit);
        Controls.Add(_msg);
        Controls.Add(_phase);
        Controls.Add(toolbar);

        Load += (_, _) => ReloadNodes();
    }

    private void ReloadNodes()
    {
        // Checked ids are captured before clearing, so a reload keeps the user's checks on nodes
        // that still exist. If no capture is stored, the list stays empty.
        var checkedIds = _nodes.CheckedItems.OfType<NodeItem>().Select(n => n.Id).ToList();
        _nodes.Items.Clear();
        var cap = CaptureStore.Load(_projectId);
        if (cap == null) return;
        foreach (var n in cap.Nodes.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            _nodes.Items.Add(new NodeItem(n), checkedIds.Contains(n.Id));
    }

    /// <summary>
    /// Builds the request from the current combo index and checked nodes. When nothing is usable,
    /// it falls back to FullAssembly.
    /// </summary>
    private PlanRequest BuildPlanRequest(CaptureGraph capture)
    {
        var selected = _nodes.CheckedItems
            .OfType<NodeItem>()
            .Select(n => n.Id)
            .ToList();
        var scopeIdx = _scope.SelectedIndex;
        switch (scopeIdx)
        {
            case 3:
            {
                // Part scope takes the first checked node, else the first node of kind "part",
                // else any first node. For example, with no checks and nodes [root assembly, part
                // A], the request is Part with A's id.
                var nid = selected.FirstOrDefault()
                          ?? capture.Nodes.FirstOrDefault(n => n.Kind.Equals("part", StringComparison.OrdinalIgnoreCase))?.Id
                          ?? capture.Nodes.FirstOrDefault()?.Id;
                if (string.IsNullOrEmpty(nid))
                    return new PlanRequest { Scope = PlanScopeType.FullAssembly };
                var r = new PlanRequest { Scope = PlanScopeType.Part };
                r.NodeIds.Add(nid);
                return r;
            }
            case 2:
            {
                // Subtree prefers an assembly that has a parent, so the root is picked only
                // through the last fallback.
                var nid = selected.FirstOrDefault()
                          ?? capture.Nodes.FirstOrDefault(n => n.Kind.Equals("assembly", StringComparison.OrdinalIgnoreCase)
                                                               && !string.IsNullOrEmpty(n.ParentId))?.Id
                          ?? capture.Nodes.FirstOrDefault()?.Id;
                if (string.IsNullOrEmpty(nid))
                    return new PlanRequest { Scope = PlanScopeType.FullAssembly };
                var r = new PlanRequest { Scope = PlanScopeType.Subtree };
                r.NodeIds.Add(nid);
                return r;
            }
            case 1:
            {
                if (selected.Count == 0)
                {
                    // With nothing checked, selection means every part node. If there are none,
                    // only the first node is used. An empty capture yields Selection with no ids.
                    selected = capture.Nodes
                        .Where(n => n.Kind.Equals("part", StringComparison.OrdinalIgnoreCase))
                        .Select(n => n.Id)
                        .ToList();
                }
                if (selected.Count == 0 && capture.Nodes.Count > 0)
                    selected.Add(capture.Nodes.First().Id);
                var r = new PlanRequest { Scope = PlanScopeType.Selection };
                r.NodeIds.AddRange(selected);
                return r;
            }
            default:
                return new PlanRequest { Scope = PlanScopeType.FullAssembly };
        }
    }

    private void StartSession()
    {
        var capture = CaptureStore.Load(_projectId);
        // Both a missing capture and one with no nodes stop here, so the session always has at
        // least one node.
        if (capture == null || capture.Nodes.Count == 0)
        {
            UiMsg.Alert(this, "Нет захвата CAD. Сначала Capture в T-FLEX.", "Отладка");
            return;
        }
        ReloadNodes();
        // A missing bindings file is treated the same as an empty one.
        var bindings = BindingsStore.Load(_projectId) ?? new Cpq.Core.Capture.BindingMap();
        if (bindings.Bindings.Count == 0)
        {
            UiMsg.Alert(this, "Нет привязок (bindings).", "Отладка");
            return;
        }
        var refs = ProjectStore.LoadEntityRefs(_projectId);
        // The session starts with no precomputed values.
        var values = new Dictionary<string, string>();
        var req = BuildPlanRequest(capture);
        var tasks = GenerationTasksStore.Load(_projectId) ?? new Cpq.Core.GenerationTasks.GenerationTaskMap
        {
            ProjectId = _projectId,
            CaptureId = capture.CaptureId
        };
        // The whole session is replaced, so any earlier progress is discarded.
        _session = DebugSession.Start(capture, bindings, refs, values, req, tasks);
        var root = capture.Nodes.FirstOrDefault(n => string.IsNullOrEmpty(n.ParentId));
        // Only a full-assembly run gets a breakpoint, placed on the parentless root node.
        if (root != null && req.Scope == PlanScopeType.FullAssembly)
            _session.Breakpoints.Add(root.Id);
        // Clearing the log also resets the "already logged" check for planned tasks in RefreshUi.
        _log.Items.Clear();
        _log.Items.Add(_session.LastMessage ?? "");
        _log.Items.Add($"Область={PlanScopeUtil.ToJobScope(req.Scope)} nodes={string.Join(",", req.NodeIds)}");
        RefreshUi();
        UiMsg.Snack(this, "Отладка запущена", "", 2f);
    }

    private void DoStep()
    {
        // The first click only creates the session and does not advance it.
        if (_session == null) { StartSession(); return; }
        _session.Step();
        _log.Items.Add(_session.LastMessage ?? "");
        RefreshUi();
    }

    private void DoContinue()
    {
        if (_session == null) { StartSession(); return; }
        _session.Continue();
        _log.Items.Add(_session.LastMessage ?? "");
        RefreshUi();
    }

    private void EnqueueCadJob()
    {
        if (_session == null)
        {
            UiMsg.Alert(this, "Сначала нажмите «Старт».", Text);
            return;
        }
        // The session's capture and bindings are written back, because the job refers to them by
        // file path.
        CaptureStore.Save(_session.Capture);
        BindingsStore.Save(_session.Bindings);
        // Tasks are reloaded from disk, not taken from the session. A default map is saved when
        // none exists, so TasksPath always points to a file.
        var loadedTasks = GenerationTasksStore.Load(_projectId);
        if (loadedTasks == null)
        {
            loadedTasks = new Cpq.Core.GenerationTasks.GenerationTaskMap
            {
                ProjectId = _projectId,
                CaptureId = _session.Capture.CaptureId
            };
        }
        GenerationTasksStore.Save(loadedTasks);
        // The scope is rebuilt from the current combo and checks, which may differ from the
        // request used at Start.
        var req = BuildPlanRequest(_session.Capture);
        var job = new ApplyJobDocument
        {
            ProjectId = _projectId,
            Mode = "debug",
            Scope = PlanScopeUtil.ToJobScope(req.Scope),
            NodeIds = new List<string>(req.NodeIds),
            CapturePath = CaptureStore.PathFor(_projectId),
            BindingsPath = BindingsStore.PathFor(_projectId),
            TasksPath = GenerationTasksStore.PathFor(_projectId),
            ComputedValues = _session.Values.ToDictionary(kv => kv.Key, kv => kv.Value)
        };
        var path = ApplyJobIO.WritePending(job);
        _log.Items.Add("Задание CAD: " + path + (job.IsPartialScope ? " (partial)" : ""));
        _log.Items.Add("В T-FLEX: обработайте очередь / авто-наблюдение");
        UiMsg.Snack(this, "Задание в очереди Add-in", "", 3f);
    }

    private void RefreshUi()
    {
        if (_session == null) return;
        // The apply counter appears only once the session has a plan, shown as ApplyIndex out of
        // the plan's node count.
        _phase.Text = "Фаза: " + _session.Phase
            + (_session.Plan != null ? $" · apply {_session.ApplyIndex}/{_session.Plan.NodeCount}" : "");
        _msg.Text = _session.LastMessage ?? "";
        _table.BeginUpdate();
        _table.Items.Clear();
        foreach (var r in _session.ComputedRows)
        {
            var it = new ListViewItem(r.CadElement);
            it.SubItems.Add(r.ParamKind);
            it.SubItems.Add(r.CadAddress);
            it.SubItems.Add(r.TargetKind + ":" + r.TargetKey);
            it.SubItems.Add(r.Computed);
            it.SubItems.Add(r.Phase);
            it.SubItems.Add(r.Status);
            // Any row whose status is not one of these four (compared case-insensitively) is drawn
            // in a red tone.
            if (!string.Equals(r.Status, "ready", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(r.Status, "Simulated", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(r.Status, "Saved", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(r.Status, "Applied", StringComparison.OrdinalIgnoreCase))
                it.ForeColor = Color.FromArgb(185, 28, 28);
            _table.Items.Add(it);
        }
        _table.EndUpdate();

        if (_session.PlannedTasks.Count > 0)
        {
            // The planned-task summary is written once per log. It is detected by its prefix, so
            // later refreshes do not repeat it.
            var alreadyLogged = _log.Items.Cast<object?>()
                .Any(x => x?.ToString()?.StartsWith("Запланированные задачи:") == true);
            if (!alreadyLogged)
            {
                _log.Items.Add("Запланированные задачи: " + _session.PlannedTasks.Count);
                // At most 12 tasks are listed. Each one shows its component id, or its target type
                // when there is no component.
                foreach (var t in _session.PlannedTasks.Take(12))
                    _log.Items.Add("  " + t.Phase + " · " + t.Task.Type + " @" + (t.Task.ComponentId ?? t.Task.TargetType));
            }
        }
    }

    /// <summary>
    /// Filled buttons get the primary style, and the others get the secondary one.
    /// </summary>
    private static void AddToolbarButton(string text, int w, bool filled, EventHandler click, FlowLayoutPanel toolbar)
    {
        var b = filled
            ? WorkspaceChrome.PrimaryButton(text, w)
            : WorkspaceChrome.SecondaryButton(text, w);
        b.Click += click;
        toolbar.Controls.Add(b);
    }

    /// <summary>
    /// Wraps a capture node for the list box. ToString supplies the visible "name [kind]" text,
    /// while Id is what checks and requests use.
    /// </summary>
    private sealed class NodeItem
    {
        public string Id { get; }
        public NodeItem(CaptureNode n)
        {
            Id = n.Id;
            _label = n.Name + " [" + n.Kind + "]";
        }
        private readonly string _label;
        public override string ToString() => _label;
    }
}
