/*
 * The control lets a user choose a run scope and an error policy, then checks the project's stored
 * capture and bindings before anything runs. The check loads both, remaps the bindings against the
 * project entities and saves them, builds a plan request from the scope and the checked nodes, and
 * writes issues and ordered plan steps to the log. A passing check then either stops, runs a
 * simulated apply in-process with per-node progress in the log, or writes a pending CAD job and
 * polls the last result text every 1.5 s for up to five minutes. RunOutcomeUi decides which apply
 * outcomes count as success, and SyncProgress forwards each report straight to its callback.
 */
using Cpq.Core.Capture;
using Cpq.Core.GenerationTasks;
using Cpq.Core.Generate;
using Cpq.UI;

namespace Cpq.Cad;

/// <summary>Запуск генерации: метаданные в T-FLEX → симуляция возможна без Add-in.</summary>
public sealed class RunForm : UserControl
{
    /// <summary>
    /// Normalised project id; it is the key for every store this control reads or writes.
    /// </summary>
    private readonly string _projectId;
    private readonly ListBox _log;
    private readonly Label _status;
    private readonly ComboBox _scope;
    private readonly ComboBox _policy;
    private readonly CheckedListBox _nodes;
    /// <summary>
    /// Created on the first enqueue and reused by later ones; it is disposed together with the
    /// control.
    /// </summary>
    private Timer? _resultPoll;
    /// <summary>
    /// Start time of the current poll, used for the five-minute timeout.
    /// </summary>
    private DateTime _enqueueUtc;
    /// <summary>
    /// Result text already known, either from when polling started or from the last display;
    /// polling reports a result only when the text differs from this.
    /// </summary>
    private string? _lastSeenResult;

    public RunForm(string projectId)
    {
        // A blank or whitespace id becomes "untitled", and other ids are trimmed, so " A " and "A"
        // share the same stored files.
        _projectId = string.IsNullOrWhiteSpace(projectId) ? "untitled" : projectId.Trim();
        BackColor = CpqTheme.Background;
        Font = CpqTheme.UiFont;

        var strip = WorkspaceChrome.CreateCommandStrip(48, true);
        strip.Controls.Add(WorkspaceChrome.StripLabel("Область"));
        _scope = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 120,
            Margin = new Padding(0, 2, 10, 0),
            Font = CpqTheme.UiFont
        };
        // The item order is significant: indices 0–3 are what SyncNodeChecksEnabled and
        // BuildPlanRequest switch on.
        _scope.Items.AddRange(new object[] { "Вся сборка", "Выделение", "Поддерево", "Деталь" });
        _scope.SelectedIndex = 0;
        _scope.SelectedIndexChanged += (_, _) => SyncNodeChecksEnabled();
        strip.Controls.Add(_scope);
        strip.Controls.Add(WorkspaceChrome.StripLabel("Ошибки"));
        _policy = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 110,
            Margin = new Padding(0, 2, 10, 0),
            Font = CpqTheme.UiFont
        };
        // Index 1 maps to "continue"/ErrorPolicy.Continue; any other index means fail-fast.
        _policy.Items.AddRange(new object[] { "Остановить", "Продолжать" });
        _policy.SelectedIndex = 0;
        strip.Controls.Add(_policy);
        WorkspaceChrome.AddStripGap(strip, 8);
        // All three run buttons call DoPreflight and differ only in their flags; when both are
        // set, enqueueCad is acted on first.
        strip.Controls.Add(Mk("Проверка", 100, false, (_, _) => DoPreflight(runAfter: false, enqueueCad: false)));
        strip.Controls.Add(Mk("Запуск (сим)", 120, true, (_, _) => DoPreflight(runAfter: true, enqueueCad: false)));
        strip.Controls.Add(Mk("В очередь CAD", 130, false, (_, _) => DoPreflight(runAfter: false, enqueueCad: true)));
        strip.Controls.Add(Mk("Результат CAD", 130, false, (_, _) => ShowLastCadResult(force: true)));
        // Stopping and disposing the timer here means no further ticks write to the disposed log.
        Disposed += (_, _) =>
        {
            _resultPoll?.Stop();
            _resultPoll?.Dispose();
        };

        var split = SplitLayout.Create(Orientation.Vertical, 280, 120, 160);
        split.BackColor = CpqTheme.Background;
        var left = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0) };
        _nodes = new CheckedListBox
        {
            Dock = DockStyle.Fill,
            Font = CpqTheme.UiFont,
            CheckOnClick = true,
            IntegralHeight = false,
            BorderStyle = BorderStyle.None,
            BackColor = CpqTheme.Surface
        };
        left.Controls.Add(WorkspaceChrome.CreatePane("Узлы для запуска", _nodes));
        _log = new ListBox
        {
            Dock = DockStyle.Fill,
            Font = CpqTheme.UiFont,
            IntegralHeight = false,
            BorderStyle = BorderStyle.None,
            BackColor = CpqTheme.Surface
        };
        split.Panel1.Controls.Add(left);
        split.Panel2.Controls.Add(WorkspaceChrome.CreatePane("Журнал запуска", _log));

        _status = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 28,
            Font = CpqTheme.StatusFont,
            ForeColor = CpqTheme.Muted,
            Padding = new Padding(12, 4, 12, 4),
            Text = "Готово"
        };

        // WinForms docks controls in reverse order of addition, so the strip and the status bar
        // claim their edges before the Fill split takes the remaining space.
        Controls.Add(split);
        Controls.Add(_status);
        Controls.Add(strip);
        // This is the only call to ReloadNodes, so the list shows the capture as it was at load
        // time.
        Load += (_, _) => ReloadNodes();
    }

    /// <summary>
    /// Builds a 32-px-high button, primary or secondary in style, and attaches the click handler.
    /// </summary>
    private static Control Mk(string text, int w, bool primary, EventHandler click)
    {
        Control b = primary
            ? WorkspaceChrome.PrimaryButton(text, w, 32)
            : WorkspaceChrome.SecondaryButton(text, w, 32);
        b.Click += click;
        return b;
    }

    private void ReloadNodes()
    {
        // Clearing first stops a reload from duplicating entries.
        _nodes.Items.Clear();
        var cap = CaptureStore.Load(_projectId);
        // With no capture the list stays empty, but the enabled state is still synced to the
        // current scope.
        if (cap == null || cap.Nodes.Count == 0)
        {
            _status.Text = "Нет захвата — выполните Capture в T-FLEX";
            SyncNodeChecksEnabled();
            return;
        }
        // Nodes are sorted by name, ignoring case, and all start unchecked.
        foreach (var n in cap.Nodes.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            _nodes.Items.Add(new NodeItem(n), false);
        SyncNodeChecksEnabled();
    }

    /// <summary>
    /// The node checklist is usable only for scopes 1–3; for the whole assembly it is disabled and
    /// its checks are ignored.
    /// </summary>
    private void SyncNodeChecksEnabled()
    {
        // scope: 0 вся сборка · 1 выделение · 2 поддерево · 3 деталь
        _nodes.Enabled = _scope.SelectedIndex is 1 or 2 or 3;
    }

    /// <summary>
    /// Turns the scope index and the checked nodes into a PlanRequest. It needs a capture with at
    /// least one node because it falls back to First(); DoPreflight checks this beforehand.
    /// </summary>
    private PlanRequest BuildPlanRequest(CaptureGraph capture)
    {
        // Checked items come in list order, which is sorted by name, so for part and subtree
        // scopes the alphabetically first checked node wins.
        var picked = _nodes.CheckedItems
            .OfType<NodeItem>()
            .Select(n => n.Id)
            .ToList();

        var scope = _scope.SelectedIndex;
        switch (scope)
        {
            case 3: // Деталь — один узел детали
            {
                // Fallback chain: first checked node, else the first node of kind "part", else the
                // first node. Example: nothing checked and nodes [asm A, part B] gives B.
                var pick = picked.FirstOrDefault()
                    ?? capture.Nodes.FirstOrDefault(n => n.Kind.Equals("part", StringComparison.OrdinalIgnoreCase))?.Id
                    ?? capture.Nodes.First().Id;
                return new PlanRequest { Scope = PlanScopeType.Part, NodeIds = { pick } };
            }
            case 2: // Поддерево — корень поддерева
            {
                // Without a check, the choice is the first assembly that has a ParentId, which
                // excludes a root assembly.
                var pick = picked.FirstOrDefault()
                    ?? capture.Nodes.FirstOrDefault(n =>
                        n.Kind.Equals("assembly", StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrEmpty(n.ParentId))?.Id
                    ?? capture.Nodes.First().Id;
                return new PlanRequest { Scope = PlanScopeType.Subtree, NodeIds = { pick } };
            }
            case 1: // Выделение — отмеченные узлы или все детали как список
            {
                // An empty selection widens to every part; if there are no parts, the first node
                // alone is used.
                if (picked.Count == 0)
                {
                    picked = capture.Nodes
                        .Where(n => n.Kind.Equals("part", StringComparison.OrdinalIgnoreCase))
                        .Select(n => n.Id)
                        .ToList();
                }
                if (picked.Count == 0)
                    picked.Add(capture.Nodes.First().Id);
                return new PlanRequest { Scope = PlanScopeType.Selected, NodeIds = picked };
            }
            default:
                // The whole-assembly request carries no node ids.
                return new PlanRequest { Scope = PlanScopeType.AllAssembly };
        }
    }

    /// <summary>
    /// Copies Kind, Id and Label from the cached project; if no project is cached or it has no
    /// entities, the list is empty.
    /// </summary>
    private List<ProjectEntityRef> LoadEntities()
    {
        var list = new List<ProjectEntityRef>();
        var cached = ProjectStore.Load(_projectId);
        if (cached?.Entities != null)
        {
            foreach (var e in cached.Entities)
                list.Add(new ProjectEntityRef { Kind = e.Kind, Id = e.Id, Label = e.Label });
        }
        return list;
    }

    /// <summary>
    /// A new dictionary on each call, so the job and the run never share one instance.
    /// </summary>
    private static Dictionary<string, string> EmptyValues() => new();

    /// <summary>
    /// The checks run in a fixed order: capture, then bindings, then remap, then preflight. Any
    /// failure returns after logging, before a plan is built or anything runs.
    /// </summary>
    private void DoPreflight(bool runAfter, bool enqueueCad)
    {
        _log.Items.Clear();
        var capture = CaptureStore.Load(_projectId);
        if (capture == null || capture.Nodes.Count == 0)
        {
            _log.Items.Add("Нет захвата CAD. Сначала захватите модель в T-FLEX (Захват).");
            _status.Text = "Нет capture";
            UiMsg.Snack(this, "Нет захвата модели", "", 3f);
            return;
        }
        var bindings = BindingsStore.Load(_projectId);
        if (bindings == null || bindings.Bindings.Count == 0)
        {
            _log.Items.Add("Нет привязок. Настройте правила модели / bindings.");
            _status.Text = "Нет bindings";
            UiMsg.Snack(this, "Нет привязок", "", 3f);
            return;
        }

        var entities = LoadEntities();
        // The remap changes the bindings in place, and they are saved before preflight runs, so
        // even a run that ends blocked keeps the remapped bindings on disk.
        BindingRemapper.Remap(bindings, capture, entities);
        BindingsStore.Save(bindings);

        var planReq = BuildPlanRequest(capture);
        // Broken bindings and a missing master file on disk are both treated as blocking.
        var pf = GeneratePreflight.Run(new PreflightInput
        {
            Capture = capture,
            Bindings = bindings,
            Entities = entities,
            PlanRequest = planReq,
            FailOnBrokenBindings = true,
            RequireMasterOnDisk = true
        });

        foreach (var it in pf.Issues)
            _log.Items.Add($"[{it.Severity}] {it.Code}: {it.Message}");
        // Plan steps are listed only when the plan reports Ok; issues are always listed.
        if (pf.Plan is { Ok: true })
        {
            _log.Items.Add($"--- План ({PlanScopeUtil.ToJobScope(planReq.Scope)}) ---");
            foreach (var s in pf.Plan.Ordered)
                _log.Items.Add($"  L{s.LevelFromLeaves} #{s.Order} {s.Name} [{s.Kind}]");
        }
        // Any scope other than the whole assembly is marked as partial in the status text.
        bool partialScope = planReq.Scope != PlanScopeType.AllAssembly;
        _status.Text = pf.CanRun
            ? $"Preflight OK · warnings={pf.WarningCount}" + (partialScope ? " · partial" : "")
            : $"Blocked · errors={pf.ErrorCount}";

        // A blocked check never reaches the enqueue or simulate branches.
        if (!pf.CanRun)
        {
            UiMsg.Snack(this, "Проверка не пройдена", "", 2.5f);
            return;
        }

        if (enqueueCad)
        {
            EnqueueCad(capture, bindings, planReq);
            return;
        }

        if (!runAfter)
        {
            UiMsg.Snack(this, "Проверка OK", "", 2f);
            return;
        }

        // The simulation receives the plan from the preflight that just passed.
        RunApply(capture, bindings, pf.Plan!);
    }

    /// <summary>Метаданные в T-FLEX: задание в job-store/pending, Add-in выполнит на хосте.</summary>
    private void EnqueueCad(CaptureGraph capture, BindingMap bindings, PlanRequest planReq)
    {
        // Capture and bindings are saved again so that the files at the paths in the job match
        // what was checked.
        CaptureStore.Save(capture);
        BindingsStore.Save(bindings);
        var tasks = GenerationTasksStore.Load(_projectId);
        // When there is no tasks map, an empty one is created and saved, so TasksPath still points
        // to an existing file.
        if (tasks == null)
        {
            _log.Items.Add("Нет задач генерации — очередь CAD без tasks map.");
            tasks = new GenerationTaskMap { ProjectId = _projectId, CaptureId = capture.CaptureId };
        }
        GenerationTasksStore.Save(tasks);

        // The job points to the stored files by path and does not embed their contents; the mode
        // is always "run".
        var job = new ApplyJobDocument
        {
            ProjectId = _projectId,
            Mode = "run",
            Scope = PlanScopeUtil.ToJobScope(planReq.Scope),
            NodeIds = new List<string>(planReq.NodeIds),
            CapturePath = CaptureStore.PathFor(_projectId),
            BindingsPath = BindingsStore.PathFor(_projectId),
            TasksPath = GenerationTasksStore.PathFor(_projectId),
            ComputedValues = EmptyValues(),
            ErrorPolicy = _policy.SelectedIndex == 1 ? "continue" : "failFast"
        };

        // WritePending returns a message, which is logged as-is.
        var msg = ApplyJobIO.WritePending(job);
        _log.Items.Add("--- Очередь CAD ---");
        _log.Items.Add(msg);
        _log.Items.Add("Ожидание T-FLEX Add-in… результат появится здесь");
        _status.Text = "Задание CAD в очереди" + (job.IsPartialScope ? " (частично)" : "");
        UiMsg.Snack(this, "Задание в очереди Add-in", "", 3f);
        StartResultPoll();
    }
    // ── polling CAD-результата (возврат из T-FLEX) ────────────────────────────
    private void StartResultPoll()
    {
        // The current result is recorded as a baseline before polling starts, so a result left
        // from an earlier job is not reported as new.
        _enqueueUtc = DateTime.UtcNow;
        _lastSeenResult = ApplyJobIO.ReadLastResult();
        _resultPoll?.Stop();
        // Removing the handler before adding it keeps exactly one subscription on the reused timer
        // when the user enqueues more than once.
        if (_resultPoll == null) _resultPoll = new Timer { Interval = 1500 };
        _resultPoll.Tick -= OnResultPollTick;
        _resultPoll.Tick += OnResultPollTick;
        _resultPoll.Start();
    }

    private void OnResultPollTick(object? sender, EventArgs e)
    {
        // The first new result ends polling.
        if (ShowLastCadResult(false))
        {
            _resultPoll?.Stop();           // нашли новый результат → стоп
            return;
        }
        // The timeout is counted from the latest enqueue; after five minutes, only the manual
        // button shows results.
        if ((DateTime.UtcNow - _enqueueUtc).TotalMinutes > 5)
            _resultPoll?.Stop();           // таймаут → стоп
    }

    /// <summary>Показ результата CAD. force=true (кнопка вручную): всегда показать.
    /// force=false (polling): только новый — не дублируем при повторах.</summary>
    private bool ShowLastCadResult(bool force)
    {
        // Returns true only when result text was written to the log.
        var last = ApplyJobIO.ReadLastResult();
        if (string.IsNullOrWhiteSpace(last))
        {
            // With no result yet, a manual press shows a placeholder, while polling stays silent.
            if (force) { _log.Items.Add("--- Результат CAD ---"); _log.Items.Add("(пока нет — дождитесь Add-in)"); _status.Text = "Нет результата CAD"; }
            return false;
        }
        // Comparison is exact and ordinal, so a later job that produces identical text is treated
        // as not new.
        if (!force && string.Equals(last, _lastSeenResult, StringComparison.Ordinal))
            return false; // уже показывали
        // Updating the baseline here also means a manual display stops the next poll from
        // repeating the same text.
        _lastSeenResult = last;

        _log.Items.Add("--- Результат CAD ---");
        // CRLF is normalised to LF, and blank lines are dropped.
        foreach (var line in last.Replace("\r\n", "\n").Split('\n'))
            if (!string.IsNullOrWhiteSpace(line)) _log.Items.Add(line);
        _log.TopIndex = _log.Items.Count - 1;
        // Failure is detected by the word "Ошибка" appearing anywhere in the text, ignoring case.
        var isFail = last.Contains("Ошибка", StringComparison.OrdinalIgnoreCase);
        _status.Text = isFail ? "CAD: ошибка применения" : "CAD: результат получен";
        // A failure always shows a snack; success shows one only during polling, while a manual
        // press just updates the status.
        if (isFail) UiMsg.Snack(this, "Ошибка применения CAD", "", 3f);
        else if (!force) UiMsg.Snack(this, "Результат CAD получен", "", 2.5f);
        return true;
    }

    /// <summary>
    /// ApplyRuntime.Run is called synchronously on the UI thread; the progress callbacks marshal
    /// with BeginInvoke only when called from another thread.
    /// </summary>
    private void RunApply(CaptureGraph capture, BindingMap bindings, PlanResult? plan)
    {
        var policy = _policy.SelectedIndex == 1 ? ErrorPolicy.Continue : ErrorPolicy.FailFast;
        _log.Items.Add("--- Применение (симуляция) ---");
        var progress = new SyncProgress<ApplyNodeResult>(n =>
        {
            if (InvokeRequired) { BeginInvoke(new Action(() => Append(n))); }
            else Append(n);
        });
        // When the tasks map is missing, an empty one is used for this run without being saved,
        // unlike EnqueueCad.
        var req = new ApplyRunRequest
        {
            Capture = capture,
            Bindings = bindings,
            Plan = plan,
            Policy = policy,
            Progress = progress,
            ComputedValues = EmptyValues(),
            Tasks = GenerationTasksStore.Load(_projectId) ?? new GenerationTaskMap { ProjectId = _projectId, CaptureId = capture.CaptureId }
        };
        // Each lifecycle event becomes one indented "[phase] status: message" line.
        req.LifecycleProgress = new SyncProgress<LifecycleEvent>(ev =>
        {
            if (InvokeRequired) { BeginInvoke(new Action(() => _log.Items.Add($"  [{ev.Phase}] {ev.Status}: {ev.Message}"))); }
            else _log.Items.Add($"  [{ev.Phase}] {ev.Status}: {ev.Message}");
        });

        var res = ApplyRuntime.Run(req);
        // Example: Ok=true with status "partial" is shown as not a success; the line then shows
        // AbortReason, or the status if AbortReason is null.
        bool treatAsSuccess = RunOutcomeUi.TreatAsSuccess(res.Ok, res.OutcomeStatus);
        _status.Text = treatAsSuccess
            ? $"Готово ({res.OutcomeStatus}) · " + res.SessionId
            : "Не успех: " + (res.AbortReason ?? res.OutcomeStatus);
        _log.Items.Add(treatAsSuccess
            ? $"ГОТОВО · {res.OutcomeStatus} · " + res.WorkingRoot
            : $"НЕ УСПЕХ: " + (res.AbortReason ?? res.OutcomeStatus));
        UiMsg.Snack(this, treatAsSuccess ? "Симуляция · " + res.OutcomeStatus : "Запуск не успех", "", 3f);
    }

    /// <summary>
    /// Each node result is appended and the log scrolls to it.
    /// </summary>
    private void Append(ApplyNodeResult n)
    {
        _log.Items.Add($"  {n.Status}: {n.Name} bindings={n.BindingsApplied} {n.Detail}");
        _log.TopIndex = _log.Items.Count - 1;
    }

    /// <summary>
    /// The CheckedListBox displays ToString(), so each entry reads as "Name  [Kind]  Id", while Id
    /// is what the plan request uses.
    /// </summary>
    private sealed class NodeItem
    {
        public string Id { get; }
        private readonly string _label;
        public NodeItem(CaptureNode n)
        {
            Id = n.Id;
            _label = n.Name + "  [" + n.Kind + "]  " + n.Id;
        }
        public override string ToString() => _label;
    }
}

/// <summary>Разбор исхода ApplyRuntime для UI: warning/partial/failed не считаются успехом.</summary>
public static class RunOutcomeUi
{
    /// <summary>
    /// Ok=false always fails. Otherwise the status is trimmed and matched without regard to case:
    /// blank or null is success, and "warning", "partial" and "failed" are not. Example: " Partial
    /// " gives false, and "done" gives true.
    /// </summary>
    public static bool TreatAsSuccess(bool ok, string? outcomeStatus)
    {
        if (!ok)
            return false;
        var o = (outcomeStatus ?? "").Trim();
        if (o.Length == 0)
            return true;
        if (o.Equals("warning", StringComparison.OrdinalIgnoreCase))
            return false;
        if (o.Equals("partial", StringComparison.OrdinalIgnoreCase))
            return false;
        if (o.Equals("failed", StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }
}

/// <summary>Прогресс ApplyRuntime, записываемый сразу (Progress&lt;T&gt; отложил бы строки узлов за итог запуска).</summary>
internal sealed class SyncProgress<T> : IProgress<T>
{
    /// <summary>
    /// Report calls the delegate right away on the caller's thread, with no captured context and no
    /// queuing.
    /// </summary>
    private readonly Action<T> _report;
    public SyncProgress(Action<T> report) => _report = report;
    public void Report(T value) => _report(value);
}
