/*
 * Rectangle turned by an angle around its placement position. It keeps the unrotated rectangle
 * plus the angle in radians, and point tests turn the point into the rectangle's own frame instead
 * of turning the rectangle. Bounds is the axis-aligned box around the four corners turned by angle
 * and is used by the area grid. It is computed only in the constructors.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STVisual.DefReader;
using STVisual.Utility;
using Sweet_Transit.World;
using System;

namespace Sweet_Transit.Entity.Collision
{
    public class CollisionRectangleRotated : ICollision
    {
        /// <summary>
        /// Local, unrotated rectangle; offsets are relative to the placement position.
        /// </summary>
        internal VectorRectangle rectangle;
        /// <summary>
        /// Radians; both constructors convert from degrees.
        /// </summary>
        internal float angle;

        private VectorRectangle bounds;
        public VectorRectangle Bounds => bounds;

        public CollisionRectangleRotated(VectorRectangle rectangle, float degrees)
        {
            this.rectangle = rectangle;
            this.angle = MathHelper.ToRadians(degrees);
            GetBounds();
        }

        public CollisionRectangleRotated(DefValueArray definition)
        {
            rectangle = definition.GetVectorRectangle("collision_rectangle", new VectorRectangle());
            // A missing collision_rectangle_rotation gives angle 0.
            angle = MathHelper.ToRadians(definition.GetFloat("collision_rectangle_rotation", 0f));
            GetBounds();
        }

        private void GetBounds()
        {
            bounds = GetBounds(rectangle, angle);
        }

        /// <summary>
        /// Example: rectangle (-2,-1,2,1) at 90 degrees has turned corners (-1,2), (-1,-2), (1,2)
        /// and (1,-2), so the box is (-1,-2,1,2).
        /// </summary>
        public static VectorRectangle GetBounds(VectorRectangle rectangle, float angle)
        {
            return GetBounds(GetVertices(rectangle, angle));
        }

        public static VectorRectangle GetBounds(Vector2[] vertices)
        {
            return new VectorRectangle(
                Min(vertices[0].X, vertices[1].X, vertices[2].X, vertices[3].X),
                Min(vertices[0].Y, vertices[1].Y, vertices[2].Y, vertices[3].Y),
                Max(vertices[0].X, vertices[1].X, vertices[2].X, vertices[3].X),
                Max(vertices[0].Y, vertices[1].Y, vertices[2].Y, vertices[3].Y)
            );
        }

        public Vector2[] GetVertices()
        {
            return GetVertices(rectangle, angle);
        }

        /// <summary>
        /// Corners come in the order (x1,y1), (x2,y1), (x1,y2), (x2,y2), which is not a path around
        /// the edge; the code here only takes their bounds or the single points.
        /// </summary>
        public static Vector2[] GetVertices(VectorRectangle rectangle, float angle)
        {
            return new Vector2[]
            {
                RotatePoint(new Vector2(rectangle.x1, rectangle.y1), angle),
                RotatePoint(new Vector2(rectangle.x2, rectangle.y1), angle),
                RotatePoint(new Vector2(rectangle.x1, rectangle.y2), angle),
                RotatePoint(new Vector2(rectangle.x2, rectangle.y2), angle)
            };
        }

        public bool Collides(CollisionCollection collisions, Vector2 position)
        {
            return CollisionTest.CollidesRectRot(this, collisions, position);
        }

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

        public bool Collides(Vector2 center, Vector2 point)
        {
            // Turns point about center into the rectangle's frame, then tests it against the
            // unrotated rectangle placed at center.
            VectorRectangle shifted = rectangle;
            shifted.Offset(center.X, center.Y);
            point = RotatePoint(point - center) + center;
            return shifted.Intersects(point.X, point.Y);
        }

        public DynamicArray<CollisionPosition> GetCollisions(CollisionCollection collisions, Vector2 position)
        {
            return CollisionTest.GetCollisionsRectRot(this, collisions, position);
        }

        public DynamicArray<CollisionPosition> GetCollisions(CollisionCollection collisions, Vector3 position)
        {
            return CollisionTest.GetCollisionsRectRot(this, collisions, position);
        }

        internal Vector2 RotatePoint(Vector2 point)
        {
            return RotatePoint(point, angle);
        }

        /// <summary>
        /// Undoes RotatePoint by using the negated angle.
        /// </summary>
        internal Vector2 InverseRotatePoint(Vector2 point)
        {
            return RotatePoint(point, -angle);
        }

        /// <summary>
        /// Computes (x cos + y sin, y cos - x sin). At 90 degrees cos is about 0 and sin is 1, so
        /// (1,0) becomes (0,-1) and (0,1) becomes (1,0).
        /// </summary>
        internal static Vector2 RotatePoint(Vector2 point, float angle)
        {
            float c = (float)Math.Cos(angle);
            float s = (float)Math.Sin(angle);
            return new Vector2(point.X * c + point.Y * s, point.Y * c - point.X * s);
        }

        public void Draw(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 position, Color color)
        {
            // The sprite is given -angle, the inverse of the turn RotatePoint applies.
            VertexPositionColorTexture[] vertices = CollisionTest.Draw(camera, position, GameData.Defaults.collision_rectangle.sprite, color, rectangle, -angle);
            layer.Add(GameData.Defaults.collision_rectangle.sprite.Texture, vertices);
        }

        /// <summary>
        /// Smallest of four values; the strict comparisons keep the earliest on ties.
        /// </summary>
        private static float Min(float a, float b, float c, float d)
        {
            if (b < a)
                a = b;
            if (c < a)
                a = c;
            if (d < a)
                a = d;
            return a;
        }

        private static float Max(float a, float b, float c, float d)
        {
            if (b > a)
                a = b;
            if (c > a)
                a = c;
            if (d > a)
                a = d;
            return a;
        }
    }
}
