/*
 * Derives file names for generated nodes from their fileName bindings, caches them per node and
 * driven-value signature, and checks that the root name is distinct. ResolveWithReuse and
 * TryValidateRootUnique both go through Resolve. Resolve takes the first healthy fileName rule,
 * expands asterisk patterns through FileNamePolicyDriveWorks, falls back to the default name and
 * replaces characters that are invalid in file names.
 */
using System.IO;
using Cpq.Core.Capture;

namespace Cpq.Core.ModelRules;

/// <summary>File names of generated parts: the node's fileName rule, else its default name; "intelligent naming"
/// reuses the name given before to the same node with the same driven values.</summary>
public static class FileNamePolicy
{
    public static string ResolveWithReuse(
        string nodeId,
        BindingMap bindings,
        IReadOnlyDictionary<string, string> computed,
        string defaultName,
        Dictionary<string, string> reuse,
        out bool reused)
    {
        // Sorting by Id keeps the cache key the same whatever order the bindings are stored in.
        var rules = bindings.Bindings.Where(b => b.CaptureNodeId == nodeId).OrderBy(b => b.Id, StringComparer.Ordinal).ToList();
        // The key covers every binding of the node, not only its fileName rule. For example, node
        // n1 with rules a and b gives "n1|a=800|b=Oak", and any change in a driven value yields a
        // new key.
        var key = nodeId + "|" + string.Join("|", rules.Select(b => b.Id + "=" + BindingResolve.ResolveValue(b, computed)));
        if (reuse.TryGetValue(key, out var known))
        {
            reused = true;
            return known;
        }
        reused = false;
        var name = Resolve(rules, computed, defaultName);
        // The reuse dictionary belongs to the caller and is filled here, so later calls with the
        // same key get this exact name back.
        reuse[key] = name;
        return name;
    }

    /// <summary>The root's file name must be non-empty and differ from every other node's.</summary>
    public static bool TryValidateRootUnique(CaptureGraph capture, BindingMap bindings, IReadOnlyDictionary<string, string> computed, out string? error)
    {
        error = null;
        // The root is the first node without a parent; any other parentless node is compared as an
        // ordinary node.
        var root = capture.Nodes.FirstOrDefault(n => string.IsNullOrEmpty(n.ParentId));
        if (root == null)
        {
            error = "нет корневого узла";
            return false;
        }
        string NameOf(CaptureNode n) => Resolve(bindings.Bindings.Where(b => b.CaptureNodeId == n.Id), computed, n.Name);
        var rootName = NameOf(root);
        if (string.IsNullOrWhiteSpace(rootName))
        {
            error = "пустое имя файла корневой сборки";
            return false;
        }
        // Names are compared case-insensitively and resolved again per node, without the reuse
        // cache.
        var clash = capture.Nodes.FirstOrDefault(n => n.Id != root.Id && string.Equals(NameOf(n), rootName, StringComparison.OrdinalIgnoreCase));
        if (clash != null)
        {
            error = $"имя файла корневой сборки «{rootName}» совпадает с узлом {clash.Name}";
            return false;
        }
        return true;
    }

    private static string Resolve(IEnumerable<ParamBinding> rules, IReadOnlyDictionary<string, string> computed, string defaultName)
    {
        // Only a binding with Ok health and FileName kind counts; with none, the name stays empty
        // and falls back to the default below.
        var rule = rules.FirstOrDefault(b => b.Health == BindingHealth.Ok && BindingResolve.EffectiveKind(b) == ParamKind.FileName);
        var name = rule == null ? "" : BindingResolve.ResolveValue(rule, computed).Trim();
        // Asterisk patterns are expanded against the default name before the blank check, so "*"
        // alone yields the default name.
        if (name.Contains('*'))
            name = FileNamePolicyDriveWorks.ApplyAsterisk(name, defaultName);
        if (string.IsNullOrWhiteSpace(name))
            name = defaultName;
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name.Trim();
    }
}

/// <summary>DriveWorks-style name patterns around the master name: "*Door" → "Door", "*Pre*" → "Pre Master",
/// "Suffix" → "Master Suffix", "A*B" → "A Master B".</summary>
public static class FileNamePolicyDriveWorks
{
    /// <summary>
    /// Branch order matters: a pattern that both starts and ends with "*" takes the EndsWith
    /// branch, so "*Pre*" trims to "Pre" and becomes "Pre Master".
    /// </summary>
    public static string ApplyAsterisk(string pattern, string masterName)
    {
        var p = (pattern ?? "").Trim();
        var master = (masterName ?? "").Trim();
        if (p.Length == 0 || p == "*")
            return master;
        if (!p.Contains('*'))
            return Join(master, p);
        if (p.StartsWith("*", StringComparison.Ordinal) && !p.EndsWith("*", StringComparison.Ordinal))
            return p.TrimStart('*').Trim();
        if (p.EndsWith("*", StringComparison.Ordinal))
            return Join(p.Trim('*').Trim(), master);
        // Inner asterisks: each trimmed piece is joined with the master name between them, so
        // "A*B*C" gives "A Master B Master C".
        return string.Join(" " + master + " ", p.Split('*').Select(s => s.Trim())).Trim();
    }

    private static string Join(string a, string b) => (a + " " + b).Trim();
}
