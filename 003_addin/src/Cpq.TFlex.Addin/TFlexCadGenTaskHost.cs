/*
 * Runs generation tasks on T-FLEX by choosing a branch from the task type. Each branch resolves
 * brace placeholders in property values and calls the context's ICadApply. Dimension tasks gather
 * the "Dim."-prefixed properties into a name-to-value map for TryDriveDimensions. Configuration
 * tasks pass a resolved name to TrySetConfiguration. Any other type is reported as a stub failure.
 */
using System.Globalization;
using Cpq.Core.Adapters;
using Cpq.Core.GenerationTasks;

namespace Cpq.TFlex.Addin;

/// <summary>Задачи генерации на T-FLEX: размеры (переменные) и конфигурации через TFlexCadApply.</summary>
public sealed class TFlexCadGenTaskHost : ICadGenTaskHost
{
    public TaskRunResult Execute(CadGenTask task, TaskRunContext ctx)
    {
        // A null type becomes "NoOp", which reaches the default stub branch.
        var type = task.Type ?? "NoOp";
        // Without an open CadApply every task fails before any property is read.
        if (ctx.CadApply == null)
            return Result(false, type + " requires open CAD apply");
        string? err;
        switch (type)
        {
            case "DriveMultipleDimensions":
                // A property Dim.Length = {width} becomes key Length with the value of computed
                // "width"; the key lookup ignores case.
                var map = task.Properties
                    .Where(p => p.Key.StartsWith("Dim.", StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(p => p.Key.Substring(4), p => Resolve(p.Value, ctx), StringComparer.OrdinalIgnoreCase);
                if (map.Count == 0)
                    return Result(false, "DriveMultipleDimensions: no dimensions in properties");
                return ctx.CadApply.TryDriveDimensions(ctx.WorkingCopyPath, map, out err)
                    ? Result(true, "drove " + map.Count + " dimensions")
                    : Result(false, "DriveMultipleDimensions: " + err);
            case "CreateConfiguration":
            case "SwitchConfiguration":
                // A missing name property resolves from an empty string.
                task.Properties.TryGetValue("name", out var name);
                name = Resolve(name ?? "", ctx);
                return ctx.CadApply.TrySetConfiguration(ctx.WorkingCopyPath, name, out err)
                    ? Result(true, "configuration=" + name)
                    : Result(false, type + ": " + err);
            default:
                return Result(false, "stub: " + type + " not implemented on T-FLEX");
        }
    }

    /// <summary>
    /// Only a whole value wrapped in braces is replaced. With LoopIndex 3, {currentLoopIndex} gives
    /// "3". {w} gives the computed value w, or stays "{w}" if w is unknown.
    /// </summary>
    private static string Resolve(string raw, TaskRunContext ctx)
    {
        if (raw.StartsWith("{", StringComparison.Ordinal) && raw.EndsWith("}", StringComparison.Ordinal))
        {
            var key = raw.Substring(1, raw.Length - 2);
            if (string.Equals(key, "currentLoopIndex", StringComparison.OrdinalIgnoreCase))
                return ctx.LoopIndex.ToString(CultureInfo.InvariantCulture);
            if (ctx.ComputedValues.TryGetValue(key, out var v))
                return v;
        }
        return raw;
    }

    /// <summary>
    /// The status text mirrors Ok, so "ok" and "failed" are the only statuses this host returns.
    /// </summary>
    private static TaskRunResult Result(bool ok, string detail) =>
        new() { Ok = ok, Status = ok ? "ok" : "failed", Detail = detail };
}
