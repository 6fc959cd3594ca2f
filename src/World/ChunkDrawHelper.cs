/*
 * Per-frame camera state for drawing, held in shared static fields. CalculatePositions must run
 * whenever the camera rotation or time of day changes and before draw code reads the fields. It
 * sets the shadow direction and its screen offset, which of the four corner indices lies at each
 * screen corner, and which of the eight neighbour indices lies at each screen side and corner. The
 * constants are the fixed draw-layer numbers that the wagon and light drawing share with the
 * structures.
 */
using Microsoft.Xna.Framework;

namespace Sweet_Transit.World
{
    public static class ChunkDrawHelper
    {
        /// <summary>
        /// Corner indices 0–3 for the four screen corners, rotated with the camera; for Rotation 1
        /// they are top_left 3, top_right 2, bottom_left 0, bottom_right 1.
        /// </summary>
        public static int top_left;
        public static int top_right;
        public static int bottom_left;
        public static int bottom_right;

        /// <summary>
        /// Neighbour indices 0–7 for each screen position, filled from the table in
        /// CalculatePositions for the current rotation.
        /// </summary>
        public static byte t_top_left;
        public static byte t_top;
        public static byte t_top_right;
        public static byte t_right;
        public static byte t_bottom_right;
        public static byte t_bottom;
        public static byte t_bottom_left;
        public static byte t_left;

        public static int direction_shadow;
        public static int direction_sprite;
        public static Vector2 shadow_offset;

        // Draw layer numbers (DrawLayers) the wagons use, as sprite, shape and shadow layer, the
        // same triples the structures pass: 23, 8, 5 stands among the buildings, 22, 7, 5 below them.
        public const byte train_type = 23;
        public const byte train_type_shade = 8;
        public const byte train_type_outline = 5;
        public const byte train_connector_on_rails = 22;
        public const byte train_connector_on_rails_shade = 7;
        public const byte train_connector_on_rails_outline = 5;
        public const byte train_connector_on_bridge = 23;
        public const byte train_connector_on_bridge_shade = 8;
        public const byte train_connector_on_bridge_outline = 5;
        // Head and tail light cones lie on the ground above the rails (DecalsTop).
        public const byte decal_trains = 19;
        // Ghosts are drawn into a small collection of their own; its first layer.
        public const byte outline = 0;
        // Index of the "SWTN_Trains" stack colour state, the second one Data registers.
        public const int sample_transit = 1;

        public static void CalculatePositions(Camera camera)
        {
            // Adds the time-of-day shadow direction to the inverted camera rotation and wraps it
            // to four steps; for example, Rotation 1 and shadow direction 2 give (4 - 1 + 2) % 4 =
            // 1, which selects the offset (0, -69).
            direction_shadow = (4 - camera.Rotation + Camera.World.day_time.GetShadowDirection(Camera.World.time.Time_of_day)) % 4;
            // This is not wrapped, so Rotation 0 gives 4 rather than 0.
            direction_sprite = 4 - camera.Rotation;

            // Horizontal shadow directions are offset by 95 and vertical ones by 69. For any value
            // outside 0–3, the previous shadow_offset stays in place.
            switch (direction_shadow)
            {
                case 0:
                    shadow_offset = new(95, 0);
                    break;
                case 1:
                    shadow_offset = new(0, -69);
                    break;
                case 2:
                    shadow_offset = new(-95, 0);
                    break;
                case 3:
                    shadow_offset = new(0, 69);
                    break;
            }

            // Each corner index is the camera rotation plus a fixed step, wrapped to 0–3.
            top_left = (camera.Rotation + 2) % 4;
            top_right = (camera.Rotation + 1) % 4;
            bottom_left = (camera.Rotation + 3) % 4;
            bottom_right = (camera.Rotation + 0) % 4;
            // Reading clockwise from top_left, Rotation 0 gives 4,2,1,0,3,5,6,7. Each further
            // rotation shifts this ring two places clockwise, a quarter turn of the eight
            // directions. A rotation outside 0–3 leaves the previous values in place.
            if (camera.Rotation == 0)
            {
                t_top_left = 4;
                t_top = 2;
                t_top_right = 1;
                t_right = 0;
                t_bottom_right = 3;
                t_bottom = 5;
                t_bottom_left = 6;
                t_left = 7;
            }
            else if (camera.Rotation == 1)
            {
                t_top_left = 6;
                t_top = 7;
                t_top_right = 4;
                t_right = 2;
                t_bottom_right = 1;
                t_bottom = 0;
                t_bottom_left = 3;
                t_left = 5;
            }
            else if (camera.Rotation == 2)
            {
                t_top_left = 3;
                t_top = 5;
                t_top_right = 6;
                t_right = 7;
                t_bottom_right = 4;
                t_bottom = 2;
                t_bottom_left = 1;
                t_left = 0;
            }
            else if (camera.Rotation == 3)
            {
                t_top_left = 1;
                t_top = 0;
                t_top_right = 3;
                t_right = 5;
                t_bottom_right = 6;
                t_bottom = 7;
                t_bottom_left = 4;
                t_left = 2;
            }
        }
    }
}
