/*
 * Builds one textured diamond-shaped quad for a directional sprite frame and queues it for
 * drawing. The constructor sets the screen corner offsets once, and sets the frame's atlas
 * coordinates once through GetUV. Each Draw overload then only scales the offsets by zoom, moves
 * them to the screen center and copies them with the colour into a settings entry.
 * DrawTileTransition reuses GetUV and these fields, so both classes use the same corner order:
 * top, right, left, bottom.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using System;

namespace Sweet_Transit.World.User.Tile
{
	public class DrawTile : IDrawSprite
	{
		/// <summary>
		/// Half extents at size 1: the diamond reaches Width left and right of its center and
		/// Height up and down.
		/// </summary>
		public const float Height = 64.05f;
		public const float Width = 91.05f;

		internal readonly DrawTexture texture;
		/// <summary>
		/// Stays null unless the constructor receives a second texture.
		/// </summary>
		internal readonly DrawMultiTexture multi_texture;

		/// <summary>
		/// Despite the names, these four are the diamond's top, right, left and bottom points, as
		/// offsets from the center.
		/// </summary>
		internal readonly Vector2 screen_tl;
		internal readonly Vector2 screen_tr;
		internal readonly Vector2 screen_bl;
		internal readonly Vector2 screen_br;

		internal readonly Vector2 uv_tl;
		internal readonly Vector2 uv_tr;
		internal readonly Vector2 uv_bl;
		internal readonly Vector2 uv_br;

		public DrawLayers layer;

		/// <summary>
		/// The float constants are truncated here to 91 and 64.
		/// </summary>
		int IDrawSprite.Width => (int)Width;
		int IDrawSprite.Height => (int)Height;

		public DrawTile(SpriteDirectional sprite, int variation, int direction, int size = 1, Texture2D multi_texture = null, DrawLayers layer = DrawLayers.Ground)
		{
			texture = new DrawTexture(sprite.Atlas.texture.Texture_safe);
			if (multi_texture != null)
				this.multi_texture = new DrawMultiTexture(sprite.Atlas.texture.Texture_safe, multi_texture);

			// Example: size 2 puts the top point at (0, -128.1) and the right point at (182.1, 0).
			screen_tl = new Vector2(x: 0f, y: -Height * size);
			screen_tr = new Vector2(x: Width * size, y: 0f);
			screen_bl = new Vector2(x: -Width * size, y: 0f);
			screen_br = new Vector2(x: 0f, y: Height * size);

			Span<Vector2> uv = stackalloc Vector2[4];
			GetUV(uv, sprite, variation, direction, size);
			uv_tl = uv[0];
			uv_tr = uv[1];
			uv_bl = uv[2];
			uv_br = uv[3];

			this.layer = layer;
		}

		/// <summary>
		/// Writes top, right, left and bottom into uv[0] to uv[3], so uv needs at least four
		/// entries. The region is centered on the frame rectangle's middle minus its offset divided
		/// by Downscale, and reaches out by the half extents in texture space. Example: a 1024-wide
		/// atlas, Downscale 1, size 1, bounds.X 100, bounds.Width 182 and no offset give center.X
		/// 191 / 1024 ≈ 0.1865 and x ≈ 0.0889, so the right point samples about 0.2754.
		/// </summary>
		internal static void GetUV(Span<Vector2> uv, SpriteDirectional sprite, int variation, int direction, int size = 1)
		{
			Texture2D texture = sprite.Atlas.texture.Texture_safe;

			int frame = sprite.GetFrame(variation, direction);
			Rectangle bounds = sprite.Rectangle[frame];
			Vector2 offset = sprite.Offset[frame] / sprite.Downscale;

			Vector2 center = new(
				x: ((bounds.X + (bounds.Width / 2f)) - offset.X) / texture.Width,
				y: ((bounds.Y + (bounds.Height / 2f)) - offset.Y) / texture.Height);

			float x = Width / texture.Width / sprite.Downscale * size;
			float y = Height / texture.Height / sprite.Downscale * size;

			// A flipped frame swaps the right and left sample positions, which mirrors the image
			// horizontally without a mirrored atlas region; top and bottom match in both branches.
			if (sprite.Fliped_x(frame))
			{
				uv[0] = new Vector2(x: center.X, y: center.Y - y);
				uv[1] = new Vector2(x: center.X - x, y: center.Y);
				uv[2] = new Vector2(x: center.X + x, y: center.Y);
				uv[3] = new Vector2(x: center.X, y: center.Y + y);
			}
			else
			{
				uv[0] = new Vector2(x: center.X, y: center.Y - y);
				uv[1] = new Vector2(x: center.X + x, y: center.Y);
				uv[2] = new Vector2(x: center.X - x, y: center.Y);
				uv[3] = new Vector2(x: center.X, y: center.Y + y);
			}
		}

		/// <summary>
		/// Fills the collection's next slot in place and stores the flag as a byte in buffer.
		/// </summary>
		public virtual void Draw(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None)
		{
			DrawSpriteSettings<VertexPositionColorTexture, DrawTexture> settings = layer.GetNext();
			settings.buffer = (byte)flag;

			SetDrawSettings(settings, center, color, zoom);
		}

		public virtual void Draw(DrawSpriteCollection<VertexPositionColor2Texture, DrawMultiTexture> layer, Vector2 center, Color color, float zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None)
		{
			DrawSpriteSettings<VertexPositionColor2Texture, DrawMultiTexture> settings = layer.GetNext();
			settings.buffer = (byte)flag;

			SetDrawSettings(settings, center, color, zoom);
		}

		/// <summary>
		/// The settings are created here and filled completely before they are handed to Add.
		/// </summary>
		public virtual void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None)
		{
			DrawSpriteSettings<VertexPositionColorTexture, DrawTexture> settings = new();
			settings.buffer = (byte)flag;

			SetDrawSettings(settings, center, color, zoom);
			layer.Add(settings);
		}

		/// <summary>
		/// Each corner is its offset times zoom plus the center, so zoom scales around the tile
		/// center; sorting uses the center's screen Y.
		/// </summary>
		private void SetDrawSettings(DrawSpriteSettings<VertexPositionColorTexture, DrawTexture> settings, Vector2 center, Color color, float zoom = 1)
		{
			settings.texture = this.texture;
			settings.sort_position = center.Y;

			// position
			settings.vert_lt.Color = color;
			settings.vert_rt.Color = color;
			settings.vert_lb.Color = color;
			settings.vert_rb.Color = color;

			settings.vert_lt.TextureCoordinate = uv_tl;
			settings.vert_rt.TextureCoordinate = uv_tr;
			settings.vert_lb.TextureCoordinate = uv_bl;
			settings.vert_rb.TextureCoordinate = uv_br;

			settings.vert_lt.Position.X = screen_tl.X * zoom + center.X;
			settings.vert_lt.Position.Y = screen_tl.Y * zoom + center.Y;

			settings.vert_rt.Position.X = screen_tr.X * zoom + center.X;
			settings.vert_rt.Position.Y = screen_tr.Y * zoom + center.Y;

			settings.vert_lb.Position.X = screen_bl.X * zoom + center.X;
			settings.vert_lb.Position.Y = screen_bl.Y * zoom + center.Y;

			settings.vert_rb.Position.X = screen_br.X * zoom + center.X;
			settings.vert_rb.Position.Y = screen_br.Y * zoom + center.Y;
		}

		private void SetDrawSettings(DrawSpriteSettings<VertexPositionColor2Texture, DrawMultiTexture> settings, Vector2 center, Color color, float zoom = 1)
		{
			// Color is a struct, so this zeroes alpha only on the local copy written to the
			// vertices, not on the caller's value.
			color.A = 0;

			settings.texture = this.multi_texture;
			settings.sort_position = center.Y;

			// position
			settings.vert_lt.Color = color;
			settings.vert_rt.Color = color;
			settings.vert_lb.Color = color;
			settings.vert_rb.Color = color;

			// Only coordinate set A is written; set B is not touched here.
			settings.vert_lt.TextureCoordinateA = uv_tl;
			settings.vert_rt.TextureCoordinateA = uv_tr;
			settings.vert_lb.TextureCoordinateA = uv_bl;
			settings.vert_rb.TextureCoordinateA = uv_br;

			settings.vert_lt.Position.X = screen_tl.X * zoom + center.X;
			settings.vert_lt.Position.Y = screen_tl.Y * zoom + center.Y;

			settings.vert_rt.Position.X = screen_tr.X * zoom + center.X;
			settings.vert_rt.Position.Y = screen_tr.Y * zoom + center.Y;

			settings.vert_lb.Position.X = screen_bl.X * zoom + center.X;
			settings.vert_lb.Position.Y = screen_bl.Y * zoom + center.Y;

			settings.vert_rb.Position.X = screen_br.X * zoom + center.X;
			settings.vert_rb.Position.Y = screen_br.Y * zoom + center.Y;
		}

		/// <summary>
		/// X and Y of bounds are the minimums, and Z and W are the maximums.
		/// </summary>
		private Vector2 GetUVInBounds(Vector2 uv, Vector4 bounds)
		{
			uv.X = Clamp(uv.X, bounds.X, bounds.Z);
			uv.Y = Clamp(uv.Y, bounds.Y, bounds.W);
			return uv;
		}
		/// <summary>
		/// If min exceeds max the result is min, since Max is applied last.
		/// </summary>
		private float Clamp(float value, float min, float max) => Max(Min(value, max), min);
		private float Min(float a, float b) => a < b ? a : b;
		private float Max(float a, float b) => a > b ? a : b;
	}
}
