/*
 * Task phases around copy, drive and close, plus the task-runner contract.
 */
namespace Cpq.Core.GenerationTasks;

public enum TaskPhase { PreCopy, PostCopy, PreDrive, PostDrive, PreClose, PostClose }
public interface ICadGenTaskRunner { TaskRunResult Run(CadGenTask task, TaskRunContext ctx); }
