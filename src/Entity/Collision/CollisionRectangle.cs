/*
 * Axis-aligned rectangle shape, stored relative to its placement position and used directly as its
 * Bounds. Collection queries go to CollisionTest, and layered queries try each layer until one
 * hits. 3D positions are projected onto X/Z.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STVisual.DefReader;
using STVisual.Utility;
using Sweet_Transit.World;

namespace Sweet_Transit.Entity.Collision
{
    public class CollisionRectangle : ICollision
    {
        internal VectorRectangle rectangle;
        public VectorRectangle Bounds => rectangle;

        public CollisionRectangle(VectorRectangle rectangle)
        {
            this.rectangle = rectangle;
        }

        public CollisionRectangle(DefValueArray definition)
        {
            // A definition without collision_rectangle gets a default-constructed rectangle.
            rectangle = definition.GetVectorRectangle("collision_rectangle", new VectorRectangle());
        }

        public bool Collides(CollisionCollection collisions, Vector2 position)
        {
            return CollisionTest.CollidesRect(this, collisions, position);
        }

        /// <summary>
        /// Returns on the first layer that reports a hit.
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

        public bool Collides(CollisionCollection collisions, Vector3 position)
        {
            return Collides(collisions, new Vector2(position.X, position.Z));
        }

        public bool Collides(CollisionCollectionLayers collisions, Vector3 position)
        {
            return Collides(collisions, new Vector2(position.X, position.Z));
        }

        /// <summary>
        /// Builds a new shape from the rectangle passed through Expand(amount).
        /// </summary>
        public CollisionRectangle GetExpanded(float amount)
        {
            VectorRectangle expanded = rectangle;
            expanded.Expand(amount);
            return new CollisionRectangle(expanded);
        }

        /// <summary>
        /// Moves the rectangle to center and asks Intersects whether it contains point.
        /// </summary>
        public bool Collides(Vector2 center, Vector2 point)
        {
            VectorRectangle shifted = rectangle;
            shifted.Offset(center.X, center.Y);
            return shifted.Intersects(point.X, point.Y);
        }

        public DynamicArray<CollisionPosition> GetCollisions(CollisionCollection collisions, Vector2 position)
        {
            return CollisionTest.GetCollisionsRect(this, collisions, position);
        }

        public DynamicArray<CollisionPosition> GetCollisions(CollisionCollection collisions, Vector3 position)
        {
            return CollisionTest.GetCollisionsRect(this, collisions, position);
        }

        /// <summary>
        /// Draws the default rectangle sprite stretched over Bounds at position.
        /// </summary>
        public void Draw(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 position, Color color)
        {
            VertexPositionColorTexture[] vertices = CollisionTest.Draw(camera, position, GameData.Defaults.collision_rectangle.sprite, color, Bounds);
            layer.Add(GameData.Defaults.collision_rectangle.sprite.Texture, vertices);
        }
    }
}
