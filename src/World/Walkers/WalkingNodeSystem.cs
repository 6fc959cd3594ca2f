/*
 * Keeps every walking node in one list guarded by a lock on that list. Each new node is linked to
 * all valid nodes whose circles overlap it, and the list answers nearest-node queries.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STVisual.Utility;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Walkers;

public class WalkingNodeSystem
{
    GrowArray<WalkingNode> nodes;

    public WalkingNodeSystem()
    {
        nodes = new GrowArray<WalkingNode>(8);
    }

    public void Draw(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer)
    {
        lock(nodes)
        {
            for(int i = 0; i < nodes.Count; i++)
                nodes[i].Draw(camera, layer);
        }
    }

    public WalkingNode Add(WorldUser parent, float radius, Vector3 position)
    {
        WalkingNode n = new(parent, radius, position);

        lock(nodes)
        {
            ConnectNode(n);
            nodes.Add(n);
        }

        return n;
    }

    public void Destroy()
    {
        lock(nodes)
        {
            for(int i = 0; i < nodes.Count; i++)
            {
                nodes[i].ClearConnections();
            }
            nodes.Clear();
        }
    }

    public WalkingNode Get(Vector3 position)
    {
        lock(nodes)
        {
            // Returns null for an empty list. Otherwise it returns the first node whose circle
            // contains position, or else the nearest one; with radius 1 and nodes 3 and 2 away,
            // the node 2 away is returned.
            if(nodes.Count == 0)
                return null;

            float min_dist = float.MaxValue;
            int index = 0;
            for(int i = 0; i < nodes.Count; i++)
            {
                float dist = Vector3.Distance(nodes[i].Position, position);
                if(dist < nodes[i].Radius)
                    return nodes[i];

                if(dist >= min_dist)
                    continue;

                min_dist = dist;
                index = i;
            }
            return nodes[index];
        }
    }

    void ConnectNode(WalkingNode node)
    {
        // The scan runs backwards so that removing an invalid node does not skip the next one.
        for(int i = nodes.Count - 1; i >= 0; i--)
        {
            if(!nodes[i].Valid)
            {
                nodes.RemoveAt(i);
                continue;
            }

            if(nodes[i] == node)
                continue;

            // Circles whose centres are no farther apart than the sum of their radii are linked.
            if(Vector3.Distance(node.Position, nodes[i].Position) > node.Radius + nodes[i].Radius)
                continue;

            node.AddConnection(nodes[i]);
        }
    }
}
