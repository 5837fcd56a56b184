/*
 * Commands for the KOMPAS-3D add-in that push variable values into CAD documents through the
 * shared apply pipeline. QuickApplyActiveDocument captures the open document itself, binds up to
 * twenty of its dimensions, lets the user edit the first one in a small dialog, and then runs the
 * plan. ProcessPendingJobs and ProcessPendingJobsSilent scan the pending folder for "*.apply.json"
 * jobs that belong to the current project and hand the first match to RunJobFile. RunJobFile loads
 * the capture, the bindings and the tasks, builds a plan, checks the preflight, runs ApplyRuntime
 * and records the outcome. FormatResultRu and StatusRu turn the run result into the text that is
 * shown and stored.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Cpq.Core.Adapters;
using Cpq.Core.Capture;
using Cpq.Core.GenerationTasks;
using Cpq.Core.Generate;

namespace Cpq.Kompas.Addin;

/// <summary>Команды плагина: быстрый оверрайд и файл-задание.</summary>
public static class KompasApplyCommands
{
    /// <summary>
    /// Caption for every message box and dialog in this class, except the queue summary, which adds
    /// a suffix to it.
    /// </summary>
    private const string Title = "Платформа CPQ · Применить";

    /// <summary>Оверрайд только из открытого 3D без JSON.</summary>
    public static void QuickApplyActiveDocument()
    {
        // The command has to stop before any capture work if there is no open document or the open
        // document is not a 3D part or assembly.
        var doc = KompasHost.ActiveDocument;
        if (doc == null || !KompasHost.Is3D(doc))
        {
            MessageBox.Show(
                "Нет активной детали или сборки КОМПАС-3D.",
                Title,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        var path = KompasHost.PathOf(doc);
        // A document that has never been saved has no path on disk to copy from, so the command
        // stops and asks the user to save it first.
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
            // The capture graph is named after the file without its extension, so "Body.m3d" gives
            // the name "Body".
            var source = new KompasCaptureSource(doc);
            var graph = source.CaptureStructure(Path.GetFileNameWithoutExtension(path));
            // The root is the node with no ParentId. If several nodes qualify, the first one in
            // graph order is used.
            var root = graph.Nodes.FirstOrDefault(n => string.IsNullOrEmpty(n.ParentId));
            if (root != null)
            {
                root.FilePath = path;
                // The root's parameters are replaced with the document's live dimensions, and the
                // bindings below refer to these ids.
                root.Parameters = KompasParameterCatalog.Dimensions(doc).Select(d => new CadParameter
                {
                    Id = d.Id,
                    Name = d.Name,
                    Value = d.Value,
                    CadType = d.CadType
                }).ToList();
            }

            // The master path points at the saved document, so the run works from this file.
            graph.Master.Path = path;
            var bindings = new BindingMap { ProjectId = graph.ProjectId, CaptureId = graph.CaptureId, UpdatedAtUtc = DateTimeOffset.UtcNow };
            // Keys are compared without regard to case. Two dimensions whose names differ only in
            // case share one "ui:" entry, and the later value wins.
            var computed = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (root != null)
            {
                // No more than the first twenty dimensions are bound. With 35 dimensions, bindings
                // b_0 through b_19 are created and the rest are ignored.
                var take = Math.Min(20, root.Parameters.Count);
                for (var i = 0; i < take; i++)
                {
                    var p = root.Parameters[i];
                    var key = "ui:" + p.Name;
                    // The id comes from the current count, so the ids run b_0, b_1, and so on, in
                    // the order of the parameters.
                    bindings.Bindings.Add(new ParamBinding
                    {
                        Id = "b_" + bindings.Bindings.Count,
                        CaptureNodeId = root.Id,
                        CadParameterId = p.Id,
                        TargetKind = "ui",
                        TargetKey = p.Name,
                        Health = BindingHealth.Healthy
                    });
                    // Each bound dimension starts with its current value, so an unchanged run
                    // writes back the same numbers.
                    computed[key] = p.Value ?? "";
                }
            }

            // There are no bindings when no root was found or the root has no dimensions. The node
            // count is shown to help tell those two cases apart.
            if (bindings.Bindings.Count == 0)
            {
                MessageBox.Show(
                    "В документе не найдено переменных для применения.\n" +
                    $"Узлов Capture: {graph.Nodes.Count}",
                    Title,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            var firstBinding = bindings.Bindings[0];
            // Bindings exist only when root was non-null, so the null-forgiving operator holds
            // here. The binding's CadParameterId leads back to the parameter name.
            var firstParam = root!.Parameters.First(p => p.Id == firstBinding.CadParameterId!).Name;
            var currentVal = computed["ui:" + firstParam];
            // Only the first bound variable can be edited in this dialog. All other bound
            // variables keep their current values.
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
                    Text = "Копия мастера + запись переменных. Мастер не изменяется.\n" +
                           "Переменная " + firstParam + " ="
                };
                var input = new TextBox { Left = 12, Top = 60, Width = 380, Text = currentVal };
                var ok = new Button
                {
                    Text = "Применить",
                    DialogResult = DialogResult.OK,
                    Left = 200,
                    Top = 100,
                    Width = 96
                };
                var cancel = new Button
                {
                    Text = "Отмена",
                    DialogResult = DialogResult.Cancel,
                    Left = 308,
                    Top = 100,
                    Width = 80
                };
                // AcceptButton and CancelButton let Enter and Esc close the dialog with OK or
                // Cancel.
                form.Controls.AddRange(new Control[] { label, input, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // Closing the dialog or pressing Cancel ends the command without planning or
                // applying anything.
                if (form.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                // The edited text replaces the first variable's computed value under the same
                // "ui:" key that was used when it was seeded.
                computed["ui:" + firstParam] = input.Text ?? currentVal;
            }

            // The plan covers the root first and then its children, starting from the captured
            // root node.
            var plan = CapturePlanner.Build(graph, new PlanRequest
            {
                Scope = PlanScopeType.RootThenChildren,
                NodeIds = { root!.Id }
            });
            if (!plan.Ok)
            {
                MessageBox.Show("План: " + plan.Error, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The CAD applier is disposed at the end of the method, and this includes the early
            // return on a preflight refusal.
            using var cadApply = new KompasCadApply();
            // When the preflight refuses the run, its restriction text becomes the error message
            // and nothing is applied.
            if (!ApplyCadPreflight.Allow(graph, bindings, out var restriction))
            {
                MessageBox.Show(restriction, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // In this quick path no tasks or task host are passed, and the first failure stops the
            // run.
            var runResult = ApplyRuntime.Run(new ApplyRunRequest
            {
                Capture = graph,
                Bindings = bindings,
                Plan = plan,
                CadApply = cadApply,
                ComputedValues = computed,
                Policy = ErrorPolicy.StopAndReport
            });
            var ru = FormatResultRu(runResult);
            // The formatted result is stored as the last result and also shown, with an error icon
            // when the run is not Ok.
            ApplyJobIO.WriteLastResult(ru);
            MessageBox.Show(ru, Title, MessageBoxButtons.OK, runResult.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        }
        catch (Exception ex)
        {
            // Any exception from capture, planning or the run is stored and shown. Nothing is
            // rethrown to the caller.
            ApplyJobIO.WriteLastResult("Ошибка: " + ex.Message);
            MessageBox.Show(ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Устарело: задания только из CAD Desktop.</summary>
    public static void ApplyJobFromFile()
    {
        // This command does nothing but tell the user that jobs now come from CAD Desktop and are
        // run through the CAD queue command.
        MessageBox.Show(
            "Файл задания больше не используется.\n" +
            "Поставьте задание из CAD Desktop (Запуск / Отладка),\n" +
            "затем нажмите «Очередь CAD» в выбранном проекте.",
            Title,
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    /// <summary>
    /// Обработать одно задание из CAD-очереди текущего проекта.
    /// Выполняется только для текущего ProjectId.
    /// </summary>
    public static void ProcessPendingJobs()
    {
        try
        {
            // The command stops quietly when EnsureSelected returns false.
            if (!ProjectPickerDialog.EnsureSelected(null, false))
            {
                return;
            }

            var projectId = DesktopSession.CurrentProjectId;
            if (string.IsNullOrWhiteSpace(projectId))
            {
                MessageBox.Show("Проект не выбран.", Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string[] all;
            try
            {
                // A pending folder that does not exist counts as an empty queue. Errors while
                // listing the folder are shown, and the command stops.
                all = Directory.Exists(ApplyJobIO.PendingDir)
                    ? Directory.GetFiles(ApplyJobIO.PendingDir, "*.apply.json")
                    : Array.Empty<string>();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось прочитать очередь:\n" + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var queue = new System.Collections.Generic.List<string>();
            // Paths are sorted without regard to case so that the same file is always taken first
            // between clicks. Jobs with an empty ProjectId match any project.
            foreach (var p in all.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    // A job that returns null or throws is left out of the queue, so unreadable
                    // files do not block the count.
                    var job = ApplyJobIO.Read(p);
                    if (job == null)
                    {
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(job.ProjectId) ||
                        string.Equals(job.ProjectId, projectId, StringComparison.OrdinalIgnoreCase))
                    {
                        queue.Add(p);
                    }
                }
                catch
                {
                    // ignore unreadable files here
                }
            }

            // The message shows the pending folder path so the user can see where jobs are
            // expected.
            if (queue.Count == 0)
            {
                MessageBox.Show(
                    "Нет заданий для проекта «" + projectId + "».\n\n" +
                    "Очередь заполняется из CAD Desktop (Запуск / Отладка),\n" +
                    "папка:\n" + ApplyJobIO.PendingDir,
                    Title,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Each click processes one job only, the first matching file in sorted order.
            var first = queue[0];
            string ru;
            try
            {
                // The wait cursor is put back in the finally block, even if RunJobFile throws.
                Cursor.Current = Cursors.WaitCursor;
                // If RunJobFile returns null, the summary falls back to "готово".
                ru = RunJobFile(first, moveToDone: true, silent: true) ?? "готово";
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }

            // The other matching jobs are only counted. With three matching files, the summary
            // says two remain and asks the user to click again.
            var remain = queue.Count - 1;
            var tail = remain > 0
                ? Environment.NewLine + Environment.NewLine + "Осталось в очереди проекта: " + remain + " — нажмите «Очередь CAD» ещё раз."
                : "";
            var summary = Path.GetFileName(first) + ": " + ru + tail;
            ApplyJobIO.WriteLastResult(summary);
            MessageBox.Show(summary, "Платформа CPQ · Применить — очередь CAD", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Writing the error is wrapped in its own try, so a failed write cannot stop the error
            // message from being shown.
            try
            {
                ApplyJobIO.WriteLastResult("Ошибка очереди: " + ex.Message);
            }
            catch
            {
                // ignore
            }

            MessageBox.Show("Очередь CAD прервана:\n" + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Первое задание текущего проекта из очереди. Нет задач — без окон. 1 — обработано, 0 — пусто.</summary>
    public static int ProcessPendingJobsSilent()
    {
        // In this silent variant every failure ends with a return of 0, and no window is ever
        // shown.
        try
        {
            var projectId = DesktopSession.CurrentProjectId;
            if (string.IsNullOrWhiteSpace(projectId))
            {
                return 0;
            }

            var all = Directory.Exists(ApplyJobIO.PendingDir)
                ? Directory.GetFiles(ApplyJobIO.PendingDir, "*.apply.json")
                : Array.Empty<string>();
            foreach (var path in all.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var job = ApplyJobIO.Read(path);
                    if (job == null)
                    {
                        continue;
                    }

                    // This is the same project filter as in ProcessPendingJobs: a job is skipped
                    // only when it names a different project.
                    if (!string.IsNullOrWhiteSpace(job.ProjectId) &&
                        !string.Equals(job.ProjectId, projectId, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The first job that reads and matches is run, and the method returns 1. If
                    // RunJobFile throws, that job is skipped and the scan goes on to the next
                    // file.
                    RunJobFile(path, moveToDone: true, silent: true);
                    return 1;
                }
                catch
                {
                    // пропустить битый файл
                }
            }
        }
        catch
        {
            // тишина
        }

        return 0;
    }

    /// <summary>
    /// Every handled failure returns a short status string rather than throwing. Message boxes
    /// appear only when silent is false, and both callers here pass true.
    /// </summary>
    private static string RunJobFile(string path, bool moveToDone, bool silent)
    {
        try
        {
            var job = ApplyJobIO.Read(path);
            // An unreadable job file is reported through WriteLastResult, not through Finish,
            // because there is no job data to record.
            if (job == null)
            {
                var bad = "Повреждённый файл задания: " + path;
                ApplyJobIO.WriteLastResult(bad);
                if (!silent)
                {
                    MessageBox.Show(bad, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                return "плохой файл";
            }

            // If the capture file is missing, Finish is called with moveToDone and the reason, the
            // same way as for the later failures.
            if (string.IsNullOrWhiteSpace(job.CapturePath) || !File.Exists(job.CapturePath))
            {
                var noCap = "Нет Capture: " + job.CapturePath;
                ApplyJobIO.Finish(path, moveToDone, noCap);
                if (!silent)
                {
                    MessageBox.Show(noCap, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                return "нет capture";
            }

            var graph = CaptureSerializer.ReadFile(job.CapturePath);
            if (graph == null)
            {
                var badCapture = "Не удалось разобрать Capture";
                ApplyJobIO.Finish(path, moveToDone, badCapture);
                if (!silent)
                {
                    MessageBox.Show(badCapture, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                return "плохой capture";
            }

            // Bindings are optional. When the path is missing or does not exist, the run gets null
            // bindings.
            BindingMap? bindings = null;
            if (!string.IsNullOrWhiteSpace(job.BindingsPath) && File.Exists(job.BindingsPath))
            {
                bindings = CaptureSerializer.FromJsonBindings(File.ReadAllText(job.BindingsPath));
            }

            // The job's scope string and node ids are turned into the plan request.
            var scope = PlanScopeUtil.FromStrings(job.Scope, job.NodeIds);
            var plan = CapturePlanner.Build(graph, scope);
            if (!plan.Ok)
            {
                var err = "План: " + plan.Error;
                ApplyJobIO.Finish(path, moveToDone, err);
                if (!silent)
                {
                    MessageBox.Show(err, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                return err;
            }

            using var cadApply = new KompasCadApply();
            // Tasks are loaded before the preflight. An unreadable tasks file throws
            // InvalidDataException, which the catch below records through Finish.
            var tasks = LoadTasks(job);
            if (!ApplyCadPreflight.Allow(graph, bindings, out var restriction))
            {
                ApplyJobIO.Finish(path, moveToDone, restriction);
                if (!silent)
                {
                    MessageBox.Show(restriction, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return restriction;
            }

            var runResult = ApplyRuntime.Run(new ApplyRunRequest
            {
                Capture = graph,
                Bindings = bindings,
                Plan = plan,
                CadApply = cadApply,
                TaskHost = new KompasCadGenTaskHost(),
                Tasks = tasks,
                ComputedValues = job.ComputedValues,
                Policy = string.Equals(job.ErrorPolicy, "continue", StringComparison.OrdinalIgnoreCase)
                    ? ErrorPolicy.ContinueAndReport
                    : ErrorPolicy.StopAndReport
            });
            var ru = FormatResultRu(runResult);
            // When moveToDone is set, the formatted text goes to MarkDone. Otherwise it is only
            // stored as the last result.
            if (moveToDone)
            {
                ApplyJobIO.MarkDone(path, ru);
            }
            else
            {
                ApplyJobIO.WriteLastResult(ru);
            }

            if (!silent)
            {
                MessageBox.Show(ru, Title, MessageBoxButtons.OK, runResult.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }

            // The caller gets the run's OutcomeStatus, not the full formatted report.
            return runResult.OutcomeStatus;
        }
        catch (Exception ex)
        {
            // Exceptions from reading, planning, loading tasks or the run all end here and are
            // recorded through Finish.
            var err = "Ошибка: " + ex.Message;
            ApplyJobIO.Finish(path, moveToDone, err);
            if (!silent)
            {
                MessageBox.Show(err, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return err;
        }
    }

    private static string FormatResultRu(ApplyRunResult result)
    {
        // On failure the header shows AbortReason, or "сбой" when AbortReason is null.
        var header = result.Ok
            ? "Применение выполнено · " + result.OutcomeStatus
            : "Ошибка применения: " + (result.AbortReason ?? "сбой");
        // Each node becomes one line of status, name and detail separated by tabs, for example
        // "Сохранено\tBody\t..." under the header.
        var lines = result.Nodes.Select(n => StatusRu(n.Status) + "\t" + n.Name + "\t" + n.Detail);
        return header + Environment.NewLine + string.Join(Environment.NewLine, lines);
    }

    private static string StatusRu(NodeApplyStatus status)
    {
        // Statuses without a Russian label fall back to the enum member's name.
        return status switch
        {
            NodeApplyStatus.Pending => "Ожидание",
            NodeApplyStatus.CopyCreated => "Копия",
            NodeApplyStatus.Opened => "Открыто",
            NodeApplyStatus.Applied => "Применено",
            NodeApplyStatus.Saved => "Сохранено",
            NodeApplyStatus.Skipped => "Пропуск",
            NodeApplyStatus.Failed => "Ошибка",
            NodeApplyStatus.Simulated => "Симуляция",
            _ => status.ToString()
        };
    }

    private static Cpq.Core.GenerationTasks.GenerationTaskMap? LoadTasks(ApplyJobDocument job)
    {
        // Tasks written inline in the job take precedence over TasksPath, and they are wrapped
        // with the job's ProjectId.
        if (job.Tasks != null && job.Tasks.Count > 0)
        {
            return new Cpq.Core.GenerationTasks.GenerationTaskMap
            {
                ProjectId = job.ProjectId,
                Tasks = job.Tasks
            };
        }

        // If there are no inline tasks and no existing tasks file, the method returns null, and
        // the run gets no tasks.
        if (string.IsNullOrWhiteSpace(job.TasksPath) || !File.Exists(job.TasksPath))
        {
            return null;
        }

        try
        {
            // The tasks file is read with camelCase property names.
            return System.Text.Json.JsonSerializer.Deserialize<Cpq.Core.GenerationTasks.GenerationTaskMap>(
                File.ReadAllText(job.TasksPath),
                new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase });
        }
        catch (Exception ex)
        {
            // Read and parse errors are rethrown as InvalidDataException, with the path in the
            // message and the original exception kept as the inner exception.
            throw new InvalidDataException("Не удалось прочитать задачи генерации " + job.TasksPath + ": " + ex.Message, ex);
        }
    }
}
