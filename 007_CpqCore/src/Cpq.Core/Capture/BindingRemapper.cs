using Cpq.Core.ModelRules;

namespace Cpq.Core.Capture;

/// <summary>
/// Re-checks bindings against the current capture and the project's entities (after capture, sync or load):
/// re-links a CAD parameter found again by its address, marks the rest BrokenCad / BrokenEntity.
/// </summary>
public static class BindingRemapper
{
    /// <summary>Sets Health/HealthDetail of every binding; returns the number of broken ones.
    /// A null graph or entity list skips that side of the check.</summary>
    public static int Remap(BindingMap map, CaptureGraph? graph, IReadOnlyList<ProjectEntityRef>? entities)
    {
        var broken = 0;
        foreach (var b in map.Bindings)
        {
            // Legacy fields are normalized first, so the checks below see the current binding
            // shape.
            BindingResolve.NormalizeLegacy(b);
            // Health is reset on every run, so a binding repaired since the last run reads Ok
            // again.
            b.Health = BindingHealth.Ok;
            b.HealthDetail = null;
            // The CAD check comes first. A binding broken on both sides reports only BrokenCad.
            if (graph != null && CheckCad(b, graph) is { } cadError)
            {
                b.Health = BindingHealth.BrokenCad;
                b.HealthDetail = cadError;
            }
            else if (entities != null && !HasEntity(b, entities))
            {
                b.Health = BindingHealth.BrokenEntity;
                b.HealthDetail = "нет сущности проекта " + BindingResolve.SourceKey(b);
            }
            if (b.Health != BindingHealth.Ok)
                broken++;
        }
        return broken;
    }

    /// <summary>A binding with an expression, or without a target key, needs no entity;
    /// otherwise an entity of its TargetKind must carry TargetKey as id or name.</summary>
    public static bool HasEntity(ParamBinding b, IReadOnlyList<ProjectEntityRef> entities)
    {
        if (!string.IsNullOrWhiteSpace(b.Expression) || string.IsNullOrWhiteSpace(b.TargetKey))
            return true;
        return entities.Any(e =>
            string.Equals(e.Kind, b.TargetKind, StringComparison.OrdinalIgnoreCase)
            && (string.Equals(e.Id, b.TargetKey, StringComparison.OrdinalIgnoreCase)
                || string.Equals(e.Name, b.TargetKey, StringComparison.OrdinalIgnoreCase)));
    }

    private static string? CheckCad(ParamBinding b, CaptureGraph graph)
    {
        var node = graph.Nodes.FirstOrDefault(n => n.Id == b.CaptureNodeId);
        if (node == null)
            return "узел " + b.CaptureNodeId + " отсутствует в захвате";
        // Kinds that need no CAD parameter pass as soon as the node exists.
        if (!ParamKindUtil.RequiresCadParameter(BindingResolve.EffectiveKind(b))
            || node.Parameters.Any(p => p.Id == b.CadParameterId))
            return null;
        // The parameter is found again by CadAddress against its name. On a match, CadParameterId
        // is rewritten in place, so Remap changes the map it checks.
        var byAddress = node.Parameters.FirstOrDefault(p =>
            string.Equals(p.Name, b.CadAddress, StringComparison.OrdinalIgnoreCase));
        if (byAddress == null)
            return "параметр CAD " + b.CadParameterId + " не найден у узла " + node.Name;
        b.CadParameterId = byAddress.Id;
        return null;
    }

    /// <summary>Demo rules for a capture: root dimensions ← ui:width / var:v_height, root file name (the Model Rules "Name" row) ← const:c_mat,
    /// the first part's first parameter ← ui:width.</summary>
    public static BindingMap CreateDemo(string projectId, CaptureGraph graph)
    {
        var map = new BindingMap
        {
            ProjectId = string.IsNullOrEmpty(graph.ProjectId) ? projectId : graph.ProjectId,
            CaptureId = graph.CaptureId,
            UpdatedAtUtc = DateTimeOffset.UtcNow,
        };
        // A null parameter binds the node's own name: both the id and the address become "Name".
        void Add(string id, CaptureNode node, CadParameter? p, ParamKind kind, string targetKind, string targetKey) =>
            map.Bindings.Add(new ParamBinding
            {
                Id = id,
                CaptureNodeId = node.Id,
                CadParameterId = p?.Id ?? "Name",
                CadAddress = p?.Name ?? "Name",
                ParamKind = ParamKindUtil.ToWire(kind),
                TargetKind = targetKind,
                TargetKey = targetKey,
                UnitsPolicy = "model",
            });

        // The root is the first node without a ParentId. With no root, the map stays empty.
        var root = graph.Nodes.FirstOrDefault(n => string.IsNullOrEmpty(n.ParentId));
        if (root == null)
            return map;
        if (root.Parameters.Count > 0)
            Add("b_demo_width", root, root.Parameters[0], ParamKind.Dimension, "ui", "width");
        if (root.Parameters.Count > 1)
            Add("b_demo_height", root, root.Parameters[1], ParamKind.Dimension, "var", "v_height");
        Add("b_demo_name", root, null, ParamKind.FileName, "const", "c_mat");
        var part = graph.Nodes.FirstOrDefault(n => n.Kind == "part" && n.Parameters.Count > 0);
        if (part != null)
            Add("b_demo_part_width", part, part.Parameters[0], ParamKind.Dimension, "ui", "width");
        return map;
    }
}
