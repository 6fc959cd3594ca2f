/*
 * Shared contract for collision shapes: a local Bounds box for the area grid, hit tests against
 * single or layered collections at 2D or 3D positions, a single-point test and queries that return
 * the shapes hit.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STVisual.Utility;
using Sweet_Transit.World;

namespace Sweet_Transit.Entity.Collision
{
    public interface ICollision
    {
        VectorRectangle Bounds { get; }
        bool Collides(CollisionCollection collisions, Vector2 position);
        bool Collides(CollisionCollectionLayers collisions, Vector2 position);
        bool Collides(CollisionCollection collisions, Vector3 position);
        bool Collides(CollisionCollectionLayers collisions, Vector3 position);
        /// <summary>
        /// center is where the shape is placed; point is given in the same ground coordinates.
        /// </summary>
        bool Collides(Vector2 center, Vector2 point);
        /// <summary>
        /// Returns the colliding entries themselves rather than only whether any exists.
        /// </summary>
        DynamicArray<CollisionPosition> GetCollisions(CollisionCollection collisions, Vector2 position);
        DynamicArray<CollisionPosition> GetCollisions(CollisionCollection collisions, Vector3 position);
        void Draw(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 position, Color color);
    }
}
