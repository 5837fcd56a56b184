namespace Cpq.Core.Generate;

// The parts spell these values differently; same-meaning names are aliases of one value.

public enum NodeApplyStatus { Pending, Cloned, Copied = Cloned, CopyCreated = Cloned, Opened, Applied, Synced = Applied, Simulated, DryRun = Simulated, Saved, Skipped, Failed, Error = Failed }

/// <summary>Strict (and its aliases) aborts the run on the first failed node or task; Continue goes on.</summary>
public enum ErrorPolicy
{
    Strict,
    FailFast = Strict,
    Stop = Strict,
    StopOnFirstError = Strict,
    StopAndReport = Strict,
    AbortOnError = Strict,
    Partial = Strict,
    ErrorWithWarningsFiltered = Strict,
    Continue,
    ContinueAndReport = Continue,
}

/// <summary>Full must stay 0: <c>new PlanRequest()</c> means the whole tree.</summary>
public enum PlanScopeType { Full, AllAssembly = Full, FullAssembly = Full, Tree = Full, Part, Subtree, Children = Subtree, RootThenChildren = Subtree, Selection, Selected = Selection }

public enum GenerationPhase { PreCopy, Copy, PostCopy, Prepare, PreDrive, MainDrive, PostDrive, FinishUp, PreClose, PostClose }

public enum DebugPhase { Start, Input = Start, Computed, Plan, PreDrive, MainDrive, PostDrive, ApplyNode, Aggregate, Done, Aborted }
