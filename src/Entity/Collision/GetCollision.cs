/*
 * Chooses a collision shape for a definition. Child blocks matched by the regex take precedence:
 * one child is parsed by these same rules, and several become a multi shape. Otherwise a nonzero
 * rotation picks the rotated rectangle before radius and rectangle values are checked. A
 * definition with none of these gets the no-collision shape.
 */
using STVisual.DefReader;
using System.Text.RegularExpressions;

namespace Sweet_Transit.Entity.Collision
{
    public static class GetCollision
    {
        public static ICollision Get(DefValueArray definition)
        {
            DefValueArray[] collisions = definition.GetChildArray(new Regex("Collision"));
            if (collisions.Length == 1)
                return Get(collisions[0]);
            if (collisions.Length > 1)
                return new CollisionMulti(definition);
            // A rotation of exactly 0 falls through, so such a rectangle becomes the axis-aligned
            // kind.
            if (definition.GetFloat("collision_rectangle_rotation", 0f) != 0f)
                return new CollisionRectangleRotated(definition);
            if (definition.ContainsValue("collision_radius"))
                return new CollisionCircle(definition);
            if (definition.ContainsValue("collision_rectangle"))
                return new CollisionRectangle(definition);
            return new CollisionNone();
        }
    }
}
