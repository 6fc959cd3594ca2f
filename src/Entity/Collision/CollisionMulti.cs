/*
 * Composite shape made of several ICollision parts. It is built either from code or from each
 * child definition chosen by the "Collision" pattern, through GetCollision.Get. Bounds is the
 * union of the parts' bounds. Point and collection tests succeed when any part hits. GetCollisions
 * merges each part's results, keeping one entry per user, and Draw draws every part at the same
 * position.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STVisual.DefReader;
using STVisual.Utility;
using Sweet_Transit.World;

namespace Sweet_Transit.Entity.Collision
{
    public class CollisionMulti : ICollision
    {
        internal ICollision[] collisions;
        private VectorRectangle bounds;
        public VectorRectangle Bounds => bounds;

        public CollisionMulti(params ICollision[] collisions)
        {
            this.collisions = collisions;

            GetBounds();
        }

        public CollisionMulti(DefValueArray definition)
        {
            var defs = definition.GetChildArray(new System.Text.RegularExpressions.Regex("Collision"));
            collisions = new ICollision[defs.Length];
            for (int i = 0; i < collisions.Length; i++)
            {
                // Each matched child becomes one part, in the order returned.
                collisions[i] = GetCollision.Get(defs[i]);
            }
            GetBounds();
        }

        private void GetBounds()
        {
            // Needs at least one part, because an empty array throws here. Parts with bounds
            // (-1,-1,1,1) and (0,-3,2,0) give a union of (-1,-3,2,1).
            bounds = collisions[0].Bounds;
            for (int i = 1; i < collisions.Length; i++)
            {
                bounds.x1 = Min(bounds.x1, collisions[i].Bounds.x1);
                bounds.y1 = Min(bounds.y1, collisions[i].Bounds.y1);

                bounds.x2 = Max(bounds.x2, collisions[i].Bounds.x2);
                bounds.y2 = Max(bounds.y2, collisions[i].Bounds.y2);
            }
        }

        public bool Collides(CollisionCollection collisions, Vector2 position)
        {
            // The collection test is handed to CollisionTest.CollidesMulti, not done per part
            // here.
            return CollisionTest.CollidesMulti(this, collisions, position);
        }

        public bool Collides(CollisionCollectionLayers collisions, Vector2 position)
        {
            for (int i = 0; i < collisions.Count; i++)
            {
                if (Collides(collisions[i], position)) return true;
            }
            return false;
        }

        public bool Collides(CollisionCollection collisions, Vector3 position)
        {
            return Collides(collisions, new Vector2(position.X, position.Z));
        }

        public bool Collides(CollisionCollectionLayers collisions, Vector3 position)
        {
            return Collides(collisions, new Vector2(position.X, position.Z));
        }

        /// <summary>
        /// Every part is tested against the same center; no per-part offset is applied here.
        /// </summary>
        public bool Collides(Vector2 center, Vector2 point)
        {
            for (int i = 0; i < this.collisions.Length; i++)
            {
                if (this.collisions[i].Collides(center, point)) return true;
            }
            return false;
        }

        public DynamicArray<CollisionPosition> GetCollisions(CollisionCollection collisions, Vector2 position)
        {
            DynamicArray<CollisionPosition> items = new DynamicArray<CollisionPosition>(8);

            for (int i = 0; i < this.collisions.Length; i++)
            {
                var collides = this.collisions[i].GetCollisions(collisions, position);

                for (int j = 0; j < collides.Count; j++)
                {
                    // Parts often find the same neighbour, so entries are merged by user to give
                    // one result per user.
                    items.Add(collides[j], CollisionCollection.AreaCollisions.CompareCollisionItems);
                }
            }
            return items;
        }

        public DynamicArray<CollisionPosition> GetCollisions(CollisionCollection collisions, Vector3 position)
        {
            // As with the other 3D overloads, height is dropped and X and Z are used.
            return GetCollisions(collisions, new Vector2(position.X, position.Z));
        }

        public void Draw(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 position, Color color)
        {
            for (int i = 0; i < collisions.Length; i++)
            {
                collisions[i].Draw(camera, layer, position, color);
            }
        }

        private float Min(float a, float b)
        {
            return a < b ? a : b;
        }

        private float Max(float a, float b)
        {
            return a > b ? a : b;
        }
    }
}
