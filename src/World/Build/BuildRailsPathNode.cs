/*
 * Holds one state of the rail path search, with its costs and parent link, plus helpers that match
 * a state against a placed item or against other states on the same tile.
 */
using System.Collections.Generic;
using Sweet_Transit.World.User;
namespace Sweet_Transit.World.Build;

public class BuildRailsPathNode
{
    public float path_cost;
    public float goal_cost;
    public TileUser tile;
    public int direction;
    public int variation;
    public byte sides;
    public bool start;
    public BuildRailsPathNode parent;
    public float Total_cost => path_cost + goal_cost;

    /// <summary>
    /// Only when the given node has the same state and a lower total does this node take its costs
    /// and parent and return true; start is left unchanged.
    /// </summary>
    public bool SameButSmaller(BuildRailsPathNode node)
    {
        if (node.tile == tile && node.variation == variation && node.direction == direction && node.sides == sides && node.path_cost + node.goal_cost < path_cost + goal_cost)
        {
            path_cost = node.path_cost;
            goal_cost = node.goal_cost;
            tile = node.tile;
            variation = node.variation;
            direction = node.direction;
            parent = node.parent;
            return true;
        }
        return false;
    }
    public bool Compare(BuildItemSettings item, bool inverted)
    {
        if (item.buffer is TileUser tile && tile == this.tile)
            return true;
        if (this.tile == item.tile && variation == item.frame)
        {
            if (!inverted && direction == item.direction)
                return true;
            // Inverted matching accepts the opposite direction: item.direction 3 gives (3 + 2) % 4
            // = 1.
            if (inverted && direction == (item.direction + 2) % 4)
                return true;
        }
        return false;
    }
    /// <summary>
    /// Checks at most count nodes, in the set's enumeration order, for one on the same tile and
    /// variation. With sides 0 it must face the opposite way; otherwise it must face the same way
    /// with different sides. Returns null when nothing matches or the set is empty.
    /// </summary>
    public BuildRailsPathNode CompareSymmetric(HashSet<BuildRailsPathNode> nodes, int count)
    {
        var en = nodes.GetEnumerator();
        en.MoveNext();
        while (en.Current != null && count-- > 0)
        {
            var node = en.Current;
            if (node.tile == tile && node.variation == variation)
            {
                if (node.sides == 0 && node.direction == (direction + 2) % 4)
                    return node;
                if (node.sides != 0 && node.sides != sides && node.direction == direction)
                    return node;
            }
            en.MoveNext();
        }
        return null;
    }
}
