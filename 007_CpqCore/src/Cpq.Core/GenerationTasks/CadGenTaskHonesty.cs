namespace Cpq.Core.GenerationTasks;

public static class CadGenTaskHonesty
{
    /// <summary>Хост не передан — задача не считается «выполненной».</summary>
    public static TaskRunResult WithoutHost(string type, bool catalogImplemented, int loopIndex)
    {
        if (!catalogImplemented)
            return new()
            {
                Ok = false,
                Status = "failed",
                Detail = "stub: " + type + " not implemented (not a generation success)",
            };
        return new()
        {
            Ok = false,
            Status = "failed",
            Detail = "sim: " + type + " (no ICadGenTaskHost) loop=" + loopIndex,
        };
    }
}
