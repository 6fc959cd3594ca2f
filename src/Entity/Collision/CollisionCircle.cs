/*
 * Circular collision shape. It tests against a CollisionCollection by passing itself to
 * CollisionTest, and it checks a CollisionCollectionLayers one layer at a time, stopping at the
 * first layer that reports a hit. Three-dimensional positions are reduced to their X and Z
 * components, so collision runs on the horizontal plane. The Radius setter keeps the diameter and
 * the square bounds in step with the radius.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STVisual.DefReader;
using STVisual.Utility;
using Sweet_Transit.GameData;
using Sweet_Transit.World;

namespace Sweet_Transit.Entity.Collision
{
    public class CollisionCircle : ICollision
    {
        /// <summary>
        /// Written only through the Radius setter, so radius, diameter and bounds always describe
        /// the same circle.
        /// </summary>
        private float radius;
        private float diameter;
        private VectorRectangle bounds;

        internal float Radius
        {
            get => radius;
            set
            {
                radius = value;

                // Bounds are rebuilt from the full width on every set: a radius of 3 gives a
                // diameter of 6, and a VectorRectangle is built from 6.
                diameter = 2 * value;
                bounds = new VectorRectangle(diameter);
            }
        }

        public VectorRectangle Bounds => bounds;

        public CollisionCircle(float radius)
        {
            Radius = radius;
        }

        public CollisionCircle(DefValueArray definition)
        {
            // A definition without "collision_radius" gives radius 0, so Collides(center, point)
            // then succeeds only for a point exactly at the center.
            Radius = definition.GetFloat("collision_radius", 0);
        }

        public bool Collides(CollisionCollection collisions, Vector2 position)
        {
            return CollisionTest.CollidesCircle(this, collisions, position);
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
            // The Y (height) component is dropped; X and Z become the 2D position.
            return Collides(collisions, new Vector2(position.X, position.Z));
        }

        public bool Collides(CollisionCollectionLayers collisions, Vector3 position)
        {
            return Collides(collisions, new Vector2(position.X, position.Z));
        }

        public bool Collides(Vector2 center, Vector2 point)
        {
            // Inclusive test, so a point on the rim counts: with radius 2, a distance of exactly 2
            // returns true.
            return Vector2.Distance(center, point) <= radius;
        }

        public DynamicArray<CollisionPosition> GetCollisions(CollisionCollection collisions, Vector2 position)
        {
            return CollisionTest.GetCollisionsCircle(this, collisions, position);
        }

        public DynamicArray<CollisionPosition> GetCollisions(CollisionCollection collisions, Vector3 position)
        {
            return CollisionTest.GetCollisionsCircle(this, collisions, position);
        }

        public void Draw(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 position, Color color)
        {
            // Uses the shared default collision_circle sprite, sized by this circle's Bounds, and
            // queues the vertices under that sprite's texture.
            var vertices = CollisionTest.Draw(camera, position, Defaults.collision_circle.sprite, color, Bounds, 0);
            layer.Add(Defaults.collision_circle.sprite.Texture, vertices);
        }
    }
}
