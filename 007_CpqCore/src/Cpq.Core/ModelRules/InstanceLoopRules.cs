namespace Cpq.Core.ModelRules;

/// <summary>Instance rules inside generation loops (1-based loop index): delete only on the last loop,
/// replace only on the first, so later loops still find the instances they drive.</summary>
public static class InstanceLoopRules
{
    public static bool AllowInstanceDelete(int loopIndex, int loopCount) => loopIndex >= Math.Max(1, loopCount);

    public static bool AllowInstanceReplace(int loopIndex, int loopCount) => loopIndex <= 1;

    /// <summary>Rule values that delete the instance: delete / remove / del / D / удалить.</summary>
    public static bool IsDeleteAction(string value)
    {
        var v = (value ?? "").Trim();
        return v.Equals("D", StringComparison.OrdinalIgnoreCase)
               || v.StartsWith("del", StringComparison.OrdinalIgnoreCase)
               || v.StartsWith("remove", StringComparison.OrdinalIgnoreCase)
               || v.StartsWith("удал", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Null when the instance rule runs in this loop, else why it is skipped.</summary>
    public static string? SkipReasonForInstance(string value, int loopIndex, int loopCount)
    {
        if (IsDeleteAction(value) && !AllowInstanceDelete(loopIndex, loopCount))
            return $"instance delete waits for the last loop ({loopIndex}/{loopCount})";
        if (IsReplaceAction(value) && !AllowInstanceReplace(loopIndex, loopCount))
            return $"instance replace runs on the first loop only ({loopIndex}/{loopCount})";
        return null;
    }

    private static bool IsReplaceAction(string value)
    {
        var v = (value ?? "").Trim();
        return v.StartsWith("R:", StringComparison.OrdinalIgnoreCase)
               || v.StartsWith("replace", StringComparison.OrdinalIgnoreCase)
               || v.StartsWith("замен", StringComparison.OrdinalIgnoreCase);
    }
}
