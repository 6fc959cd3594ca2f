/*
 * Walks a width-by-height block of tiles in the order the current camera rotation lays them out,
 * and yields each tile's user. The constructor turns the camera rotation into three grid steps.
 * One step moves along a row; the other two alternate between rows, chosen by the parity of the
 * starting Y. MoveNext advances first and then tests the row counter. Current reads the tile at
 * the current grid point and gives null for points outside the world.
 */
using System.Collections;
using System.Collections.Generic;
using Sweet_Transit.World.User;
using Microsoft.Xna.Framework;

namespace Sweet_Transit.World
{
    public class DrawSystemUserEnumerator : IEnumerator<TileUser>
    {
        /// <summary>
        /// Both steps are fixed at construction, so a camera rotated afterwards needs a new
        /// enumerator.
        /// </summary>
        private readonly Point start, pointer_right;
        private readonly int width, height;

        private Point current;
        /// <summary>
        /// Grid point of the first tile in the current row; each new row starts from here, not from
        /// where the previous row ended.
        /// </summary>
        private Point current_y;
        private int x, y;

        /// <summary>
        /// Chooses which row step comes next; it flips after every row so the two steps alternate.
        /// </summary>
        private bool equal;
        private Point pointer_down_a, pointer_down_b;

        public TileUser Current => GetCurrentTile();
        object IEnumerator.Current => GetCurrentTile();

        public DrawSystemUserEnumerator(Camera camera, Point start, int width, int height)
        {
            this.start = start;

            pointer_right = GetPointerRight(camera);
            pointer_down_a = GetPointerDownA(camera);
            pointer_down_b = GetPointerDownB(camera);

            this.width = width;
            this.height = height;

            Reset();
        }

        public void Dispose()
        { 

        }

        public bool MoveNext()
        {
            GetNextPosition();
            return y < height;
        }

        public void Reset()
        {
            x = 0;
            y = 0;
            current = start;

            current_y = start;
            // A negative odd Y gives -1 here, so it counts as odd just like a positive one.
            equal = start.Y % 2 == 0;
        }

        private TileUser GetCurrentTile()
        {
            // Points outside World_size yield null, so callers must handle null at the edges of
            // the view.
            if (current.X >= 0 && current.X < GameWorld.main.World_size.X && current.Y >= 0 && current.Y < GameWorld.main.World_size.Y)
                return WorldChunkHandler.GetUserSafe(current);

            return null;
        }

        private void GetNextPosition()
        {
            x++;
            if (x >= width)
            {
                x = 0;
                y++;

                // Example at rotation 0 with start (10,10): Y is even, so row 1 starts at (11,10)
                // and row 2 at (11,9). Inside a row each step adds (-1,-1), giving (10,10), (9,9),
                // (8,8).
                if (equal)
                    current_y += pointer_down_a;
                else
                    current_y += pointer_down_b;

                current = current_y;
                equal = !equal;
            }
            else
            {
                current += pointer_right;
            }
        }

        /// <summary>
        /// Rotations other than 0 to 3 leave all three steps at zero, so every position repeats the
        /// start tile.
        /// </summary>
        public static Point GetPointerRight(Camera camera)
        {
            Point result = Point.Zero;
            switch (camera.Rotation)
            {
                case 0:
                    result.X--;
                    result.Y -= 1;
                    break;

                case 1:
                    result.X--;
                    result.Y += 1;
                    break;

                case 2:
                    result.X++;
                    result.Y += 1;
                    break;

                case 3:
                    result.X++;
                    result.Y -= 1;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Together with GetPointerDownB this gives the net move over two rows; at rotation 0 that
        /// is (1,0) plus (0,-1), which is (1,-1).
        /// </summary>
        public static Point GetPointerDownA(Camera camera)
        {
            Point result = Point.Zero;
            switch (camera.Rotation)
            {
                case 0:
                    result.X++;
                    break;

                case 1:
                    result.Y--;
                    break;

                case 2:
                    result.X--;
                    break;

                case 3:
                    result.Y++;
                    break;
            }

            return result;
        }

        public static Point GetPointerDownB(Camera camera)
        {
            Point result = Point.Zero;
            switch (camera.Rotation)
            {
                case 0:
                    result.Y--;
                    break;

                case 1:
                    result.X--;
                    break;

                case 2:
                    result.Y++;
                    break;

                case 3:
                    result.X++;
                    break;
            }

            return result;
        }
    }
}
