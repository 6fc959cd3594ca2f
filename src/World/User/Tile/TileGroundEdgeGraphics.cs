/*
 * Draws a ground tile on the map border and adds an out-of-map edge sprite chosen by which of its
 * four diagonal neighbours are missing. In normal drawing that sprite goes in white to the
 * OutOfMap layer and again in black to the Ground layer. In build mode only the white OutOfMap
 * copy is added.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.GameData;
using Sweet_Transit.World.Build;

namespace Sweet_Transit.World.User.Tile
{
	public class TileGroundEdgeGraphics : TileGroundGraphics
	{
		public override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers, TileUser tile)
		{
			// The screen center is computed once and reused for both extra sprites.
			Vector2 center = camera.WorldToScreen(tile.Position);

			base.DoDraw(camera, layers, tile);

			IDrawSprite draw = GetOutOfMapSprite(tile);
			draw.Draw(layers[(int)DrawLayers.OutOfMap], center, Color.White, camera.Zoom);
			draw.Draw(layers[(int)DrawLayers.Ground], center, Color.Black, camera.Zoom);
		}
		public override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id, TileUser tile)
		{
			Vector2 center = camera.WorldToScreen(tile.Position);

			base.DoDrawBuildMode(camera, layers, build_id, tile);

			IDrawSprite draw = GetOutOfMapSprite(tile);
			draw.Draw(layers[(int)DrawLayers.OutOfMap], center, Color.White, camera.Zoom);
			// note: map chunk textures don't get baked in build mode
		}

		/// <summary>
		/// A null neighbour counts as missing. Pairs are tested before single sides, and the first
		/// match wins. With top-left, top-right and bottom-right all missing, the first test picks
		/// corner direction 0. With only top-left and bottom-left missing, the first test fails and
		/// the second picks corner 1. When all four neighbours exist, the result is null.
		/// </summary>
		internal static IDrawSpriteDirectional GetOutOfMapSprite(TileUser tile)
		{
			if (tile[ChunkDrawHelper.t_top_left] == null && tile[ChunkDrawHelper.t_top_right] == null)
			{
				return Defaults.Out_of_map.corner.GetDrawSprite(tile.Variation, 0);
			}
			else if (tile[ChunkDrawHelper.t_top_left] == null && tile[ChunkDrawHelper.t_bottom_left] == null)
			{
				return Defaults.Out_of_map.corner.GetDrawSprite(tile.Variation, 1);
			}
			else if (tile[ChunkDrawHelper.t_top_right] == null && tile[ChunkDrawHelper.t_bottom_right] == null)
			{
				return Defaults.Out_of_map.corner.GetDrawSprite(tile.Variation, 3);
			}
			else if (tile[ChunkDrawHelper.t_bottom_left] == null && tile[ChunkDrawHelper.t_bottom_right] == null)
			{
				return Defaults.Out_of_map.corner.GetDrawSprite(tile.Variation, 2);
			}
			else if (tile[ChunkDrawHelper.t_top_left] == null)
			{
				return Defaults.Out_of_map.sides.GetDrawSprite(tile.Variation, 1);
			}
			else if (tile[ChunkDrawHelper.t_top_right] == null)
			{
				return Defaults.Out_of_map.sides.GetDrawSprite(tile.Variation, 0);
			}
			else if (tile[ChunkDrawHelper.t_bottom_right] == null)
			{
				return Defaults.Out_of_map.sides.GetDrawSprite(tile.Variation, 3);
			}
			else if (tile[ChunkDrawHelper.t_bottom_left] == null)
			{
				return Defaults.Out_of_map.sides.GetDrawSprite(tile.Variation, 2);
			}
			return null;
		}
	}
}
