/*
 * Records which of a plantation tile's eight neighbours a fence should join, as one bit per
 * direction, and draws the fence pieces those bits imply. Mark must run before Draw. It clears the
 * bits and sets one for each neighbour that belongs to the same selectable user or holds a rail, a
 * rail bridge or a mountain. Draw treats the tile as four corners, each judged from its two side
 * neighbours and the diagonal between them. It then picks end, straight or corner sprites and
 * places them at fixed offsets from the tile position.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.World.User;
using Sweet_Transit.Entity;

namespace Sweet_Transit.World
{
    public struct FenceMark
    {
        /// <summary>
        /// True only when all eight bits are set; Draw does not consult it.
        /// </summary>
        public bool Masked => flags == 255;
        public bool Connects_top_left => (flags & 1) != 0;
        public bool Connects_top => (flags & 2) != 0;
        public bool Connects_top_right => (flags & 4) != 0;
        public bool Connects_left => (flags & 8) != 0;
        public bool Connects_right => (flags & 16) != 0;
        public bool Connects_bottom_left => (flags & 32) != 0;
        public bool Connects_bottom => (flags & 64) != 0;
        public bool Connects_bottom_right => (flags & 128) != 0;

        /// <summary>
        /// Zero until Mark runs, so a default value draws all four corners closed with corner
        /// pieces.
        /// </summary>
        private byte flags;

        public void Draw(PlantationUser user, PlantationEntity entity_plantation, Camera camera, DrawSpriteCollectionLayers layers)
        {
            // Corners go clockwise from top-left. The direction number 1 to 4 is passed to sprite
            // selection, and the second piece of a pair uses direction + 1.
            DrawCorner(Connects_left, Connects_top_left, Connects_top, 1, Offset_left_b, Offset_top_left, Offset_top_a, user, entity_plantation, camera, layers);
            DrawCorner(Connects_top, Connects_top_right, Connects_right, 2, Offset_top_b, Offset_top_right, Offset_right_a, user, entity_plantation, camera, layers);
            DrawCorner(Connects_right, Connects_bottom_right, Connects_bottom, 3, Offset_right_b, Offset_bottom_right, Offset_bottom_a, user, entity_plantation, camera, layers);
            DrawCorner(Connects_bottom, Connects_bottom_left, Connects_left, 4, Offset_bottom_b, Offset_bottom_left, Offset_left_a, user, entity_plantation, camera, layers);
        }

        /// <summary>
        /// left and right are the two side neighbours of this corner in clockwise order, and corner
        /// is the diagonal between them.
        /// </summary>
        private void DrawCorner(bool left, bool corner, bool right, int direction, Vector3 offset_left, Vector3 offset_corner, Vector3 offset_right, PlantationUser user, PlantationEntity entity_plantation, Camera camera, DrawSpriteCollectionLayers layers)
        {
            // If the first side connects but the second does not, Fence_straight_a is drawn at
            // offset_right with direction + 1.
            if (left)
            {
                // With both sides connected, nothing is drawn unless the diagonal is missing.
                // Example: left and top connected but not top-left makes corner 1 draw Fence_end
                // at Offset_top_left.
                if (right)
                {
                    if (!corner)
                        entity_plantation.Fence_end.GetDrawSprite(user.tile.Variation, direction + 1, ChunkDrawHelper.direction_sprite).Draw(layers, camera.WorldToScreen(user.position + offset_corner), Color.White, 23, 8, 5, camera.Zoom, 0f, DrawFlag.None);
                }
                else
                    entity_plantation.Fence_straight_a.GetDrawSprite(user.tile.Variation, direction + 1, ChunkDrawHelper.direction_sprite).Draw(layers, camera.WorldToScreen(user.position + offset_right), Color.White, 23, 8, 5, camera.Zoom, 0f, DrawFlag.None);
            }
            else
            {
                // If only the second side connects, Fence_straight_b is drawn at offset_left with
                // direction.
                if (right)
                    entity_plantation.Fence_straight_b.GetDrawSprite(user.tile.Variation, direction, ChunkDrawHelper.direction_sprite).Draw(layers, camera.WorldToScreen(user.position + offset_left), Color.White, 23, 8, 5, camera.Zoom, 0f, DrawFlag.None);
                else
                {
                    // With neither side connected, one corner piece goes at each side offset.
                    entity_plantation.Fence_corner_b.GetDrawSprite(user.tile.Variation, direction, ChunkDrawHelper.direction_sprite).Draw(layers, camera.WorldToScreen(user.position + offset_left), Color.White, 23, 8, 5, camera.Zoom, 0f, DrawFlag.None);
                    entity_plantation.Fence_corner_a.GetDrawSprite(user.tile.Variation, direction + 1, ChunkDrawHelper.direction_sprite).Draw(layers, camera.WorldToScreen(user.position + offset_right), Color.White, 23, 8, 5, camera.Zoom, 0f, DrawFlag.None);
                }
            }
        }

        /// <summary>
        /// Offsets are in tile units from the user's position, with edge components just under half
        /// a tile and Y left at 0.
        /// </summary>
        private static readonly Vector3 Offset_top_left = new Vector3(-0.4999f, 0f, -0.4999f);
        private static readonly Vector3 Offset_top_right = new Vector3(-0.4999f, 0f, 0.4999f);
        private static readonly Vector3 Offset_bottom_left = new Vector3(0.4999f, 0f, -0.4999f);
        private static readonly Vector3 Offset_bottom_right = new Vector3(0.4999f, 0f, 0.4999f);
        private static readonly Vector3 Offset_top_a = new Vector3(-0.4999f, 0f, 0.25f);
        private static readonly Vector3 Offset_top_b = new Vector3(-0.4991f, 0f, -0.25f);
        private static readonly Vector3 Offset_left_a = new Vector3(-0.25f, 0f, -0.4999f);
        private static readonly Vector3 Offset_left_b = new Vector3(0.25f, 0f, -0.4991f);
        private static readonly Vector3 Offset_right_a = new Vector3(0.25f, 0f, 0.4999f);
        private static readonly Vector3 Offset_right_b = new Vector3(-0.25f, 0f, 0.4991f);
        private static readonly Vector3 Offset_bottom_a = new Vector3(0.4999f, 0f, -0.25f);
        private static readonly Vector3 Offset_bottom_b = new Vector3(0.4991f, 0f, 0.25f);

        public void Mark(TileUser tile, WorldUser connects)
        {
            // Clearing first means a recomputed mark drops bits for neighbours that no longer
            // connect.
            this.flags = 0;

            if (Connects(tile.ConnectionTopLeft, connects))
                MarkTopLeft();

            if (Connects(tile.ConnectionTop, connects))
                MarkTop();

            if (Connects(tile.ConnectionTopRight, connects))
                MarkTopRight();

            if (Connects(tile.ConnectionLeft, connects))
                MarkLeft();

            if (Connects(tile.ConnectionRight, connects))
                MarkRight();

            if (Connects(tile.ConnectionBottomLeft, connects))
                MarkBottomLeft();

            if (Connects(tile.ConnectionBottom, connects))
                MarkBottom();

            if (Connects(tile.ConnectionBottomRight, connects))
                MarkBottomRight();
        }

        private bool Connects(TileUser tile, WorldUser connects)
        {
            // A neighbour connects when its locked object selects to the same user as connects. It
            // also connects whenever it carries a rail user or rail bridge, or is a mountain,
            // whoever owns it.
            return ((tile.objects.Locked is ISelectable selectable && selectable.Get_select_user == connects) ||
                tile.objects.Has_rail_bridge ||
                tile.objects.Locked is IRailsUser ||
                tile.Is_mountain);
        }

        private void MarkTopLeft() { this.flags |= 1; }
        private void MarkTop() { this.flags |= 2; }
        private void MarkTopRight() { this.flags |= 4; }
        private void MarkLeft() { this.flags |= 8; }
        private void MarkRight() { this.flags |= 16; }
        private void MarkBottomLeft() { this.flags |= 32; }
        private void MarkBottom() { this.flags |= 64; }
        private void MarkBottomRight() { this.flags |= 128; }
    }
}
