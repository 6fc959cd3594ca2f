/*
 * Stands for the absence of a collision shape: it never collides, has a default box and draws
 * nothing. Each collision query returns a new empty list, and the area grid skips shapes of this
 * type.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STVisual.Utility;
using Sweet_Transit.World;

namespace Sweet_Transit.Entity.Collision
{
    internal class CollisionNone : ICollision
    {
        public VectorRectangle Bounds => default;

        public bool Collides(CollisionCollection collisions, Vector2 position) => false;

        public bool Collides(CollisionCollectionLayers collisions, Vector2 position) => false;

        public bool Collides(CollisionCollection collisions, Vector3 position) => false;

        public bool Collides(CollisionCollectionLayers collisions, Vector3 position) => false;

        public bool Collides(Vector2 center, Vector2 point) => false;

        /// <summary>
        /// A new list is built on each call rather than sharing one instance.
        /// </summary>
        public DynamicArray<CollisionPosition> GetCollisions(CollisionCollection collisions, Vector2 position)
        {
            return new DynamicArray<CollisionPosition>(8);
        }

        public DynamicArray<CollisionPosition> GetCollisions(CollisionCollection collisions, Vector3 position)
        {
            return new DynamicArray<CollisionPosition>(8);
        }

        public void Draw(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 position, Color color)
        {

        }
    }
}
