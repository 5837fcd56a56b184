namespace Cpq.Core.Generate;

public enum NodeApplyStatus { Pending, Cloned, Copied = Cloned, CopyCreated = Cloned, Opened, Applied, Synced = Applied, Simulated, DryRun = Simulated, Saved, Skipped, Failed, Error = Failed }
public enum ErrorPolicy { Strict, FailFast = Strict, Stop = Strict, StopOnFirstError = Strict, StopAndReport = Strict, AbortOnError = Strict, Continue, ContinueAndReport = Continue, Partial = Continue, ErrorWithWarningsFiltered }
public enum PlanScopeType { Full, AllAssembly = Full, FullAssembly = Full, Tree = Full, RootThenChildren = Full, Part, Subtree, Children = Subtree, Selection, Selected = Selection }
public enum GenerationPhase { PreCopy, Copy, PostCopy, Prepare, PreDrive, MainDrive, PostDrive, FinishUp, PreClose, PostClose }
public enum DebugPhase { Start, Input, Computed, Plan, PreDrive, MainDrive, PostDrive, ApplyNode, Aggregate, Done, Aborted }
public static class GeneratePreflight { public static PreflightResult Run(PreflightInput input) => new(); }
