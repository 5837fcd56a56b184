/*
 * Turns the parent links of a capture graph into a leaf-first apply order. Build checks the whole
 * graph for parent cycles, narrows it to the requested scope, then walks upward from the in-scope
 * leaves so each node comes after all of its in-scope children. Each step carries its position and
 * its height above the leaves. Cycles and scope errors come back as a PlanResult with Ok false and
 * an Error text. All the helpers read only ParentId, so a node has at most one parent and the
 * graph is a forest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cpq.Core.Capture;

namespace Cpq.Core.Generate
{
    /// <summary>
    /// Plans Apply-node execution order from the Model Rules dependency tree (leaf-first).
    /// Level 0 = leaves; higher levels depend on lower. Within a level, order is stable (name).
    /// </summary>
    public static class CapturePlanner
    {
        /// <summary>
        /// Build ordered steps for the chosen scope.
        /// - <see cref="PlanScopeType.Part"/>: single node (no children required yet — single-part Apply scenario).
        /// - <see cref="PlanScopeType.Subtree"/>: node + all descendants.
        /// - <see cref="PlanScopeType.Selection"/>: union of listed nodes + their descendants.
        /// - <see cref="PlanScopeType.Full"/>: entire capture tree.
        /// Only nodes in scope participate; child links outside scope are ignored (blocked for v1 debug).
        /// </summary>
        public static PlanResult Build(CaptureGraph? graph, PlanRequest? request = null)
        {
            // A null request becomes a default PlanRequest, and its Scope picks the branch in
            // ResolveScope. A scope value with no matching case resolves to the whole graph.
            request ??= new PlanRequest();
            var result = new PlanResult();
            if (graph?.Nodes == null || graph.Nodes.Count == 0)
            {
                result.Error = "capture has no nodes";
                return result;
            }

            // The cycle check covers every node in the graph, not just the scope, so a cycle
            // anywhere fails the plan even when the chosen subtree has none.
            if (HasParentCycle(graph, out var cycleHint))
            {
                result.HasCycle = true;
                result.Error = $"cycle in parent links: {cycleHint}";
                return result;
            }

            // Node ids must be unique, because ToDictionary throws on a duplicate and nothing here
            // catches it. HasParentCycle's own ToDictionary reaches it first.
            var byId = graph.Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);
            HashSet<string> scope;
            try
            {
                // ResolveScope reports a bad node id or an empty selection by throwing, and the
                // exception's message becomes the result's Error.
                scope = ResolveScope(graph, byId, request);
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
                return result;
            }

            if (scope.Count == 0)
            {
                result.Error = "scope resolved to empty set";
                return result;
            }

            // Children within scope only
            var children = scope.ToDictionary(id => id, _ => new List<string>(), StringComparer.Ordinal);
            foreach (var id in scope)
            {
                var node = byId[id];
                // A node whose parent is empty or outside the scope becomes a root of the scoped
                // forest, such as the root of a Subtree request.
                if (string.IsNullOrEmpty(node.ParentId) || !scope.Contains(node.ParentId)) continue;
                children[node.ParentId!].Add(id);
            }

            // Leaves = scope nodes with no children inside scope
            var remainingChildren = scope.ToDictionary(id => id, id => children[id].Count, StringComparer.Ordinal);
            // The walk is seeded with nodes that have no in-scope children, sorted by Name with
            // case ignored. Only these seeds are name-sorted; each parent is appended when its
            // last child is dequeued.
            var queue = new Queue<string>(scope.Where(id => remainingChildren[id] == 0).OrderBy(id => byId[id].Name, StringComparer.OrdinalIgnoreCase));

            var orderIds = new List<string>();
            var level = new Dictionary<string, int>(StringComparer.Ordinal);

            while (queue.Count > 0)
            {
                var id = queue.Dequeue();
                orderIds.Add(id);

                // level = 1 + max(child levels)
                int childMax = -1;
                foreach (var c in children[id])
                {
                    if (level.TryGetValue(c, out var cl))
                        childMax = Math.Max(childMax, cl);
                }
                // A parent is queued only after all its children, so every child level is already
                // set when the parent is reached; a leaf keeps -1 and gets 0. Example: A is parent
                // of B and C, and B is parent of D. The seeds C and D get 0 and 0, then B gets 1
                // and A gets max(0,1)+1 = 2, giving the order C, D, B, A.
                level[id] = childMax + 1;

                var parent = byId[id].ParentId;
                if (string.IsNullOrEmpty(parent) || !scope.Contains(parent!)) continue;

                remainingChildren[parent!]--;
                if (remainingChildren[parent!] == 0)
                    queue.Enqueue(parent!);
            }

            // A node whose children never all drained is missing from orderIds, so a short list
            // fails the plan instead of returning a partial order.
            if (orderIds.Count != scope.Count)
            {
                result.HasCycle = true;
                result.Error = "cycle or disconnected dependency within scope";
                return result;
            }

            for (var i = 0; i < orderIds.Count; i++)
            {
                var id = orderIds[i];
                var node = byId[id];
                result.Ordered.Add(new PlanStep
                {
                    NodeId = id,
                    Name = node.Name,
                    Kind = node.Kind,
                    LevelFromLeaves = level[id],
                    Order = i,
                });
            }

            result.Ok = true;
            return result;
        }

        /// <summary>
        /// Every id returned exists in byId. Part and Subtree read only the first entry of NodeIds.
        /// </summary>
        private static HashSet<string> ResolveScope(
            CaptureGraph graph,
            Dictionary<string, CaptureNode> byId,
            PlanRequest request)
        {
            var all = new HashSet<string>(byId.Keys, StringComparer.Ordinal);
            switch (request.Scope)
            {
                case PlanScopeType.Full:
                    return all;

                case PlanScopeType.Part:
                {
                    var id = request.NodeIds.FirstOrDefault();
                    // Part takes the node alone, without its descendants, so Build plans it as a
                    // single leaf at level 0.
                    if (string.IsNullOrWhiteSpace(id) || !byId.ContainsKey(id))
                        throw new InvalidOperationException("Part scope requires a valid node id");
                    return new HashSet<string>(StringComparer.Ordinal) { id };
                }

                case PlanScopeType.Subtree:
                {
                    var root = request.NodeIds.FirstOrDefault();
                    if (string.IsNullOrWhiteSpace(root) || !byId.ContainsKey(root))
                        throw new InvalidOperationException("Subtree scope requires a valid root node id");
                    return CollectDescendants(graph, root, includeSelf: true);
                }

                case PlanScopeType.Selection:
                {
                    // Listed subtrees may overlap; the union keeps each id once.
                    if (request.NodeIds.Count == 0)
                        throw new InvalidOperationException("Selection scope requires node ids");
                    var union = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var id in request.NodeIds)
                    {
                        if (!byId.ContainsKey(id))
                            throw new InvalidOperationException($"unknown node in selection: {id}");
                        foreach (var d in CollectDescendants(graph, id, includeSelf: true))
                            union.Add(d);
                    }
                    return union;
                }

                default:
                    return all;
            }
        }

        /// <summary>
        /// This is a breadth-first walk down ParentId links. Each dequeued id scans the whole node
        /// list for its children. The result set also marks visited ids, so a collected id is never
        /// queued again.
        /// </summary>
        private static HashSet<string> CollectDescendants(CaptureGraph graph, string rootId, bool includeSelf)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (includeSelf) set.Add(rootId);

            var queue = new Queue<string>();
            queue.Enqueue(rootId);
            while (queue.Count > 0)
            {
                var id = queue.Dequeue();
                foreach (var child in graph.Nodes.Where(n => n.ParentId == id))
                {
                    if (set.Add(child.Id))
                        queue.Enqueue(child.Id);
                }
            }
            return set;
        }

        /// <summary>
        /// Follows each node's single parent chain depth-first. visiting holds the chain being
        /// walked now, and visited holds nodes already shown to reach a root, so each node is
        /// resolved once. A parent id that is absent from the graph ends the chain as a root would.
        /// </summary>
        private static bool HasParentCycle(CaptureGraph graph, out string hint)
        {
            hint = "";
            var byId = graph.Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);
            var visiting = new HashSet<string>(StringComparer.Ordinal);
            var visited = new HashSet<string>(StringComparer.Ordinal);
            var cycleHint = "";

            bool Dfs(string id, List<string> stack)
            {
                if (visiting.Contains(id))
                {
                    // The hint starts from the node where the outer loop began, which may lead
                    // into the loop. Example: X's parent is A, A's is B and B's is A, which gives
                    // "X → A → B → A".
                    cycleHint = string.Join(" → ", stack) + " → " + id;
                    return true;
                }
                if (visited.Contains(id)) return false;

                visiting.Add(id);
                stack.Add(id);
                var parent = byId[id].ParentId;
                if (!string.IsNullOrEmpty(parent) && byId.ContainsKey(parent!) && Dfs(parent!, stack))
                    return true;
                stack.RemoveAt(stack.Count - 1);
                visiting.Remove(id);
                visited.Add(id);
                return false;
            }

            foreach (var id in byId.Keys)
            {
                if (Dfs(id, new List<string>()))
                {
                    hint = cycleHint;
                    return true;
                }
            }
            return false;
        }
    }
}
