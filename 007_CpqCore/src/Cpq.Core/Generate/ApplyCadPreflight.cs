/*
 * Runs the generate preflight in its strictest mode, with broken bindings fatal and the master
 * required on disk, and reduces the result to a pass flag plus one message.
 */
using Cpq.Core.Capture;

namespace Cpq.Core.Generate;

/// <summary>Shared gate before CAD Apply / job write.</summary>
public static class ApplyCadPreflight
{
    public static bool Allow(CaptureGraph? capture, BindingMap? bindings, out string error)
    {
        var pr = GeneratePreflight.Run(new PreflightInput
        {
            Capture = capture,
            Bindings = bindings,
            FailOnBrokenBindings = true,
            RequireMasterOnDisk = true,
        });
        if (pr.CanRun)
        {
            error = "";
            return true;
        }
        // Only the first Error issue is reported; if there is none, a generic fallback message is
        // used.
        var err = pr.Issues.Find(i => i.Severity == PreflightSeverity.Error);
        error = err?.Message ?? "preflight blocked";
        return false;
    }
}
