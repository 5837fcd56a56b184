/*
 * Runs a capture's generation step by step for debugging. Start remaps the bindings, runs
 * preflight and builds one preview row per binding. Each Step call then moves Phase one link along
 * Input, Computed, Plan, PreDrive, MainDrive, PostDrive, ApplyNode, Aggregate and Done; a failed
 * plan, a blocked preflight or a failed apply ends it in Aborted. The three drive phases change
 * only Phase and LastMessage. The real work happens in ApplyNode, where each call applies one plan
 * step through ApplyRuntime and records its results. Continue repeats Step until a node
 * breakpoint, a phase break or an end state, and RetryCurrent re-runs one node, all sharing Phase,
 * Plan and ApplyIndex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpq.Core.Adapters;
using Cpq.Core.Capture;
using Cpq.Core.GenerationTasks;
using Cpq.Core.ModelRules;

namespace Cpq.Core.Generate
{
    /// <summary>One preview row — any binding type; execution is bottom-up per node + task steps.</summary>
    public sealed class DebugComputedRow
    {
        public string CaptureNodeId { get; set; } = "";
        public string CadElement { get; set; } = "";
        public string CadParameter { get; set; } = "";
        public string ParamKind { get; set; } = "";
        public string CadAddress { get; set; } = "";
        public string TargetKind { get; set; } = "";
        public string TargetKey { get; set; } = "";
        public string Computed { get; set; } = "";
        public string Source { get; set; } = "";
        public string? Expression { get; set; }
        /// <summary>
        /// Every row is built with MainDrive.
        /// </summary>
        public string Phase { get; set; } = "MainDrive";
        /// <summary>
        /// Set to "ready" or to the binding's health name when the row is built, then to the node's
        /// apply status name once that node is applied.
        /// </summary>
        public string Status { get; set; } = "pending";
    }

    /// <summary>Interactive debug session: BOM compute → Pre/Main/Post + bottom-up node apply.</summary>
    public sealed class DebugSession
    {
        public string SessionId { get; private set; } = "";
        public DebugPhase Phase { get; private set; }
        public CaptureGraph Capture { get; private set; } = null!;
        public BindingMap Bindings { get; private set; } = null!;
        /// <summary>
        /// These are keyed by binding source key, and both the preview rows and each apply run read
        /// them.
        /// </summary>
        public IReadOnlyDictionary<string, string> Values { get; private set; } = new Dictionary<string, string>();
        public List<DebugComputedRow> ComputedRows { get; } = new();
        public List<PlannedTask> PlannedTasks { get; } = new();
        public GenerationTaskMap Tasks { get; private set; } = null!;
        public PlanResult? Plan { get; private set; }
        public PreflightResult? Preflight { get; private set; }
        /// <summary>
        /// This is the index in Plan.Ordered of the next node to apply. After a failed apply it
        /// stays on the failed node, which RetryCurrent relies on.
        /// </summary>
        public int ApplyIndex { get; private set; }
        public List<ApplyNodeResult> AppliedNodes { get; } = new();
        public List<LifecycleEvent> LifecycleLog { get; } = new();
        public HashSet<string> Breakpoints { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// All three drive phases start as break points, so Continue pauses after leaving each of
        /// them; removing a phase lets Continue run straight through it.
        /// </summary>
        public HashSet<DebugPhase> PhaseBreaks { get; } = new()
        {
            DebugPhase.PreDrive,
            DebugPhase.MainDrive,
            DebugPhase.PostDrive,
        };
        public string? LastMessage { get; private set; }

        public static DebugSession Start(
            CaptureGraph capture,
            BindingMap bindings,
            IReadOnlyList<Cpq.Core.Capture.ProjectEntityRef>? entities,
            IReadOnlyDictionary<string, string> computedValues,
            PlanRequest? planRequest = null,
            GenerationTaskMap? tasks = null)
        {
            // Remap receives the bindings before preflight and row building read them.
            BindingRemapper.Remap(bindings, capture, entities);

            // SessionId has one-second resolution, so two sessions started in the same second
            // share an id. Preflight here always treats unhealthy bindings as errors, and the Plan
            // step reuses its plan.
            var session = new DebugSession
            {
                SessionId = $"dbg_{DateTime.UtcNow:yyyyMMddHHmmss}",
                Capture = capture,
                Bindings = bindings,
                Tasks = tasks!,
                Values = computedValues,
                Phase = DebugPhase.Input,
                Preflight = GeneratePreflight.Run(new PreflightInput
                {
                    Capture = capture,
                    Bindings = bindings,
                    Entities = entities,
                    PlanRequest = planRequest,
                    FailOnBrokenBindings = true,
                }),
            };
            session.RebuildComputedRows();
            session.LastMessage = "Debug session started · phase=Input";
            return session;
        }

        /// <summary>Advance by one logical step.</summary>
        public bool Step(ICadApply? cadApply = null, ICadGenTaskHost? taskHost = null)
        {
            switch (Phase)
            {
                case DebugPhase.Input:
                    Phase = DebugPhase.Computed;
                    LastMessage = $"Input accepted → Computed table ready ({ComputedRows.Count} rows)";
                    return true;

                case DebugPhase.Computed:
                    Phase = DebugPhase.Plan;
                    // This reuses the preflight plan, which was built with the caller's
                    // PlanRequest. A plan with the default request is built only when no preflight
                    // plan exists.
                    Plan = Preflight?.Plan ?? CapturePlanner.Build(Capture);
                    LastMessage = Plan.Ok
                        ? $"Plan ready · {Plan.NodeCount} steps (bottom-up)"
                        : $"Plan failed: {Plan.Error}";
                    if (!Plan.Ok) Phase = DebugPhase.Aborted;
                    else RebuildPlannedTasks();
                    return Plan.Ok;

                case DebugPhase.Plan:
                    // Preflight blocks here rather than in Start, so the computed table and the
                    // plan can be inspected even when errors will stop the drive phases.
                    if (Preflight != null && !Preflight.CanRun)
                    {
                        Phase = DebugPhase.Aborted;
                        LastMessage = $"Preflight blocked · errors={Preflight.ErrorCount}";
                        return false;
                    }
                    Phase = DebugPhase.PreDrive;
                    LastMessage = $"Entering Pre Drive · planned tasks={PlannedTasks.Count(t => t.Phase == TaskPhase.PreDrive)}";
                    return true;

                case DebugPhase.PreDrive:
                    Phase = DebugPhase.MainDrive;
                    LastMessage = "Pre Drive OK → Main Drive (Model Rules) · computed visible";
                    return true;

                case DebugPhase.MainDrive:
                    Phase = DebugPhase.PostDrive;
                    LastMessage = $"Main Drive boundary → Post Drive · tasks={PlannedTasks.Count(t => t.Phase == TaskPhase.PostDrive)}";
                    return true;

                case DebugPhase.PostDrive:
                    Phase = DebugPhase.ApplyNode;
                    // Reset so that apply begins at the first step, which is a leaf.
                    ApplyIndex = 0;
                    LastMessage = "Post Drive OK → Apply nodes (full lifecycle per node)";
                    return true;

                case DebugPhase.ApplyNode:
                    return StepApplyOne(cadApply, taskHost);

                case DebugPhase.Aggregate:
                    Phase = DebugPhase.Done;
                    LastMessage = "Aggregate complete · Done";
                    return true;

                // Done and Aborted land here, and returning false ends a Continue loop.
                default:
                    return false;
            }
        }

        /// <summary>Run until phase break, apply breakpoint, or terminal state.</summary>
        public void Continue(ICadApply? cadApply = null, ICadGenTaskHost? taskHost = null)
        {
            while (Phase is not DebugPhase.Done and not DebugPhase.Aborted)
            {
                // The breakpoint test runs before stepping, so the paused node is not yet applied.
                // Calling Continue again stops at the same node; Step applies it.
                if (Phase == DebugPhase.ApplyNode && Plan != null && ApplyIndex < Plan.Ordered.Count)
                {
                    var nodeId = Plan.Ordered[ApplyIndex].NodeId;
                    if (Breakpoints.Contains(nodeId))
                    {
                        LastMessage = $"Breakpoint at {Plan.Ordered[ApplyIndex].Name}";
                        return;
                    }
                }

                var before = Phase;
                if (!Step(cadApply, taskHost)) return;

                // This tests the phase just left, so a break on PreDrive pauses with the session
                // already in MainDrive.
                if (PhaseBreaks.Contains(before) &&
                    before is DebugPhase.PreDrive or DebugPhase.MainDrive or DebugPhase.PostDrive)
                {
                    LastMessage = $"Paused at {before} (Step to continue)";
                    return;
                }
            }
        }

        public void Abort(string? reason = null)
        {
            Phase = DebugPhase.Aborted;
            LastMessage = reason ?? "Aborted by user";
        }

        /// <summary>Re-apply current node after fixing CAD (the last applied one, or the one whose apply failed).</summary>
        public void RetryCurrent(ICadApply? cadApply = null, ICadGenTaskHost? taskHost = null)
        {
            // A failed apply leaves ApplyIndex on the failed node together with a Failed result
            // for it, and that pair is what allows a retry after abort.
            var failed = Phase == DebugPhase.Aborted && Plan != null && ApplyIndex < Plan.Ordered.Count
                         && AppliedNodes.Any(n => n.NodeId == Plan.Ordered[ApplyIndex].NodeId && n.Status == NodeApplyStatus.Failed);
            // Otherwise a retry needs the ApplyNode phase and at least one applied node. After the
            // last node has moved the session to Aggregate, a retry is refused.
            if (!failed && (Phase != DebugPhase.ApplyNode || Plan == null || ApplyIndex <= 0))
            {
                LastMessage = "Retry only during Apply";
                return;
            }
            // Steps back to the last applied node: ApplyIndex 3 becomes 2, and a successful
            // re-apply moves it back to 3.
            if (!failed) ApplyIndex--;
            Phase = DebugPhase.ApplyNode;
            // Drops earlier results for this node so that AppliedNodes holds only the new outcome.
            // LifecycleLog keeps the old events and receives the new ones after them.
            AppliedNodes.RemoveAll(n => n.NodeId == Plan!.Ordered[ApplyIndex].NodeId);
            StepApplyOne(cadApply, taskHost);
        }

        private bool StepApplyOne(ICadApply? cadApply, ICadGenTaskHost? taskHost)
        {
            if (Plan == null || !Plan.Ok)
            {
                Phase = DebugPhase.Aborted;
                LastMessage = "No plan";
                return false;
            }
            // An index already past the end moves on to Aggregate without running anything.
            if (ApplyIndex >= Plan.Ordered.Count)
            {
                Phase = DebugPhase.Aggregate;
                LastMessage = "All nodes processed → Aggregate";
                return true;
            }

            var step = Plan.Ordered[ApplyIndex];
            // The whole plan is passed, but OnlyNodeIds limits the run to this step's node.
            var only = new HashSet<string>(StringComparer.Ordinal) { step.NodeId };
            var run = ApplyRuntime.Run(new ApplyRunRequest
            {
                Capture = Capture,
                Bindings = Bindings,
                Plan = Plan,
                CadApply = cadApply,
                TaskHost = taskHost,
                Tasks = Tasks,
                OnlyNodeIds = only,
                ComputedValues = Values,
                Policy = ErrorPolicy.FailFast,
            });
            LifecycleLog.AddRange(run.AllLifecycle);

            foreach (var n in run.Nodes)
            {
                AppliedNodes.Add(n);
                // Rows are per binding, so every row of the applied node takes on its status name.
                foreach (var row in ComputedRows.Where(r => r.CaptureNodeId == n.NodeId))
                    row.Status = n.Status.ToString();
            }

            // ApplyIndex is not advanced on failure, so RetryCurrent can target the same node.
            if (!run.Ok)
            {
                Phase = DebugPhase.Aborted;
                LastMessage = $"Apply failed on {step.Name}: {run.AbortReason}";
                return false;
            }

            LastMessage = $"Applied {step.Name} [{(run.UsedSimulation ? "sim" : "CAD")}] lifecycle={run.AllLifecycle.Count}";
            ApplyIndex++;
            // Moving to Aggregate right after the last node means no extra ApplyNode step is
            // needed.
            if (ApplyIndex >= Plan.Ordered.Count)
            {
                Phase = DebugPhase.Aggregate;
                LastMessage += " → Aggregate";
            }
            return true;
        }

        /// <summary>
        /// Tasks are appended node by node in plan order, and each node adds its tasks for all
        /// phases. The per-phase counts in the messages filter this list. A plan step whose node is
        /// not in the capture adds nothing.
        /// </summary>
        private void RebuildPlannedTasks()
        {
            PlannedTasks.Clear();
            if (Plan == null) return;
            var nodes = Capture.Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);
            foreach (var step in Plan.Ordered)
            {
                if (!nodes.TryGetValue(step.NodeId, out var node)) continue;
                PlannedTasks.AddRange(TaskPlanner.PlanAllPhases(Tasks, node, Values));
            }
        }

        /// <summary>
        /// Builds one row per binding, not one per node.
        /// </summary>
        private void RebuildComputedRows()
        {
            ComputedRows.Clear();
            var nodes = Capture.Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);

            foreach (var b in Bindings.Bindings)
            {
                // Normalization runs before SourceKey and the other reads, so the row reflects the
                // binding after it has been normalized.
                BindingResolve.NormalizeLegacy(b);
                // When the node is missing from the capture, node stays null and the row uses the
                // capture node id as its element name.
                nodes.TryGetValue(b.CaptureNodeId, out var node);
                var sourceKey = BindingResolve.SourceKey(b);
                Values.TryGetValue(sourceKey, out var sourceVal);

                // Computed uses the value stored directly under the source key when there is one;
                // otherwise it falls back to BindingResolve.ResolveValue.
                ComputedRows.Add(new DebugComputedRow
                {
                    CaptureNodeId = b.CaptureNodeId,
                    CadElement = node?.Name ?? b.CaptureNodeId,
                    CadParameter = b.CadParameterId,
                    ParamKind = b.ParamKind ?? "dimension",
                    CadAddress = BindingResolve.ResolveCadAddress(b),
                    TargetKind = b.TargetKind,
                    TargetKey = b.TargetKey,
                    Computed = sourceVal ?? BindingResolve.ResolveValue(b, Values),
                    Source = sourceKey,
                    Expression = b.Expression,
                    Phase = "MainDrive",
                    Status = b.Health == BindingHealth.Ok ? "ready" : b.Health.ToString(),
                });
            }
        }
    }
}
