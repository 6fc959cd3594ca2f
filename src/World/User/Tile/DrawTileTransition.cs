/*
 * Blends a ground tile sprite with a mask sprite on one quad, optionally followed by a masked
 * overlay quad. The constructor builds an inner DrawTile for the sprite's UVs and screen offsets,
 * runs the shared GetUV on the mask for its own UVs, and pairs both atlases in one multi-texture.
 * Draw writes the sprite UVs to coordinate set A and the mask UVs to set B of the same four
 * vertices.
 */
using Microsoft.Xna.Framework;
using STMG.Drawing;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using System;

namespace Sweet_Transit.World.User.Tile
{
	public class DrawTileTransition
	{
		internal readonly DrawTile tile;
		internal readonly DrawTile tile_top;

		internal readonly Vector2 uv_mask_tl;
		internal readonly Vector2 uv_mask_tr;
		internal readonly Vector2 uv_mask_bl;
		internal readonly Vector2 uv_mask_br;

		internal readonly DrawMultiTexture texture;

		/// <summary>
		/// True when the transition was built with top set; the value is read back from the inner
		/// tile's layer.
		/// </summary>
		public bool Top => tile.layer == DrawLayers.GroundTop;

		private DrawTileTransition(SpriteDirectional sprite, SpriteDirectional mask, SpriteDirectional sprite_top, int variation, int direction, bool top)
		{
			tile = new DrawTile(sprite, variation, direction, layer: top ? DrawLayers.GroundTop : DrawLayers.Ground);
			texture = new DrawMultiTexture(
				sprite.Atlas.texture.Texture_safe,
				mask.Atlas.texture.Texture_safe);

			Span<Vector2> uv = stackalloc Vector2[4];
			// The mask UVs use the same variation and direction as the sprite, at size 1.
			DrawTile.GetUV(uv, mask, variation, direction);

			uv_mask_tl = uv[0];
			uv_mask_tr = uv[1];
			uv_mask_bl = uv[2];
			uv_mask_br = uv[3];

			if (sprite_top != null)
			{
				// The overlay pairs its own atlas with the mask's atlas and takes the base tile's
				// layer, so both quads sit on Ground or both on GroundTop.
				tile_top = new DrawTile(
					sprite: sprite_top,
					variation: variation,
					direction: direction,
					size: 1,
					multi_texture: mask.Atlas.texture.Texture_safe,
					layer: tile.layer);
			}
		}

		/// <summary>
		/// Returns null without building anything when there is no mask.
		/// </summary>
		public static DrawTileTransition Get(SpriteDirectional sprite, SpriteDirectional mask, SpriteDirectional sprite_top, int variation, int direction, bool top) => mask == null ? null : new DrawTileTransition(sprite, mask, sprite_top, variation, direction, top);
		/// <summary>
		/// Picks a prebuilt transition by the mask's frame index for this variation and direction,
		/// so items is indexed by frame; mask is only read when items is not null.
		/// </summary>
		public static DrawTileTransition Get(DrawTileTransition[] items, SpriteDirectional mask, int variation, int direction) => items == null ? null : items[mask.GetFrame(variation, direction)];


		/// <summary>
		/// The overlay goes into the same collection through DrawTile's multi-texture Draw, which
		/// zeroes its alpha and fills only set A.
		/// </summary>
		public void Draw(DrawSpriteCollection<VertexPositionColor2Texture, DrawMultiTexture> layer, Vector2 center, Color color, float zoom = 1)
		{
			DrawSpriteSettings<VertexPositionColor2Texture, DrawMultiTexture> settings = layer.GetNext();

			SetDrawSettings(settings, center, color, zoom);

			// The top overlay is queued after the transition quad, so it is drawn over it.
			if (tile_top != null)
				tile_top.Draw(layer, center, color, zoom);
		}
		/// <summary>
		/// Positions come from the inner tile's offsets, so the transition quad covers the same
		/// diamond as the base tile.
		/// </summary>
		private void SetDrawSettings(DrawSpriteSettings<VertexPositionColor2Texture, DrawMultiTexture> settings, Vector2 center, Color color, float zoom = 1)
		{
			settings.texture = this.texture;
			settings.sort_position = center.Y;

			// position
			settings.vert_lt.Color = color;
			settings.vert_rt.Color = color;
			settings.vert_lb.Color = color;
			settings.vert_rb.Color = color;

			settings.vert_lt.TextureCoordinateA = tile.uv_tl;
			settings.vert_rt.TextureCoordinateA = tile.uv_tr;
			settings.vert_lb.TextureCoordinateA = tile.uv_bl;
			settings.vert_rb.TextureCoordinateA = tile.uv_br;

			settings.vert_lt.TextureCoordinateB = uv_mask_tl;
			settings.vert_rt.TextureCoordinateB = uv_mask_tr;
			settings.vert_lb.TextureCoordinateB = uv_mask_bl;
			settings.vert_rb.TextureCoordinateB = uv_mask_br;

			settings.vert_lt.Position.X = tile.screen_tl.X * zoom + center.X;
			settings.vert_lt.Position.Y = tile.screen_tl.Y * zoom + center.Y;

			settings.vert_rt.Position.X = tile.screen_tr.X * zoom + center.X;
			settings.vert_rt.Position.Y = tile.screen_tr.Y * zoom + center.Y;

			settings.vert_lb.Position.X = tile.screen_bl.X * zoom + center.X;
			settings.vert_lb.Position.Y = tile.screen_bl.Y * zoom + center.Y;

			settings.vert_rb.Position.X = tile.screen_br.X * zoom + center.X;
			settings.vert_rb.Position.Y = tile.screen_br.Y * zoom + center.Y;
		}
	}
}
