/*
 * Decides whether a device may claim a job, based on its role, capabilities and tags and on the
 * job's kind and tags. Jobs tagged "demo" go only to devices that are not Autopilot. Every other
 * job needs an Autopilot device, an overlap between job and device tags, and a capability that
 * covers the job's kind.
 */
namespace Cpq.Autopilot;

/// <summary>
/// Claim rules (match API). Demo jobs are UI-only and never taken in real Autopilot.
/// </summary>
public static class AutopilotClaimRules
{
    public static bool TagsOverlap(IReadOnlyList<string> jobTags, IReadOnlyList<string> deviceTags)
    {
        // A job with no tags matches any device, but a tagged job never matches an untagged
        // device. Comparison ignores case, so "Line-A" matches "line-a".
        if (jobTags.Count == 0)
            return true;
        if (deviceTags.Count == 0)
            return false;
        var dev = new HashSet<string>(deviceTags, StringComparer.OrdinalIgnoreCase);
        return jobTags.Any(dev.Contains);
    }

    public static bool CanClaim(
        string role,
        IReadOnlyList<string> caps,
        IReadOnlyList<string> deviceTags,
        string jobKind,
        IReadOnlyList<string> jobTags)
    {
        // For example, tags ["demo"] with role "autopilot" are refused even when the kind is
        // covered.
        if (jobTags.Any(t => t.Equals("demo", StringComparison.OrdinalIgnoreCase)))
        {
            if (IsAutopilot(role, caps))
                return false;
            return KindCovered(jobKind, caps);
        }

        if (!IsAutopilot(role, caps))
            return false;
        if (!TagsOverlap(jobTags, deviceTags))
            return false;
        return KindCovered(jobKind, caps);
    }

    public static bool IsAutopilot(string role, IReadOnlyList<string> caps)
    {
        return role.Equals("autopilot", StringComparison.OrdinalIgnoreCase)
               || caps.Contains("autopilot", StringComparer.OrdinalIgnoreCase);
    }

    public static bool KindCovered(string kind, IReadOnlyList<string> caps)
    {
        // A null kind is treated as "cad". The "autopilot" capability covers cad, documents and
        // email, while "mixed" needs both cad and documents. Unknown kinds are never covered.
        var k = (kind ?? "cad").ToLowerInvariant();
        if (k == "cad")
            return caps.Contains("solidworks-apply", StringComparer.OrdinalIgnoreCase)
                   || caps.Contains("tflex-apply", StringComparer.OrdinalIgnoreCase)
                   || caps.Contains("autopilot", StringComparer.OrdinalIgnoreCase);
        if (k == "documents")
            return caps.Contains("documents", StringComparer.OrdinalIgnoreCase)
                   || caps.Contains("autopilot", StringComparer.OrdinalIgnoreCase);
        if (k == "email")
            return caps.Contains("email", StringComparer.OrdinalIgnoreCase)
                   || caps.Contains("autopilot", StringComparer.OrdinalIgnoreCase);
        if (k == "mixed")
            return KindCovered("cad", caps) && KindCovered("documents", caps);
        return false;
    }
}
