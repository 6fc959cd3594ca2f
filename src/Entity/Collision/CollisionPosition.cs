/*
 * Pairs a collision shape with its placement on the ground plane and an arbitrary user object.
 * Start and End turn the shape's local box into ground coordinates by adding the position, and the
 * area grid uses them to pick cells.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using Sweet_Transit.World;

namespace Sweet_Transit.Entity.Collision
{
    public struct CollisionPosition
    {
        public Vector2 position;
        public ICollision collision;
        public object user;

        /// <summary>
        /// Reads collision.Bounds, so collision must be set. Example: position (10,5) with a circle
        /// of radius 2 gives Start (8,3) and End (12,7).
        /// </summary>
        public Vector2 Start => new Vector2(position.X + collision.Bounds.x1, position.Y + collision.Bounds.y1);

        public Vector2 End => new Vector2(position.X + collision.Bounds.x2, position.Y + collision.Bounds.y2);

        public CollisionPosition(Vector2 position, ICollision collision, object user)
        {
            this.position = position;
            this.collision = collision;
            this.user = user;
        }

        /// <summary>
        /// Takes X and Z from the 3D position; Y is dropped.
        /// </summary>
        public CollisionPosition(Vector3 position, ICollision collision, object user)
        {
            this.position = new Vector2(position.X, position.Z);
            this.collision = collision;
            this.user = user;
        }

        public void Draw(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color)
        {
            collision.Draw(camera, layer, position, color);
        }
    }
}
