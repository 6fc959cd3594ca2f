/*
 * Draws water tiles on the map edge. It first queues the out-of-map sprite and, where corners are
 * missing, a bottom mask, then the normal water drawing from TileWaterGraphics. Normal and build
 * mode follow the same order and differ only in the final base call. GetOutOfMapBottomSprite picks
 * the mask from which of the four diagonal neighbours are absent.
 */
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.GameData;
using Sweet_Transit.World.Build;
using Microsoft.Xna.Framework;

namespace Sweet_Transit.World.User.Tile
{
    public class TileWaterEdgeGraphics : TileWaterGraphics 
    {
        public override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers, TileUser tile)
        {
            Vector2 draw_pos = camera.WorldToScreen(tile.Position);
            // The out-of-map sprite is drawn for every edge water tile, whatever its neighbours
            // are.
            TileGroundEdgeGraphics.GetOutOfMapSprite(tile).Draw(layers[(int)DrawLayers.OutOfMap], draw_pos, Color.White, camera.Zoom);

            WaterMask top = GetOutOfMapBottomSprite(tile);
            if (top != null)
            {
                top.Draw(layers, draw_pos, camera.Zoom, 12);
            }

            // The base water drawing is called last, after the edge pieces have been queued.
            base.DoDraw(camera, layers, tile);
        }
        public override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id, TileUser tile)
        {
            Vector2 draw_pos = camera.WorldToScreen(tile.Position);
            TileGroundEdgeGraphics.GetOutOfMapSprite(tile).Draw(layers[(int)DrawLayers.OutOfMap], draw_pos, Color.White, camera.Zoom);

            WaterMask top = GetOutOfMapBottomSprite(tile);
            if (top != null)
            {
                top.Draw(layers, draw_pos, camera.Zoom, 12);
            }

            base.DoDrawBuildMode(camera, layers, build_id, tile);
        }
        /// <summary>
        /// Pairs of missing corners are tested before single ones, and the first match wins. For
        /// example, a tile missing top-left, top-right and bottom-left gets corner piece 0, because
        /// the top pair is checked first. It returns null when all four diagonal neighbours exist.
        /// </summary>
        internal static WaterMask GetOutOfMapBottomSprite(TileUser tile)
        {
            if (tile[ChunkDrawHelper.t_top_left] == null && tile[ChunkDrawHelper.t_top_right] == null)
            {
                return ReturnSprite(null, Defaults.Out_of_map.corner_bottom, tile.Variation, 0);
            }

            if (tile[ChunkDrawHelper.t_top_left] == null && tile[ChunkDrawHelper.t_bottom_left] == null)
            {
                return ReturnSprite(null, Defaults.Out_of_map.corner_bottom, tile.Variation, 1);
            }

            if (tile[ChunkDrawHelper.t_top_right] == null && tile[ChunkDrawHelper.t_bottom_right] == null)
            {
                return ReturnSprite(null, Defaults.Out_of_map.corner_bottom, tile.Variation, 3);
            }

            if (tile[ChunkDrawHelper.t_bottom_left] == null && tile[ChunkDrawHelper.t_bottom_right] == null)
            {
                return ReturnSprite(null, Defaults.Out_of_map.corner_bottom, tile.Variation, 2);
            }

            // Only one corner is missing, so a side piece is used: top-left gives 1, top-right 0,
            // bottom-right 3 and bottom-left 2.
            if (tile[ChunkDrawHelper.t_top_left] == null)
            {
                return ReturnSprite(null, Defaults.Out_of_map.sides_bottom, tile.Variation, 1);
            }

            if (tile[ChunkDrawHelper.t_top_right] == null)
            {
                return ReturnSprite(null, Defaults.Out_of_map.sides_bottom, tile.Variation, 0);
            }

            if (tile[ChunkDrawHelper.t_bottom_right] == null)
            {
                return ReturnSprite(null, Defaults.Out_of_map.sides_bottom, tile.Variation, 3);
            }

            if (tile[ChunkDrawHelper.t_bottom_left] == null)
            {
                return ReturnSprite(null, Defaults.Out_of_map.sides_bottom, tile.Variation, 2);
            }

            return null;
        }
        /// <summary>
        /// Returns null when the mask entity has no sprite, and both draw methods then skip the
        /// mask. Every call in this class passes null for color_sprite.
        /// </summary>
        private static WaterMask ReturnSprite(SpriteDirectional color_sprite, Sweet_Transit.Entity.TileWaterMaskEntity transition, int variation, int direction)
        {
            if (transition.Sprite == null)
            {
                return null;
            }
            return new WaterMask(color_sprite, transition, variation, direction);
        }
    }
}
