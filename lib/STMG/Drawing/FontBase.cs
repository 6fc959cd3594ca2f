using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace STMG.Drawing
{
	/// <summary>
	/// A character's place in the font texture and how it sits on a line: Offset from the pen at
	/// the top of the line, Advance to the next pen position, in pixels at zoom 1.
	/// </summary>
	public struct FontGlyph
	{
		public Rectangle Source;
		public Vector2 Offset;
		public float Advance;

		public int Width => (int)Advance;
		public int Height => Source.Height;
	}

	/// <summary>
	/// Lays text out line by line from glyphs; Font and FreeFontSystem give the glyphs.
	/// </summary>
	public abstract class FontBase : IFont
	{
		public Vector2 offset;

		public IFont New { get; set; }

		// Filled for each glyph added to a layer (which copies it).
		private readonly DrawSpriteSettings<VertexPositionColorTexture, DrawTexture> scratch = new DrawSpriteSettings<VertexPositionColorTexture, DrawTexture>();

		protected abstract DrawTexture Draw_texture { get; }
		protected abstract float Line_height { get; }
		protected virtual float Paragraph_spacing => 0;
		// The height a line really covers (above and below the baseline), for large measuring.
		protected virtual float Full_line_height => Line_height;

		protected abstract bool TryGetGlyph(char c, out FontGlyph glyph);

		public Vector2 MeasureString(string text) => MeasureString(text, 1f, false);

		public Vector2 MeasureString(string text, float zoom) => MeasureString(text, zoom, false);

		/// <summary>
		/// Width of the widest line and height of all lines; large counts each line at the full
		/// height its glyphs can reach rather than the line spacing.
		/// </summary>
		public Vector2 MeasureString(string text, float zoom, bool large)
		{
			if (string.IsNullOrEmpty(text))
				return new Vector2(0, (large ? Full_line_height : Line_height) * zoom);

			float width = 0, line_width = 0, height = 0;
			float line_height = large ? Math.Max(Line_height, Full_line_height) : Line_height;
			lock (this)
			{
				for (int i = 0; i < text.Length; i++)
				{
					char c = text[i];
					if (c == '\n')
					{
						width = Math.Max(width, line_width);
						line_width = 0;
						height += Line_height + Paragraph_spacing;
						continue;
					}
					if (c == '\r')
						continue;
					if (TagEnd(text, i) > 0)
					{
						i = TagEnd(text, i);
						continue;
					}
					if (TryGetGlyph(c, out var glyph))
						line_width += glyph.Advance;
				}
			}
			width = Math.Max(width, line_width);
			return new Vector2(width, height + line_height) * zoom;
		}

		public void DrawString(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, string text, Vector2 position, Color color, float zoom)
		{
			Layout(text, position, color, zoom, layer, null);
		}

		public void DrawString(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, string text, Vector2 position, Color color, float zoom)
		{
			Layout(text, position, color, zoom, null, layer);
		}

		public void DrawStringCenter(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, string text, Vector2 position, Color color, float zoom)
		{
			Layout(text, position - MeasureString(text, zoom) / 2, color, zoom, layer, null);
		}

		public void DrawStringCenter(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, string text, Vector2 position, Color color, float zoom)
		{
			Layout(text, position - MeasureString(text, zoom) / 2, color, zoom, null, layer);
		}

		// The index of the '>' closing a colour tag <!#RRGGBB> that starts at i, else -1.
		private static int TagEnd(string text, int i) =>
			i + 9 < text.Length && text[i] == '<' && text[i + 1] == '!' && text[i + 2] == '#' && text[i + 9] == '>' ? i + 9 : -1;

		private void Layout(string text, Vector2 position, Color color, float zoom, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> collection)
		{
			if (string.IsNullOrEmpty(text))
				return;

			position += offset * zoom;
			Vector2 pen = position;
			lock (this)
			{
				var texture = Draw_texture;
				if (texture == null)
					return;
				float inverse_width = 1f / texture.Width, inverse_height = 1f / texture.Height;
				for (int i = 0; i < text.Length; i++)
				{
					char c = text[i];
					if (c == '\n')
					{
						pen.X = position.X;
						pen.Y += (Line_height + Paragraph_spacing) * zoom;
						continue;
					}
					if (TagEnd(text, i) > 0)
					{
						// <!#RRGGBB> draws the rest of the text (up to the next tag) in that colour.
						color = Utility.ColorUtility.GetColorFromHex(text.AsSpan(i + 3, 6)) * (color.A / 255f);
						i = TagEnd(text, i);
						continue;
					}
					if (c == '\r' || !TryGetGlyph(c, out var glyph))
						continue;

					if (glyph.Source.Width > 0 && glyph.Source.Height > 0)
					{
						var settings = collection != null ? collection.GetNext() : scratch;
						float x1 = pen.X + glyph.Offset.X * zoom, y1 = pen.Y + glyph.Offset.Y * zoom;
						float x2 = x1 + glyph.Source.Width * zoom, y2 = y1 + glyph.Source.Height * zoom;
						float u1 = glyph.Source.Left * inverse_width, v1 = glyph.Source.Top * inverse_height;
						float u2 = glyph.Source.Right * inverse_width, v2 = glyph.Source.Bottom * inverse_height;
						settings.texture = texture;
						settings.sort_position = position.Y;
						settings.vert_lt = new VertexPositionColorTexture(new Vector3(x1, y1, 0), color, new Vector2(u1, v1));
						settings.vert_rt = new VertexPositionColorTexture(new Vector3(x2, y1, 0), color, new Vector2(u2, v1));
						settings.vert_lb = new VertexPositionColorTexture(new Vector3(x1, y2, 0), color, new Vector2(u1, v2));
						settings.vert_rb = new VertexPositionColorTexture(new Vector3(x2, y2, 0), color, new Vector2(u2, v2));
						layer?.Add(settings);
					}
					pen.X += glyph.Advance * zoom;
				}
			}
		}
	}
}
