/*
 * ICollisionCheck exposes a collision shape. ICollisionCheckUser adds drawing that shape with a
 * camera, a batch layer and a color.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using Sweet_Transit.World;

namespace Sweet_Transit.Entity.Collision
{
    public interface ICollisionCheck
    {
        ICollision Collision { get; }
    }

    /// <summary>
    /// DrawCollision takes no position, unlike ICollision.Draw, so the implementer supplies its
    /// own.
    /// </summary>
    public interface ICollisionCheckUser : ICollisionCheck
    {
        void DrawCollision(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color);
    }
}
