using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace STMG.Drawing
{
	/// <summary>
	/// A SpriteFont's glyphs drawn from its texture, or from the atlas that texture was later
	/// packed into (ChangeTexture).
	/// </summary>
	public class Font : FontBase
	{
		private readonly Dictionary<char, SpriteFont.Glyph> glyphs;
		private readonly int line_spacing;
		private readonly float spacing;
		private readonly char? default_character;
		private DrawTexture texture;
		private Point location;
		// The SpriteFont's own texture, which Unload frees (an atlas given later is shared).
		private readonly TextureData own_texture;

		public TextureData Texture { get; private set; }
		public bool Loaded { get; private set; }

		protected override DrawTexture Draw_texture => texture;
		protected override float Line_height => line_spacing;

		public Font(SpriteFont font)
		{
			glyphs = font.GetGlyphs();
			line_spacing = font.LineSpacing;
			spacing = font.Spacing;
			default_character = font.DefaultCharacter;
			own_texture = Texture = new TextureData(font.Texture);
			texture = new DrawTexture(Texture);
			Loaded = true;
		}

		/// <summary>
		/// The font's texture now lies in atlas with its top-left corner at location.
		/// </summary>
		public void ChangeTexture(TextureData atlas, Vector2 location)
		{
			Texture = atlas;
			texture = new DrawTexture(atlas);
			this.location = location.ToPoint();
		}

		protected override bool TryGetGlyph(char c, out FontGlyph glyph)
		{
			if (!glyphs.TryGetValue(c, out var source) && !(default_character.HasValue && glyphs.TryGetValue(default_character.Value, out source)))
			{
				glyph = default;
				return false;
			}

			var bounds = source.BoundsInTexture;
			bounds.Offset(location);
			glyph = new FontGlyph()
			{
				Source = bounds,
				Offset = new Vector2(source.LeftSideBearing + source.Cropping.X, source.Cropping.Y),
				Advance = source.LeftSideBearing + source.Width + source.RightSideBearing + spacing,
			};
			return true;
		}

		public void Unload()
		{
			Loaded = false;
			own_texture.Dispose();
		}
	}
}
