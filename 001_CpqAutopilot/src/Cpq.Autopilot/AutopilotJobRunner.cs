/*
 * Executes one claimed job according to its kind and returns "success" or "failure" with a detail
 * text for the server. If the profile sets a workspace root, that root is applied first. "email"
 * is refused, "documents" checks for template files in the workspace, "mixed" runs the CAD step
 * and then the documents step, and any other kind is treated as CAD. The CAD path loads the
 * project's capture, bindings and generation tasks, runs a strict preflight and then applies the
 * plan.
 */
using Cpq.Cad;
using Cpq.Core.Capture;
using Cpq.Core.Generate;
using Cpq.Core.GenerationTasks;
using Cpq.Core.Workspace;
using System.Linq;
using System.Text.Json;

namespace Cpq.Autopilot;

/// <summary>Runs one claimed Platform job on this workstation (CAD apply when host available).</summary>
public static class AutopilotJobRunner
{
    public static (string status, string detail) Run(JobClient.JobInfo job, AutopilotProfile profile)
    {
        var kind = ReadKind(job.Raw);
        if (kind.Equals("email", StringComparison.OrdinalIgnoreCase))
            return ("failure", "email выполняется на сервере, не на Autopilot");

        if (!string.IsNullOrWhiteSpace(profile.WorkspaceRoot))
        {
            // Must run before RunDocuments reads ProjectWorkspace.Root. Without a profile root,
            // whatever root was already configured is used.
            ProjectWorkspace.SetRoot(profile.WorkspaceRoot!);
            ProjectWorkspace.EnsureLayout(profile.WorkspaceRoot!);
        }

        // The job's project id takes precedence, the profile's is the fallback, and the result is
        // an empty string if neither is set.
        var projectId = !string.IsNullOrWhiteSpace(job.ProjectId) ? job.ProjectId! : profile.ProjectId ?? "";
        if (kind.Equals("documents", StringComparison.OrdinalIgnoreCase))
            return RunDocuments(projectId);

        if (kind.Equals("mixed", StringComparison.OrdinalIgnoreCase))
        {
            // Returns the first failing step with its detail. When both steps succeed, their
            // details are joined with " · ".
            var cad = RunCad(job, projectId);
            if (cad.status != "success")
                return cad;
            var docs = RunDocuments(projectId);
            if (docs.status != "success")
                return docs;
            return ("success", cad.detail + " · " + docs.detail);
        }

        return RunCad(job, projectId);
    }

    private static (string status, string detail) RunDocuments(string projectId)
    {
        var docs = ProjectWorkspace.IsConfigured
            ? Path.Combine(ProjectWorkspace.Root, "docs")
            : "";
        // Success needs at least one file anywhere under the workspace docs folder. For example,
        // three files give "documents: 3 file(s)".
        if (string.IsNullOrWhiteSpace(docs) || !Directory.Exists(docs))
            return ("failure", "шаблон документа не найден (нет папки docs в workspace)");
        var templates = Directory.GetFiles(docs, "*.*", SearchOption.AllDirectories);
        if (templates.Length == 0)
            return ("failure", "шаблон документа не найден");
        return ("success", "documents: " + templates.Length + " file(s)");
    }

    private static (string status, string detail) RunCad(JobClient.JobInfo job, string projectId)
    {
        var capture = Cpq.Cad.CaptureStore.Load(projectId);
        if (capture == null)
            return ("failure", "нет capture — синхронизируйте pack");
        var bindings = BindingsStore.Load(projectId);
        if (bindings == null)
            return ("failure", "нет bindings");

        // Broken bindings or a master file missing from disk block the run, and the first
        // blocker's message is reported.
        var pre = GeneratePreflight.Run(new PreflightInput
        {
            Capture = capture,
            Bindings = bindings,
            FailOnBrokenBindings = true,
            RequireMasterOnDisk = true,
        });
        if (!pre.CanRun)
        {
            var issue = pre.Issues.FirstOrDefault(i => i.Severity == PreflightSeverity.Blocker);
            return ("failure", issue?.Message ?? "preflight failed");
        }

        var plan = CapturePlanner.Build(capture, new PlanRequest());
        var gen = new ApplyRunRequest
        {
            Capture = capture,
            Bindings = bindings,
            Plan = plan,
            Policy = ErrorPolicy.AbortOnError,
            ComputedValues = job.ComputedValues,
        };
        // Without stored tasks, an empty map tied to this project and capture is used.
        gen.Tasks = GenerationTasksStore.Load(projectId) ?? new GenerationTaskMap
        {
            ProjectId = projectId,
            CaptureId = capture.CaptureId,
        };
        var run = ApplyRuntime.Run(gen);
        // A run in simulation had no CAD host, so it is reported as failure even if it otherwise
        // succeeded.
        if (run.UsedSimulation)
            return ("failure", "нет CAD host — симуляция не считается успехом");
        // RunOutcomeUi.TreatAsSuccess decides success. The failure detail falls back to the
        // outcome status when there is no abort reason.
        if (!RunOutcomeUi.TreatAsSuccess(run.Ok, run.OutcomeStatus))
            return ("failure", run.AbortReason ?? run.OutcomeStatus);
        return ("success", run.OutcomeStatus + " · " + run.WorkingRoot);
    }

    public static string ReadKind(string raw)
    {
        try
        {
            // An empty raw string, invalid JSON, a missing kind or a non-string kind all give
            // "cad".
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
            if (doc.RootElement.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String)
                return k.GetString() ?? "cad";
        }
        catch
        {
            /* ignore */
        }

        return "cad";
    }
}
