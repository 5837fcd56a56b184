/*
 * Routes tab and action commands from a host UI to capture import and export, notices, and session
 * operations, and renders each tab's current state as an HTML fragment plus a status line.
 * CadWorkspaceSession holds the per-project runtime state shared by both sides: actions fill its
 * run log, run status and debug session, and Render reads them back; RenderCapture also writes the
 * chosen node into it. All persisted data comes from the capture, bindings, generation-task and
 * project stores, keyed by the session's ProjectId. An action's result becomes visible only
 * through a later Render of the same tab.
 */
using System.Text;
using Cpq.Core.Capture;
using Cpq.Core.Generate;
using Cpq.UI;

namespace Cpq.Cad
{
    /// <summary>UI dispatch for legacy host tabs (Electron uses HTML/JS).</summary>
    internal static class CadWorkspaceActions
    {
        /// <summary>
        /// Picks a handler by tab name. An unknown tab, or an unknown action inside a handler, does
        /// nothing and shows no message. Only capture receives the file path; rules and tasks get
        /// just the project id, while run and debug work on the session itself.
        /// </summary>
        public static void Execute(
            Control owner,
            string tab,
            string action,
            CadWorkspaceSession session,
            string? filePath = null)
        {
            switch (tab)
            {
                case "capture":
                    RunCapture(owner, action, session, filePath);
                    break;
                case "rules":
                    RunRules(owner, action, session.ProjectId);
                    break;
                case "tasks":
                    RunTasks(owner, action, session.ProjectId);
                    break;
                case "run":
                    RunRun(session, action);
                    break;
                case "debug":
                    RunDebug(session, action);
                    break;
            }
        }

        /// <summary>
        /// Import and export receive the optional path unchanged. The remaining actions never touch
        /// the file system.
        /// </summary>
        private static void RunCapture(Control owner, string action, CadWorkspaceSession session, string? filePath)
        {
            var projectId = session.ProjectId;
            switch (action)
            {
                case "import":
                    ImportCapture(owner, projectId, filePath);
                    break;
                case "export":
                    ExportCapture(owner, projectId, filePath);
                    break;
                case "refresh":
                    CaptureStore.Load(projectId);
                    break;
                case "selectNode":
                    break;
            }
        }

        /// <summary>
        /// A blank path only shows a hint and returns before any read. After that the steps are
        /// read, reject an unparsable file (null graph), validate the tree, stamp the project and
        /// save. Any exception from these steps is shown as an alert with its message, so nothing
        /// propagates to the caller.
        /// </summary>
        private static void ImportCapture(Control owner, string projectId, string? filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                UiMsg.Snack(owner, "Выберите файл JSON в диалоге Electron", "", 2.5f);
                return;
            }
            try
            {
                var graph = CaptureSerializer.ReadFile(filePath);
                if (graph == null)
                {
                    UiMsg.Alert(owner, "Не удалось разобрать JSON.", "Захват");
                    return;
                }
                // Validation runs before the project id is set and before Save, so an invalid tree
                // never reaches the store.
                if (!DemoCaptureFactory.ValidateTree(graph, out var err))
                {
                    UiMsg.Alert(owner, $"Дерево невалидно: {err}", "Захват");
                    return;
                }
                // The graph is saved under the current session project whatever project id the
                // file carried.
                graph.ProjectId = projectId;
                CaptureStore.Save(graph);
                UiMsg.Snack(owner, "Захват импортирован", "", 2f);
            }
            catch (Exception ex)
            {
                UiMsg.Alert(owner, ex.Message, "Захват");
            }
        }

        /// <summary>
        /// Data is checked before the path. With no stored capture, or a capture with zero nodes,
        /// the user sees "no data" even when no path was chosen.
        /// </summary>
        private static void ExportCapture(Control owner, string projectId, string? filePath)
        {
            var graph = CaptureStore.Load(projectId);
            if (graph == null || graph.Nodes.Count == 0)
            {
                UiMsg.Alert(owner, "Нет данных для экспорта.", "Захват");
                return;
            }
            if (string.IsNullOrWhiteSpace(filePath))
            {
                UiMsg.Snack(owner, "Укажите путь сохранения в диалоге Electron", "", 2.5f);
                return;
            }
            try
            {
                CaptureSerializer.WriteFile(filePath, graph);
                UiMsg.Snack(owner, "Захват экспортирован", "", 2f);
            }
            catch (Exception ex)
            {
                UiMsg.Alert(owner, ex.Message, "Захват");
            }
        }

        /// <summary>
        /// Create, edit and delete only show a notice. Nothing is read or written.
        /// </summary>
        private static void RunRules(Control owner, string action, string projectId)
        {
            if (action == "create" || action == "edit")
            {
                UiMsg.Snack(owner, "Редактор правил открыт в Electron", "", 1.5f);
                return;
            }
            if (action == "delete")
                UiMsg.Snack(owner, "Выберите правило в списке (HTML) — скоро", "", 2f);
        }

        /// <summary>
        /// Only shows notices for add and conditions. No task store is changed.
        /// </summary>
        private static void RunTasks(Control owner, string action, string projectId)
        {
            if (action == "add")
            {
                UiMsg.Snack(owner, "Добавление задачи — откройте legacy MainForm или дождитесь HTML-редактора", "", 3f);
                return;
            }
            if (action == "conditions")
                UiMsg.Snack(owner, "Условия задач — в разработке в HTML", "", 2f);
        }

        /// <summary>
        /// Both actions go through RunPreflight, so "run" always repeats the full preflight and
        /// applies only when it passes.
        /// </summary>
        private static void RunRun(CadWorkspaceSession session, string action)
        {
            if (action == "preflight")
                session.RunPreflight(runAfter: false);
            else if (action == "run")
                session.RunPreflight(runAfter: true);
        }

        /// <summary>
        /// Step and continue start a new debug session when none exists (see DebugStep and
        /// DebugContinue).
        /// </summary>
        private static void RunDebug(CadWorkspaceSession session, string action)
        {
            switch (action)
            {
                case "start":
                    session.DebugStart();
                    break;
                case "step":
                    session.DebugStep();
                    break;
                case "continue":
                    session.DebugContinue();
                    break;
                case "stop":
                    session.DebugStop();
                    break;
            }
        }
    }

    /// <summary>Render store state as HTML for embedded WebView.</summary>
    internal static class CadWorkspaceRenderer
    {
        /// <summary>
        /// Every call reloads from the stores, so the output reflects what is saved at that moment.
        /// An unknown tab returns a placeholder with an empty status.
        /// </summary>
        public static CadWorkspaceUiDto Render(string tab, CadWorkspaceSession session)
        {
            var projectId = session.ProjectId;
            switch (tab)
            {
                case "capture":
                    return RenderCapture(session);
                case "rules":
                    return RenderRules(projectId);
                case "tasks":
                    return RenderTasks(projectId);
                case "run":
                    return RenderRun(session);
                case "debug":
                    return RenderDebug(session);
                default:
                    return new CadWorkspaceUiDto { Status = "", ContentHtml = "<p class=\"muted\">Вкладка не поддерживается</p>" };
            }
        }

        /// <summary>
        /// A missing capture is replaced by a placeholder graph whose master name starts with
        /// "(нет". The check below uses that prefix to show the empty pane.
        /// </summary>
        private static CadWorkspaceUiDto RenderCapture(CadWorkspaceSession session)
        {
            var projectId = session.ProjectId;
            var graph = CaptureStore.Load(projectId) ?? new CaptureGraph
            {
                ProjectId = projectId,
                CaptureId = "empty",
                Master = new MasterRef { Name = "(нет захвата)" },
                Nodes = new List<CaptureNode>(),
            };
            // Any one of these is enough for the empty pane: no nodes, a blank master name, or the
            // placeholder name.
            if (graph.Nodes.Count == 0 || string.IsNullOrWhiteSpace(graph.Master?.Name) || graph.Master.Name.StartsWith("(нет", StringComparison.Ordinal))
            {
                return new CadWorkspaceUiDto
                {
                    Status = "Capture: нет модели",
                    ContentHtml = "<div class=\"pane empty-capture\" style=\"margin:12px;flex:1\"><div class=\"pane-title\">Захват</div>" +
                                  "<div class=\"pane-body\" style=\"padding:24px;color:var(--muted)\">Нет захваченной модели. Импортируйте JSON или выполните Capture в T-FLEX Add-in.</div></div>",
                };
            }
            // The root is the first node with a null or empty ParentId. Only that root's subtree
            // is drawn.
            var root = graph.Nodes.FirstOrDefault(n => string.IsNullOrEmpty(n.ParentId));
            // The session's selection wins, and the root is the fallback. An id that no longer
            // exists in the graph is kept and leads to the "(нет параметров)" row.
            var selectedId = session.SelectedCaptureNodeId ?? root?.Id;
            if (selectedId == null)
                return new CadWorkspaceUiDto { Status = $"{graph.Nodes.Count} узлов", ContentHtml = "<p class=\"muted\">Пустое дерево</p>" };

            // Writing the resolved id back keeps the same node selected on later renders.
            session.SelectedCaptureNodeId = selectedId;
            var sb = new StringBuilder();
            // If every node has a parent there is no root, so the tree pane stays empty while the
            // parameter table is still built.
            if (root != null) AppendTreeNode(sb, graph, root, selectedId, 0);

            var selected = graph.Nodes.FirstOrDefault(n => n.Id == selectedId);
            var rows = new StringBuilder();
            if (selected != null && selected.Parameters.Count > 0)
            {
                foreach (var p in selected.Parameters)
                {
                    var val = p.Value ?? "";
                    // Long values are cut: a 100-character value becomes its first 77 characters
                    // plus "…", 78 characters in all.
                    if (val.Length > 80) val = val.Substring(0, 77) + "…";
                    rows.Append(CadHtml.TableRow(new[] { p.Name ?? "", p.Id ?? "", val }));
                }
            }
            else
                rows.Append(CadHtml.TableRow(new[] { "(нет параметров)", "", "" }));

            // The status counts parameters across all nodes, not only those of the selected node.
            var paramCount = graph.Nodes.Sum(n => n.Parameters.Count);
            var html = "<div class=\"split-h\" style=\"flex:1\">" +
                       "<div class=\"pane\" style=\"margin:12px;max-width:320px\"><div class=\"pane-title\">Компоненты</div>" +
                       "<div class=\"pane-body capture-tree\" style=\"padding:12px;font-size:13px;font-family:ui-monospace,monospace\">" + sb + "</div></div>" +
                       "<div class=\"pane\" style=\"margin:12px\"><div class=\"pane-title\">Параметры узла</div>" +
                       "<div class=\"pane-body\"><table class=\"mock-table\"><thead><tr><th>Имя</th><th>Id</th><th>Значение</th></tr></thead><tbody>" + rows + "</tbody></table></div></div>" +
                       "</div>";
            // The resolved selection is also returned in the DTO alongside the HTML.
            return new CadWorkspaceUiDto
            {
                Status = $"Capture: {graph.Nodes.Count} узлов · {paramCount} параметров",
                ContentHtml = html,
                SelectedCaptureNodeId = selectedId,
            };
        }

        /// <summary>
        /// Depth-first, pre-order recursion through DemoCaptureFactory.ChildrenOf. Each level adds
        /// two spaces, and only non-root lines get the branch glyph; for example, depth 2 gives
        /// four spaces then "├ ". Id, name and kind go through CadHtml.Esc before insertion.
        /// </summary>
        private static void AppendTreeNode(StringBuilder sb, CaptureGraph graph, CaptureNode n, string? selectedId, int depth)
        {
            var indent = new string(' ', depth * 2);
            var glyph = depth == 0 ? "" : "├ ";
            var sel = n.Id == selectedId ? " sel" : "";
            sb.Append($"<div class=\"tree-line{sel}\" data-node=\"{CadHtml.Esc(n.Id)}\">{indent}{glyph}{CadHtml.Esc(n.Name)} · {CadHtml.Esc(n.Kind)}</div>");
            foreach (var ch in DemoCaptureFactory.ChildrenOf(graph, n.Id))
                AppendTreeNode(sb, graph, ch, selectedId, depth + 1);
        }

        /// <summary>
        /// At most the first 200 bindings become rows. The flag passed to TableRow is true for the
        /// first row only.
        /// </summary>
        private static CadWorkspaceUiDto RenderRules(string projectId)
        {
            var map = BindingsStore.Load(projectId) ?? new BindingMap { ProjectId = projectId };
            var graph = CaptureStore.Load(projectId);
            var rows = new StringBuilder();
            var first = true;
            foreach (var b in map.Bindings.Take(200))
            {
                // When an expression is present it is appended after an arrow; otherwise only the
                // target key is shown.
                var target = string.IsNullOrWhiteSpace(b.Expression) ? b.TargetKey : $"{b.TargetKey} → {b.Expression}";
                rows.Append(CadHtml.TableRow(new[] { target }, first));
                first = false;
            }
            // Rows are empty only when there are no bindings, which gives a single placeholder
            // row.
            if (rows.Length == 0) rows.Append(CadHtml.TableRow(new[] { "(нет правил)" }));

            // With a null graph the lifted comparison null > 0 is false, so the "no capture" text
            // is used.
            var previewInfo = graph?.Nodes.Count > 0
                ? $"Узлов захвата: {graph.Nodes.Count} · привязок: {map.Bindings.Count}"
                : "Нет захвата для preview";
            var html = "<div class=\"split-h\" style=\"flex:1\">" +
                       "<div class=\"pane\" style=\"margin:12px\"><div class=\"pane-title\">Правила</div>" +
                       "<div class=\"pane-body\"><table class=\"mock-table\"><tbody>" + rows + "</tbody></table></div></div>" +
                       "<div class=\"pane\" style=\"margin:12px\"><div class=\"pane-title\">Preview</div>" +
                       "<div class=\"pane-body viewport\" style=\"min-height:200px;padding:12px\">" + CadHtml.Esc(previewInfo) + "</div></div>" +
                       "</div>";
            // The status is chosen from the binding count alone. No preflight runs here.
            return new CadWorkspaceUiDto
            {
                Status = map.Bindings.Count > 0 ? "Preflight: готово к Run" : "Нет привязок",
                ContentHtml = html,
            };
        }

        /// <summary>
        /// When no task map is stored, an empty one is built, with the capture id or an empty
        /// string.
        /// </summary>
        private static CadWorkspaceUiDto RenderTasks(string projectId)
        {
            var graph = CaptureStore.Load(projectId);
            var map = GenerationTasksStore.Load(projectId) ?? new Cpq.Core.GenerationTasks.GenerationTaskMap
            {
                ProjectId = projectId,
                CaptureId = graph?.CaptureId ?? "",
            };
            var rows = new StringBuilder();
            var first = true;
            foreach (var t in map.Tasks.Take(200))
            {
                // A blank DisplayName falls back to the task Type.
                var name = string.IsNullOrWhiteSpace(t.DisplayName) ? t.Type : t.DisplayName;
                rows.Append(CadHtml.TableRow(new[] { name, t.Phase ?? "", t.ContextKind ?? "" }, first));
                first = false;
            }
            if (rows.Length == 0) rows.Append(CadHtml.TableRow(new[] { "(нет задач)", "", "" }));

            var html = "<div class=\"pane\" style=\"margin:12px;flex:1\"><div class=\"pane-title\">Generation tasks</div>" +
                       "<div class=\"pane-body\"><table class=\"mock-table\"><thead><tr><th>Имя</th><th>Фаза</th><th>Контекст</th></tr></thead><tbody>" + rows + "</tbody></table></div></div>";
            // The count is the full task total while the table is capped at 200. With 250 tasks
            // the table shows 200 rows and the status reads 250.
            return new CadWorkspaceUiDto { Status = $"Заданий: {map.Tasks.Count}", ContentHtml = html };
        }

        /// <summary>
        /// Shows the log left by the last RunPreflight. An empty log shows a hint, and a blank
        /// RunStatus shows a default status.
        /// </summary>
        private static CadWorkspaceUiDto RenderRun(CadWorkspaceSession session)
        {
            var lines = session.RunLog.Count == 0
                ? "<li class=\"muted\">Нажмите Preflight или Запустить</li>"
                : string.Join("", session.RunLog.Select(l => "<li>" + CadHtml.Esc(l) + "</li>"));
            var html = "<div class=\"pane\" style=\"margin:12px\"><div class=\"pane-title\">Журнал apply</div>" +
                       "<ul class=\"log pane-body\">" + lines + "</ul></div>";
            return new CadWorkspaceUiDto
            {
                Status = string.IsNullOrWhiteSpace(session.RunStatus)
                    ? "Готово · partial (без CAD host)"
                    : session.RunStatus,
                ContentHtml = html,
            };
        }

        /// <summary>
        /// The apply index and node count are shown only when the debug session has a plan.
        /// </summary>
        private static CadWorkspaceUiDto RenderDebug(CadWorkspaceSession session)
        {
            var phase = session.Debug == null ? "нет сессии" :
                $"Фаза: {session.Debug.Phase}" + (session.Debug.Plan != null ? $" · apply {session.Debug.ApplyIndex}/{session.Debug.Plan.NodeCount}" : "");
            // At most 80 computed values are listed. A null session or null Values gives the
            // "(нет)" row.
            var vals = new StringBuilder();
            if (session.Debug?.Values != null)
            {
                foreach (var kv in session.Debug.Values.Take(80))
                    vals.Append(CadHtml.TableRow(new[] { kv.Key, kv.Value }));
            }
            if (vals.Length == 0) vals.Append(CadHtml.TableRow(new[] { "(нет)", "" }));
            // Only the last 12 log entries are shown; with 20 entries that is entries 9 through
            // 20.
            var log = session.DebugLog.Count == 0 ? "" : string.Join("", session.DebugLog.TakeLast(12).Select(l => "<li>" + CadHtml.Esc(l) + "</li>"));

            var html = "<div class=\"split-h\" style=\"flex:1\"><div class=\"pane\" style=\"margin:12px\"><div class=\"pane-title\">Фаза</div>" +
                       "<div class=\"pane-body\" style=\"padding:12px\">" + CadHtml.Esc(phase) + "</div><ul class=\"log pane-body\">" + log + "</ul></div>" +
                       "<div class=\"pane\" style=\"margin:12px\"><div class=\"pane-title\">Computed</div>" +
                       "<div class=\"pane-body\"><table class=\"mock-table\"><tbody>" + vals + "</tbody></table></div></div></div>";
            return new CadWorkspaceUiDto
            {
                Status = session.Debug == null ? "Debug session · Input" : "Debug · " + session.Debug.Phase,
                ContentHtml = html,
            };
        }
    }

    /// <summary>
    /// Status and ContentHtml default to empty strings, so they are non-null unless set to null.
    /// SelectedCaptureNodeId is set only by the capture render.
    /// </summary>
    internal sealed class CadWorkspaceUiDto
    {
        public string Status { get; set; } = "";
        public string ContentHtml { get; set; } = "";
        public string? SelectedCaptureNodeId { get; set; }
    }

    /// <summary>Runtime state: last apply log, debug session (not persisted to disk).</summary>
    internal sealed class CadWorkspaceSession
    {
        /// <summary>
        /// The constructor normalizes this value, while ResetForProject assigns its argument
        /// exactly as passed.
        /// </summary>
        public string ProjectId { get; private set; }
        public string? SelectedCaptureNodeId { get; set; }
        /// <summary>
        /// Getter-only, so the list is cleared and refilled rather than replaced. RunPreflight
        /// clears it at the start of every call.
        /// </summary>
        public List<string> RunLog { get; } = new List<string>();
        public string RunStatus { get; set; } = "";
        /// <summary>
        /// Stays null until DebugStart finds both a capture and bindings. Only ResetForProject sets
        /// it back to null; DebugStop keeps the object.
        /// </summary>
        public DebugSession? Debug { get; private set; }
        /// <summary>
        /// Accumulates across debug starts and is cleared only by ResetForProject.
        /// </summary>
        public List<string> DebugLog { get; } = new List<string>();

        /// <summary>
        /// A blank id becomes "untitled" and any other id is trimmed, so "  p1 " becomes "p1".
        /// </summary>
        public CadWorkspaceSession(string projectId)
        {
            ProjectId = string.IsNullOrWhiteSpace(projectId) ? "untitled" : projectId.Trim();
        }

        /// <summary>
        /// Clears every piece of runtime state so logs, selection and the debug session from the
        /// previous project are not shown for the new one.
        /// </summary>
        public void ResetForProject(string projectId)
        {
            ProjectId = projectId;
            SelectedCaptureNodeId = null;
            RunLog.Clear();
            RunStatus = "";
            Debug = null;
            DebugLog.Clear();
        }

        /// <summary>
        /// Clearing first makes the log show only this call. A missing capture or missing bindings
        /// sets a short status and returns before any remap, plan or apply.
        /// </summary>
        public void RunPreflight(bool runAfter)
        {
            RunLog.Clear();
            var capture = CaptureStore.Load(ProjectId);
            if (capture == null || capture.Nodes.Count == 0)
            {
                RunLog.Add("Нет захвата CAD. Сначала захватите модель в T-FLEX (Захват).");
                RunStatus = "Нет capture";
                return;
            }
            var map = BindingsStore.Load(ProjectId);
            if (map == null || map.Bindings.Count == 0)
            {
                RunLog.Add("Нет привязок. Настройте правила модели / bindings.");
                RunStatus = "Нет bindings";
                return;
            }
            // Bindings are remapped against the current capture and entity refs and saved right
            // away. This means even a preflight that ends up blocked persists the remapped map.
            var entities = ProjectStore.LoadEntityRefs(ProjectId);
            BindingRemapper.Remap(map, capture, entities);
            BindingsStore.Save(map);

            var planReq = new PlanRequest { Scope = PlanScopeType.Full };
            // The full-scope plan is requested with broken bindings and a missing master file
            // treated as blocking.
            var pre = GeneratePreflight.Run(new PreflightInput
            {
                Capture = capture,
                Bindings = map,
                Entities = entities,
                PlanRequest = planReq,
                FailOnBrokenBindings = true,
                RequireMasterOnDisk = true,
            });
            // Every issue is logged in the form [Severity] Code: Message.
            foreach (var it in pre.Issues)
                RunLog.Add($"[{it.Severity}] {it.Code}: {it.Message}");

            // The ordered plan is listed only when a plan exists and reports Ok.
            if (pre.Plan?.Ok == true)
            {
                RunLog.Add("--- План (full) ---");
                foreach (var s in pre.Plan.Ordered)
                    RunLog.Add($"  L{s.LevelFromLeaves} #{s.Order} {s.Name} [{s.Kind}]");
            }

            // Runnable preflights report the warning count, and blocked ones report the error
            // count.
            RunStatus = pre.CanRun ? $"Preflight OK · warnings={pre.WarningCount}" : $"Blocked · errors={pre.ErrorCount}";
            // Both a blocked preflight and a preflight-only call end here without applying.
            if (!pre.CanRun || !runAfter) return;

            var plan = pre.Plan!;
            RunLog.Add("--- Применение (симуляция) ---");
            // The apply starts with empty computed values and the stored tasks, or an empty task
            // map for this capture. Progress and lifecycle callbacks append each node result and
            // phase event to RunLog.
            var outcome = ApplyRuntime.Run(new ApplyRunRequest
            {
                Capture = capture,
                Bindings = map,
                Plan = plan,
                Policy = ErrorPolicy.ErrorWithWarningsFiltered,
                ComputedValues = new Dictionary<string, string>(),
                Tasks = GenerationTasksStore.Load(ProjectId) ?? new Cpq.Core.GenerationTasks.GenerationTaskMap
                {
                    ProjectId = ProjectId,
                    CaptureId = capture.CaptureId,
                },
                Progress = new SyncProgress<ApplyNodeResult>(n =>
                    RunLog.Add($"  {n.Status}: {n.Name} bindings={n.BindingsApplied} {n.Detail}")),
                LifecycleProgress = new SyncProgress<LifecycleEvent>(ev =>
                    RunLog.Add($"  [{ev.Phase}] {ev.Status}: {ev.Message}")),
            });
            // Success is decided by RunOutcomeUi from Ok and OutcomeStatus together. Failure text
            // prefers AbortReason and falls back to OutcomeStatus.
            var outcomeOk = RunOutcomeUi.TreatAsSuccess(outcome.Ok, outcome.OutcomeStatus);
            RunStatus = outcomeOk ? $"Готово ({outcome.OutcomeStatus})" : $"Не успех: {outcome.AbortReason ?? outcome.OutcomeStatus}";
            RunLog.Add(outcomeOk
                ? $"ГОТОВО · {outcome.OutcomeStatus} · {outcome.WorkingRoot}"
                : $"НЕ УСПЕХ: {outcome.AbortReason ?? outcome.OutcomeStatus}");
        }

        /// <summary>
        /// Uses the same capture and bindings checks as RunPreflight, but writes to DebugLog and
        /// does no remap. On failure any existing Debug session is left as it was.
        /// </summary>
        public void DebugStart()
        {
            var capture = CaptureStore.Load(ProjectId);
            if (capture == null || capture.Nodes.Count == 0)
            {
                DebugLog.Add("Нет захвата CAD.");
                return;
            }
            var map = BindingsStore.Load(ProjectId);
            if (map == null || map.Bindings.Count == 0)
            {
                DebugLog.Add("Нет привязок (bindings).");
                return;
            }
            var entities = ProjectStore.LoadEntityRefs(ProjectId);
            var state = new Dictionary<string, string>();
            var planReq = new PlanRequest { Scope = PlanScopeType.Full };
            var tasks = GenerationTasksStore.Load(ProjectId) ?? new Cpq.Core.GenerationTasks.GenerationTaskMap
            {
                ProjectId = ProjectId,
                CaptureId = capture.CaptureId,
            };
            // A successful start replaces any earlier session.
            Debug = DebugSession.Start(capture, map, entities, state, planReq, tasks);
            // A breakpoint is placed on the first node without a ParentId.
            var master = capture.Nodes.FirstOrDefault(n => string.IsNullOrEmpty(n.ParentId));
            if (master != null)
                Debug.Breakpoints.Add(master.Id);
            DebugLog.Add(Debug.LastMessage ?? "Старт");
        }

        /// <summary>
        /// With no session, the call starts one and does not step, so the first press only starts.
        /// If the start fails, Debug stays null and every press retries the start.
        /// </summary>
        public void DebugStep()
        {
            if (Debug == null) { DebugStart(); return; }
            Debug.Step();
            DebugLog.Add(Debug.LastMessage ?? "Шаг");
        }

        /// <summary>
        /// Same fallback as DebugStep: with no session, the call starts one and does not continue.
        /// </summary>
        public void DebugContinue()
        {
            if (Debug == null) { DebugStart(); return; }
            Debug.Continue();
            DebugLog.Add(Debug.LastMessage ?? "Продолжить");
        }

        /// <summary>
        /// Abort leaves Debug set, so RenderDebug still shows the aborted session and a later Step
        /// acts on it instead of starting anew. With no session the call only logs "Стоп".
        /// </summary>
        public void DebugStop()
        {
            Debug?.Abort();
            DebugLog.Add("Стоп");
        }
    }
}
