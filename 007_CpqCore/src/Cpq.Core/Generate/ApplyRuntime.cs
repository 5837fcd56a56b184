using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cpq.Core.Capture;
using Cpq.Core.ModelRules;

namespace Cpq.Core.Generate;

/// <summary>
/// Apply runtime lifecycle (CAD Desktop).
/// Master never opened for writes; every node is driven on a copy in the session working root.
/// </summary>
public static class ApplyRuntime
{
    /// <summary>
    /// Runs every planned step on its own working copy and collects one ApplyNodeResult per step
    /// reached. Under ErrorPolicy.Strict the first failed node or thrown exception stops the run
    /// and sets AbortReason. Other policies keep going.
    /// </summary>
    public static ApplyRunResult Run(ApplyRunRequest request)
    {
        var cad = request.CadApply;
        var runner = request.TaskRunner ?? new Cpq.Core.GenerationTasks.DefaultCadGenTaskRunner();
        // SessionId is "run_", a 14-digit UTC timestamp, "_", then the first 6 hex chars of a new
        // GUID. With no CAD adapter the whole run is simulated.
        var result = new ApplyRunResult
        {
            SessionId = "run_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6),
            UsedSimulation = cad == null,
            MasterUntouched = true,
        };

        // An invalid request returns with Ok still false and no working root created.
        if (request.Capture == null || request.Plan == null || !request.Plan.Ok)
        {
            result.AbortReason = "invalid capture/plan";
            return result;
        }

        var root = request.WorkingRoot;
        if (string.IsNullOrWhiteSpace(root))
            root = Path.Combine(Path.GetTempPath(), "PlatformaCPQ", "CadDesktop", "sessions", result.SessionId);
        Directory.CreateDirectory(root);
        result.WorkingRoot = root;

        // ToDictionary throws on duplicate node ids. This line is outside the per-step try, so the
        // exception escapes Run.
        var nodeById = request.Capture.Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);
        // A null binding map counts as no bindings. Grouping is per capture node id, with ordinal
        // comparison.
        var bindingsByNode = (request.Bindings?.Bindings ?? new List<ParamBinding>())
            .GroupBy(b => b.CaptureNodeId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        IReadOnlyDictionary<string, string> computed = request.ComputedValues ?? new Dictionary<string, string>();
        // Shared by every step in the run, and case-insensitive, so a base name resolved for one
        // node can be reused by a later one.
        var reuseNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var steps = request.Plan.Ordered.AsEnumerable();
        // A null or empty filter runs the whole plan. A filter keeps plan order and only drops
        // steps.
        if (request.OnlyNodeIds != null && request.OnlyNodeIds.Count > 0)
            steps = steps.Where(s => request.OnlyNodeIds.Contains(s.NodeId));

        foreach (var step in steps)
        {
            var nodeResult = new ApplyNodeResult { NodeId = step.NodeId, Name = step.Name, Status = NodeApplyStatus.Pending };
            // Fail already adds the result to result.Nodes, so this path must not add it again.
            if (!nodeById.TryGetValue(step.NodeId, out var node))
            {
                Fail(nodeResult, "node missing from capture", result, request);
                if (request.Policy == ErrorPolicy.Strict) { result.AbortReason = nodeResult.Detail; return result; }
                continue;
            }

            try
            {
                RunNodeLifecycle(request, result, cad, runner, root, step, node, bindingsByNode, computed, reuseNames, nodeResult);
                // Added only after the lifecycle returns. The exception path adds through Fail
                // instead, so each step appears once.
                result.Nodes.Add(nodeResult);
                request.Progress?.Report(nodeResult);
                if (nodeResult.Status == NodeApplyStatus.Failed && request.Policy == ErrorPolicy.Strict)
                {
                    result.AbortReason = nodeResult.Detail;
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Opened is the only status where the copy is held open in CAD and nothing has
                // closed it yet. Simulated runs also reach Opened, which is why cad is checked.
                if (cad != null && nodeResult.Status == NodeApplyStatus.Opened)
                    cad.Close(nodeResult.WorkingCopyPath!); // исключение прервало жизненный цикл — открытую копию закрыть
                Fail(nodeResult, ex.Message, result, request);
                if (request.Policy == ErrorPolicy.Strict)
                {
                    result.AbortReason = ex.Message;
                    return result;
                }
            }
        }

        // Partial means the plan covered fewer nodes than the capture has. An empty capture is
        // never partial, and OnlyNodeIds does not affect this flag.
        result.IsPartial = request.Capture.Nodes.Count > 0 && request.Plan.NodeCount < request.Capture.Nodes.Count;
        // No node results at all, from an empty plan or a filter that matched nothing, also gives
        // Ok = false.
        result.Ok = result.Nodes.Count > 0 && result.Nodes.All(n =>
            n.Status is NodeApplyStatus.Cloned or NodeApplyStatus.Opened or NodeApplyStatus.Applied or NodeApplyStatus.Simulated);
        if (!result.Ok && string.IsNullOrEmpty(result.AbortReason))
            result.AbortReason = "one or more nodes failed";
        return result;
    }

    /// <summary>
    /// Phases run in a fixed order: PreCopy, Copy, PostCopy, Prepare, PreDrive, MainDrive,
    /// PostDrive, FinishUp, PreClose, PostClose. Every early return leaves Status = Failed with
    /// Detail set. A copy open in CAD is closed before returning.
    /// </summary>
    private static void RunNodeLifecycle(
        ApplyRunRequest request,
        ApplyRunResult result,
        Adapters.ICadApply? cad,
        Cpq.Core.GenerationTasks.ICadGenTaskRunner runner,
        string root,
        PlanStep step,
        CaptureNode node,
        Dictionary<string, List<ParamBinding>> bindingsByNode,
        IReadOnlyDictionary<string, string> computed,
        Dictionary<string, string> reuseNames,
        ApplyNodeResult nodeResult)
    {
        // Each event goes to the node, to the run-wide list and to live progress, in that order.
        void Emit(GenerationPhase phase, string msg, string status = "ok", string? taskId = null, string? taskType = null)
        {
            var ev = new LifecycleEvent
            {
                NodeId = node.Id,
                NodeName = node.Name,
                Phase = phase,
                Message = msg,
                Status = status,
                TaskId = taskId,
                TaskType = taskType,
            };
            nodeResult.Lifecycle.Add(ev);
            result.AllLifecycle.Add(ev);
            request.LifecycleProgress?.Report(ev);
        }

        // --- Pre Copy ---
        Emit(GenerationPhase.PreCopy, "Pre Copy");
        // PreCopy hooks get an empty path because no copy exists yet.
        RunHookTasks(request, runner, cad, node, Cpq.Core.GenerationTasks.TaskPhase.PreCopy, "", computed, Emit);

        string workPath;
        if (cad != null)
        {
            var src = node.FilePath;
            // A node without its own readable file is cloned from the capture's master file.
            if (string.IsNullOrWhiteSpace(src) || !File.Exists(src))
                src = request.Capture.Master?.Path;
            if (string.IsNullOrWhiteSpace(src) || !File.Exists(src))
            {
                nodeResult.Status = NodeApplyStatus.Failed;
                nodeResult.Detail = "нет мастер-файла CAD для узла";
                Emit(GenerationPhase.Copy, nodeResult.Detail, "failed");
                return;
            }

            var baseName = FileNamePolicy.ResolveWithReuse(node.Id, request.Bindings ?? new BindingMap(), computed, node.Name, reuseNames, out var reused);
            var masterExt = Path.GetExtension(src);
            // When the source has no extension, the clone gets ".grb".
            var cloneExt = !string.IsNullOrEmpty(masterExt) ? masterExt : ".grb";
            // Order is zero-padded to three digits. For example, Order 7, base name "Bracket" and
            // ".grb" give "007_Bracket.grb". This keeps files sorted by plan order and keeps
            // reused base names distinct.
            workPath = Path.Combine(root, $"{step.Order:000}_{baseName}{cloneExt}");
            nodeResult.WorkingCopyPath = workPath;
            var nameLabel = reused ? $"Copy (reuse name {baseName})" : $"Copy → {workPath}";
            Emit(GenerationPhase.Copy, nameLabel);
            // A clone failure returns before anything is opened, so there is nothing to close.
            if (!cad.TryClone(src, workPath, out var cloneErr))
            {
                nodeResult.Status = NodeApplyStatus.Failed;
                nodeResult.Detail = "clone: " + cloneErr;
                Emit(GenerationPhase.Copy, nodeResult.Detail, "failed");
                return;
            }
            nodeResult.Status = NodeApplyStatus.Cloned;
        }
        else
        {
            var baseName = FileNamePolicy.ResolveWithReuse(node.Id, request.Bindings ?? new BindingMap(), computed, node.Name, reuseNames, out _);
            // Simulation writes a text marker instead of a CAD file. Later phases append lines to
            // it.
            workPath = Path.Combine(root, $"{step.Order:000}_{baseName}.clone.txt");
            WriteCloneMarker(workPath, node, result.SessionId);
            nodeResult.WorkingCopyPath = workPath;
            nodeResult.Status = NodeApplyStatus.Cloned;
            Emit(GenerationPhase.Copy, $"Simulated copy → {workPath}");
        }

        // --- Post Copy ---
        Emit(GenerationPhase.PostCopy, "Post Copy");
        RunHookTasks(request, runner, cad, node, Cpq.Core.GenerationTasks.TaskPhase.PostCopy, workPath, computed, Emit);

        // --- Prepare / Open (no master open for writes) ---
        Emit(GenerationPhase.Prepare, "Prepare / Open");
        if (cad != null)
        {
            if (!cad.TryOpen(workPath, out var openErr))
            {
                nodeResult.Status = NodeApplyStatus.Failed;
                nodeResult.Detail = "open: " + openErr;
                Emit(GenerationPhase.Prepare, nodeResult.Detail, "failed");
                return;
            }
            nodeResult.Status = NodeApplyStatus.Opened;
        }
        else
        {
            nodeResult.Status = NodeApplyStatus.Opened;
        }

        // --- Pre Drive ---
        Emit(GenerationPhase.PreDrive, "Pre Drive");
        RunHookTasks(request, runner, cad, node, Cpq.Core.GenerationTasks.TaskPhase.PreDrive, workPath, computed, Emit);

        // --- Main Drive (Model Rules on clone) ---
        Emit(GenerationPhase.MainDrive, "Main Drive (Model Rules)");
        var bindCount = ApplyMainDrive(cad, request.Capture, workPath, step, node, bindingsByNode, computed, request.CurrentLoopIndex, request.LoopCount, nodeResult, Emit);
        nodeResult.BindingsApplied = bindCount;
        // ApplyMainDrive has already closed the copy on failure.
        if (nodeResult.Status == NodeApplyStatus.Failed) return;

        // --- Post Drive ---
        Emit(GenerationPhase.PostDrive, "Post Drive");
        RunHookTasks(request, runner, cad, node, Cpq.Core.GenerationTasks.TaskPhase.PostDrive, workPath, computed, Emit);

        // --- Finish Up: regenerate → save ---
        Emit(GenerationPhase.FinishUp, "Finish Up / Save");
        // Regenerate runs before save so the saved file holds the driven state. Either failure
        // closes the copy before returning.
        if (cad != null)
        {
            if (!cad.TryRegenerate(workPath, out var regenErr))
            {
                nodeResult.Status = NodeApplyStatus.Failed;
                nodeResult.Detail = "regenerate: " + regenErr;
                Emit(GenerationPhase.FinishUp, nodeResult.Detail, "failed");
                cad.Close(workPath);
                return;
            }
            if (!cad.TrySave(workPath, out var saveErr))
            {
                nodeResult.Status = NodeApplyStatus.Failed;
                nodeResult.Detail = "save: " + saveErr;
                Emit(GenerationPhase.FinishUp, nodeResult.Detail, "failed");
                cad.Close(workPath);
                return;
            }
        }
        else
        {
            File.AppendAllText(workPath, "SAVE ok" + Environment.NewLine);
        }

        // --- Pre Close / Post Close ---
        Emit(GenerationPhase.PreClose, "Pre Close");
        RunHookTasks(request, runner, cad, node, Cpq.Core.GenerationTasks.TaskPhase.PreClose, workPath, computed, Emit);
        // Closed before PostClose hooks, so those hooks see a saved, closed file.
        if (cad != null)
            cad.Close(workPath);
        Emit(GenerationPhase.PostClose, "Post Close");
        RunHookTasks(request, runner, cad, node, Cpq.Core.GenerationTasks.TaskPhase.PostClose, workPath, computed, Emit);

        // Status stays Opened until every hook has run. An exception thrown by a close hook is
        // handled by Run's catch with the status still Opened.
        nodeResult.Status = cad != null ? NodeApplyStatus.Applied : NodeApplyStatus.Simulated;

        nodeResult.Detail = (cad != null ? "CAD" : "Simulated") + " lifecycle complete · bindings=" + bindCount
            + " · master untouched";
    }

    private static void RunHookTasks(
        ApplyRunRequest request,
        Cpq.Core.GenerationTasks.ICadGenTaskRunner runner,
        Adapters.ICadApply? cad,
        CaptureNode node,
        Cpq.Core.GenerationTasks.TaskPhase phase,
        string workPath,
        IReadOnlyDictionary<string, string> computed,
        Action<GenerationPhase, string, string, string?, string?> emit)
    {
        // Any task phase not listed is logged under PostDrive.
        var gphase = phase switch
        {
            Cpq.Core.GenerationTasks.TaskPhase.PreCopy => GenerationPhase.PreCopy,
            Cpq.Core.GenerationTasks.TaskPhase.PostCopy => GenerationPhase.PostCopy,
            Cpq.Core.GenerationTasks.TaskPhase.PreDrive => GenerationPhase.PreDrive,
            Cpq.Core.GenerationTasks.TaskPhase.PostDrive => GenerationPhase.PostDrive,
            Cpq.Core.GenerationTasks.TaskPhase.PreClose => GenerationPhase.PreClose,
            Cpq.Core.GenerationTasks.TaskPhase.PostClose => GenerationPhase.PostClose,
            _ => GenerationPhase.PostDrive,
        };

        foreach (var pt in Cpq.Core.GenerationTasks.TaskPlanner.PlanForNode(request.Tasks, node, phase, computed))
        {
            if (pt.SkipReason != null)
            {
                // Skipped tasks are logged but never reach the runner.
                emit(gphase, $"skip {pt.Task.Type}: {pt.SkipReason}", "skipped", pt.Task.Id, pt.Task.Type);
                continue;
            }

            var ctx = new Cpq.Core.GenerationTasks.TaskRunContext
            {
                WorkingCopyPath = workPath,
                NodeId = node.Id,
                NodeKind = node.Kind,
                LoopIndex = pt.LoopIndex,
                LoopCount = pt.LoopCount,
                Phase = phase,
                ComputedValues = computed,
                CadApply = cad,
                TaskHost = request.TaskHost,
            };
            var tr = runner.Run(pt.Task, ctx);
            emit(gphase, tr.Detail ?? pt.Task.Type, tr.Status, pt.Task.Id, pt.Task.Type);
            // Throwing hands control to Run's catch, which closes an open copy and aborts the run.
            if (ApplyTaskHonesty.ShouldAbort(tr, request.Policy))
                throw new InvalidOperationException(tr.Detail ?? tr.Status);
        }
    }

    /// <summary>
    /// Returns how many bindings counted as applied. Name-only kinds and tolerated warnings are
    /// counted; a binding skipped for its loop is not.
    /// </summary>
    private static int ApplyMainDrive(
        Adapters.ICadApply? cad,
        CaptureGraph capture,
        string workPath,
        PlanStep step,
        CaptureNode node,
        Dictionary<string, List<ParamBinding>> bindingsByNode,
        IReadOnlyDictionary<string, string> computed,
        int loopIndex,
        int loopCount,
        ApplyNodeResult nodeResult,
        Action<GenerationPhase, string, string, string?, string?> emit)
    {
        int count = 0;
        // A node with no bindings drives nothing and returns 0.
        if (!bindingsByNode.TryGetValue(step.NodeId, out var list))
            return 0;

        // ToDictionary throws on duplicate parameter ids, which ends the node through Run's catch.
        var paramById = node.Parameters.ToDictionary(p => p.Id, StringComparer.Ordinal);

        void EmitRuleApply(ParamKind kind, string cadRef, string value, ParamBinding binding)
        {
            emit(
                GenerationPhase.MainDrive,
                $"{kind} {cadRef}={value}",
                "ok",
                binding.Id,
                kind.ToString());
        }

        // Bindings whose health is not Ok are dropped silently and not counted.
        foreach (var binding in list.Where(x => x.Health == BindingHealth.Ok))
        {
            BindingResolve.NormalizeLegacy(binding);
            var kind = BindingResolve.EffectiveKind(binding);
            var value = BindingResolve.ResolveValue(binding, computed);
            var cadRef = BindingResolve.ResolveCadAddress(binding);

            // File name, relative path and tags are never sent to CAD, not even in simulation.
            // They are only reported and counted.
            if (kind is ParamKind.FileName or ParamKind.RelativePath or ParamKind.Tags)
            {
                EmitRuleApply(kind, cadRef, value, binding);
                count++;
                continue;
            }

            if (kind == ParamKind.Instance)
            {
                // The loop check runs before the simulation branch, so simulated runs skip the
                // same instances.
                var skip = InstanceLoopRules.SkipReasonForInstance(value, loopIndex, loopCount);
                if (skip != null)
                {
                    emit(GenerationPhase.MainDrive, skip, "skipped", binding.Id, "instance");
                    continue;
                }
            }

            if (cad == null)
            {
                File.AppendAllText(workPath, $"APPLY {kind} {cadRef} <= {BindingResolve.SourceKey(binding)} value={value}" + Environment.NewLine);
                count++;
                emit(GenerationPhase.MainDrive, $"sim {kind} {cadRef}", "ok", binding.Id, kind.ToString());
                continue;
            }

            string? err = null;
            bool ok;
            switch (kind)
            {
                case ParamKind.Dimension:
                case ParamKind.CustomProperty:
                {
                    paramById.TryGetValue(binding.CadParameterId, out var dimParam);
                    // The captured parameter name takes priority over the resolved CAD address.
                    var perNode = !string.IsNullOrWhiteSpace(dimParam?.Name) ? dimParam!.Name : cadRef;
                    // A value is sent as text for custom properties, or when the captured CAD type
                    // contains "text" in any case.
                    var isText = kind == ParamKind.CustomProperty || (dimParam?.CadType is { } ct
                        && ct.IndexOf("text", StringComparison.OrdinalIgnoreCase) >= 0);
                    // On the master file, a parameter owned by a fragment is addressed through that fragment.
                    string? fragId = null;
                    // Fragment addressing applies only when the node has no file of its own or its
                    // file is the master (case-insensitive path match).
                    if (string.IsNullOrWhiteSpace(node.FilePath)
                        || (!string.IsNullOrWhiteSpace(capture.Master?.Path)
                            && string.Equals(node.FilePath, capture.Master!.Path, StringComparison.OrdinalIgnoreCase)))
                    {
                        if (!string.IsNullOrWhiteSpace(dimParam?.FragmentName))
                            fragId = dimParam!.FragmentName;
                        else if (string.Equals(node.Kind, "fragment", StringComparison.OrdinalIgnoreCase))
                            fragId = node.Name;
                    }
                    ok = cad.TrySetParameter(workPath, perNode, value, isText, out err, fragId);
                    break;
                }
                case ParamKind.Configuration:
                    ok = cad.TrySetConfiguration(workPath, value, out err);
                    break;
                case ParamKind.Feature:
                case ParamKind.Suppress:
                    // Only "true", "S" (any case) and "1" suppress. Any other value unsuppresses.
                    var supp = value.Equals("true", StringComparison.OrdinalIgnoreCase)
                               || value.Equals("S", StringComparison.OrdinalIgnoreCase)
                               || value.Equals("1", StringComparison.Ordinal);
                    ok = cad.TrySetSuppress(workPath, cadRef, supp, out err);
                    // A feature that cannot be suppressed is retried as a plain parameter with the
                    // raw value.
                    if (!ok && kind == ParamKind.Feature)
                        ok = cad.TrySetParameter(workPath, cadRef, value, false, out err, null);
                    break;
                case ParamKind.Delete:
                case ParamKind.Instance:
                    // Delete and Instance are carried out as a suppress, never as a removal.
                    ok = cad.TrySetSuppress(workPath, cadRef,
                        InstanceLoopRules.IsDeleteAction(value)
                        || value.Equals("S", StringComparison.OrdinalIgnoreCase), out err);
                    if (!ok)
                        err ??= "instance/delete not fully supported";
                    break;
                default:
                    ok = cad.TrySetParameter(workPath, cadRef, value, false, out err, null);
                    break;
            }

            if (!ok)
            {
                // For these kinds a failure is only a warning and still counts. Dimensions,
                // properties and the default kind fail the node instead.
                if (kind is ParamKind.Feature or ParamKind.Suppress or ParamKind.Delete or ParamKind.Configuration or ParamKind.Instance)
                {
                    emit(GenerationPhase.MainDrive, $"warning {kind} {cadRef}: {err}", "warning", binding.Id, kind.ToString());
                    count++;
                    continue;
                }
                nodeResult.Status = NodeApplyStatus.Failed;
                nodeResult.Detail = $"set {cadRef}: {err}";
                emit(GenerationPhase.MainDrive, nodeResult.Detail, "failed", binding.Id, kind.ToString());
                cad.Close(workPath);
                // The count covers only the bindings applied before the failing one.
                return count;
            }

            count++;
            EmitRuleApply(kind, cadRef, value, binding);
        }
        return count;
    }

    /// <summary>
    /// Marks the node failed and records it in the run. Callers must not add the result again.
    /// </summary>
    private static void Fail(
        ApplyNodeResult nodeResult,
        string detail,
        ApplyRunResult result,
        ApplyRunRequest request)
    {
        nodeResult.Status = NodeApplyStatus.Failed;
        nodeResult.Detail = detail;
        result.Nodes.Add(nodeResult);
        request.Progress?.Report(nodeResult);
    }

    private static void WriteCloneMarker(string path, CaptureNode node, string sessionId)
    {
        var lines = new[]
        {
            "Platforma CPQ CAD Desktop — session clone marker (not a real CAD file)",
            "session=" + sessionId,
            "nodeId=" + node.Id,
            "name=" + node.Name,
            "kind=" + node.Kind,
            "masterPath=" + node.FilePath,
            "note=Master library path was NOT modified",
            "---",
        };
        // Overwrites any marker already at this path.
        File.WriteAllLines(path, lines);
    }
}

/// <summary>Strict policy aborts on failed or warning task outcomes.</summary>
public static class ApplyTaskHonesty
{
    /// <summary>
    /// Non-strict policies never abort. Strict aborts on !Ok or on a "warning" or "failed" status,
    /// compared case-insensitively.
    /// </summary>
    public static bool ShouldAbort(Cpq.Core.GenerationTasks.TaskRunResult tr, ErrorPolicy policy)
    {
        if (policy != ErrorPolicy.Strict)
            return false;
        return !tr.Ok
               || string.Equals(tr.Status, "warning", StringComparison.OrdinalIgnoreCase)
               || string.Equals(tr.Status, "failed", StringComparison.OrdinalIgnoreCase);
    }
}
