using Cpq.Core.Adapters;
using Cpq.Core.Workspace;
using Cpq.Core.Capture;
using Cpq.Core.GenerationTasks;

namespace Cpq.Core.Generate;

/// <summary>
/// One step of a node's generation lifecycle; Status starts as "ok" and is overwritten only when a
/// step reports otherwise.
/// </summary>
public sealed class LifecycleEvent
{
    public GenerationPhase Phase { get; set; }
    public string NodeId { get; set; } = "";
    public string NodeName { get; set; } = "";
    public string? TaskId { get; set; }
    public string? TaskType { get; set; }
    public string Message { get; set; } = "";
    public string Status { get; set; } = "ok";
}

public sealed class ApplyNodeResult
{
    public string NodeId { get; set; } = "";
    public string Name { get; set; } = "";
    public NodeApplyStatus Status { get; set; }
    public string? WorkingCopyPath { get; set; }
    public string? Detail { get; set; }
    public int BindingsApplied { get; set; }
    public List<LifecycleEvent> Lifecycle { get; set; } = new();
}

public sealed class ApplyRunResult
{
    public bool Ok { get; set; }
    public string? AbortReason { get; set; }
    public string SessionId { get; set; } = "";
    public string WorkingRoot { get; set; } = "";
    /// <summary>
    /// Starts true; a run has to clear it explicitly if the master file was written.
    /// </summary>
    public bool MasterUntouched { get; set; } = true;
    public List<ApplyNodeResult> Nodes { get; set; } = new();
    /// <summary>
    /// Defaults to simulation until a run marks that a real CAD adapter was used.
    /// </summary>
    public bool UsedSimulation { get; set; } = true;
    /// <summary>Adapter-driven lifecycle (ready for CAD swap).</summary>
    public List<LifecycleEvent> AllLifecycle { get; set; } = new();
    /// <summary>True when Plan was Part or Subtree (graph-wide writes suppressed).</summary>
    public bool IsPartial { get; set; }
    /// <summary>
    /// success | partial | failed — explicit job outcome for UI/logs.
    /// Partial jobs are never reported as "success".
    /// </summary>
    public string OutcomeStatus =>
        !Ok ? "failed" : IsPartial ? "partial" : "success";
}

public sealed class ApplyRunRequest
{
    /// <summary>
    /// These three are declared non-null but start unset, so the caller must assign them before the
    /// request is used.
    /// </summary>
    public CaptureGraph Capture { get; set; } = null!;
    public BindingMap Bindings { get; set; } = null!;
    public PlanResult Plan { get; set; } = null!;
    public ErrorPolicy Policy { get; set; }
    public string? WorkingRoot { get; set; }
    public IReadOnlyDictionary<string, string>? ComputedValues { get; set; }
    public IProgress<ApplyNodeResult>? Progress { get; set; }
    /// <summary>Optional per-lifecycle UI progress during apply nodes.</summary>
    public IProgress<LifecycleEvent>? LifecycleProgress { get; set; }
    public ICadApply? CadApply { get; set; }
    public ICadGenTaskHost? TaskHost { get; set; }
    public ICadGenTaskRunner? TaskRunner { get; set; }
    public GenerationTaskMap? Tasks { get; set; }
    /// <summary>
    /// Loop position is 1-based, so a single pass is index 1 of count 1.
    /// </summary>
    public int CurrentLoopIndex { get; set; } = 1;
    public int LoopCount { get; set; } = 1;
    /// <summary>When set (Subtree / Selection), only these node ids run post-copy tasks. Part/Full use null.</summary>
    public HashSet<string>? OnlyNodeIds { get; set; }
}
