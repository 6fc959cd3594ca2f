/*
 * Keeps the open set for a rail path search. A hash set answers whether a node state is already
 * present, and a sorted set orders the same nodes so the cheapest can be taken next. Add, Clear
 * and PopLast lock the instance and update both sets together.
 */
using System.Collections.Generic;

namespace Sweet_Transit.World.Build;

public class BuildRailsPathHash
{
    public class SameNodeComparer : IEqualityComparer<BuildRailsPathNode>
    {
        /// <summary>
        /// Two nodes are the same state when tile, direction, variation and sides match; costs and
        /// parent are ignored.
        /// </summary>
        public bool Equals(BuildRailsPathNode a, BuildRailsPathNode b)
        {
            return a.tile == b.tile && a.direction == b.direction && a.variation == b.variation && a.sides == b.sides;
        }
        public int GetHashCode(BuildRailsPathNode node)
        {
            return (node.tile.GetHashCode() ^ node.variation ^ node.direction ^ node.sides).GetHashCode();
        }
    }
    private class SameNodeSortComparer : IComparer<BuildRailsPathNode>
    {
        /// <summary>
        /// Orders by Total_cost, then goal_cost, then path_cost, so among equal totals the node
        /// with the lower goal_cost comes first; the remaining keys only break ties.
        /// </summary>
        public int Compare(BuildRailsPathNode a, BuildRailsPathNode b)
        {
            var result = a.Total_cost.CompareTo(b.Total_cost);
            if (result != 0)
                return result;
            result = a.goal_cost.CompareTo(b.goal_cost);
            if (result != 0)
                return result;
            result = a.path_cost.CompareTo(b.path_cost);
            if (result != 0)
                return result;
            result = a.variation.CompareTo(b.variation);
            if (result != 0)
                return result;
            result = a.direction.CompareTo(b.direction);
            if (result != 0)
                return result;
            result = a.sides.CompareTo(b.sides);
            if (result != 0)
                return result;
            // SortedSet drops an item that compares equal to one it already holds, so the
            // tie-breaks run down to the tile's X and Z to keep distinct states apart.
            result = a.tile.Position.X.CompareTo(b.tile.Position.X);
            if (result != 0)
                return result;
            result = a.tile.Position.Z.CompareTo(b.tile.Position.Z);
            return result;
        }
    }
    private class FalseSameNodeSortComparer : IComparer<BuildRailsPathNode>
    {
        public int Compare(BuildRailsPathNode a, BuildRailsPathNode b)
        {
            return 0;
        }
    }
    private HashSet<BuildRailsPathNode> hash;
    private SortedSet<BuildRailsPathNode> nodes;
    public bool Empty => nodes.Count == 0;
    public BuildRailsPathHash()
    {
        hash = new(new SameNodeComparer());
        nodes = new(new SameNodeSortComparer());
    }
    public void Clear()
    {
        lock (this)
        {
            hash.Clear();
            nodes.Clear();
        }
    }
    public void Add(BuildRailsPathNode node)
    {
        lock (this)
        {
            // A node whose state is already stored is ignored even if it is cheaper, and the
            // sorted set only receives nodes the hash set accepted.
            if (hash.Add(node))
                nodes.Add(node);
        }
    }
    public bool Contains(BuildRailsPathNode node)
    {
        return hash.Contains(node);
    }
    public BuildRailsPathNode PopLast()
    {
        lock (this)
        {
            // Min is the entry with the lowest Total_cost under SameNodeSortComparer; the fields
            // that comparer reads must not change while a node is stored.
            var node = nodes.Min;
            nodes.Remove(node);
            hash.Remove(node);
            return node;
        }
    }
    public IEnumerator<BuildRailsPathNode> GetEnumerator()
    {
        return nodes.GetEnumerator();
    }
}
