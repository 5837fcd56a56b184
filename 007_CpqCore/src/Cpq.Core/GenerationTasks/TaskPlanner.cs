/*
 * Expands a generation task map into an ordered list of planned runs for one capture node.
 * PlanAllPhases calls PlanForNode once per TaskPhase value. PlanForNode filters tasks by phase,
 * catalog permission and node match, puts type-specific entries first, and repeats drive-phase
 * tasks once per loop. A failed condition becomes a skip reason, so skipped runs stay in the list
 * instead of being dropped.
 */
using Cpq.Core.Capture;

namespace Cpq.Core.GenerationTasks;

/// <summary>
/// One scheduled run of a task; LoopIndex counts from 1, and a non-null SkipReason means the task's
/// conditions failed.
/// </summary>
public sealed class PlannedTask
{
    public CadGenTask Task { get; set; } = null!;
    public TaskPhase Phase { get; set; }
    public int LoopIndex { get; set; } = 1;
    public int LoopCount { get; set; } = 1;
    public string? SkipReason { get; set; }
}

public static class TaskPlanner
{
    /// <summary>
    /// Plan tasks for a single node at a given phase; type-specific entries come first, otherwise map order is kept.
    /// Part-scoped entries match by ComponentId; type-specific entries match by Kind (Part/Assembly/Drawing).
    /// </summary>
    public static List<PlannedTask> PlanForNode(
        GenerationTaskMap? map,
        CaptureNode node,
        TaskPhase phase,
        IReadOnlyDictionary<string, string>? computed = null)
    {
        var result = new List<PlannedTask>();
        if (map == null || map.Tasks.Count == 0) return result;

        // OrderBy is stable, so type-specific tasks (key 0) move to the front while each group
        // keeps its map order.
        var matched = map.Tasks
            .Where(t => MatchesNode(t, node, phase))
            .OrderBy(t => !string.Equals(t.ContextKind, "typeSpecific", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ToList();

        foreach (var t in matched)
        {
            // A LoopCount of zero or less becomes 1. Only PreDrive and PostDrive repeat: LoopCount
            // 3 gives three runs in PostDrive but one run in any other phase, and each run still
            // carries LoopCount 3.
            var loops = Math.Max(1, t.LoopCount);
            var runs = phase == TaskPhase.PreDrive || phase == TaskPhase.PostDrive ? loops : 1;
            for (var li = 1; li <= runs; li++)
            {
                var p = new PlannedTask
                {
                    Task = t,
                    LoopIndex = li,
                    LoopCount = loops,
                    Phase = phase,
                };
                // The conditions are evaluated again for each run against the same computed
                // values, so every loop run of a task gets the same skip outcome.
                var reason = EvaluateConditions(t, computed);
                if (reason != null)
                    p.SkipReason = reason;
                result.Add(p);
            }
        }

        return result;
    }

    public static List<PlannedTask> PlanAllPhases(
        GenerationTaskMap? map,
        CaptureNode node,
        IReadOnlyDictionary<string, string>? computed = null)
    {
        var all = new List<PlannedTask>();
        // Enum.GetValues returns the phases in ascending value order, so the combined list is
        // grouped phase by phase.
        foreach (TaskPhase ph in Enum.GetValues(typeof(TaskPhase)))
            all.AddRange(PlanForNode(map, node, ph, computed));
        return all;
    }

    private static bool MatchesNode(CadGenTask t, CaptureNode node, TaskPhase phase)
    {
        if (TaskPhaseUtil.Parse(t.Phase) != phase) return false;
        if (!TaskCatalog.IsPhaseAllowed(t.Type, phase)) return false;
        // Type-specific tasks match on node Kind, and a missing, blank or "any" target matches
        // every node. Other tasks need a case-sensitive ComponentId equal to the node Id.
        if (string.Equals(t.ContextKind, "typeSpecific", StringComparison.OrdinalIgnoreCase))
        {
            var tt = (t.TargetType ?? "any").Trim().ToLowerInvariant();
            if (tt == "any" || tt.Length == 0) return true;
            return string.Equals(tt, node.Kind, StringComparison.OrdinalIgnoreCase);
        }
        return string.Equals(t.ComponentId, node.Id, StringComparison.Ordinal);
    }

    /// <summary>Returns null when conditions pass; otherwise a skip reason (not fatal).</summary>
    public static string? EvaluateConditions(
        CadGenTask task,
        IReadOnlyDictionary<string, string>? computed)
    {
        // Conditions must all pass, and the first failure returns its reason. A null computed map
        // acts as empty, so lookups yield null.
        if (task.Conditions == null || task.Conditions.Count == 0) return null;
        var ctx = computed ?? new Dictionary<string, string>();
        foreach (var c in task.Conditions)
        {
            var kind = (c.Kind ?? "expr").Trim().ToLowerInvariant();
            if (kind == "valuenotempty")
            {
                var k = c.SourceKey ?? "";
                ctx.TryGetValue(k, out var v);
                if (string.IsNullOrWhiteSpace(v))
                    return $"condition valueNotEmpty failed: {k}";
                continue;
            }

            if (kind == "valueequals")
            {
                var k = c.SourceKey ?? "";
                ctx.TryGetValue(k, out var v);
                // A missing key compares as empty text, so an empty Expected passes when the key
                // is absent.
                if (!string.Equals(v ?? "", c.Expected ?? "", StringComparison.Ordinal))
                    return $"condition valueEquals failed: {k}";
                continue;
            }

            // Minimal expr: Key==Value only
            var expr = c.Expression ?? "";
            if (expr.Contains("=="))
            {
                // Splits at the first "==" and trims surrounding quotes. For example, Finish ==
                // "Red" compares key Finish with Red using ordinal comparison.
                var parts = expr.Split(new[] { "==" }, 2, StringSplitOptions.None);
                var k = parts[0].Trim();
                var expected = parts[1].Trim().Trim('"').Trim('\'');
                ctx.TryGetValue(k, out var actual);
                if (!string.Equals(actual ?? "", expected, StringComparison.Ordinal))
                    return $"condition expr failed: {expr}";
                continue;
            }

            // An expression without "==" falls back to a non-empty check on SourceKey. Without a
            // SourceKey, the condition passes.
            if (!string.IsNullOrWhiteSpace(c.SourceKey))
            {
                ctx.TryGetValue(c.SourceKey!, out var v);
                if (string.IsNullOrWhiteSpace(v))
                    return $"condition expr source empty: {c.SourceKey}";
            }
        }
        return null;
    }
}
