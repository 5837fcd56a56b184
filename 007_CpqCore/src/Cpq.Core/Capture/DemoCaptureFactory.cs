/*
 * Builds a fixed sample capture tree with four nodes, and checks that capture graphs form a single
 * tree. Create puts a subassembly holding one part and a second part under an assembly root, each
 * node carrying mm parameters tagged CadType "demo". The capture id comes from the project id and
 * root path, so it repeats for the same inputs, while the capture time is the current time.
 * ValidateTree walks the tree with ChildrenOf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Cpq.Core.Capture;

/// <summary>
/// Synthetic PARAM-дерево для разработки/демо без открытого CAD.
/// Не записывает в SQLite — только после выбора Master с диска.
/// </summary>
public static class DemoCaptureFactory
{
    public static CaptureGraph Create(string projectId, string? masterPath = null)
    {
        var rootPath = string.IsNullOrWhiteSpace(masterPath)
            ? @"C:\CAD\Masters\DemoAssembly.grb"
            : masterPath;

        // "cap_" plus the 12 hex characters of ShortHash over "projectId|rootPath", so the same
        // project and master always give the same id.
        var captureId = "cap_" + ShortHash(projectId + "|" + rootPath);
        var rootId = "n_root";
        var subId = "n_sub";
        var partAId = "n_part_a";
        var partBId = "n_part_b";

        var nodes = new List<CaptureNode>
        {
            new()
            {
                // CaptureStore.IsDemoStub detects demo graphs by this root's Id and Name, so both
                // must stay as they are.
                Id = rootId,
                ParentId = null,
                Name = "DemoAssembly",
                Kind = "assembly",
                FilePath = rootPath,
                Parameters = new List<CadParameter>
                {
                    P("p_overall_w", "OverallWidth", "1200", "mm"),
                    P("p_overall_h", "OverallHeight", "800", "mm")
                }
            },
            new()
            {
                Id = subId,
                ParentId = rootId,
                Name = "Frame",
                Kind = "assembly",
                FilePath = @"C:\CAD\Masters\Frame.grb",
                Parameters = new List<CadParameter>
                {
                    P("p_frame_thk", "Thickness", "40", "mm")
                }
            },
            new()
            {
                Id = partAId,
                ParentId = subId,
                Name = "SidePanel",
                Kind = "part",
                FilePath = @"C:\CAD\Masters\SidePanel.grb",
                Parameters = new List<CadParameter>
                {
                    P("p_panel_w", "Width", "600", "mm"),
                    P("p_panel_h", "Height", "800", "mm")
                }
            },
            new()
            {
                Id = partBId,
                ParentId = rootId,
                Name = "DoorLeaf",
                Kind = "part",
                FilePath = @"C:\CAD\Masters\DoorLeaf.grb",
                Parameters = new List<CadParameter>
                {
                    P("p_door_w", "Width", "900", "mm"),
                    P("p_door_t", "Thickness", "40", "mm")
                }
            }
        };

        // ContentHash is derived from the path string alone, since no file is read.
        return new CaptureGraph
        {
            CaptureId = captureId,
            ProjectId = projectId,
            CadSystem = "T-FLEX",
            CapturedAtUtc = DateTimeOffset.UtcNow,
            SourceNote = "demo-capture (no live CAD)",
            Master = new MasterRef
            {
                Name = "DemoAssembly",
                Path = rootPath,
                ContentHash = ShortHash(rootPath),
                Rev = "demo-1"
            },
            Nodes = nodes
        };
    }

    /// <summary>
    /// Parent ids compare ordinally, matching ValidateTree's id set; children are sorted by name
    /// ignoring case.
    /// </summary>
    public static IReadOnlyList<CaptureNode> ChildrenOf(CaptureGraph graph, string parentId) =>
        graph.Nodes
            .Where(n => string.Equals(n.ParentId, parentId, StringComparison.Ordinal))
            .OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Checks in order that there is at least one node, that ids are non-blank and unique, that
    /// every parent exists, that there is exactly one root, and that every node can be reached from
    /// the root. The first failure sets error and returns false.
    /// </summary>
    public static bool ValidateTree(CaptureGraph graph, out string? error)
    {
        error = null;
        if (graph.Nodes.Count == 0)
        {
            error = "no nodes";
            return false;
        }

        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var n in graph.Nodes)
        {
            if (string.IsNullOrWhiteSpace(n.Id)) { error = "empty node id"; return false; }
            if (!ids.Add(n.Id)) { error = $"duplicate id {n.Id}"; return false; }
        }

        var roots = 0;
        foreach (var n in graph.Nodes)
        {
            if (string.IsNullOrEmpty(n.ParentId))
            {
                roots++;
                continue;
            }
            if (!ids.Contains(n.ParentId))
            {
                error = $"missing parent {n.ParentId} for {n.Id}";
                return false;
            }
        }

        if (roots != 1)
        {
            error = $"expected exactly 1 root, got {roots}";
            return false;
        }

        // от корня должны достигаться все узлы (иначе цикл или оторванная ветка)
        var reached = 0;
        // Parent checks alone miss cycles. Nodes R (root), A (parent B) and B (parent A) pass
        // them, but the walk from R reaches only R, so 1 ≠ 3 is reported. Nodes inside a cycle are
        // never queued, so the loop still ends.
        var queue = new Queue<string>(graph.Nodes.Where(n => string.IsNullOrEmpty(n.ParentId)).Select(n => n.Id));
        while (queue.Count > 0)
        {
            reached++;
            foreach (var child in ChildrenOf(graph, queue.Dequeue()))
                queue.Enqueue(child.Id);
        }
        if (reached != graph.Nodes.Count)
        {
            error = "cycle or unreachable nodes";
            return false;
        }

        return true;
    }

    private static CadParameter P(string id, string name, string value, string unit) =>
        new() { Id = id, Name = name, Value = value, Unit = unit, CadType = "demo" };

    /// <summary>
    /// Takes the first 6 bytes of the SHA-1 digest of the UTF-8 text as lowercase hex, giving 12
    /// characters.
    /// </summary>
    private static string ShortHash(string s)
    {
        using var sha = SHA1.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(s));
        var sb = new StringBuilder(12);
        for (var i = 0; i < 6; i++)
            sb.Append(bytes[i].ToString("x2"));
        return sb.ToString();
    }
}
