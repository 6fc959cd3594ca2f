/*
 * Parses point pairs from strings and stores them together with copies rotated by 90, 180 and 270
 * degrees, one block per tile rotation.
 */
using Microsoft.Xna.Framework;
using STVisual.Utility;
using System;

namespace Sweet_Transit.Entity
{
    /// <summary>
    /// A class storing the locations a tile can store its grow resource.
    /// </summary>
    public class GrowLocations
    {
        public Vector2[] Locations
        {
            get; private set;
        }

        public int Positions
        {
            get; private set;
        }

        public GrowLocations(string[] array)
        {
            // The input is flat x, y pairs; an odd trailing string is dropped by the integer
            // division.
            Locations = new Vector2[array.Length / 2];
            // Positions keeps the count per rotation, since Locations grows to four times this
            // size below.
            Positions = Locations.Length;
            for (int i = 0; i < Locations.Length; i++)
            {
                Locations[i] = new Vector2(EquationParser.GetFloat(array[i * 2]), EquationParser.GetFloat(array[i * 2 + 1]));
            }

            PopulateDirections();
        }

        //A grow location has 4 variants for the 4 directions the tile can be rotated at.
        private void PopulateDirections()
        {
            if (Locations.Length == 0)
                return;

            // Block k of dirs holds the points after k rotations; each Rotate call changes
            // Locations in place, so the rotations compound.
            Vector2[] dirs = new Vector2[Locations.Length * 4];
            Locations.CopyTo(dirs, 0);

            Rotate();
            Locations.CopyTo(dirs, Locations.Length);

            Rotate();
            Locations.CopyTo(dirs, Locations.Length * 2);

            Rotate();
            Locations.CopyTo(dirs, Locations.Length * 3);

            Locations = dirs;
        }

        private void Rotate()
        {
            for (int i = 0; i < Locations.Length; i++)
            {
                Locations[i] = Rotate(Locations[i], MathHelper.ToRadians(90));
            }
        }

        private static Vector2 Rotate(Vector2 vector, float angle)
        {
            // At 90 degrees this sign pattern maps (x, y) to about (y, -x), so (1, 0) becomes
            // roughly (0, -1).
            return new Vector2(
                (float)Math.Cos(angle) * vector.X + (float)Math.Sin(angle) * vector.Y,
                -(float)Math.Sin(angle) * vector.X + (float)Math.Cos(angle) * vector.Y
            );
        }
    }
}
