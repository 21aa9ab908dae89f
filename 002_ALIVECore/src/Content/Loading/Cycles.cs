/*
 * Finds the strongly connected components of a graph given as a node list and a successor
 * function, then turns each component that truly contains a cycle into one concrete cycle, listing
 * its nodes in walk order. The first pass keeps its own work stack of nodes and their pending
 * sorted successors. The second pass walks inside each component found by the first. Both passes
 * ignore successors that are not in the node list. The successor function may be called several
 * times for the same node.
 */
namespace ALIVE.Core.Content.Loading;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Cycle detection over a directed content graph: Tarjan SCC (iterative, so the stack
/// cannot overflow) plus one deterministically generated sample cycle per nontrivial component.
/// Nodes and next edges are Distinct-sorted ordinal; the sample walks the ordinal-smallest
/// next-edge staying inside the component, remembering each visited node's path index;
/// revisiting a node at index i yields the suffix <c>path[i..]</c> rotated so its
/// <see cref="StringComparer.Ordinal"/>-smallest member leads. Output sorted ordinally by first member.</summary>
internal static class Cycles
{
    /// <summary>
    /// Returns an empty list when there is no cycle, and a self-loop yields a one-member cycle.
    /// </summary>
    internal static List<List<string>> Find(IEnumerable<string> nodes, Func<string, IEnumerable<string>> next)
    {
        // Deduplicating and ordering the roots makes component discovery independent of input
        // order.
        var all = nodes.Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToList();
        var component = new HashSet<string>(all, StringComparer.Ordinal);
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        var low = new Dictionary<string, int>(StringComparer.Ordinal);
        var onStack = new HashSet<string>(StringComparer.Ordinal);
        var stack = new Stack<string>();
        var components = new List<List<string>>();
        var counter = 0;

        // Iterative Tarjan: work items are (node, remaining-child-enumerator)
        foreach (var start in all)
        {
            if (index.ContainsKey(start))
            {
                continue;
            }

            var work = new Stack<(string Node, IEnumerator<string> Children)>();
            void Enter(string v)
            {
                index[v] = counter;
                low[v] = counter;
                // The checked addition makes the index counter throw on overflow instead of
                // wrapping.
                counter = checked(counter + 1);
                stack.Push(v);
                onStack.Add(v);
                // The list enumerator is boxed once into the tuple, so the copies returned by Peek
                // share it and each MoveNext advances the same position.
                work.Push((v, next(v).Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToList().GetEnumerator()));
            }

            Enter(start);
            while (work.Count > 0)
            {
                var (node, children) = work.Peek();
                if (children.MoveNext())
                {
                    var child = children.Current;
                    // Edges to nodes outside the input are dropped, so those nodes never join a
                    // component.
                    if (!component.Contains(child))
                    {
                        continue;
                    }

                    // An unvisited child is entered and resumed later. A visited child still on
                    // the stack lowers this node's low link. A child already placed in a finished
                    // component is ignored.
                    if (!index.TryGetValue(child, out var childIndex))
                    {
                        Enter(child);
                    }
                    else if (onStack.Contains(child))
                    {
                        low[node] = Math.Min(low[node], childIndex);
                    }

                    continue;
                }

                work.Pop();
                if (work.Count > 0)
                {
                    var parent = work.Peek().Node;
                    // This runs even when the node is a root, which is harmless because its low
                    // link then equals its index, which is larger than the parent's.
                    low[parent] = Math.Min(low[parent], low[node]);
                }

                // A component is closed only at a root whose low link still equals its own index.
                if (low[node] != index[node])
                {
                    continue;
                }

                var members = new List<string>();
                string member;
                // Pops down to and including the root; for example, stack a, b, c with root b
                // yields [c, b].
                do
                {
                    member = stack.Pop();
                    onStack.Remove(member);
                    members.Add(member);
                }
                while (!string.Equals(member, node, StringComparison.Ordinal));
                components.Add(members);
            }
        }

        var samples = new List<List<string>>();
        foreach (var members in components)
        {
            var set = new HashSet<string>(members, StringComparer.Ordinal);
            var start = members.OrderBy(n => n, StringComparer.Ordinal).First();
            // A one-member component counts only if next(x) contains x itself.
            if (members.Count == 1 && !next(start).Contains(start, StringComparer.Ordinal))
            {
                continue;                                // acyclic singleton
            }

            var path = new List<string> { start };
            var pathIndex = new Dictionary<string, int>(StringComparer.Ordinal) { [start] = 0 };
            var cursor = start;
            while (true)
            {
                // First cannot fail here: in a component of two or more nodes every member has a
                // successor inside it, and a kept singleton has its self-loop.
                var node = next(cursor).Where(set.Contains).OrderBy(n => n, StringComparer.Ordinal).First();
                if (pathIndex.TryGetValue(node, out var nodeIndex))
                {
                    // For example, path [a, d, b] where b's smallest inside successor is d gives
                    // [d, b], which is rotated to [b, d].
                    var cyclePath = path.Skip(nodeIndex).ToList();
                    var cycleMin = cyclePath.OrderBy(n => n, StringComparer.Ordinal).First();
                    var minIndex = cyclePath.IndexOf(cycleMin);
                    samples.Add(cyclePath.Skip(minIndex).Concat(cyclePath.Take(minIndex)).ToList());
                    break;
                }

                pathIndex[node] = path.Count;
                path.Add(node);
                cursor = node;
            }
        }

        // Components are disjoint, so the first members are distinct and the ordering is total.
        return samples.OrderBy(l => l[0], StringComparer.Ordinal).ToList();
    }
}
