/*
 * Outcome of running one task: success and skip flags, status text and detail.
 */
namespace Cpq.Core.GenerationTasks;

public sealed class TaskRunResult
{
    public bool Ok { get; set; }
    public bool Skipped { get; set; }
    public string Status { get; set; } = "ok";
    public string? Detail { get; set; }
}
