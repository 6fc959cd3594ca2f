/*
 * A circle collision shape centred on its placement position. Grid lookups use its square Bounds,
 * and queries against a collection are handed to CollisionTest. Queries against layered
 * collections try each layer in turn, and 3D positions are projected onto the X/Z plane.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STVisual.DefReader;
using STVisual.Utility;
using Sweet_Transit.World;

namespace Sweet_Transit.Entity.Collision
{
    public class CollisionCircle : ICollision
    {
        /// <summary>
        /// Square box from -radius to radius on both axes, relative to the centre; the area grid
        /// places the circle in cells by this box.
        /// </summary>
        private VectorRectangle bounds;
        public VectorRectangle Bounds => bounds;

        internal float radius;
        public float Radius => radius;

        public CollisionCircle(float radius)
        {
            this.radius = radius;
            this.bounds = new VectorRectangle(-radius, -radius, radius, radius);
        }

        public CollisionCircle(DefValueArray definition)
        {
            // A definition without collision_radius yields radius 0.
            radius = definition.GetFloat("collision_radius", 0f);
            bounds = new VectorRectangle(-radius, -radius, radius, radius);
        }

        public bool Collides(CollisionCollection collisions, Vector2 position)
        {
            return CollisionTest.CollidesCircle(this, collisions, position);
        }

        /// <summary>
        /// True as soon as any layer reports a hit; later layers are not checked.
        /// </summary>
        public bool Collides(CollisionCollectionLayers collisions, Vector2 position)
        {
            for (int a = 0; a < collisions.Count; a++)
            {
                if (Collides(collisions[a], position))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The 3D position is reduced to (X, Z), the ground plane used throughout the collision
        /// code.
        /// </summary>
        public bool Collides(CollisionCollection collisions, Vector3 position)
        {
            return Collides(collisions, new Vector2(position.X, position.Z));
        }

        public bool Collides(CollisionCollectionLayers collisions, Vector3 position)
        {
            return Collides(collisions, new Vector2(position.X, position.Z));
        }

        /// <summary>
        /// Compares squared distance with squared radius, so no square root is taken and a point
        /// exactly on the edge counts. Example: radius 2, centre (0,0), point (1,1): 2 &lt;= 4, so
        /// true.
        /// </summary>
        public bool Collides(Vector2 center, Vector2 point)
        {
            return (center - point).LengthSquared() <= radius * radius;
        }

        public DynamicArray<CollisionPosition> GetCollisions(CollisionCollection collisions, Vector2 position)
        {
            return CollisionTest.GetCollisionsCircle(this, collisions, position);
        }

        public DynamicArray<CollisionPosition> GetCollisions(CollisionCollection collisions, Vector3 position)
        {
            return CollisionTest.GetCollisionsCircle(this, collisions, position);
        }

        /// <summary>
        /// Draws the default circle sprite stretched over the circle's box at position.
        /// </summary>
        public void Draw(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 position, Color color)
        {
            VertexPositionColorTexture[] array = CollisionTest.Draw(camera, position, GameData.Defaults.collision_circle.sprite, color, new VectorRectangle(-radius, -radius, radius, radius));
            layer.Add(GameData.Defaults.collision_circle.sprite.Texture, array);
        }
    }
}
