using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace STMG.Drawing.FreeType
{
	/// <summary>
	/// One font file opened with FreeType at a pixel size. GetGlyph rasterises a character into
	/// the atlas of the FreeFontSystem that owns it on first use.
	/// </summary>
	public unsafe class FreeFont
	{
		private readonly FreeFontSystem owner;
		private FT.FaceRec* face;
		private readonly Dictionary<char, FontGlyph> glyphs = new Dictionary<char, FontGlyph>();

		internal float Ascender => face->size->ascender.Value / 64f;
		internal float Descender => face->size->descender.Value / 64f;
		internal float Height => face->size->height.Value / 64f;

		internal FreeFont(FreeFontSystem owner, string path, int size)
		{
			this.owner = owner;
			var library = FT.GetLibrary();
			var bytes = Encoding.UTF8.GetBytes(path + "\0");
			FT.FaceRec* opened;
			int error;
			fixed (byte* p = bytes)
				error = FT.NewFace(library, p, new CLong(0), out opened);
			if (error != 0)
				throw new IOException("FreeType could not open the font '" + path + "' (error " + error + ").");
			face = opened;
			error = FT.SetPixelSizes(face, 0, (uint)size);
			if (error != 0)
			{
				Dispose();
				throw new IOException("FreeType could not size the font '" + path + "' to " + size + " px (error " + error + ").");
			}
		}

		internal bool HasChar(char c) => FT.GetCharIndex(face, new CULong(c)) != 0;

		/// <summary>
		/// The glyph of c (rasterised into the atlas if the owner is loaded), with Width its
		/// advance in pixels and Offset.Y from the baseline.
		/// </summary>
		public FontGlyph GetGlyph(char c)
		{
			lock (owner)
			{
				if (glyphs.TryGetValue(c, out var glyph))
					return glyph;

				uint index = FT.GetCharIndex(face, new CULong(c));
				if (FT.LoadGlyph(face, index, FT.LOAD_RENDER) != 0)
					return default;

				var slot = face->glyph;
				var bitmap = slot->bitmap;
				glyph.Advance = slot->advance_x.Value / 64f;
				glyph.Offset = new Vector2(slot->bitmap_left, -slot->bitmap_top);
				if (!owner.TryPlace((int)bitmap.width, (int)bitmap.rows, out glyph.Source))
				{
					// The atlas is full (or not loaded yet): measure now, place on a later call.
					return glyph;
				}
				owner.Write(bitmap, glyph.Source);
				glyphs[c] = glyph;
				return glyph;
			}
		}

		internal void ClearGlyphs() => glyphs.Clear();

		internal void Dispose()
		{
			if (face != null)
				FT.DoneFace(face);
			face = null;
			glyphs.Clear();
		}
	}

	/// <summary>
	/// A FreeType font with fallback fonts for characters it lacks, drawn from a glyph atlas the
	/// glyphs are rasterised into as they are first used.
	/// </summary>
	public class FreeFontSystem : FontBase
	{
		public char char_default = '?';
		public int line_spacing;
		public float paragraph_spacing;
		// When set, every character advances as far as this one (a monospaced layout).
		public char mono_space;

		private readonly FreeFont font;
		private readonly List<FreeFont> fallbacks = new List<FreeFont>();

		private int atlas_size;
		private Color[] pixels;
		private FontTexture texture;
		// Shelf packing: the current row's top, height and the next free x.
		private int row_y, row_height, row_x;
		// Rows changed since the last upload to the device.
		private int dirty_top = int.MaxValue, dirty_bottom;

		public FreeFont Font => font;
		public TextureData Atlas { get; private set; }
		public bool Loaded { get; private set; }

		// The baseline's distance from the top of a line: the glyphs' own height is centred in
		// line_spacing.
		private float Baseline => font.Ascender + (line_spacing - (font.Ascender - font.Descender)) / 2f;

		protected override DrawTexture Draw_texture => texture;
		protected override float Line_height => line_spacing;
		protected override float Paragraph_spacing => paragraph_spacing;
		protected override float Full_line_height => font.Ascender - font.Descender;

		/// <summary>
		/// Opens the font file at a size in pixels; throws when it can not be opened.
		/// </summary>
		public FreeFontSystem(string path, int size)
		{
			font = new FreeFont(this, path, size);
			line_spacing = (int)Math.Ceiling(font.Height);
		}

		/// <summary>
		/// Makes FreeType ready before any font is opened; without it fonts fail to open.
		/// </summary>
		public static void TryLoadFreeType6()
		{
			FT.TryLoad();
		}

		public void AddFallback(string path, int size)
		{
			lock (this)
				fallbacks.Add(new FreeFont(this, path, size));
		}

		public void ClearFallback()
		{
			lock (this)
			{
				foreach (var fallback in fallbacks)
					fallback.Dispose();
				fallbacks.Clear();
			}
		}

		public void Load(GraphicsDevice device) => Load(device, 1024);

		/// <summary>
		/// Makes an empty atlas_size square atlas; glyphs fill it as they are used.
		/// </summary>
		public void Load(GraphicsDevice device, int atlas_size)
		{
			lock (this)
			{
				this.atlas_size = atlas_size;
				pixels = new Color[atlas_size * atlas_size];
				Atlas = new TextureData(pixels, atlas_size, atlas_size);
				Atlas.GetTexture2D(device);
				texture = new FontTexture(this, Atlas);
				ResetAtlas();
				Loaded = true;
			}
		}

		/// <summary>
		/// Rasterises the characters first to last (both included) now.
		/// </summary>
		public void Preload(int first, int last)
		{
			for (int c = first; c <= last; c++)
				TryGetGlyph((char)c, out _);
		}

		protected override bool TryGetGlyph(char c, out FontGlyph glyph)
		{
			var source = Pick(c);
			if (source == null)
			{
				c = char_default;
				source = Pick(c);
			}
			if (source == null)
			{
				glyph = default;
				return false;
			}

			glyph = source.GetGlyph(c);
			glyph.Offset.Y += Baseline;
			if (mono_space != '\0')
			{
				var mono = (Pick(mono_space) ?? font).GetGlyph(mono_space);
				glyph.Offset.X += (mono.Advance - glyph.Advance) / 2;
				glyph.Advance = mono.Advance;
			}
			return true;
		}

		private FreeFont Pick(char c)
		{
			if (font.HasChar(c))
				return font;
			foreach (var fallback in fallbacks)
				if (fallback.HasChar(c))
					return fallback;
			return null;
		}

		internal bool TryPlace(int width, int height, out Rectangle rectangle)
		{
			rectangle = Rectangle.Empty;
			if (pixels == null)
				return false;
			if (width == 0 || height == 0)
				return true;
			if (width + 2 > atlas_size || height + 2 > atlas_size)
				return false;

			// One pixel of space around each glyph keeps filtering from reaching its neighbours.
			if (row_x + width + 1 > atlas_size)
			{
				row_y += row_height + 1;
				row_x = 1;
				row_height = 0;
			}
			if (row_y + height + 1 > atlas_size)
			{
				// Full: start again empty; the glyphs in use are rasterised again as they come.
				Array.Clear(pixels);
				ResetAtlas();
				dirty_top = 0;
				dirty_bottom = atlas_size;
			}

			rectangle = new Rectangle(row_x, row_y, width, height);
			row_x += width + 1;
			row_height = Math.Max(row_height, height);
			return true;
		}

		/// <summary>
		/// Copies a rendered 8-bit coverage bitmap into the atlas as premultiplied white.
		/// </summary>
		internal unsafe void Write(FT.Bitmap bitmap, Rectangle target)
		{
			for (int y = 0; y < target.Height; y++)
			{
				byte* row = bitmap.buffer + y * bitmap.pitch;
				int start = target.X + (target.Y + y) * atlas_size;
				for (int x = 0; x < target.Width; x++)
				{
					byte a = bitmap.pixel_mode == 1 ? (byte)(((row[x >> 3] >> (7 - (x & 7))) & 1) * 255) : row[x];
					pixels[start + x] = new Color(a, a, a, a);
				}
			}
			dirty_top = Math.Min(dirty_top, target.Top);
			dirty_bottom = Math.Max(dirty_bottom, target.Bottom);
		}

		/// <summary>
		/// Sends the atlas rows changed since the last call to the device (on the drawing
		/// thread, right before the atlas is drawn with).
		/// </summary>
		internal void Upload()
		{
			lock (this)
			{
				if (dirty_bottom <= dirty_top)
					return;
				var rows = new Rectangle(0, dirty_top, atlas_size, dirty_bottom - dirty_top);
				Atlas.Texture_safe.SetData(0, rows, pixels, dirty_top * atlas_size, rows.Width * rows.Height);
				dirty_top = int.MaxValue;
				dirty_bottom = 0;
			}
		}

		private void ResetAtlas()
		{
			row_x = 1;
			row_y = 1;
			row_height = 0;
			dirty_top = int.MaxValue;
			dirty_bottom = 0;
			font.ClearGlyphs();
			foreach (var fallback in fallbacks)
				fallback.ClearGlyphs();
		}

		/// <summary>
		/// Frees the atlas; Load makes a new one.
		/// </summary>
		public void Unload()
		{
			lock (this)
			{
				Loaded = false;
				Atlas?.Dispose();
				pixels = null;
				texture = null;
				ResetAtlas();
			}
		}

		/// <summary>
		/// Frees the atlas and closes the font files.
		/// </summary>
		public void Dispose()
		{
			lock (this)
			{
				Unload();
				ClearFallback();
				font.Dispose();
			}
		}

		/// <summary>
		/// The atlas as a texture to draw with: glyphs added since the last draw are uploaded
		/// first.
		/// </summary>
		private sealed class FontTexture : DrawTexture
		{
			private readonly FreeFontSystem owner;

			public FontTexture(FreeFontSystem owner, TextureData atlas) : base(atlas)
			{
				this.owner = owner;
			}

			internal override void SetTextures(GraphicsDevice device)
			{
				owner.Upload();
				base.SetTextures(device);
			}
		}
	}
}
