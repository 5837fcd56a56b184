/*
 * Runs one generation task by switching on its Type string, with a null type treated as "NoOp",
 * and returns a TaskRunResult. The dimension and configuration handlers both need ctx.CadApply,
 * resolve each value through ResolveProp and then call the CAD apply object against
 * ctx.WorkingCopyPath. Unknown types get the explicit stub failure from KompasGenTaskResults. Any
 * exception is turned into a failed result, so callers always get a result back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KompasAPI7;
using Cpq.Core.Adapters;
using Cpq.Core.GenerationTasks;

namespace Cpq.Kompas.Addin
{
    /// <summary>
    /// Bridge: adapter generation_tasks → существующий workflow в KompasCadApply.
    /// </summary>
    public sealed class KompasCadGenTaskHost : ICadGenTaskHost
    {
        public TaskRunResult Execute(CadGenTask task, TaskRunContext ctx)
        {
            var type = task.Type ?? "NoOp";
            try
            {
                // Matching is exact and case-sensitive, so "noop" or "driveMultipleDimensions"
                // fall to default and are reported as not implemented.
                switch (type)
                {
                    case "NoOp":
                        return Ok("NoOp");

                    case "DriveMultipleDimensions":
                        return DriveMultiple(task, ctx);

                    case "CreateConfiguration":
                    case "SwitchConfiguration":
                        return SetConfiguration(task, ctx);

                    default:
                        return KompasGenTaskResults.NotImplemented(type);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the handlers or from the CAD apply calls end up here, with the
                // task type as prefix, e.g. "DriveMultipleDimensions: <message>".
                return new TaskRunResult { Ok = false, Status = "failed", Detail = type + ": " + ex.Message };
            }
        }

        /// <summary>
        /// Builds one case-insensitive name→value map from two sources, a packed "dims" string and
        /// separate "Dim.&lt;name&gt;" properties, and drives all of them in a single call.
        /// </summary>
        static TaskRunResult DriveMultiple(CadGenTask task, TaskRunContext ctx)
        {
            if (ctx.CadApply == null)
                return Fail("DriveMultipleDimensions requires open CAD apply");

            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // "dimensions" is read only when the "dims" key is missing entirely, so "dims" wins
            // when both are present.
            if (task.Properties.TryGetValue("dims", out var dims)
                || task.Properties.TryGetValue("dimensions", out dims))
            {
                // Example: "Length=100|Width = 40;bad" gives Length→100 and Width→40, and "bad" is
                // dropped for lacking '='; the split limit of 2 keeps later '=' in the value, so
                // "E=a=b" gives E→"a=b".
                foreach (var part in (dims ?? "").Split(new[] { '|', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = part.Split(new[] { '=' }, 2);
                    if (kv.Length == 2) map[kv[0].Trim()] = kv[1].Trim();
                }
            }
            // Runs after the packed string, so "Dim.Length" overrides a packed Length;
            // Substring(4) removes the four-character prefix.
            foreach (var kv in task.Properties.Where(p =>
                p.Key.StartsWith("Dim.", StringComparison.OrdinalIgnoreCase)
                || p.Key.StartsWith("dim.", StringComparison.OrdinalIgnoreCase)))
                map[kv.Key.Substring(4)] = kv.Value;

            if (map.Count == 0)
                return Fail("DriveMultipleDimensions: no dimensions in properties");

            // Every value is resolved before driving, e.g. "{currentLoopIndex}" becomes the
            // current loop index as text.
            var resolved = map.ToDictionary(kv => kv.Key, kv => ResolveProp(kv.Value, ctx),
                StringComparer.OrdinalIgnoreCase);
            if (!ctx.CadApply.TryDriveDimensions(ctx.WorkingCopyPath, resolved, out var err))
                return Fail("DriveMultipleDimensions: " + err);
            return Ok("drove " + resolved.Count + " dimensions");
        }

        /// <summary>
        /// Создание/переключение конфигурации по имени из свойств задачи.
        /// </summary>
        static TaskRunResult SetConfiguration(CadGenTask task, TaskRunContext ctx)
        {
            if (ctx.CadApply == null) return Fail("configuration task requires CAD apply");
            // Create and switch tasks take the same path. "name" is preferred, and "configuration"
            // is used only when name is missing or blank.
            task.Properties.TryGetValue("name", out var name);
            if (string.IsNullOrWhiteSpace(name))
                task.Properties.TryGetValue("configuration", out name);
            // Resolution comes after the fallback, so a placeholder that resolves to an empty
            // value is also rejected by the next check.
            name = ResolveProp(name ?? "", ctx);
            if (string.IsNullOrWhiteSpace(name)) return Fail("configuration name empty");
            if (!ctx.CadApply.TrySetConfiguration(ctx.WorkingCopyPath, name, out var err))
                return Fail("SwitchConfiguration: " + err);
            return Ok("configuration=" + name);
        }

        /// <summary>
        /// Only whole-value placeholders are substituted: "{currentLoopIndex}" gives ctx.LoopIndex
        /// in invariant digits, and "{W}" gives ComputedValues["W"] when that key exists. An
        /// unknown key or a partial string like "x{W}" comes back unchanged, braces included, and
        /// null or empty gives "".
        /// </summary>
        static string ResolveProp(string raw, TaskRunContext ctx)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            if (raw.StartsWith("{", StringComparison.Ordinal)
                && raw.EndsWith("}", StringComparison.Ordinal))
            {
                var key = raw.Substring(1, raw.Length - 2);
                if (string.Equals(key, "currentLoopIndex", StringComparison.OrdinalIgnoreCase))
                    return ctx.LoopIndex.ToString(CultureInfo.InvariantCulture);
                if (ctx.ComputedValues.TryGetValue(key, out var v)) return v;
            }
            return raw;
        }

        /// <summary>
        /// Ok and Warn both set Ok=true and differ only in Status.
        /// </summary>
        static TaskRunResult Ok(string detail) => new TaskRunResult { Ok = true, Status = "ok", Detail = detail };
        static TaskRunResult Warn(string detail) => new TaskRunResult { Ok = true, Status = "warning", Detail = detail };
        static TaskRunResult Fail(string detail) => new TaskRunResult { Ok = false, Status = "failed", Detail = detail };
    }
}
