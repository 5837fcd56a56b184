/*
 * Checks a capture and its bindings before a debug apply and gathers every problem as a coded
 * issue instead of stopping at the first. It builds the plan, checks the master model path, then
 * checks each binding against the capture and the project entities. CanRun is true when no issue
 * has Error severity, so warnings are reported but never block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpq.Core.Capture;

namespace Cpq.Core.Generate
{
    /// <summary>
    /// Blocker has the same value as Error, so ErrorCount includes issues marked Blocker and they
    /// block the run just the same.
    /// </summary>
    public enum PreflightSeverity
    {
        Warning = 0,
        Error = 1,
        Blocker = Error,
    }

    public sealed class PreflightIssue
    {
        public PreflightSeverity Severity { get; set; }
        public string Code { get; set; } = "";
        public string Message { get; set; } = "";
        public string? NodeId { get; set; }
        public string? BindingId { get; set; }
    }

    public sealed class PreflightResult
    {
        /// <summary>
        /// Set only at the end of Run. A result returned early for a missing capture keeps false.
        /// </summary>
        public bool CanRun { get; set; }
        public List<PreflightIssue> Issues { get; set; } = new();
        public PlanResult? Plan { get; set; }
        public int ErrorCount => Issues.Count(i => i.Severity == PreflightSeverity.Error);
        public int WarningCount => Issues.Count(i => i.Severity == PreflightSeverity.Warning);
    }

    /// <summary>Pre-run validation before debug Apply (plan + bindings vs capture).</summary>
    public sealed class PreflightInput
    {
        public CaptureGraph Capture { get; set; } = null!;
        public BindingMap Bindings { get; set; } = null!;
        public IReadOnlyList<Cpq.Core.Capture.ProjectEntityRef>? Entities { get; set; }
        public PlanRequest? PlanRequest { get; set; }
        /// <summary>
        /// Decides whether unhealthy bindings and missing project entities count as errors or as
        /// warnings.
        /// </summary>
        public bool FailOnBrokenBindings { get; set; } = true;
        public bool RequireMasterPath { get; set; } = true;
        /// <summary>
        /// Off by default, so a master path that does not exist on disk only produces a warning.
        /// </summary>
        public bool RequireMasterOnDisk { get; set; }
    }

    /// <summary>Pre-run gate: plan, master file, binding health, nodes/parameters and project entities.</summary>
    public static class GeneratePreflight
    {
        public static PreflightResult Run(PreflightInput input)
        {
            var result = new PreflightResult();
            void Add(bool error, string code, string message, string? nodeId = null, string? bindingId = null) =>
                result.Issues.Add(new PreflightIssue
                {
                    Severity = error ? PreflightSeverity.Error : PreflightSeverity.Warning,
                    Code = code,
                    Message = message,
                    NodeId = nodeId,
                    BindingId = bindingId,
                });

            var capture = input.Capture;
            // Built before the null check, because CapturePlanner.Build accepts a null graph and
            // returns a failed plan.
            result.Plan = CapturePlanner.Build(capture, input.PlanRequest);
            if (capture == null)
            {
                Add(true, "capture.missing", "Нет захвата CAD (capture)");
                return result;
            }
            // A failed plan adds an error, but checking continues so that binding issues are still
            // listed.
            if (!result.Plan.Ok)
                Add(true, "plan.failed", "План не построен: " + result.Plan.Error);

            var masterPath = capture.Master?.Path;
            if (string.IsNullOrWhiteSpace(masterPath))
            {
                if (input.RequireMasterPath)
                    Add(true, "master.path", "У захвата не указан путь к мастер-модели");
            }
            else if (!System.IO.File.Exists(masterPath))
            {
                Add(input.RequireMasterOnDisk, "master.missing", "Мастер-модель не найдена на диске: " + masterPath);
            }

            var nodes = capture.Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);
            // Each binding yields at most one issue: the checks run in order and the first failure
            // moves on to the next binding. A null binding map counts as no bindings.
            foreach (var b in input.Bindings?.Bindings ?? new List<ParamBinding>())
            {
                ModelRules.BindingResolve.NormalizeLegacy(b);
                var what = $"{b.Id} ({ModelRules.BindingResolve.SourceKey(b)} → {ModelRules.BindingResolve.ResolveCadAddress(b)})";
                if (b.Health != BindingHealth.Ok)
                {
                    // TrimEnd removes the trailing space left when HealthDetail is empty.
                    Add(input.FailOnBrokenBindings, "binding.health", $"Привязка {what}: {b.Health} {b.HealthDetail}".TrimEnd(), b.CaptureNodeId, b.Id);
                    continue;
                }
                // A missing node is always an error, whatever FailOnBrokenBindings says.
                if (!nodes.TryGetValue(b.CaptureNodeId, out var node))
                {
                    Add(true, "binding.node", $"Привязка {what}: узел {b.CaptureNodeId} отсутствует в захвате", b.CaptureNodeId, b.Id);
                    continue;
                }
                // Only kinds that need a CAD parameter are checked against the node's parameter
                // ids, which must match exactly.
                if (ModelRules.ParamKindUtil.RequiresCadParameter(ModelRules.BindingResolve.EffectiveKind(b))
                    && !node.Parameters.Any(p => p.Id == b.CadParameterId))
                {
                    Add(true, "binding.param", $"Привязка {what}: параметр CAD {b.CadParameterId} не найден у узла {node.Name}", node.Id, b.Id);
                    continue;
                }
                // Skipped when no entity list is given.
                if (input.Entities != null && !BindingRemapper.HasEntity(b, input.Entities))
                    Add(input.FailOnBrokenBindings, "binding.entity", $"Привязка {what}: сущность проекта не найдена", node.Id, b.Id);
            }

            result.CanRun = result.ErrorCount == 0;
            return result;
        }
    }
}
