/*
 * Runs SolidWorks parameter-apply jobs through the shared Capture, plan and ApplyRuntime pipeline,
 * in two ways. QuickApplyActiveDocument captures the active saved document on the spot. It binds
 * up to 20 root parameters to "ui:" keys, lets the user edit the first value, plans the tree from
 * the root and runs with the stop policy. The queue commands scan ApplyJobIO.PendingDir for
 * "*.apply.json" files that carry the DesktopSession project or no project at all. They pass the
 * first match, in case-insensitive path order, to RunJobFile, which rebuilds graph, bindings, plan
 * and tasks from the paths in the job. Results are formatted into Russian text by FormatResultRu
 * and recorded through ApplyJobIO.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Cpq.Core.Capture;
using Cpq.Core.Generate;
using Cpq.Core.GenerationTasks;

namespace Cpq.SolidWorks.Addin
{
    /// <summary>
    /// Копия по Capture и применение к копии SolidWorks.
    ///
    /// ApplyJobFromFile — сообщает, что файл задания больше не используется.
    /// ProcessPendingJobs — одно задание из очереди выбранного проекта, итог в lastResult.
    /// </summary>
    public static class SolidWorksApplyCommands
    {
        /// <summary>
        /// Shared caption for every message box and for the edit dialog; the queue summary box
        /// appends a suffix to it.
        /// </summary>
        private const string Title = "Платформа CPQ · Применить";

        /// <summary>
        /// Applies to the active document without a job file; the capture root and master path are
        /// both set from the document's file path, so a document with no existing file is refused
        /// before any capture.
        /// </summary>
        public static void QuickApplyActiveDocument()
        {
            // The null-conditional turns a missing App into the same "no active document" warning
            // as a missing document.
            var doc = SolidWorksHost.App?.IActiveDoc2;
            if (doc == null)
            {
                MessageBox.Show("Нет активного документа.", Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var path = doc.GetPathName();
            // Unsaved documents give an empty path; a path whose file no longer exists is refused
            // the same way.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                MessageBox.Show(
                    "Сохраните документ на диск перед применением.",
                    Title,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            try
            {
                var source = new SolidWorksCaptureSource(doc);
                var name = Path.GetFileNameWithoutExtension(path);
                // The capture is named after the file name without extension, e.g.
                // "Bracket.SLDPRT" becomes "Bracket".
                var graph = source.CaptureStructure(name);
                // The root is the first node with an empty ParentId; the capture may contain none,
                // which is why each later use checks root for null.
                var root = graph.Nodes.FirstOrDefault(n => string.IsNullOrEmpty(n.ParentId));
                if (root != null)
                {
                    root.FilePath = path;
                }
                graph.Master.Path = path;

                // Fallback only when the captured root has no parameters: up to 20 dimensions from
                // the catalog are added, with a null value stored as an empty string.
                if (root != null && root.Parameters.Count == 0)
                {
                    foreach (var item in SolidWorksParameterCatalog.Dimensions(doc).Take(20))
                    {
                        root.Parameters.Add(new CadParameter
                        {
                            Id = item.Id,
                            Name = item.Name,
                            Value = item.Value ?? "",
                            CadType = item.CadType
                        });
                    }
                }

                // The binding map lives only in memory and carries the project and capture ids of
                // this graph.
                var bindings = new BindingMap
                {
                    ProjectId = graph.ProjectId,
                    CaptureId = graph.CaptureId,
                    UpdatedAtUtc = DateTimeOffset.UtcNow
                };
                var computed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                if (root != null)
                {
                    // Each of the first 20 root parameters gets a "ui" binding whose id comes from
                    // the running count ("b_0", "b_1", ...), and computed gets "ui:"+name mapped
                    // to its current value. Because computed ignores case, two names that differ
                    // only in case share one entry and the later value wins.
                    foreach (var cad in root.Parameters.Take(20))
                    {
                        var uiKey = "ui:" + cad.Name;
                        bindings.Bindings.Add(new ParamBinding
                        {
                            Id = "b_" + bindings.Bindings.Count,
                            CaptureNodeId = root.Id,
                            CadParameterId = cad.Id,
                            TargetKind = "ui",
                            TargetKey = cad.Name,
                            Health = BindingHealth.Ok
                        });
                        computed[uiKey] = cad.Value ?? "";
                    }
                }

                // No bindings means root was null or had no parameters even after the fallback;
                // the message reports the captured node count instead.
                if (bindings.Bindings.Count == 0)
                {
                    MessageBox.Show(
                        "В документе не найдено переменных для применения.\n" +
                        "Узлов Capture: " + graph.Nodes.Count,
                        Title,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                // Only the first binding is offered for editing; all other parameters keep their
                // captured values. root cannot be null here, because bindings are only added
                // inside the root check.
                var first = bindings.Bindings[0];
                var firstParameter = root!.Parameters.First(p => p.Id == first.CadParameterId);
                var firstValue = computed["ui:" + firstParameter.Name];

                using (var form = new Form
                       {
                           Text = Title,
                           Width = 420,
                           Height = 180,
                           StartPosition = FormStartPosition.CenterScreen,
                           FormBorderStyle = FormBorderStyle.FixedDialog,
                           MaximizeBox = false,
                           MinimizeBox = false
                       })
                {
                    var label = new Label
                    {
                        Left = 12,
                        Top = 12,
                        Width = 380,
                        Height = 40,
                        Text = "Копия мастера + запись параметров. Мастер не изменяется.\n" + firstParameter.Name + " ="
                    };
                    var box = new TextBox { Left = 12, Top = 60, Width = 380, Text = firstValue };
                    var ok = new Button { Text = "Применить", DialogResult = DialogResult.OK, Left = 200, Top = 100, Width = 96 };
                    var cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Left = 308, Top = 100, Width = 80 };
                    form.Controls.AddRange(new Control[] { label, box, ok, cancel });
                    form.AcceptButton = ok;
                    form.CancelButton = cancel;
                    // Cancel or closing the dialog ends the command with nothing applied and no
                    // last result written.
                    if (form.ShowDialog() != DialogResult.OK)
                    {
                        return;
                    }

                    // The edited text replaces only the first computed value before planning.
                    computed["ui:" + firstParameter.Name] = box.Text ?? firstValue;
                }

                // The plan scope is the whole tree starting from the root node; a plan error is
                // shown and stops the command.
                var request = new PlanRequest { Scope = PlanScopeType.Tree };
                request.NodeIds.Add(root!.Id);
                var plan = CapturePlanner.Build(graph, request);
                if (!plan.Ok)
                {
                    MessageBox.Show("План: " + plan.Error, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Preflight runs inside the using block, so the SolidWorksCadApply instance is
                // disposed on every exit, including a preflight refusal.
                using (var apply = new SolidWorksCadApply())
                {
                    if (!ApplyCadPreflight.Allow(graph, bindings, out var preflightMessage))
                    {
                        MessageBox.Show(preflightMessage, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    // Unlike job runs, no TaskHost or Tasks are given, and the policy is fixed to
                    // Stop.
                    var result = ApplyRuntime.Run(new ApplyRunRequest
                    {
                        Capture = graph,
                        Bindings = bindings,
                        Plan = plan,
                        CadApply = apply,
                        ComputedValues = computed,
                        Policy = ErrorPolicy.Stop
                    });
                    var msg = FormatResultRu(result);
                    // The result is recorded before the box is shown; the icon depends only on
                    // result.Ok.
                    ApplyJobIO.WriteLastResult(msg);
                    MessageBox.Show(msg, Title, MessageBoxButtons.OK, result.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                // Any exception from capture, planning or the run is recorded as the last result
                // and shown; nothing is rethrown.
                ApplyJobIO.WriteLastResult("Ошибка: " + ex.Message);
                MessageBox.Show(ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Remains as a command that only tells the user job files are no longer applied from here
        /// and points to the project queue.
        /// </summary>
        public static void ApplyJobFromFile()
        {
            MessageBox.Show(
                "Файл задания больше не используется.\n" +
                "Поставьте задание из CAD Desktop (Запуск / Отладка),\n" +
                "затем нажмите «Очередь CAD» в выбранном проекте.",
                Title,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>Одно задание из очереди pending (только проект из DesktopSession), затем перенос в выполненные.</summary>
        public static void ProcessPendingJobs()
        {
            try
            {
                // A false return ends the command without any further message.
                if (!ProjectPickerDialog.EnsureSelected(null, false))
                {
                    return;
                }

                var current = DesktopSession.CurrentProjectId;
                if (string.IsNullOrWhiteSpace(current))
                {
                    MessageBox.Show("Проект не выбран.", Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                string[] files;
                try
                {
                    // A missing queue folder counts as an empty queue, not an error; a failure
                    // listing the folder is shown and stops the command.
                    files = Directory.Exists(ApplyJobIO.PendingDir)
                        ? Directory.GetFiles(ApplyJobIO.PendingDir, "*.apply.json")
                        : Array.Empty<string>();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Не удалось прочитать очередь:\n" + ex.Message, Title,
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                var paths = new List<string>();
                // Case-insensitive ordering by full path makes the job picked per click
                // predictable. A job with a blank ProjectId matches any project. Files that fail
                // to read or read as null are skipped silently and stay where they are.
                foreach (var path in files.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        var peek = ApplyJobIO.Read(path);
                        if (peek == null)
                        {
                            continue;
                        }

                        if (string.IsNullOrWhiteSpace(peek.ProjectId) ||
                            string.Equals(peek.ProjectId, current, StringComparison.OrdinalIgnoreCase))
                        {
                            paths.Add(path);
                        }
                    }
                    catch
                    {
                        /* в список только читаемые */
                    }
                }

                if (paths.Count == 0)
                {
                    MessageBox.Show(
                        "Нет заданий для проекта «" + current + "».\n\n" +
                        "Очередь заполняется из CAD Desktop (Запуск / Отладка),\n" +
                        "папка:\n" + ApplyJobIO.PendingDir,
                        Title,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                // Only one job runs per click; the remaining matches are just counted for the
                // message.
                var jobPath = paths[0];

                string outcome;
                try
                {
                    // The finally block restores the cursor even when RunJobFile throws.
                    Cursor.Current = Cursors.WaitCursor;
                    // silent: true keeps RunJobFile from showing its own boxes, so this method
                    // shows the single summary; a null outcome is shown as "готово".
                    outcome = RunJobFile(jobPath, moveToDone: true, silent: true);
                }
                finally
                {
                    Cursor.Current = Cursors.Default;
                }

                // With 3 matching jobs, one is run and the message says 2 remain in the project's
                // queue.
                var extra = paths.Count - 1;
                var msg = Path.GetFileName(jobPath) + ": " + (outcome ?? "готово") +
                          (extra > 0 ? Environment.NewLine + Environment.NewLine +
                                       "Осталось в очереди проекта: " + extra + " — нажмите «Очередь CAD» ещё раз." : "");
                ApplyJobIO.WriteLastResult(msg);
                MessageBox.Show(msg, Title + " — очередь CAD", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Writing the last result can fail as well; that failure is swallowed so the error
                // box is still shown.
                try
                {
                    ApplyJobIO.WriteLastResult("Ошибка очереди: " + ex.Message);
                }
                catch
                {
                    /* ignore */
                }

                MessageBox.Show("Очередь CAD прервана:\n" + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Обработать одно задание проекта из DesktopSession (без MessageBox).</summary>
        public static int ProcessPendingJobsSilent()
        {
            // Same selection rules as ProcessPendingJobs, but with no project picker and no UI. It
            // returns 1 once a job file has been run and 0 when no project is set, the folder
            // cannot be listed or no file matches. Every exception is swallowed.
            try
            {
                var current = DesktopSession.CurrentProjectId;
                if (string.IsNullOrWhiteSpace(current))
                {
                    return 0;
                }

                string[] files;
                try
                {
                    files = Directory.Exists(ApplyJobIO.PendingDir)
                        ? Directory.GetFiles(ApplyJobIO.PendingDir, "*.apply.json")
                        : Array.Empty<string>();
                }
                catch
                {
                    return 0;
                }

                // Filtering and running happen in a single pass here, stopping at the first file
                // that matches; a failure while reading a file moves on to the next one.
                foreach (var path in files.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        var job = ApplyJobIO.Read(path);
                        if (job == null)
                        {
                            continue;
                        }
                        if (!string.IsNullOrWhiteSpace(job.ProjectId) &&
                            !string.Equals(job.ProjectId, current, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        RunJobFile(path, moveToDone: true, silent: true);
                        // Returns 1 even when the job itself failed, because RunJobFile reports
                        // failures through its return string rather than by throwing.
                        return 1;
                    }
                    catch
                    {
                        /* следующий файл */
                    }
                }
            }
            catch
            {
                /* silent */
            }
            return 0;
        }

        /// <returns>Краткий статус выполнения задания.</returns>
        private static string RunJobFile(string path, bool moveToDone, bool silent)
        {
            // Each failure branch hands its reason to ApplyJobIO.Finish together with moveToDone
            // and returns a status. Early checks return a short code ("плохой файл", "нет
            // capture", "плохой capture"); plan, preflight and exception failures return the full
            // message; a completed run returns result.OutcomeStatus.
            try
            {
                var job = ApplyJobIO.Read(path);
                if (job == null)
                {
                    var bad = "Повреждённый файл задания: " + path;
                    ApplyJobIO.Finish(path, moveToDone, bad);
                    if (!silent)
                    {
                        MessageBox.Show(bad, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    return "плохой файл";
                }

                // The capture file named by the job must exist on disk before it is parsed.
                if (string.IsNullOrWhiteSpace(job.CapturePath) || !File.Exists(job.CapturePath))
                {
                    var bad = "Нет Capture: " + job.CapturePath;
                    ApplyJobIO.Finish(path, moveToDone, bad);
                    if (!silent)
                    {
                        MessageBox.Show(bad, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    return "нет capture";
                }

                var graph = CaptureSerializer.ReadFile(job.CapturePath);
                if (graph == null)
                {
                    var bad = "Не удалось разобрать Capture";
                    ApplyJobIO.Finish(path, moveToDone, bad);
                    if (!silent)
                    {
                        MessageBox.Show(bad, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    return "плохой capture";
                }

                // Bindings are optional: a blank or missing BindingsPath leaves them null, and
                // null is what preflight and the runtime receive.
                BindingMap? bindings = null;
                if (!string.IsNullOrWhiteSpace(job.BindingsPath) && File.Exists(job.BindingsPath))
                {
                    bindings = CaptureSerializer.FromJsonBindings(File.ReadAllText(job.BindingsPath));
                }

                // The job's Scope string and NodeIds are turned into a PlanRequest.
                var request = PlanScopeUtil.FromStrings(job.Scope, job.NodeIds);
                var plan = CapturePlanner.Build(graph, request);
                if (!plan.Ok)
                {
                    var bad = "План: " + plan.Error;
                    ApplyJobIO.Finish(path, moveToDone, bad);
                    if (!silent)
                    {
                        MessageBox.Show(bad, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    return bad;
                }

                using (var apply = new SolidWorksCadApply())
                {
                    // Tasks are loaded before preflight; an unreadable tasks file throws
                    // InvalidDataException, which lands in the outer catch and finishes the job
                    // with that message.
                    var tasks = LoadTasks(job);
                    if (!ApplyCadPreflight.Allow(graph, bindings, out var preflightMessage))
                    {
                        ApplyJobIO.Finish(path, moveToDone, preflightMessage);
                        if (!silent)
                        {
                            MessageBox.Show(preflightMessage, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        return preflightMessage;
                    }

                    // ErrorPolicy "continue", compared ignoring case, selects Continue; any other
                    // value, including null, selects Stop. Computed values come from the job as
                    // they are.
                    var result = ApplyRuntime.Run(new ApplyRunRequest
                    {
                        Capture = graph,
                        Bindings = bindings,
                        Plan = plan,
                        CadApply = apply,
                        TaskHost = new SolidWorksCadGenTaskHost(),
                        Tasks = tasks,
                        ComputedValues = job.ComputedValues,
                        Policy = string.Equals(job.ErrorPolicy, "continue", StringComparison.OrdinalIgnoreCase)
                            ? ErrorPolicy.Continue
                            : ErrorPolicy.Stop
                    });
                    var msg = FormatResultRu(result);
                    // moveToDone decides whether the message is stored with the job through
                    // MarkDone or only written as the last result.
                    if (moveToDone)
                    {
                        ApplyJobIO.MarkDone(path, msg);
                    }
                    else
                    {
                        ApplyJobIO.WriteLastResult(msg);
                    }

                    if (!silent)
                    {
                        MessageBox.Show(msg, Title, MessageBoxButtons.OK,
                            result.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    }
                    return result.OutcomeStatus;
                }
            }
            catch (Exception ex)
            {
                var bad = "Ошибка: " + ex.Message;
                ApplyJobIO.Finish(path, moveToDone, bad);
                if (!silent)
                {
                    MessageBox.Show(bad, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return bad;
            }
        }

        /// <summary>
        /// The first line reports success with OutcomeStatus, or failure with AbortReason ("сбой"
        /// when null). Each node then adds a tab-separated line of status, name and detail, e.g.
        /// "Применено\tBracket\t...".
        /// </summary>
        private static string FormatResultRu(ApplyRunResult result)
        {
            var title = result.Ok
                ? "Применение выполнено · " + result.OutcomeStatus
                : "Ошибка применения: " + (result.AbortReason ?? "сбой");
            var lines = result.Nodes.Select(n => StatusRu(n.Status) + "\t" + n.Name + "\t" + n.Detail);
            return title + Environment.NewLine + string.Join(Environment.NewLine, lines);
        }

        private static string StatusRu(NodeApplyStatus status)
        {
            // Statuses not listed here fall back to their enum name.
            return status switch
            {
                NodeApplyStatus.Error => "Ошибка",
                NodeApplyStatus.Skipped => "Пропуск",
                NodeApplyStatus.Applied => "Применено",
                NodeApplyStatus.Copied => "Копия",
                NodeApplyStatus.Opened => "Открыто",
                NodeApplyStatus.Saved => "Сохранено",
                NodeApplyStatus.DryRun => "Симуляция",
                NodeApplyStatus.Pending => "Ожидание",
                _ => status.ToString()
            };
        }

        /// <summary>
        /// Tasks inlined in the job take precedence over TasksPath and are wrapped with the job's
        /// ProjectId. It returns null when there are neither inline tasks nor an existing tasks
        /// file.
        /// </summary>
        private static Cpq.Core.GenerationTasks.GenerationTaskMap? LoadTasks(ApplyJobDocument job)
        {
            if (job.Tasks != null && job.Tasks.Count > 0)
            {
                return new Cpq.Core.GenerationTasks.GenerationTaskMap
                {
                    ProjectId = job.ProjectId,
                    Tasks = job.Tasks
                };
            }

            if (string.IsNullOrWhiteSpace(job.TasksPath) || !File.Exists(job.TasksPath))
            {
                return null;
            }

            try
            {
                // The camelCase naming policy lets camelCase JSON property names bind to the map's
                // properties. Any read or parse failure is rethrown with the tasks path in the
                // message and the original exception as inner.
                return System.Text.Json.JsonSerializer.Deserialize<Cpq.Core.GenerationTasks.GenerationTaskMap>(
                    File.ReadAllText(job.TasksPath),
                    new System.Text.Json.JsonSerializerOptions
                    {
                        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
                    });
            }
            catch (Exception ex)
            {
                throw new InvalidDataException("Файл задач " + job.TasksPath + ": " + ex.Message, ex);
            }
        }

    }
}
