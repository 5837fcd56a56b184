/*
 * Runs parameter-apply operations inside T-FLEX from three entry points: an interactive quick
 * apply of the active document, a queue button, and a silent queue drain. Quick apply captures the
 * open document, binds up to 20 root parameters as "ui" targets, and lets the user edit the first
 * value. It then builds a children-scope plan and passes capture, bindings, plan and computed
 * values to ApplyRuntime.Run. Both queue paths list "*.apply.json" files in ApplyJobIO.PendingDir
 * in case-insensitive name order, keep jobs whose project id is empty or matches
 * DesktopSession.CurrentProjectId, and hand one of them to RunJobFile per call. RunJobFile loads
 * the capture, optional bindings and tasks named by the job, plans, runs the preflight check,
 * applies, and records the outcome through ApplyJobIO.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cpq.Core.Capture;
using Cpq.Core.Generate;
using Cpq.Core.GenerationTasks;
using TFlex;
using TFlex.Model;

namespace Cpq.TFlex.Addin;

public static class TFlexApplyCommands
{
    /// <summary>
    /// Caption shared by every message box and by the quick-apply dialog.
    /// </summary>
    private const string Title = "Платформа CPQ · Применить";

    /// <summary>
    /// Needs an active document saved as an existing file, otherwise it warns and returns; any
    /// exception after those checks is written as the last result and shown, so nothing escapes to
    /// the host.
    /// </summary>
    public static void QuickApplyActiveDocument()
    {
        var doc = Application.ActiveDocument;
        if (doc == null)
        {
            System.Windows.Forms.MessageBox.Show("Нет активного документа.", Title,
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return;
        }

        var path = doc.FileName;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            System.Windows.Forms.MessageBox.Show("Сохраните документ на диск перед применением.", Title,
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return;
        }

        try
        {
            // The capture is named after the file without its extension, e.g. "gear.grb" gives
            // "gear"; the real path is then written into the root node and the master so the run
            // works from the file on disk.
            var capture = new TFlexCaptureSource(doc).CaptureStructure(Path.GetFileNameWithoutExtension(path));
            // The root is the first node with a null or empty ParentId; if none exists no bindings
            // are made and the method stops at the zero-bindings message below.
            var root = capture.Nodes.FirstOrDefault(n => string.IsNullOrEmpty(n.ParentId));
            if (root != null)
                root.FilePath = path;
            capture.Master.Path = path;
            var bindings = new BindingMap
            {
                ProjectId = capture.ProjectId,
                CaptureId = capture.CaptureId,
                UpdatedAtUtc = DateTimeOffset.UtcNow
            };
            // Keys are "ui:" plus the parameter name, compared case-insensitively; e.g. parameters
            // L=100 and D=20 give bindings b_0 and b_1 and computed {"ui:L":"100","ui:D":"20"},
            // while two names differing only in case add two bindings but keep only the later
            // value.
            var computed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (root != null)
                foreach (var p in root.Parameters.Take(20))
                {
                    var key = "ui:" + p.Name;
                    bindings.Bindings.Add(new ParamBinding
                    {
                        Id = "b_" + bindings.Bindings.Count,
                        CaptureNodeId = root.Id,
                        CadParameterId = p.Id,
                        TargetKind = "ui",
                        TargetKey = p.Name,
                        Health = BindingHealth.Bound
                    });
                    // A null captured value is stored as an empty string, so the lookup of the
                    // first value below always finds a string.
                    computed[key] = p.Value ?? "";
                }

            // Zero bindings means either no root or a root without parameters; the message reports
            // the node count to tell these apart.
            if (bindings.Bindings.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show(
                    "В документе не найдено переменных для применения.\nУзлов Capture: " + capture.Nodes.Count,
                    Title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            var first = bindings.Bindings[0];
            // root is non-null here because a binding exists only when root was found; the name is
            // recovered by matching the binding's parameter id.
            var name = root!.Parameters.First(p => p.Id == first.CadParameterId).Name;
            var value = computed["ui:" + name];
            // Only the first bound parameter is offered for editing; all other bindings keep their
            // captured values.
            using var form = new System.Windows.Forms.Form
            {
                Text = Title,
                Width = 420,
                Height = 180,
                StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen,
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };
            var lbl = new System.Windows.Forms.Label
            {
                Left = 12,
                Top = 12,
                Width = 380,
                Height = 40,
                Text = "Копия мастера + запись переменных. Мастер не изменяется.\n$" + name + " ="
            };
            var tb = new System.Windows.Forms.TextBox { Left = 12, Top = 60, Width = 380, Text = value };
            var ok = new System.Windows.Forms.Button
            {
                Text = "Применить",
                DialogResult = System.Windows.Forms.DialogResult.OK,
                Left = 200,
                Top = 100,
                Width = 96
            };
            var cancel = new System.Windows.Forms.Button
            {
                Text = "Отмена",
                DialogResult = System.Windows.Forms.DialogResult.Cancel,
                Left = 308,
                Top = 100,
                Width = 80
            };
            form.Controls.AddRange(new System.Windows.Forms.Control[] { lbl, tb, ok, cancel });
            // Enter triggers OK and Escape triggers Cancel; any result other than OK, including
            // closing the window, leaves without applying anything.
            form.AcceptButton = ok;
            form.CancelButton = cancel;
            if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;
            // The edited text replaces the value under the same key that the first binding points
            // to.
            computed["ui:" + name] = tb.Text ?? value;

            // The plan is scoped to the children of the root node id; a failed plan shows its
            // Error and stops before any CAD work.
            var plan = CapturePlanner.Build(capture, new PlanRequest
                { Scope = PlanScopeType.Children, NodeIds = { root!.Id } });
            if (!plan.Ok)
            {
                System.Windows.Forms.MessageBox.Show("План: " + plan.Error, Title,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            // Declared with using so the CAD apply object is disposed on every exit, including the
            // early return after a failed preflight.
            using var cadApply = new TFlexCadApply();
            if (!ApplyCadPreflight.Allow(capture, bindings, out var preflightErr))
            {
                System.Windows.Forms.MessageBox.Show(preflightErr, Title,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            // Quick apply always stops on the first error and passes no task host or generation
            // tasks, unlike the queued run.
            var run = ApplyRuntime.Run(new ApplyRunRequest
            {
                Capture = capture,
                Bindings = bindings,
                Plan = plan,
                CadApply = cadApply,
                ComputedValues = computed,
                Policy = ErrorPolicy.StopOnFirstError
            });
            var summary = FormatResultRu(run);
            // The summary is persisted before it is shown, so the last result is recorded even if
            // the box is dismissed.
            ApplyJobIO.WriteLastResult(summary);
            System.Windows.Forms.MessageBox.Show(
                summary,
                Title, System.Windows.Forms.MessageBoxButtons.OK,
                run.Ok ? System.Windows.Forms.MessageBoxIcon.Information : System.Windows.Forms.MessageBoxIcon.Error);
        }
        catch (Exception ex)
        {
            ApplyJobIO.WriteLastResult("Ошибка: " + ex.Message);
            System.Windows.Forms.MessageBox.Show(
                ex.Message, Title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Only shows an information message; no job file is read or run.
    /// </summary>
    public static void ApplyJobFromFile()
    {
        System.Windows.Forms.MessageBox.Show(
            "Файл задания больше не используется.\nПоставьте задание из CAD Desktop (Запуск / Отладка),\nзатем нажмите «Очередь CAD» в выбранном проекте.",
            Title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
    }

    /// <summary>Кнопка «Очередь CAD» — только проект из списка задач, только по кнопке.</summary>
    public static void ProcessPendingJobs()
    {
        try
        {
            // Returns quietly when the picker yields no selection; the project id is still checked
            // afterwards and an empty one gets a warning.
            if (!ProjectPickerDialog.EnsureSelected(null, false))
                return;
            var projectFilter = DesktopSession.CurrentProjectId;
            if (string.IsNullOrWhiteSpace(projectFilter))
            {
                System.Windows.Forms.MessageBox.Show("Проект не выбран.", Title,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            string[] files;
            try
            {
                // A missing pending folder yields an empty list and the "no jobs" message;
                // enumeration errors are shown and end the click.
                files = Directory.Exists(ApplyJobIO.PendingDir)
                    ? Directory.GetFiles(ApplyJobIO.PendingDir, "*.apply.json")
                    : Array.Empty<string>();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Не удалось прочитать очередь:\n" + ex.Message, Title,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            var forProject = new List<string>();
            // Name order decides which job runs first; jobs with no ProjectId match any project,
            // and files that read as null or throw are skipped without notice.
            foreach (var f in files.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var job = ApplyJobIO.Read(f);
                    if (job == null) continue;
                    if (string.IsNullOrWhiteSpace(job.ProjectId) ||
                        string.Equals(job.ProjectId, projectFilter, StringComparison.OrdinalIgnoreCase))
                        forProject.Add(f);
                }
                catch
                {
                }
            }

            if (forProject.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Нет заданий для проекта «" + projectFilter + "».\n\n" +
                    "Очередь заполняется из CAD Desktop (Запуск / Отладка),\nпапка:\n" + ApplyJobIO.PendingDir,
                    Title,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            // Обрабатываем ОДНО задание за клик.
            var pick = forProject[0];
            string summary;
            try
            {
                // The wait cursor is restored in finally even if RunJobFile throws, and the
                // exception then reaches the outer catch.
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                // silent suppresses RunJobFile's own boxes so this method shows one combined
                // message; the job file is moved to done.
                summary = RunJobFile(pick, moveToDone: true, silent: true);
            }
            finally
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }

            // Counted from the list built before the run, e.g. three matching files leave two and
            // the message asks for another click; with one file the tail is empty.
            var remaining = forProject.Count - 1;
            // A null status from RunJobFile is shown as "готово".
            var msg = Path.GetFileName(pick) + ": " + (summary ?? "готово") +
                      (remaining > 0
                          ? Environment.NewLine + Environment.NewLine +
                            "Осталось в очереди проекта: " + remaining +
                            " — нажмите «Очередь CAD» ещё раз."
                          : "");
            ApplyJobIO.WriteLastResult(msg);
            System.Windows.Forms.MessageBox.Show(
                msg,
                Title + " — очередь CAD", System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // A failure to write the last result is swallowed so the error box is still shown.
            try
            {
                ApplyJobIO.WriteLastResult("Ошибка очереди: " + ex.Message);
            }
            catch
            {
            }

            System.Windows.Forms.MessageBox.Show("Очередь CAD прервана:\n" + ex.Message, Title,
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Обрабатывает одно задание очереди Desktop без диалогов; Desktop может несколько раз
    /// вызывать эту функцию, пока не отдаст 0 (нет заданий).
    /// </summary>
    public static int ProcessPendingJobsSilent()
    {
        try
        {
            // Unlike the button, no picker is opened; without a current project the call reports 0
            // at once.
            var projectFilter = DesktopSession.CurrentProjectId;
            if (string.IsNullOrWhiteSpace(projectFilter))
                return 0;
            var files = Directory.Exists(ApplyJobIO.PendingDir)
                ? Directory.GetFiles(ApplyJobIO.PendingDir, "*.apply.json")
                : Array.Empty<string>();
            // Same project rule as the button: empty ProjectId or a case-insensitive match is
            // processed, any other project is skipped.
            foreach (var f in files.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var job = ApplyJobIO.Read(f);
                    if (job == null) continue;
                    if (!string.IsNullOrWhiteSpace(job.ProjectId) &&
                        !string.Equals(job.ProjectId, projectFilter, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // The status string is ignored and 1 is returned even for a failed job, since
                    // RunJobFile records the failure itself; a read that throws moves on to the
                    // next file.
                    RunJobFile(f, moveToDone: true, silent: true);
                    return 1; // одно задание за вызов
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        // Reached when no file matched or enumeration failed, telling the caller the queue is
        // empty.
        return 0;
    }

    /// <summary>
    /// Returns a short status string; every failure after the job is read is recorded with
    /// ApplyJobIO.Finish, while a job that reads as null only writes the last result and leaves its
    /// file where it is.
    /// </summary>
    private static string RunJobFile(string path, bool moveToDone, bool silent)
    {
        try
        {
            var job = ApplyJobIO.Read(path);
            if (job == null)
            {
                var message = "Повреждённый файл задания: " + path;
                ApplyJobIO.WriteLastResult(message);
                if (!silent)
                    System.Windows.Forms.MessageBox.Show(message, Title,
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return "плохой файл";
            }

            if (string.IsNullOrWhiteSpace(job.CapturePath) || !File.Exists(job.CapturePath))
            {
                var message = "Нет Capture: " + job.CapturePath;
                ApplyJobIO.Finish(path, moveToDone, message);
                if (!silent)
                    System.Windows.Forms.MessageBox.Show(message, Title,
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return "нет capture";
            }

            var capture = CaptureSerializer.ReadFile(job.CapturePath);
            if (capture == null)
            {
                var message = "Не удалось разобрать Capture";
                ApplyJobIO.Finish(path, moveToDone, message);
                if (!silent)
                    System.Windows.Forms.MessageBox.Show(message, Title,
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return "плохой capture";
            }

            // Bindings are optional; when the path is empty or missing, null is passed to
            // preflight and to the run.
            BindingMap? bindings = null;
            if (!string.IsNullOrWhiteSpace(job.BindingsPath) && File.Exists(job.BindingsPath))
                bindings = CaptureSerializer.FromJsonBindings(File.ReadAllText(job.BindingsPath));

            // The job's scope string and node ids choose which capture nodes the plan covers.
            var scope = PlanScopeUtil.FromStrings(job.Scope, job.NodeIds);
            var plan = CapturePlanner.Build(capture, scope);
            if (!plan.Ok)
            {
                var message = "План: " + plan.Error;
                ApplyJobIO.Finish(path, moveToDone, message);
                if (!silent)
                    System.Windows.Forms.MessageBox.Show(message, Title,
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return message;
            }

            using var cadApply = new TFlexCadApply();
            // Tasks are loaded before preflight; an unreadable tasks file throws
            // InvalidDataException, which the catch below turns into a finished job with an
            // "Ошибка:" message.
            var taskMap = LoadTasks(job);
            if (!ApplyCadPreflight.Allow(capture, bindings, out var preflightErr))
            {
                ApplyJobIO.Finish(path, moveToDone, preflightErr);
                if (!silent)
                    System.Windows.Forms.MessageBox.Show(preflightErr, Title,
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return preflightErr;
            }

            // ErrorPolicy "continue" in any letter case selects Continue; any other value, null
            // included, stops on the first error.
            var run = ApplyRuntime.Run(new ApplyRunRequest
            {
                Capture = capture,
                Bindings = bindings,
                Plan = plan,
                CadApply = cadApply,
                TaskHost = new TFlexCadGenTaskHost(),
                Tasks = taskMap,
                ComputedValues = job.ComputedValues,
                Policy = string.Equals(job.ErrorPolicy, "continue", StringComparison.OrdinalIgnoreCase)
                    ? ErrorPolicy.Continue
                    : ErrorPolicy.StopOnFirstError
            });

            var summary = FormatResultRu(run);
            // A completed run is marked done with the full summary rather than finished through
            // the error path.
            if (moveToDone)
                ApplyJobIO.MarkDone(path, summary);
            else
                ApplyJobIO.WriteLastResult(summary);
            if (!silent)
                System.Windows.Forms.MessageBox.Show(
                    summary, Title, System.Windows.Forms.MessageBoxButtons.OK,
                    run.Ok ? System.Windows.Forms.MessageBoxIcon.Information : System.Windows.Forms.MessageBoxIcon.Warning);
            // The run's outcome status is returned, not the formatted summary, so the queue button
            // shows this short value.
            return run.OutcomeStatus;
        }
        catch (Exception ex)
        {
            var msg = "Ошибка: " + ex.Message;
            // The file is only moved when it still exists, so an exception caused by a vanished
            // job file does not attempt a move.
            ApplyJobIO.Finish(path, moveToDone && File.Exists(path), msg);
            if (!silent)
                System.Windows.Forms.MessageBox.Show(msg, Title,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            return msg;
        }
    }
    /// <summary>
    /// Builds a head line followed by one tab-separated line per node with status, name and detail;
    /// e.g. a failed run with no AbortReason starts with "Ошибка применения: сбой".
    /// </summary>
    private static string FormatResultRu(ApplyRunResult result)
    {
        string head;
        if (!result.Ok)
            head = "Ошибка применения: " + (result.AbortReason ?? "сбой");
        else
            head = "Применение выполнено · " + result.OutcomeStatus;

        var body = string.Join(Environment.NewLine,
            result.Nodes.Select(n => StatusRu(n.Status) + "\t" + n.Name + "\t" + n.Detail));
        return head + Environment.NewLine + body;
    }

    /// <summary>
    /// Maps each listed status to a Russian label; any other enum value falls back to its name.
    /// </summary>
    private static string StatusRu(NodeApplyStatus status)
    {
        return status switch
        {
            NodeApplyStatus.Failed => "Ошибка",
            NodeApplyStatus.Skipped => "Пропуск",
            NodeApplyStatus.Synced => "Применено",
            NodeApplyStatus.Copied => "Копия",
            NodeApplyStatus.Opened => "Открыто",
            NodeApplyStatus.Saved => "Сохранено",
            NodeApplyStatus.Simulated => "Симуляция",
            NodeApplyStatus.Pending => "Ожидание",
            _ => status.ToString()
        };
    }
    /// <summary>
    /// Inline tasks take precedence over TasksPath; the file is read as camelCase JSON, and null is
    /// returned when neither source is present.
    /// </summary>
    private static GenerationTaskMap? LoadTasks(ApplyJobDocument job)
    {
        if (job.Tasks != null && job.Tasks.Count > 0)
            return new GenerationTaskMap { ProjectId = job.ProjectId, Tasks = job.Tasks };
        if (!string.IsNullOrWhiteSpace(job.TasksPath) && File.Exists(job.TasksPath))
        {
            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<GenerationTaskMap>(
                    File.ReadAllText(job.TasksPath),
                    new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase });
            }
            catch (Exception ex)
            {
                // Wraps the parse or read error with the tasks path so the job's recorded message
                // names the bad file.
                throw new InvalidDataException("Задачи генерации " + job.TasksPath + ": " + ex.Message, ex);
            }
        }

        return null;
    }
}
