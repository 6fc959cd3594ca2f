/*
 * A node of the walking graph is a circle with a position and radius owned by a WorldUser and
 * linked to nodes that overlap it. Links are kept on both sides, because adding or removing a
 * connection updates both nodes, and each change replaces the connection array with a new one. A
 * node is valid only while its parent exists and is not destroyed; Destroy unlinks it and clears
 * the parent. It also throttles spawning and picks arrival points for walkers approaching it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STVisual.Utility;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Walkers;

public class WalkingNode
{
    const float max_spawn_interval = 0.5f;
    const float walk_collision_width = 0.05f;

    WalkingNode[] connections;
    float last_spawn;

    public WorldUser Parent { get; private set; }
    public float Radius { get; private set; }
    public Vector3 Position { get; private set; }
    public bool Valid => Parent != null && !Parent.destroyed;
    public int Connections => connections.Length;
    public WalkingNode this[int i] => connections[i];

    /// <summary>
    /// After RegisterSpawn, Next_spawn stays false until game time passes the last spawn by
    /// max_spawn_interval.
    /// </summary>
    public bool Next_spawn => Time > last_spawn;

    static float Time => Main.World.time.Second_gametime + Main.World.time.Second_gametime_factor;

    internal WalkingNode(WorldUser parent, float radius, Vector3 position)
    {
        Parent = parent;
        Radius = radius;
        Position = position;
        ClearConnections();
    }

    public void Draw(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer)
    {
        VertexPositionColorTexture[] data = CollisionTest.Draw(camera, new Vector2(Position.X, Position.Z), GameData.Defaults.collision_circle.sprite, Color.Red * 0.1f, new STVisual.Utility.VectorRectangle(Radius * 2), 0);
        layer.Add(GameData.Defaults.collision_circle.sprite.Texture, data);

        // Each connection is drawn as a thin bar between the centres. Because links exist on both
        // nodes, each bar is drawn once from each end.
        Vector2 pos = new Vector2(Position.X, Position.Z);
        for(int i = 0; i < connections.Length; i++)
        {
            Vector2 con = new Vector2(connections[i].Position.X, connections[i].Position.Z);
            STVisual.Utility.VectorRectangle rect = new STVisual.Utility.VectorRectangle(Vector2.Distance(pos, con) - walk_collision_width, walk_collision_width);
            Vector3 hitbox_middle = (connections[i].Position - Position) * 0.5f + Position;
            hitbox_middle.Y = 0;
            float rot = MathHelper.ToRadians(UserBase.GetAngle(Position, connections[i].Position) * 360);
            data = CollisionTest.Draw(camera, new Vector2(hitbox_middle.X, hitbox_middle.Z), GameData.Defaults.collision_rectangle.sprite, Color.Blue * 0.2f, rect, rot);
            // Vertices 1 and 3 are raised by this node's Y and vertices 0 and 2 by the connected
            // node's Y, each scaled by 91 and the zoom, so the bar follows the height difference.
            float height = Position.Y * 91f * camera.Zoom;
            data[1].Position.Y -= height;
            data[3].Position.Y -= height;
            height = connections[i].Position.Y * 91f * camera.Zoom;
            data[0].Position.Y -= height;
            data[2].Position.Y -= height;
            layer.Add(GameData.Defaults.collision_rectangle.sprite.Texture, data);
        }
    }

    internal void AddConnection(WalkingNode node)
    {
        for(int i = 0; i < connections.Length; i++)
            if(connections[i] == node)
                return;

        InsertConnection(node);
        node.InsertConnection(this);
    }

    public void RemoveNode(WalkingNode node)
    {
        if(!Valid)
            return;

        // Only a valid node unlinks, and the reverse link is removed only if this side had it.
        if(TryRemoveNode(node))
            node.TryRemoveNode(this);
    }

    internal void Destroy()
    {
        for(int i = 0; i < connections.Length; i++)
        {
            // Each neighbour drops its link back to this node before this node's own list is
            // emptied.
            connections[i].TryRemoveNode(this);
        }
        ClearConnections();
        Parent = null;
    }

    internal void ClearConnections()
    {
        connections = new WalkingNode[0];
    }

    public Vector3 GetRandomPositionFrom(Vector3 position)
    {
        // Picks a point in the node for a walker coming from position. If the offset is mostly
        // along one axis and the other offset is under 0.7 of the radius, the walker keeps its
        // lane on that other axis; otherwise it aims at the centre. When the heights match, the
        // result is pulled back toward the walker by a random value times the radius. For example,
        // a node at the origin with radius 1, a walker at (5, 0, 0.3) and a random value of 0.5
        // give about (0.5, 0, 0.33).
        Vector3 dir = Position - position;
        const float forward_x = 0.7f;
        const float forward_z = 0.7f;

        if(dir == Vector3.Zero || Position.Y != position.Y)
            dir = Vector3.Zero;
        else
        {
            dir.Normalize();
            CHash16Bit rand = Main.World.random.GetThreadCopy();
            dir *= rand.NextFloat() * Radius;
        }

        float x = MathHelper.Distance(position.X, Position.X);
        float z = MathHelper.Distance(position.Z, Position.Z);
        if(x > z)
        {
            if(z < Radius * forward_x)
            {
                position.X = Position.X;
                position.Y = Position.Y;
            }
            else
                position = Position;
        }
        else
        {
            if(x < Radius * forward_z)
            {
                position.Y = Position.Y;
                position.Z = Position.Z;
            }
            else
                position = Position;
        }

        return position - dir;
    }

    public void RegisterSpawn()
    {
        last_spawn = Time + max_spawn_interval;
    }

    bool TryRemoveNode(WalkingNode node)
    {
        for(int i = 0; i < connections.Length; i++)
        {
            if(connections[i] != node)
                continue;

            RemoveNodeAt(i);
            return true;
        }

        return false;
    }

    void InsertConnection(WalkingNode node)
    {
        WalkingNode[] next = new WalkingNode[connections.Length + 1];
        connections.CopyTo(next, 0);
        next[connections.Length] = node;
        connections = next;
    }

    void RemoveNodeAt(int id)
    {
        WalkingNode[] next = new WalkingNode[connections.Length - 1];
        for(int i = 0, k = 0; i < connections.Length; i++)
        {
            if(id == i)
                continue;

            next[k++] = connections[i];
        }
        connections = next;
    }
}
