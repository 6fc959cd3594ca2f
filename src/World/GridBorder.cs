/*
 * Outlines tiles, structures or bridges with fence sprites by turning each tile into four edge
 * segments. Each segment is a position plus a direction 0 or 1. A tile's right and bottom edges
 * are keyed at the neighbouring tile's coordinates, so an edge shared by two tiles produces the
 * same segment twice. A segment added again is flagged repeat and skipped when drawing, which
 * leaves only the outer edges of a group visible. The static Draw builds a throwaway border for
 * one world user and draws it at once.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using System.Collections.Generic;
using Sweet_Transit.CustomGraphics.Drawing;
using STVisual.Utility;
using Sweet_Transit.GameData;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.User;
using Sweet_Transit.Entity;
using System;

namespace Sweet_Transit.World
{
    /// <summary>
    /// border per tile
    /// </summary>
    public class GridBorder
    {
        private struct Fence
        {
            public int X { readonly get; private set; }
            public int Y { readonly get; private set; }
            public byte Direction { readonly get; private set; }

            /// <summary>
            /// Set once the same edge has been added again; the segment is then hidden.
            /// </summary>
            public bool repeat;

            public Fence(int x, int y, int direction)
            {
                X = x;
                Y = y;
                // Folds any direction into 0 or 1, so 2 becomes 0 and 3 becomes 1.
                Direction = (byte)(direction % 2);
                repeat = false;
            }

            public void Draw(
                Camera camera,
                DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer,
                Color color)
            {
                if (repeat)
                    return;
                // Picks the sprite frame by Direction and places it half a tile back on both axes
                // from the segment's X and Y.
                Defaults.grid_border.sprite.GetDrawSprite(
                    0,
                    Direction,
                    ChunkDrawHelper.direction_sprite).Draw(
                    layer,
                    camera.WorldToScreen(new(X - 0.5f, 0, Y - 0.5f)),
                    color,
                    camera.Zoom,
                    0, default
                    );
            }

            public static bool Same(Fence a, Fence b)
                => a.X == b.X && a.Y == b.Y && a.Direction == b.Direction;

            /// <summary>
            /// The XOR hash uses only X, Y and Direction, so segments that Same calls equal hash
            /// alike.
            /// </summary>
            public override int GetHashCode()
                => X.GetHashCode() ^ Y.GetHashCode() ^ Direction.GetHashCode();
        }

        private class SameFenceComparer : IEqualityComparer<Fence>
        {
            public bool Equals(Fence a, Fence b) => Fence.Same(a, b);
            public int GetHashCode(Fence fence) => fence.GetHashCode();
        }

        private HashSet<Fence> hash;
        private GrowArray<Fence> fences;

        public GridBorder()
        {
            hash = [];
            fences = new(8);
        }

        public void Draw(
            Camera camera,
            DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer,
            Color color)
        {
            for (int i = 0; i < fences.Count; ++i)
                fences[i].Draw(camera, layer, color);
        }

        /// <summary>
        /// draws a regular user
        /// </summary>
        public static void Draw(
            WorldUser user,
            Camera camera,
            DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer,
            Color color)
        {
            // Trains and wagons get no border at all.
            if (user is Train || user is WagonUser)
                return;

            GridBorder border = new();

            if (user is StructureUser structure)
                border.Add(structure.tile, structure.entity, structure.Direction);
            else if (user is BridgeRampUser ramp)
            {
                // A ramp without data draws nothing. Otherwise both ends and every bridge tile are
                // outlined together, so the shared edges vanish.
                if (ramp.data == null)
                    return;
                border.Add(ramp.data.ramp_start.tile);
                border.Add(ramp.data.ramp_end.tile);
                for (int i = 0; i < ramp.data.bridges.Length; ++i)
                    border.Add(ramp.data.bridges[i].tile);
            }
            else
                border.Add(user.tile);

            border.Draw(camera, layer, color);
        }

        public void Add(GrowArray<BuildItemSettings> items, bool remove)
        {
            for (int i = 0; i < items.Count; ++i)
            {
                // Dummy and invalid build items add no border.
                if (items[i].dummy || items[i].invalid)
                    continue;
                Add(items[i], remove);
            }
        }

        public void Add(BuildItemSettings settings, bool remove)
        {
            if (!remove)
            {
                // Falls back to the tile at the item's position when the settings carry no tile.
                TileUser tile = settings.tile ?? WorldChunkHandler.GetUser(settings.position);
                if (settings.entity is StructureEntity structure)
                    Add(tile, structure, settings.direction);
                else
                    Add(tile);
            }
            else
            {
                // When removing, the border follows the existing world user's tile and structure
                // entity rather than the entity being built.
                if (settings.world_user is StructureUser structure)
                    Add(settings.world_user.tile, structure.entity, settings.direction);
                else if (settings.tile != null)
                    Add(settings.tile);
                else
                    Add(settings.world_user.tile);
            }
        }

        public void Add(TileUser tile)
        {
            if (tile == null)
                return;
            // For tile (3,4) the segments are (3,4,0), (3,4,1), (4,4,0) and (3,5,1). Tile (4,4)
            // adds (4,4,0) as its first segment, so their shared edge is marked repeat.
            Add(new Fence(tile.X, tile.Y, 0));
            Add(new Fence(tile.X, tile.Y, 1));
            Add(new Fence(tile.X + 1, tile.Y, 0));
            Add(new Fence(tile.X, tile.Y + 1, 1));
        }

        public void Add(TileUser tile, StructureEntity entity, int direction)
        {
            // Only 1 by 1 structures are treated as a single tile.
            if (entity.Width == 1 && entity.Width == entity.Length)
            {
                Add(tile);
                return;
            }

            int width = entity.Width;
            int length = entity.Length;
            // Width and length are swapped for the rotation, and the footprint starts from the
            // tile returned by GetOffsetTile.
            StructureUser.SwapByDirection(ref width, ref length, direction);

            tile = StructureUser.GetOffsetTile(tile, width, length, direction);

            for (int x = 0; x < width; ++x)
            {
                // Each row starts at the row's first tile, steps right length times, and then the
                // row start moves one tile down.
                TileUser tile_x = tile;

                for (int z = 0; z < length; ++z)
                {
                    Add(tile_x);
                    tile_x = tile_x.ConnectionRight;
                }
                tile = tile.ConnectionBottom;
            }
        }

        public void Clear()
        {
            // One lock guards both collections, so the set and the list stay in step.
            lock (hash)
            {
                hash.Clear();
                fences.Clear();
            }
        }

        private void Add(Fence fence)
        {
            lock (hash)
            {
                if (hash.Contains(fence))
                {
                    // Writes through Items so the stored struct itself is flagged, not a copy.
                    // Later duplicates of the same edge only set the flag again.
                    fences.Items[fences.Find(fence, Fence.Same)].repeat = true;
                    return;
                }

                hash.Add(fence);
                fences.Add(fence);
            }
        }
    }
}
