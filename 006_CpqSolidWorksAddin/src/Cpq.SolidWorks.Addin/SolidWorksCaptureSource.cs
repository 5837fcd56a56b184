/*
 * Reads an open SOLIDWORKS document into a CaptureGraph without changing it. The graph has one
 * root node for the document and, for assemblies, one node per unsuppressed component, found
 * depth-first with child nodes pointing to their parent's id. During the walk a shared counter
 * gives each node an id and each path an instance ordinal. After the walk, ordinals are removed
 * from nodes whose path occurs only once. The capture id comes from a SHA-1 of the file contents
 * when the file exists, and otherwise from the name and the current time. The walk stops adding
 * nodes at MaxNodes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Cpq.Core.Capture;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Cpq.SolidWorks.Addin;

/// <summary>
/// Structure-graph reader over a live SOLIDWORKS ModelDoc2 session, implementing
/// <see cref="Cpq.Core.Capture.ICaptureSource"/>.
/// <para>
/// Components are read through the common <see cref="Component2"/> API
/// (<c>AssemblyDoc.GetComponents</c> and <c>Component2.GetChildren</c>).
/// </para>
/// Read-only: mutates nothing.
/// </summary>
public sealed class SolidWorksCaptureSource : ICaptureSource
{
    /// <summary>
    /// The limit is checked before each component is added, and the root counts, so the node list
    /// never exceeds 2000. Once the limit is reached, whole remaining subtrees are skipped.
    /// </summary>
    private const int MaxNodes = 2000;

    private readonly ModelDoc2 _document;

    public SolidWorksCaptureSource(ModelDoc2 document)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
    }

    public CaptureGraph CaptureStructure(string projectId)
    {
        // An unsaved document has an empty path, so the name comes from the title, or "Document"
        // if there is none.
        var path = _document.GetPathName() ?? "";
        var fileName = Path.GetFileNameWithoutExtension(
            !string.IsNullOrEmpty(path) ? path : _document.GetTitle() ?? "Document");

        // Content hash over the document file, when it exists on disk.
        var contentHash = File.Exists(path) ? HashFile(path) : null;

        // This is ModelDoc2's own GetType, which returns the document type as an int, not the .NET
        // Type.
        var docType = _document.GetType();
        var nodes = new List<CaptureNode>();

        var rootId = "n_root";
        // Every type other than assembly, drawings included, is labelled "part".
        var rootKind = docType == (int)swDocumentTypes_e.swDocASSEMBLY ? "assembly" : "part";
        nodes.Add(new CaptureNode
        {
            Id = rootId,
            ParentId = null,
            Name = fileName,
            Kind = rootKind,
            FilePath = path,
            Captured = true,
            Parameters = new List<CadParameter>(),
        });

        if (docType == (int)swDocumentTypes_e.swDocASSEMBLY && _document is AssemblyDoc asm)
        {
            // Walk the top-level components and their sub-assemblies, counting instances per path.
            var instanceCounters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Passed by ref through the recursion, so node ids are unique and numbered in
            // pre-order visit order.
            var index = 0;
            AppendTopLevelComponents(asm, nodes, rootId, instanceCounters, ref index);

            // Instance indices are kept only for paths that occur more than once.
            var duplicatePaths = instanceCounters
                .Where(kv => kv.Value > 1)
                .Select(kv => kv.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var node in nodes.Where(n => n.ParentId != null))
            {
                // The key is built the same way as during the walk: the normalized path, or the
                // name when there is no path.
                var key = string.IsNullOrWhiteSpace(node.FilePath) ? node.Name : NormPath(node.FilePath);
                if (!duplicatePaths.Contains(key))
                    node.InstanceIndex = null;
            }
        }

        return new CaptureGraph
        {
            CaptureId = "cap_" + (contentHash ?? ShortHash(fileName + "|" + DateTime.UtcNow.Ticks)),
            ProjectId = string.IsNullOrWhiteSpace(projectId) ? fileName : projectId,
            CadSystem = "SOLIDWORKS",
            CapturedAtUtc = DateTimeOffset.UtcNow,
            SourceNote = "solidworks-capture",
            Master = new MasterRef
            {
                Name = fileName,
                Path = path,
                ContentHash = contentHash,
                Rev = DateTime.UtcNow.ToString("yyyyMMddHHmmss"),
            },
            Nodes = nodes,
        };
    }

    private static void AppendTopLevelComponents(
        AssemblyDoc asm,
        List<CaptureNode> nodes,
        string parentId,
        Dictionary<string, int> instanceCounters,
        ref int index)
    {
        object?[]? topLevel = null;
        try
        {
            // The argument true asks for top-level components only. Nested ones are reached
            // through GetChildren. An exception is treated as having no components.
            topLevel = asm.GetComponents(true) as object[];
        }
        catch { /* no components available */ }

        if (topLevel == null) return;

        foreach (var raw in topLevel)
        {
            if (raw is not Component2 comp) continue;
            AppendComponentRecursive(comp, nodes, parentId, instanceCounters, ref index);
        }
    }

    private static void AppendComponentRecursive(
        Component2 comp,
        List<Cpq.Core.Capture.CaptureNode> nodes,
        string parentId,
        Dictionary<string, int> instanceCounters,
        ref int index)
    {
        if (nodes.Count >= MaxNodes) return;
        if (comp == null) return;

        try
        {
            // Skip suppressed components.
            if (comp.GetSuppression() == (int)swComponentSuppressionState_e.swComponentSuppressed)
                return;
        }
        catch { /* suppression state unavailable */ }

        // The index is incremented before naming, so the "Component_N" fallback and the node id
        // share the same number.
        index++;
        string path = "";
        try { path = comp.GetPathName() ?? ""; } catch { }

        // Name2 = occurrence name in the live session.
        var name = comp.Name2 ?? "";
        if (string.IsNullOrWhiteSpace(name))
            name = Path.GetFileNameWithoutExtension(path);
        if (string.IsNullOrWhiteSpace(name))
            name = "Component_" + index;

        // Instance ordinal per identical path.
        var norm = string.IsNullOrWhiteSpace(path) ? name : NormPath(path);
        // A missing key gives 0, so the first occurrence of a path gets ordinal 1.
        instanceCounters.TryGetValue(norm, out var ordinal);
        ordinal++;
        instanceCounters[norm] = ordinal;

        var kind = DetectComponentKind(comp, path);
        var nodeId = "n_comp_" + index;

        nodes.Add(new CaptureNode
        {
            Id = nodeId,
            ParentId = parentId,
            Name = name,
            Kind = kind,
            FilePath = string.IsNullOrEmpty(path) ? null : path,
            Captured = true,
            InstanceIndex = ordinal,
            Parameters = new List<CadParameter>(),
        });

        // Recursive sub-assembly descent — nested children are covered, not only top-level instances.
        object?[]? children = null;
        // Children are added under this node's id, depth-first, before the next sibling is
        // visited.
        try { children = comp.GetChildren() as object[]; }
        catch { /* no children available */ }

        if (children == null || children.Length == 0) return;

        foreach (var r in children)
        {
            if (r is Component2 ch)
                AppendComponentRecursive(ch, nodes, nodeId, instanceCounters, ref index);
        }
    }

    /// <summary>
    /// Uses the type of the component's model document when one is returned. Otherwise it falls
    /// back to the extension. Any other non-empty path counts as "part", and a component with no
    /// path is a "fragment".
    /// </summary>
    private static string DetectComponentKind(Component2 comp, string path)
    {
        try
        {
            // Model document of the component; falls back to the file extension below.
            var modelDoc = comp.GetModelDoc2() as ModelDoc2 ?? comp.GetModelDoc() as ModelDoc2;
            if (modelDoc != null)
            {
                var t = modelDoc.GetType();
                if (t == (int)swDocumentTypes_e.swDocASSEMBLY) return "assembly";
                if (t == (int)swDocumentTypes_e.swDocPART) return "part";
            }
        }
        catch { }

        var extension = Path.GetExtension(path ?? "").ToLowerInvariant();
        if (extension == ".sldasm") return "assembly";
        if (extension == ".sldprt") return "part";
        if (!string.IsNullOrEmpty(path)) return "part";
        return "fragment";
    }

    /// <summary>
    /// Paths are lowercased so that different casing gives the same key. If GetFullPath throws, the
    /// trimmed raw path is lowercased instead.
    /// </summary>
    private static string NormPath(string path)
    {
        try { return Path.GetFullPath(path.Trim()).ToLowerInvariant(); }
        catch { return path.Trim().ToLowerInvariant(); }
    }

    /// <summary>
    /// Returns the first 8 bytes of the file's SHA-1 as 16 lowercase hex characters.
    /// </summary>
    internal static string HashFile(string path)
    {
        using var sha = SHA1.Create();
        using var inStream = File.OpenRead(path);
        var hash = sha.ComputeHash(inStream);
        var sb = new StringBuilder(16);
        for (var i = 0; i < 8; i++) sb.Append(hash[i].ToString("x2"));
        return sb.ToString();
    }

    /// <summary>
    /// Returns the first 6 bytes of the SHA-1 of the UTF-8 text as 12 hex characters.
    /// </summary>
    private static string ShortHash(string s)
    {
        using var sha = SHA1.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(s));
        var sb = new StringBuilder(12);
        for (var i = 0; i < 6; i++) sb.Append(hash[i].ToString("x2"));
        return sb.ToString();
    }
}
