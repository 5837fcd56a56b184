/*
 * Per-run state handed to a task: the phase, working copy path, node identity, loop position and
 * computed values, plus optional CAD apply and task host services. LoopIndex starts at 1.
 */
using System.Collections.Generic;
using Cpq.Core.Adapters;

namespace Cpq.Core.GenerationTasks;

public sealed class TaskRunContext
{
    public TaskPhase Phase { get; set; }
    public string WorkingCopyPath { get; set; } = "";
    public string NodeId { get; set; } = "";
    public string NodeKind { get; set; } = "";
    public int LoopIndex { get; set; } = 1;
    public int LoopCount { get; set; } = 1;
    public IReadOnlyDictionary<string, string> ComputedValues { get; set; } =
        new Dictionary<string, string>();
    public ICadApply? CadApply { get; set; }
    public ICadGenTaskHost? TaskHost { get; set; }
}
