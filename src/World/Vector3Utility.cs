/*
 * Adds an X/Z distance that takes the larger axis gap and ignores Y; for example, (0,5,0) to
 * (3,0,-4) gives 4.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using System;

namespace Sweet_Transit.World
{
    public static class Vector3Utility
    {
        public static float BlockDistance(this Vector3 vector, Vector3 other)
        {
            return MathF.Max(MathF.Abs(vector.X - other.X), MathF.Abs(vector.Z - other.Z));
        }
    }
}
