/*
 * Packs the rectangles of many sprites into one texture atlas, then renders that atlas in a pixel
 * format chosen from the sprite layer and the texture compression setting. Packing is incremental.
 * TryAddTexture places every rectangle of one sprite at candidate corner points, checked against a
 * RectangleGrid. It either commits the whole sprite or rolls back and retries inside a larger
 * square bound. Afterwards, GenerateAndAssign or GetDynamicAtlas sizes the texture from the packed
 * width and height and fills it with one worker task per holder, and each holder is then mapped
 * onto the result through ConvertBack. GetEdges padding and the generator picked in GenerateAtlas
 * follow the same layer and compression cases, so they stay consistent.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STMG.Image.DXT;
using STVisual.Utility;

using Sweet_Transit.GameData;
using Sweet_Transit.Threading;
using B = System.Boolean;
using I32 = System.Int32;

namespace Sweet_Transit.CustomGraphics
{
	/// <summary>
	/// Instances keep packing state between calls, so every TryAddTexture call has to come before
	/// generation, which also rewrites width and height.
	/// </summary>
	public class AtlasMaker
	{
		// List variables
		public List<AtlasSpriteHolder> holders;
		/// <summary>
		/// Candidate top-left corners for later placements; after every committed sprite they are
		/// sorted so corners nearer the origin are tried first.
		/// </summary>
		public DynamicArray<Point> available_points;
		/// <summary>
		/// Occupancy of the padded rectangles placed so far, in step-sized cells; TryAddTexture
		/// calls Seal after a sprite fully fits and Reset after a failed attempt.
		/// </summary>
		public RectangleGrid grid;
		// Static variables
		private const I32 step = 256;
		/// <summary>
		/// Largest side the square packing bound may reach; step is both the grid cell size and how
		/// much the bound grows on each retry.
		/// </summary>
		public static I32 max_size = 4096;
		// Private variables
		private I32 width, height;
		/// <summary>
		/// Current square limit for placements: it starts at one step and grows by step after each
		/// failed attempt until it reaches max_size.
		/// </summary>
		private I32 bound_size;
		/// <summary>
		/// Padding in pixels kept around each placed rectangle: 2 for layers whose output is
		/// block-compressed, 1 otherwise.
		/// </summary>
		public I32 edges = 1;
		/// <summary>
		/// Optional progress sink; each per-holder generator reports that holder's rectangle count
		/// to it when it is set.
		/// </summary>
		private LoadInfo load_info;
		// Methods

		public AtlasMaker(SpriteLayer layer)
		{
			available_points = new DynamicArray<Point>(8);
			grid = new RectangleGrid(max_size, max_size, step);
			bound_size = Math.Min(step, max_size); // For 4k assets remove Min(.., max_size)
			// The origin is the only candidate until something has been placed.
			available_points.Add(Point.Zero);
			edges = GetEdges(layer);
			holders = new List<AtlasSpriteHolder>();
		}

		#region CreatingAtlas

		/// <summary>
		/// Placement is all-or-nothing per sprite. Candidates and the atlas size are worked on as
		/// copies and only written back on success, so a failed sprite leaves the committed points
		/// and size as they were.
		/// </summary>
		public B TryAddTexture(AtlasSpriteHolder atlas_sprite)
		{
			List<Rectangle> rects = new List<Rectangle>();
			DynamicArray<Point> points = new DynamicArray<Point>(available_points, 8);
			// Keeps track of confirmed atlas size
			I32 updated_width = width, updated_height = height;
			// Go through all rectangles of the sprite
			I32 i; for (i = 0; i < atlas_sprite.sprite_rectangles.Count; i++)
			{
				Rectangle rectangle = atlas_sprite.sprite_rectangles[i];
				B added = false;
				// Apply duplicate rectangle
				for (I32 j = 0; j < i; j++)
				{
					// Identical source rectangles in one sprite share a single atlas position;
					// rects[j] exists because rects grows in step with i until an attempt fails.
					if (rectangle == atlas_sprite.sprite_rectangles[j])
					{
						rects.Add(rects[j]);
						added = true;
						break;
					}
				}
				if (added) { continue; }
				// Try to add rectangle
				I32 k; for (k = 0; k < points.Count; k++)
				{
					// The corner is moved past the padding and rounded up to a multiple of 4, so
					// each rectangle starts on a 4x4 block boundary: with edges 1, (0,0) becomes
					// (1,1), then (4,4).
					Point atlas_point = GetAtlasPoint(points[k] + new Point(edges));
					if (TryAddInMultiple(rectangle, atlas_point))
					{
						rectangle.X = atlas_point.X;
						rectangle.Y = atlas_point.Y;
						rects.Add(rectangle);
						added = true;
						points.RemoveAt(k);
						break;
					}
				}
				// A rectangle that fits at no candidate ends this attempt, and the count check
				// below then takes the retry branch.
				if (!added) { break; }
				// The grid receives the rectangle grown by edges on every side, so later
				// placements keep their distance.
				RectBounds bounds = new RectBounds(rectangle.X - edges, rectangle.Y - edges, rectangle.Width + (edges * 2), rectangle.Height + (edges * 2));
				grid.Insert(bounds);
				// New available points
				points.Add(new Point(rectangle.Right + edges, rectangle.Y - edges));
				points.Add(new Point(rectangle.Right + edges, rectangle.Bottom + edges));
				points.Add(new Point(rectangle.X - edges, rectangle.Bottom + edges));
				// Size updating
				if (updated_width < rectangle.Right + edges) { updated_width = rectangle.Right + edges; }
				if (updated_height < rectangle.Bottom + edges) { updated_height = rectangle.Bottom + edges; }
			}
			if (rects.Count == atlas_sprite.sprite_rectangles.Count)
			{
				atlas_sprite.atlas_rectangles = rects;
				holders.Add(atlas_sprite);
				available_points = points;
				grid.Seal();
				width = updated_width;
				height = updated_height;
				// Candidates that can no longer take even a small rectangle are pruned before
				// reordering.
				Clean();
				Sort();
				return true;
			}
			else
			{
				// Retry: the bound grows by one step and the corners on the old bound become
				// candidates. From bound 256 this adds (256,0) and (0,256) and sets the bound to
				// 512, and the whole sprite is placed again from the saved candidates. Once the
				// bound is at max_size, the sprite is rejected.
				grid.Reset();
				if (bound_size < max_size)
				{
					available_points.Add(new Point(bound_size, 0));
					available_points.Add(new Point(0, bound_size));
					bound_size += step;
					return TryAddTexture(atlas_sprite);
				}
				else { return false; }
			}
		}

		/// <summary>
		/// The right and bottom edges plus padding must stay strictly inside the bound, e.g. bound
		/// 256, edges 1, width 250: x 4 gives 255 and passes, x 8 gives 259 and fails.
		/// </summary>
		private B TryAddInMultiple(AtlasRectangle rectangle, Point point)
		{
			if (rectangle.Width + point.X + edges >= bound_size || rectangle.Height + point.Y + edges >= bound_size)
			{ return false; }
			RectBounds bounds = new RectBounds(point.X, point.Y, rectangle.Width + edges, rectangle.Height + edges); 
			if (grid.Overlaps(bounds))
			{ return false; }
			return true;
		}

		// Remove any points that result in overlap
		private void Clean()
		{
			// Probes candidates with a 10x10 rectangle and removes those where it would overlap or
			// leave the bound.
			AtlasRectangle add_rectangle = new AtlasRectangle(0, 0, 10, 10);
			I32 i = 0; while (i < available_points.Count - 1)
			{
				if (!TryAddInMultiple(add_rectangle, available_points[i])) { available_points.RemoveAt(i); }
				else { i++; }
			}
		}

		// Sort points
		private void Sort()
		{
			QuickSort.Sort(available_points.Items, 0, available_points.Count - 1, Compare);
		}

		/// <summary>
		/// Orders points by their larger coordinate, so (100,200) with 200 goes before (300,10)
		/// with 300, which keeps growth roughly square.
		/// </summary>
		private B Compare(Point a, Point b) { return Max(a.X, a.Y) < Max(b.X, b.Y); }
		private I32 Max(I32 a, I32 b) { if (a > b) { return a; } else { return b; } }
		private I32 Min(I32 a, I32 b) { if (a < b) { return a; } else { return b; } }


		/// <summary>
		/// Rounds each coordinate up to a multiple of 4, e.g. (5,8) becomes (8,8).
		/// </summary>
		private Point GetAtlasPoint(Point point)
		{
			I32 remainder = point.X % 4;
			if (remainder != 0) { point.X += 4 - remainder; }
			remainder = point.Y % 4;
			if (remainder != 0) { point.Y += 4 - remainder; }
			return point;
		}

		#endregion

		#region OutputAtlas

		/// <summary>
		/// Returns null when nothing was packed; otherwise both sides are rounded up to multiples
		/// of 4 before the texture is built, e.g. 1001 becomes 1004.
		/// </summary>
		public TextureHolder? GenerateAndAssign(GraphicsDevice device, SpriteLayer layer, LoadInfo load_info)
		{
			if (width == 0 || height == 0) { return null; }
			this.load_info = load_info;
			width = SetMultipleOf(width, 4);
			height = SetMultipleOf(height, 4);
			Atlas atlas = GenerateAtlas(device, layer);
			GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
			GC.WaitForPendingFinalizers();
			GC.WaitForFullGCComplete();
			return atlas;
		}

		public DynamicAtlas GetDynamicAtlas(GraphicsDevice device, SpriteLayer layer, LoadInfo load_info, float size_margin = 4f)
		{
			if (width == 0 || height == 0) { return null; }
			I32 start_width = width, start_height = height;
			// The texture is enlarged to leave room beyond the packed content: for 1000x500, the
			// area 500000 times the margin 4 gives a side of 1414. Each side is then raised to at
			// least packed size plus 2048, giving 3048x2548, and rounded below to 3072x2560.
			float area = start_width * start_height;
			area = area * size_margin;
			I32 area_size = (I32)area;
			width = height = (I32)Math.Sqrt(area_size);
			if (width < start_width + 2048) { width = start_width + 2048; }
			if (height < start_height + 2048) { height = start_height + 2048; }
			// Special multiple of
			width = SetMultipleOf(width, 512, max_size - 4);
			height = SetMultipleOf(height, 512, max_size - 4);
			this.load_info = load_info;
			Atlas atlas = GenerateAtlas(device, layer);
			GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
			GC.WaitForPendingFinalizers();
			GC.WaitForFullGCComplete();
			DynamicAtlas dynamic_atlas;
			// Texture types follow the same layer and compression cases as the generator chosen in
			// GenerateAtlas.
			switch (layer)
			{
				// Fully static
				case SpriteLayer.Shadows:
					dynamic_atlas = new DynamicAtlas(DynamicAtlas.TextureType.Shadows, atlas);
					break;
				// Semi static
				case SpriteLayer.Entity:
				case SpriteLayer.Background:
					if (Main.settings.texture_compression == TextureCompression.Full)
						dynamic_atlas = new DynamicAtlas(DynamicAtlas.TextureType.DXT5, atlas);
					else
						dynamic_atlas = new DynamicAtlas(DynamicAtlas.TextureType.RGBA, atlas);
					break;
				case SpriteLayer.Shape:
				case SpriteLayer.ShapeBackground:
					if (Main.settings.texture_compression == TextureCompression.Full || Main.settings.texture_compression == TextureCompression.Partial)
						dynamic_atlas = new DynamicAtlas(DynamicAtlas.TextureType.DXT5RGAlpha, atlas);
					else
						dynamic_atlas = new DynamicAtlas(DynamicAtlas.TextureType.RGBA, atlas);
					break;
				// Semi static high quality
				case SpriteLayer.Water:
					dynamic_atlas = new DynamicAtlas(DynamicAtlas.TextureType.DXT5, atlas);
					break;
				case SpriteLayer.LightShape:
				case SpriteLayer.Masks:
					dynamic_atlas = new DynamicAtlas(DynamicAtlas.TextureType.DXT1, atlas);
					break;
				// Not compressed
				default: dynamic_atlas = new DynamicAtlas(DynamicAtlas.TextureType.RGBA, atlas);
					break;
			}
			// Receives the packed size from before enlarging, while the atlas itself was built at
			// the enlarged width and height.
			dynamic_atlas.GenerateAndMarkStatic(start_width, start_height);
			return dynamic_atlas;
		}

		private Atlas GenerateAtlas(GraphicsDevice device, SpriteLayer layer) 
		{
			Atlas atlas = new Atlas();
			// Needs at least one holder; width and height are only nonzero after a successful add,
			// which also adds a holder.
			atlas.name = "Atlas - " + holders[0].references[0].reference.Layer.ToString();
			switch (layer)
			{
				// Fully static
				case SpriteLayer.Shadows:
					atlas.texture = new TextureData(GenerateShadows(device));
					break;
				// Semi static
				case SpriteLayer.Shape:
				case SpriteLayer.ShapeBackground:
					if (Main.settings.texture_compression == TextureCompression.Full || Main.settings.texture_compression == TextureCompression.Partial)
						atlas.texture = new TextureData(GenerateDXT5RGAlpha(device));
					else
						atlas.texture = new TextureData(GenerateAtlasCPU(device));
					break;
				case SpriteLayer.Entity:
				case SpriteLayer.Background:
					if (Main.settings.texture_compression == TextureCompression.Full)
						atlas.texture = new TextureData(GenerateDXT5(device));
					else
						atlas.texture = new TextureData(GenerateAtlasCPU(device));
					break;
				// Semi static high quality
				case SpriteLayer.Water:
					atlas.texture = new TextureData(GenerateDXT5(device));
					break;
				case SpriteLayer.LightShape:
				case SpriteLayer.Masks:
					atlas.texture = new TextureData(GenerateDXT1(device));
					break;
				// Not compressed
				default: atlas.texture = new TextureData(GenerateAtlasCPU(device));
					break;
			}
			// Holders are mapped onto the atlas only after its texture exists.
			for (I32 i = 0; i < holders.Count; i++)
				holders[i].ConvertBack(atlas);
			return atlas;
		}

		/// <summary>
		/// Returns 2 wherever GenerateAtlas picks a DXT generator for the same layer and settings,
		/// and 1 where it builds uncompressed RGBA.
		/// </summary>
		public static I32 GetEdges(SpriteLayer layer)
		{
			switch (layer)
			{
				case SpriteLayer.Entity:
				case SpriteLayer.Background:
					if (Main.settings.texture_compression == TextureCompression.Full) { return 2; }
					else { return 1; }
				case SpriteLayer.Shape:
				case SpriteLayer.ShapeBackground:
					if (Main.settings.texture_compression == TextureCompression.Full || Main.settings.texture_compression == TextureCompression.Partial) { return 2; }
					else { return 1; }
				case SpriteLayer.Shadows:
				case SpriteLayer.LightShape:
				case SpriteLayer.Masks:
				case SpriteLayer.Water:
					return 2;
				default: return 1;
			}
		}

		private Texture2D GenerateShadows(GraphicsDevice device)
		{
			DXT1 result = new DXT1(width, height);
			// Pixels that no sprite covers stay white.
			result.Fill((RGB565)Color.White);
			for (I32 i = 0; i < holders.Count; i++)
			{
				// Each task gets its own copy of the index for its lambda, and all tasks write
				// into the same result.
				I32 _i = i; ThreadWorker.Tasks.Add(() => { GenerateShadow(result, _i); }, true);
			}
			// Blocks until the queued tasks finish, so the texture is only created from complete
			// data.
			Data.WaitForOthers(true);
			return result.GetTexture(device);
		}

		private void GenerateShadow(DXT1 result, I32 id)
		{
			holders[id].Load();
			for (I32 j = 0; j < holders[id].atlas_rectangles.Count; j++)
			{
				TextureData texture = holders[id].references[0].reference.Atlas.texture;
				// GetDrawRectangle gives the source rectangle in the sprite's own texture and an
				// empty rectangle for duplicates, which were already written at their shared
				// position.
				Rectangle draw_rectangle = GetDrawRectangle(id, j, out TextureData? _texture);
				Rectangle rectangle = holders[id].atlas_rectangles[j];
				if (_texture != null && rectangle != Rectangle.Empty)
				{
					// The write always uses the texture GetDrawRectangle returned, which for a
					// MultSpriteSheet is one of its several textures.
					if (_texture != texture) { texture = _texture; }
					result.WriteShadow(texture, draw_rectangle, rectangle.Location);
				}
			}
			// Progress counts every sprite rectangle, duplicates included.
			if (load_info != null) { load_info.DoProgress(holders[id].sprite_rectangles.Count); }
		}

		// Texture compression
		private Texture2D GenerateDXT5(GraphicsDevice device)
		{
			DXT5 result = new DXT5(width, height);
			for (I32 i = 0; i < holders.Count; i++)
			{
				I32 _i = i; ThreadWorker.Tasks.Add(() => { GenerateDXT5(result, _i); }, true);
			}
			Data.WaitForOthers(true);
			return result.GetTexture(device);
		}

		private void GenerateDXT5(DXT5 result, I32 id)
		{
			holders[id].Load();
			for (I32 j = 0; j < holders[id].atlas_rectangles.Count; j++)
			{
				TextureData texture = holders[id].references[0].reference.Atlas.texture;
				Rectangle draw_rectangle = GetDrawRectangle(id, j, out TextureData? _texture);
				Rectangle rectangle = holders[id].atlas_rectangles[j];
				if (_texture != null && rectangle != Rectangle.Empty)
				{
					if (_texture != texture) { texture = _texture; }
					// Same per-holder loop as GenerateShadow, writing DXT5 blocks.
					result.Write(texture, draw_rectangle, rectangle.Location);
				}
			}
			if (load_info != null) { load_info.DoProgress(holders[id].sprite_rectangles.Count); }
		}

		// Shape
		private Texture2D GenerateDXT5RGAlpha(GraphicsDevice device)
		{
			DXT5 result = new DXT5(width, height);
			for (I32 i = 0; i < holders.Count; i++)
			{
				I32 _i = i; ThreadWorker.Tasks.Add(() => { GenerateDXT5RGAlpha(result, _i); }, true);
			}
			Data.WaitForOthers(true);
			return result.GetTexture(device);
		}

		private void GenerateDXT5RGAlpha(DXT5 result, I32 id)
		{
			holders[id].Load();
			for (I32 j = 0; j < holders[id].atlas_rectangles.Count; j++)
			{
				TextureData texture = holders[id].references[0].reference.Atlas.texture;
				Rectangle draw_rectangle = GetDrawRectangle(id, j, out TextureData? _texture);
				Rectangle rectangle = holders[id].atlas_rectangles[j];
				if (_texture != null && rectangle != Rectangle.Empty)
				{
					if (_texture != texture) { texture = _texture; }
					// Same loop, but with the WriteShape encoding of DXT5.
					result.WriteShape(texture, draw_rectangle, rectangle.Location);
				}
			}
			if (load_info != null) { load_info.DoProgress(holders[id].sprite_rectangles.Count); }
		}

		private Texture2D GenerateDXT1(GraphicsDevice device)
		{
			DXT1 result = new DXT1(width, height);
			for (I32 i = 0; i < holders.Count; i++)
			{
				I32 _i = i; ThreadWorker.Tasks.Add(() => { GenerateDXT1(result, _i); }, true);
			}
			Data.WaitForOthers(true);
			return result.GetTexture(device);
		}

		private void GenerateDXT1(DXT1 result, I32 id)
		{
			holders[id].Load();
			for (I32 j = 0; j < holders[id].atlas_rectangles.Count; j++)
			{
				TextureData texture = holders[id].references[0].reference.Atlas.texture;
				Rectangle draw_rectangle = GetDrawRectangle(id, j, out TextureData? _texture);
				Rectangle rectangle = holders[id].atlas_rectangles[j];
				if (_texture != null && rectangle != Rectangle.Empty)
				{
					if (_texture != texture) { texture = _texture; }
					// Same loop, writing DXT1 blocks.
					result.Write(texture, draw_rectangle, rectangle.Location);
				}
			}
			if (load_info != null) { load_info.DoProgress(holders[id].sprite_rectangles.Count); }
		}

		// Is only run on multi-threading
		private Texture2D GenerateAtlasCPU(GraphicsDevice device)
		{
			// Uncompressed buffer of width * height colors, filled by the tasks and uploaded in
			// one call.
			TextureData result = new TextureData(new Color[width * height], width, height);
			for (I32 i = 0; i < holders.Count; i++)
			{
				I32 _i = i; ThreadWorker.Tasks.Add(() => { GenerateAtlasCPU(result, _i); }, true);
			}
			Data.WaitForOthers(true);
			return result.GetTexture2D(device);
		}

		private void GenerateAtlasCPU(TextureData result, int id)
		{
			holders[id].Load();
			for (I32 j = 0; j < holders[id].atlas_rectangles.Count; j++)
			{
				TextureData texture = holders[id].references[0].reference.Atlas.texture;
				Rectangle draw_rectangle = GetDrawRectangle(id, j, out TextureData? _texture);
				Rectangle rectangle = holders[id].atlas_rectangles[j];
				if (_texture != null && rectangle != Rectangle.Empty)
				{
					if (_texture != texture) { texture = _texture; }
					// Same loop, copying plain colors into the buffer.
					result.Write(texture, draw_rectangle, rectangle.Location);
				}
			}
			if (load_info != null) { load_info.DoProgress(holders[id].sprite_rectangles.Count); }
		}

		// Deprecated
		private Texture2D GenerateAtlas(GraphicsDevice device, SurfaceFormat format, Effect effect = null)
		{
			// Draws each source rectangle into a GPU render target of the packed size with a
			// SpriteBatch, instead of filling a buffer on the CPU.
			RenderTarget2D atlas = new RenderTarget2D(device, width, height, false,
			 format, DepthFormat.None);

			device.SetRenderTarget(atlas);
			device.Clear(Color.Transparent);

			using SpriteBatch spriteBatch = new SpriteBatch(Main.graphics.GraphicsDevice);
			spriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.LinearClamp, null,
				null, effect);

			for (I32 i = 0; i < holders.Count; i++)
			{
				// Throws for any holder whose source is itself an Atlas.
				if (holders[i].references[0].reference.Atlas is Atlas)
				{
					throw new Exception();
				}
				holders[i].Load();
				for (I32 j = 0; j < holders[i].atlas_rectangles.Count; j++)
				{
					Rectangle rect = GetDrawRectangle(i, j, out TextureData? texture);
					if (rect != Rectangle.Empty)
						spriteBatch.Draw(texture.GetTexture2D(Main.graphics.GraphicsDevice), holders[i].atlas_rectangles[j],
							rect, Color.White);
				}
				if (load_info != null) { load_info.DoProgress(holders[i].sprite_rectangles.Count); }
			}
			spriteBatch.End();
			return atlas;
		}

		/// <summary>
		/// Returns the source rectangle of one packed rectangle and outputs its texture; duplicates
		/// and negative sizes give Rectangle.Empty and a null texture.
		/// </summary>
		internal Rectangle GetDrawRectangle(int holder, int rect, out TextureData texture)
		{
			// Exception works just like there wasn't a line
			Boolean exception = false;
			texture = null;
			for (I32 l = 0; l < rect; l++)
			{
				if (holders[holder].atlas_rectangles[l] == holders[holder].atlas_rectangles[rect])
				{
					exception = true; break;
				}
			}
			if ((holders[holder].atlas_rectangles[rect].Height < 0 ||
				holders[holder].atlas_rectangles[rect].Width < 0) || exception)
			{
				return Rectangle.Empty;
			}
			Rectangle draw_rectangle = holders[holder].sprite_rectangles[rect];
			texture = holders[holder].references[0].reference.Atlas.texture;
			if (holders[holder].references[0].reference.Atlas.GetType() == typeof(MultSpriteSheet))
			{
				MultSpriteSheet multi = (MultSpriteSheet)holders[holder].references[0].reference.Atlas;
				// MultSpriteSheet sources stack textures of equal height along Y: with height
				// 2048, Y 5000 selects texture 2 at Y 904.
				I32 index = draw_rectangle.Y / multi.textures[0].Height;
				draw_rectangle.Y -= multi.textures[0].Height * index;
				texture = multi.textures[index];
			}
			return draw_rectangle;
		}
		#endregion

		#region MiscStatic

		/// <summary>
		/// Smallest power of two, at least 64, that is not below amount, e.g. 100 gives 128 and 50
		/// gives 64.
		/// </summary>
		private static Int32 SetToPowerOfTwo(Int32 amount)
		{
			Int32 multiple = 64;
			while (true)
			{
				if (amount / (Single)multiple <= 1) { break; }
				multiple *= 2;
			}
			return multiple;
		}

		/// <summary>
		/// Rounds up to a multiple of value unless amount is already at or above max, e.g. 2548
		/// with 512 gives 2560; a value just below max can still round past it.
		/// </summary>
		private static Int32 SetMultipleOf(Int32 amount, Int32 value, Int32 max = 16384)
		{
			if (amount >= max) { return max; }

			if (amount / (Single)value != amount / value) { return ((Int32)(amount / (Single)value + 1)) * value; }
			return amount;
		}

		#endregion

	}
}
