/*
 * Runs one generation task: a null or NoOp type succeeds at once, and any other type goes to the
 * context's task host when one is set. Without a host, the result depends on whether the catalog
 * marks the type implemented on either CAD system.
 */
using System;
using Cpq.Core.Adapters;

namespace Cpq.Core.GenerationTasks;

public sealed class DefaultCadGenTaskRunner : ICadGenTaskRunner
{
    public TaskRunResult Run(CadGenTask task, TaskRunContext ctx)
    {
        string type = task.Type ?? "NoOp";
        TaskCatalogEntry? entry = TaskCatalog.Find(type);
        if (string.Equals(type, "NoOp", StringComparison.OrdinalIgnoreCase))
            return new TaskRunResult
            {
                Ok = true,
                Status = "ok",
                Detail = "NoOp loop=" + ctx.LoopIndex + "/" + ctx.LoopCount,
            };

        if (ctx.TaskHost != null)
            return ctx.TaskHost.Execute(task, ctx);

        bool impl = entry?.ImplementedOnTFlex == true || entry?.ImplementedOnSolidWorks == true;
        return CadGenTaskHonesty.WithoutHost(type, impl, ctx.LoopIndex);
    }
}
