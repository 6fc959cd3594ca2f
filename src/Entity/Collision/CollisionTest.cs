/*
 * Performs collision detection between circle, rectangle, rotated-rectangle and multi shapes. A
 * query against a collection first gathers candidates from the collection's area grid using the
 * query shape's box. It then runs an exact pair test on each candidate, chosen by the candidate's
 * runtime type. Pair tests that take the shapes in the other order swap the centres along with the
 * shapes, and the rotated cases compare boxes in each rectangle's own frame.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Helper;
using Sweet_Transit.World;

namespace Sweet_Transit.Entity.Collision
{
    public static class CollisionTest
    {
        /// <summary>
        /// Candidates come from the grid cells under the circle's box; the first one that passes
        /// the exact test ends the search.
        /// </summary>
        public static bool CollidesCircle(
            CollisionCircle circle,
            CollisionCollection collisions,
            Vector2 position)
        {
            DynamicArray<CollisionPosition> buffer = collisions.GetAreaCollisions(new CollisionPosition(position, circle, null), null);

            for (int a = 0; a < buffer.Count; a++)
            {
                if (CollidesCircle(circle, buffer[a].collision, position, buffer[a].position))
                    return true;
            }
            return false;
        }

        public static bool CollidesRect(
            CollisionRectangle rectangle,
            CollisionCollection collisions,
            Vector2 position)
        {
            DynamicArray<CollisionPosition> buffer = collisions.GetAreaCollisions(new CollisionPosition(position, rectangle, null), null);

            for (int a = 0; a < buffer.Count; a++)
            {
                if (CollidesRect(rectangle, buffer[a].collision, position, buffer[a].position))
                    return true;
            }
            return false;
        }

        public static bool CollidesRectRot(
            CollisionRectangleRotated rectangle,
            CollisionCollection collisions,
            Vector2 position)
        {
            DynamicArray<CollisionPosition> buffer = collisions.GetAreaCollisions(new CollisionPosition(position, rectangle, null), null);

            for (int a = 0; a < buffer.Count; a++)
            {
                if (CollidesRectRot(rectangle, buffer[a].collision, position, buffer[a].position))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Tests each element of multi.collisions against the collection and stops at the first
        /// hit. Only circle, rectangle and rotated-rectangle elements are tested; elements of any
        /// other type contribute nothing.
        /// </summary>
        public static bool CollidesMulti(
            CollisionMulti multi,
            CollisionCollection collisions,
            Vector2 position)
        {
            for (int a = 0; a < multi.collisions.Length; a++)
            {
                if (multi.collisions[a] is CollisionCircle && CollidesCircle((CollisionCircle)multi.collisions[a], collisions, position))
                    return true;
                if (multi.collisions[a] is CollisionRectangle && CollidesRect((CollisionRectangle)multi.collisions[a], collisions, position))
                    return true;
                if (multi.collisions[a] is CollisionRectangleRotated && CollidesRectRot((CollisionRectangleRotated)multi.collisions[a], collisions, position))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Convenience form: allocates a scratch buffer and a result list on each call and returns
        /// the candidates that pass the exact test.
        /// </summary>
        internal static DynamicArray<CollisionPosition> GetCollisionsCircle(
            CollisionCircle circle,
            CollisionCollection collisions,
            Vector2 position)
        {
            DynamicArray<CollisionPosition> collides = new DynamicArray<CollisionPosition>(8);
            GetCollisionsCircle(circle, collisions, position, new DynamicArray<CollisionPosition>(8), collides);
            return collides;
        }

        /// <summary>
        /// Reduces the 3D position to (X, Z) before querying.
        /// </summary>
        internal static DynamicArray<CollisionPosition> GetCollisionsCircle(
            CollisionCircle circle,
            CollisionCollection collisions,
            Vector3 position)
        {
            return GetCollisionsCircle(circle, collisions, new Vector2(position.X, position.Z));
        }

        internal static DynamicArray<CollisionPosition> GetCollisionsRect(
            CollisionRectangle rectangle,
            CollisionCollection collisions,
            Vector2 position)
        {
            DynamicArray<CollisionPosition> collides = new DynamicArray<CollisionPosition>(8);
            GetCollisionsRect(rectangle, collisions, position, new DynamicArray<CollisionPosition>(8), collides);
            return collides;
        }

        internal static DynamicArray<CollisionPosition> GetCollisionsRect(
            CollisionRectangle rectangle,
            CollisionCollection collisions,
            Vector3 position)
        {
            return GetCollisionsRect(rectangle, collisions, new Vector2(position.X, position.Z));
        }

        internal static DynamicArray<CollisionPosition> GetCollisionsRectRot(
            CollisionRectangleRotated rectangle,
            CollisionCollection collisions,
            Vector2 position)
        {
            DynamicArray<CollisionPosition> collides = new DynamicArray<CollisionPosition>(8);
            GetCollisionsRectRot(rectangle, collisions, position, new DynamicArray<CollisionPosition>(8), collides);
            return collides;
        }

        internal static DynamicArray<CollisionPosition> GetCollisionsRectRot(
            CollisionRectangleRotated rectangle,
            CollisionCollection collisions,
            Vector3 position)
        {
            return GetCollisionsRectRot(rectangle, collisions, new Vector2(position.X, position.Z));
        }

        /// <summary>
        /// Core form for callers that supply their own lists: buffer receives the grid candidates,
        /// while collides is only appended to and never cleared here, so results accumulate across
        /// calls that reuse it. Matches are added with the shared comparer, which identifies
        /// entries by shape and position.
        /// </summary>
        internal static void GetCollisionsCircle(
                            CollisionCircle circle,
                            CollisionCollection collisions,
                            Vector2 position,
                            DynamicArray<CollisionPosition> buffer,
                            DynamicArray<CollisionPosition> collides)
        {
            collisions.GetAreaCollisions(new CollisionPosition(position, circle, null), buffer);
            for (int a = 0; a < buffer.Count; a++)
            {
                if (CollidesCircle(circle, buffer[a].collision, position, buffer[a].position))
                    collides.Add(buffer[a], CollisionCollection.AreaCollisions.CompareCollisionItems);
            }
        }

        internal static void GetCollisionsCircle(
            CollisionCircle circle,
            CollisionCollection collisions,
            Vector3 position,
            DynamicArray<CollisionPosition> buffer,
            DynamicArray<CollisionPosition> collides)
        {
            GetCollisionsCircle(circle, collisions, new Vector2(position.X, position.Z), buffer, collides);
        }

        /// <summary>
        /// Same flow as the circle form, using the rectangle pair tests.
        /// </summary>
        internal static void GetCollisionsRect(
                            CollisionRectangle rectangle,
                            CollisionCollection collisions,
                            Vector2 position,
                            DynamicArray<CollisionPosition> buffer,
                            DynamicArray<CollisionPosition> collides)
        {
            collisions.GetAreaCollisions(new CollisionPosition(position, rectangle, null), buffer);
            for (int a = 0; a < buffer.Count; a++)
            {
                if (CollidesRect(rectangle, buffer[a].collision, position, buffer[a].position))
                    collides.Add(buffer[a], CollisionCollection.AreaCollisions.CompareCollisionItems);
            }
        }

        internal static void GetCollisionsRect(
            CollisionRectangle rectangle,
            CollisionCollection collisions,
            Vector3 position,
            DynamicArray<CollisionPosition> buffer,
            DynamicArray<CollisionPosition> collides)
        {
            GetCollisionsRect(rectangle, collisions, new Vector2(position.X, position.Z), buffer, collides);
        }

        /// <summary>
        /// Same flow as the circle form, using the rotated-rectangle pair tests.
        /// </summary>
        internal static void GetCollisionsRectRot(
                            CollisionRectangleRotated rectangle,
                            CollisionCollection collisions,
                            Vector2 position,
                            DynamicArray<CollisionPosition> buffer,
                            DynamicArray<CollisionPosition> collides)
        {
            collisions.GetAreaCollisions(new CollisionPosition(position, rectangle, null), buffer);
            for (int a = 0; a < buffer.Count; a++)
            {
                if (CollidesRectRot(rectangle, buffer[a].collision, position, buffer[a].position))
                    collides.Add(buffer[a], CollisionCollection.AreaCollisions.CompareCollisionItems);
            }
        }

        internal static void GetCollisionsRectRot(
            CollisionRectangleRotated rectangle,
            CollisionCollection collisions,
            Vector3 position,
            DynamicArray<CollisionPosition> buffer,
            DynamicArray<CollisionPosition> collides)
        {
            GetCollisionsRectRot(rectangle, collisions, new Vector2(position.X, position.Z), buffer, collides);
        }

        /// <summary>
        /// Picks the pair test by the other shape's runtime type. A multi shape counts as hit when
        /// any of its parts is; any other type, including the no-collision shape, gives false.
        /// </summary>
        public static bool CollidesCircle(CollisionCircle circle, ICollision other, Vector2 center_a, Vector2 center_b)
        {
            if (other is CollisionCircle)
                return CollidesCircleToCircle(circle, (CollisionCircle)other, center_a, center_b);
            if (other is CollisionRectangle)
                return CollidesCircleToRect(circle, (CollisionRectangle)other, center_a, center_b);
            if (other is CollisionRectangleRotated)
                return CollidesCircleToRectRot(circle, (CollisionRectangleRotated)other, center_a, center_b);
            if (other is CollisionMulti)
            {
                CollisionMulti multi = (CollisionMulti)other;
                for (int a = 0; a < multi.collisions.Length; a++)
                {
                    if (CollidesCircle(circle, multi.collisions[a], center_a, center_b))
                        return true;
                }
            }
            return false;
        }

        public static bool CollidesRect(CollisionRectangle rectangle, ICollision other, Vector2 center_a, Vector2 center_b)
        {
            if (other is CollisionRectangle)
                return CollidesRectToRect(rectangle, (CollisionRectangle)other, center_a, center_b);
            // The circle-rectangle test takes the circle first, so the shapes and their centres
            // are swapped together; swapping only one would test the wrong placement.
            if (other is CollisionCircle)
                return CollidesCircleToRect((CollisionCircle)other, rectangle, center_b, center_a);
            // Likewise swapped so the rotated rectangle comes first.
            if (other is CollisionRectangleRotated)
                return CollidesRectRotToRect((CollisionRectangleRotated)other, rectangle, center_b, center_a);
            if (other is CollisionMulti)
            {
                CollisionMulti multi = (CollisionMulti)other;
                for (int a = 0; a < multi.collisions.Length; a++)
                {
                    if (CollidesRect(rectangle, multi.collisions[a], center_a, center_b))
                        return true;
                }
            }
            return false;
        }

        public static bool CollidesRectRot(CollisionRectangleRotated rectangle, ICollision other, Vector2 center_a, Vector2 center_b)
        {
            // The circle and its centre are moved to the front to fit the circle-first test.
            if (other is CollisionCircle)
                return CollidesCircleToRectRot((CollisionCircle)other, rectangle, center_b, center_a);
            if (other is CollisionRectangleRotated)
                return CollidesRectRotToRectRot(rectangle, (CollisionRectangleRotated)other, center_a, center_b);
            if (other is CollisionRectangle)
                return CollidesRectRotToRect(rectangle, (CollisionRectangle)other, center_a, center_b);
            if (other is CollisionMulti)
            {
                CollisionMulti multi = (CollisionMulti)other;
                for (int a = 0; a < multi.collisions.Length; a++)
                {
                    if (CollidesRectRot(rectangle, multi.collisions[a], center_a, center_b))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the true distance, so touching circles count: radii 1 and 2 with centres 3 apart
        /// collide.
        /// </summary>
        public static bool CollidesCircleToCircle(CollisionCircle a, CollisionCircle b, Vector2 center_a, Vector2 center_b)
        {
            return (center_b - center_a).Length() <= a.Radius + b.Radius;
        }

        /// <summary>
        /// A circle whose centre lies inside the placed rectangle is a hit at once. Otherwise the
        /// circle's own point test is run against the rectangle point that GetClosest returns for
        /// the centre.
        /// </summary>
        public static bool CollidesCircleToRect(CollisionCircle a, CollisionRectangle b, Vector2 center_a, Vector2 center_b)
        {
            VectorRectangle rectangle = b.rectangle;
            rectangle.Offset(center_b.X, center_b.Y);
            if (rectangle.Intersects(center_a.X, center_a.Y))
                return true;
            return a.Collides(center_a, VectorRectangleUtility.GetClosest(rectangle, center_a));
        }

        /// <summary>
        /// Turns the circle's centre about the rectangle's centre into the rectangle's frame, then
        /// runs the same two checks against the unrotated rectangle. A circle is unchanged by the
        /// turn, so only its centre needs moving.
        /// </summary>
        public static bool CollidesCircleToRectRot(CollisionCircle a, CollisionRectangleRotated b, Vector2 center_a, Vector2 center_b)
        {
            VectorRectangle rectangle = b.rectangle;
            rectangle.Offset(center_b.X, center_b.Y);
            center_a = b.RotatePoint(center_a - center_b) + center_b;
            if (rectangle.Intersects(center_a.X, center_a.Y))
                return true;
            return a.Collides(center_a, VectorRectangleUtility.GetClosest(rectangle, center_a));
        }

        /// <summary>
        /// Places both rectangles at their centres and uses the strict overlap test.
        /// </summary>
        public static bool CollidesRectToRect(CollisionRectangle a, CollisionRectangle b, Vector2 center_a, Vector2 center_b)
        {
            VectorRectangle rect_a = a.rectangle;
            rect_a.Offset(center_a.X, center_a.Y);
            VectorRectangle rect_b = b.rectangle;
            rect_b.Offset(center_b.X, center_b.Y);
            return CollidesRect(rect_a, rect_b);
        }

        /// <summary>
        /// Each call checks the second rectangle against the first one's two axes. A hit needs both
        /// calls to pass, which covers all four axes of a separating-axis test.
        /// </summary>
        public static bool CollidesRectRotToRectRot(CollisionRectangleRotated a, CollisionRectangleRotated b, Vector2 center_a, Vector2 center_b)
        {
            return CollidesSAT(a.rectangle, b.rectangle, center_a, center_b, a.angle, b.angle)
                && CollidesSAT(b.rectangle, a.rectangle, center_b, center_a, b.angle, a.angle);
        }

        /// <summary>
        /// The axis-aligned rectangle is treated as a rotated one with angle 0.
        /// </summary>
        public static bool CollidesRectRotToRect(CollisionRectangleRotated a, CollisionRectangle b, Vector2 center_a, Vector2 center_b)
        {
            return CollidesSAT(a.rectangle, b.rectangle, center_a, center_b, a.angle, 0f)
                && CollidesSAT(b.rectangle, a.rectangle, center_b, center_a, 0f, a.angle);
        }

        /// <summary>
        /// Brings b's corners into a's frame. The corners are turned by -angle_b into ground
        /// orientation, shifted by the centre offset so they are relative to center_a, then turned
        /// by angle_a. The box around those points is compared with a, which tells whether the
        /// rectangles overlap along a's two axes only.
        /// </summary>
        public static bool CollidesSAT(VectorRectangle a, VectorRectangle b, Vector2 center_a, Vector2 center_b,
                    float angle_a, float angle_b)
        {
            Vector2[] vertices = CollisionRectangleRotated.GetVertices(b, -angle_b);
            Vector2 diff = center_b - center_a;
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] += diff;
                vertices[i] = CollisionRectangleRotated.RotatePoint(vertices[i], angle_a);
            }

            return CollidesRect(a, CollisionRectangleRotated.GetBounds(vertices));
        }

        /// <summary>
        /// Strict comparisons: rectangles that only share an edge do not collide. Example: a
        /// (0,0,1,1) and b (1,0,2,1) give a.x2 &lt;= b.x1, so the result is false.
        /// </summary>
        public static bool CollidesRect(VectorRectangle a, VectorRectangle b)
        {
            return !(a.x1 >= b.x2 ||
                     a.x2 <= b.x1 ||
                     a.y1 >= b.y2 ||
                     a.y2 <= b.y1);
        }

        /// <summary>
        /// Returns null for a fully transparent colour without building vertices. Otherwise the
        /// shape is placed at height 0 with the 2D position's Y used as Z, and angle is passed to
        /// the sprite.
        /// </summary>
        public static VertexPositionColorTexture[] Draw(Camera camera, Vector2 position, SpriteDirectional sprite, Color color, VectorRectangle rectangle, float angle = 0)
        {
            if (color.A == 0)
                return null;
            return sprite.GetWorldSprite(
                camera,
                new Vector3(position.X, 0f, position.Y),
                color,
                0,
                0,
                rectangle,
                angle
            );
        }
    }
}
