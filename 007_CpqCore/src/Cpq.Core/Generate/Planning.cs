/*
 * Plain data types for a planning call: a request names a scope and node ids, and a result holds a
 * success flag, an optional error, a cycle flag and the ordered steps.
 */
using System.Collections.Generic;

namespace Cpq.Core.Generate;

public sealed class PlanRequest
{
    public PlanScopeType Scope { get; set; }

    public List<string> NodeIds { get; set; } = new List<string>();
}

public sealed class PlanStep
{
    public int LevelFromLeaves { get; set; }

    public int Order { get; set; }

    public string NodeId { get; set; } = "";

    public string Name { get; set; } = "";

    public string Kind { get; set; } = "";
}

public sealed class PlanResult
{
    public bool Ok { get; set; }

    public string? Error { get; set; }

    public bool HasCycle { get; set; }

    /// <summary>
    /// Computed from Ordered on each read, so it always matches the list currently assigned.
    /// </summary>
    public int NodeCount => Ordered.Count;

    public List<PlanStep> Ordered { get; set; } = new List<PlanStep>();
}
