/*
 * Declares a collision shape with a bounding rectangle and point tests. The tests work against a
 * single collision collection, a layered one, or a bare center. It also has queries that return
 * the colliding positions, and a draw call that renders the shape into a batch layer at a position
 * and color.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using Sweet_Transit.World;
using STVisual.Utility;
using static STMG.Drawing.DrawSpriteCollection<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, STMG.Drawing.DrawTexture>;

namespace Sweet_Transit.Entity.Collision
{
    public interface ICollision
    {
        VectorRectangle Bounds { get; }

        /// <summary>
        /// Each kind of collection gets a 2D and a 3D position overload, so a caller with a height
        /// value can pass it straight through.
        /// </summary>
        bool Collides(CollisionCollection collisions, Vector2 position);
        bool Collides(CollisionCollectionLayers collisions, Vector2 position);
        bool Collides(CollisionCollection collisions, Vector3 position);
        bool Collides(CollisionCollectionLayers collisions, Vector3 position);

        /// <summary>
        /// Tests a point against this shape placed at center, without looking at any collection.
        /// </summary>
        bool Collides(Vector2 center, Vector2 point);

        /// <summary>
        /// Unlike Collides, returns the matching positions as a DynamicArray instead of a yes/no
        /// answer.
        /// </summary>
        DynamicArray<CollisionPosition> GetCollisions(CollisionCollection collisions, Vector2 position);
        DynamicArray<CollisionPosition> GetCollisions(CollisionCollection collisions, Vector3 position);

        void Draw(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 position, Color color);
    }
}
