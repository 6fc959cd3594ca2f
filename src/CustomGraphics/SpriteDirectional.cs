/*
 * Turns a sprite definition into flat arrays of rectangles and offsets, one per frame and
 * direction, at index frame + direction * Frames. Get picks the sprite class from the settings and
 * the definition keys. Loading reads either a binary stsi file of rectangles and offsets or a
 * uniform grid cut from an image. ReadDefinition then applies remaps, flips, trims and per-quality
 * frame limits. original_frames and load_frames record how the current slots map back to indices
 * in the file, for ReloadStsi and GetLoadFrame. After loading, DoRunAfterLoad builds one draw
 * sprite per slot, so every remap must be done before it runs.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STVisual.DefReader;
using STVisual.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using STMG.Utility;
using STMG.UI;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using Sweet_Transit.World;

namespace Sweet_Transit.CustomGraphics
{
	public class SpriteDirectional : SpriteBase, ISpriteUI
	{
		/// <summary>
		/// Width and Height come from the first rectangle, so Rectangle must be filled before they
		/// are read.
		/// </summary>
		public virtual int Width => Rectangle[0].Width;
		public virtual int Height => Rectangle[0].Height;

		public string Name { get; protected set; }
		public Rectangle[] Rectangle { get; internal set; }
		public Vector2[] Offset { get; internal set; }

		/// <summary>
		/// Both flip arrays are indexed by flat slot. Null means nothing is flipped.
		/// </summary>
		public bool[] Flip_x { get; private set; }
		public bool[] Flip_y { get; private set; }

		public VectorRectangle[] Trim { get; private set; }
		public bool Trim_flip;

		public int Directions { get; protected set; }
		/// <summary>
		/// Total_directions is at least 4. It converts world_sprite_direction, counted in quarter
		/// turns, into direction steps.
		/// </summary>
		public int Total_directions { get; protected set; }
		public int Frames { get; protected set; }

		public float Scale { get; private set; }
		public float Animation_speed { get; protected set; }

		/// <summary>
		/// original_frames[i] is the source slot for slot i after the definition's remap.
		/// load_frames does the same after a frame limit, composed with that remap.
		/// </summary>
		private int[] original_frames;
		private int[] load_frames;

		TextureData ISpriteUI.Atlas => Atlas.texture;
		public DrawMultiTexture Multi_texture { get; protected set; }

		/// <summary>
		/// load_downscale divides the rectangles read from an stsi file, and offset_downscale
		/// multiplies its offsets.
		/// </summary>
		private int load_downscale;
		private int offset_downscale;

		internal DrawSpriteDirectional[] draw_sprites;

		/// <summary>
		/// Returns null when the layer is switched off in the settings, or when there is no
		/// definition or graphics. The checks run in order: stsi, panel (UI only), slice_positions,
		/// slice or copy_slice, then the plain sprite. A missing stsi file throws LoadingException.
		/// </summary>
		public static SpriteDirectional Get(SpriteLayer layer, DefValueArray definition, Data data, SpriteEntity parent = null, int downscale = 0)
		{
			if(layer == SpriteLayer.Shadows || layer == SpriteLayer.Shape || layer == SpriteLayer.ShapeBackground)
			{
				if(!Main.settings.Draw_shadows)
				{
					return null;
				}
			}

			if(layer == SpriteLayer.LightShape && Main.settings.lights == ShadowsResolution.Off)
			{
				return null;
			}

			if(definition == null || Main.graphics == null)
			{
				return null;
			}

			if(definition.ContainsValue("stsi"))
			{
				string stsi_file = DefValueUtility.GetPath(definition, "stsi", data);
				if(File.Exists(stsi_file))
				{
					if(definition.ContainsValue("slice_positions"))
					{
						return new SpriteDirectionalSlicedSmart(layer, definition, stsi_file, data, downscale);
					}
					else if(definition.GetInt("slice", 0) > 1 || definition.GetValue("copy_slice").value != null)
					{
						return new SpriteDirectionalSliced(layer, definition, stsi_file, data, parent, downscale);
					}
					else
					{
						return new SpriteDirectional(layer, definition, stsi_file, data, parent, downscale);
					}
				}
				else
				{
					throw new LoadingException("File was not found: " + stsi_file);
				}
				
			}
			else if (definition.GetBool("panel", false) && layer == SpriteLayer.UI)
			{
				return new SpritePanel(definition, data);
			}
			else if (definition.ContainsValue("slice_positions"))
			{
				return new SpriteDirectionalSlicedSmart(layer, definition, data, downscale);
			}
			else if(definition.GetInt("slice", 0) > 1 || definition.GetValue("copy_slice").value != null)
			{
				return new SpriteDirectionalSliced(layer, definition, data, parent, downscale);
			}
			else
			{
				return new SpriteDirectional(layer, definition, data, downscale: downscale);
			}
		}

		/// <summary>
		/// Name keeps the stsi path passed in, even when a low or medium file replaces it below.
		/// For example, at Downscale 4 with stsi_low resized, rectangles load unchanged and offsets
		/// are multiplied by 4.
		/// </summary>
		public SpriteDirectional(SpriteLayer layer, DefValueArray definition, string stsi, Data data, SpriteEntity parent, int downscale = 0) : base(layer, data, downscale)
		{
			Name = stsi;
			
			// The low or medium stsi is already authored at reduced size, so the file is loaded
			// unscaled (load_downscale 1) and offsets are scaled back up by the factor. With
			// *_resize false the file is scaled like the normal path.
			if(Downscale == 4 && definition.ContainsValue("stsi_low"))
			{
				stsi = DefValueUtility.GetPath(definition, "stsi_low", data);
				
				if(definition.GetBool("stsi_low_resize", true))
				{
					load_downscale = 1;
					offset_downscale = 4;
				}
				else
				{
					load_downscale = Downscale;
					offset_downscale = 1;
				}
			}
			else if (Downscale == 2 && definition.ContainsValue("stsi_medium"))
			{
				stsi = DefValueUtility.GetPath(definition, "stsi_medium", data);
				
				if(definition.GetBool("stsi_medium_resize", true))
				{
					load_downscale = 1;
					offset_downscale = 2;
				}
				else
				{
					load_downscale = Downscale;
					offset_downscale = 1;
				}
			}
			else
			{
				load_downscale = Downscale;
				offset_downscale = 1;
			}

			ReadStsi(stsi, data, definition);
		}

		/// <summary>
		/// Frames, Directions and Scale start at 1, so the modulo in GetFrame has nonzero divisors.
		/// Rectangle and Offset stay null until the caller sets them.
		/// </summary>
		public SpriteDirectional(Data data) : base(data)
		{
			Frames = 1;
			Directions = 1;
			Scale = 1;
		}

		public SpriteDirectional(SpriteLayer layer, DefValueArray definition, Data data, bool try_crop = true, int downscale = 0) : base(layer, data, downscale)
		{
			Name = DefValueUtility.GetPath(definition, "filename", data);
			if(definition.GetBool("multi_sheet", false))
			{
				Atlas = Loading.LoadMultiSpriteSheet(Name, Downscale, data, layer, definition);
			}
			else
			{
				Atlas = Loading.LoadTexture(Name, Downscale, data, layer, definition);
			}
		    ((SpriteSheet)Atlas).GenerateTexture();

			Directions = 1;
			Frames = 1;
			Animation_speed = 1;
			Scale = 1;

			// Frames and Directions must be set before GenerateData, because grid size depends on
			// them; the rest of the definition is applied to the generated rectangles.
			Directions = definition.GetInt("directions", Directions);
			Frames = definition.GetInt("frames", Frames);
			// When both keys are present, "variations" overrides "frames".
			Frames = definition.GetInt("variations", Frames);
			GenerateData(definition, try_crop);
			ReadDefinition(definition, data);
			Crop = definition.GetBool("crop", try_crop);
		}

		/// <summary>
		/// Wraps the whole atlas as a single frame and builds its draw sprites at once instead of
		/// in DoRunAfterLoad.
		/// </summary>
		public SpriteDirectional(TextureHolder atlas, Data data) : this(data)
		{
			Rectangle = new Rectangle[] { new Rectangle(0, 0, atlas.Width, atlas.Height) };
			Offset = new Vector2[1];
			Atlas = atlas;
			Texture = new DrawTexture(Atlas.texture);
			GenerateDrawSprites();
		}

		public SpriteDirectional(Texture2D atlas) : this((Data) null)
		{
			Rectangle = new Rectangle[] { new Rectangle(0, 0, atlas.Width, atlas.Height) };
			Offset = new Vector2[1];
			Atlas = new TextureHolder() { texture = new TextureData(atlas) };
			Texture = new DrawTexture(atlas);
			GenerateDrawSprites();
		}

		/// <summary>
		/// Overwrites slot frame with the link's rectangle for the file index. The medium rectangle
		/// is used only at Downscale 2, and every other downscale takes the high one. The returned
		/// draw sprite is new and is not stored in draw_sprites.
		/// </summary>
		public virtual IDrawSpriteDirectional GetDynamicDrawSprite(StsiLink link, int frame)
		{
			if(Downscale == 2)
			{
				Rectangle[frame] = link.GetMedium(GetLoadFrame(frame));
			}
			else
			{
				Rectangle[frame] = link.GetHigh(GetLoadFrame(frame));
			}
			return new DrawSpriteDirectional(this, frame % Frames, frame / Frames);
		}

		/// <summary>
		/// Uses the same stream layout as ReadStsi. The rectangles are read only to advance the
		/// stream; only Scale and Offset change.
		/// </summary>
		internal virtual void ReloadStsi(string stsi, Data data)
		{
			// Values from stsi
			ReadingStream reader = ReadingStream.GetSafe(stsi);
			_ = reader.ReadInt32();
			string atlas_file = reader.ReadString();
			int frames = reader.ReadInt32();
			int directions = reader.ReadInt32();
			Scale = reader.ReadSingle();

			// Fill in rectangles and offsets
			Vector2[] input_offset = new Vector2[frames * directions];
			for(int i = 0; i < input_offset.Length; i++)
			{
				Rectangle input_rectangle = new Rectangle(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
				// For example, offset (10,6) with offset_downscale 2 at Downscale 2 becomes
				// (20,12), then (19,11) after the subtraction.
				input_offset[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle()) * offset_downscale;
				if(Downscale == 2)
				{
					input_offset[i] -= Vector2.One;
				}
				else if(Downscale == 4)
				{
					input_offset[i] -= Vector2.One * 2;
				}
			}

			// Offsets are routed through original_frames so each remapped slot gets its source
			// slot's offset.
			if(original_frames != null)
			{
				for(int i = 0; i < original_frames.Length; i++)
				{
					Offset[i] = input_offset[original_frames[i]];
				}
			}
			else
			{
				Offset = input_offset;
			}
		}

		/// <summary>
		/// The header order is a version int, the atlas name, frames, directions and scale,
		/// followed by one record per slot: four rectangle ints and two offset floats.
		/// </summary>
		private void ReadStsi(string stsi, Data data, DefValueArray definition = null)
		{
			if(!File.Exists(stsi)) { throw new FileNotFoundException(stsi); }

			
			ReadingStream reader = ReadingStream.GetSafe(stsi);

			// Atlas path from stsi
			_ = reader.ReadInt32();
			string atlas_file = reader.ReadString();
			// The stored atlas name is read only to advance the stream. The image path is the stsi
			// path with .png in place of .stsi.
			atlas_file = stsi.Replace(".stsi", ".png");
			// An Atlas that was already assigned is kept.
			if(Atlas == null && Layer != SpriteLayer.DynamicSpriteDummy)
			{
				Atlas = Loading.LoadTexture(atlas_file, load_downscale, data, Layer, definition);
			}

			// Values from stsi
			Frames = reader.ReadInt32();
			Directions = reader.ReadInt32();
			Total_directions = 4 > Directions ? 4 : Directions;
			Scale = reader.ReadSingle();

			// New values
			Animation_speed = 1;
			Crop = false;

			// Fill in rectangles and offsets
			Rectangle = new Rectangle[Frames * Directions];
			Offset = new Vector2[Rectangle.Length];
			for(int i = 0; i < Rectangle.Length; i++)
			{
				// Integer division truncates; for example, x = 101 with load_downscale 2 becomes
				// 50.
				Rectangle[i] = new Rectangle(reader.ReadInt32() / load_downscale, reader.ReadInt32() / load_downscale, reader.ReadInt32() / load_downscale, reader.ReadInt32() / load_downscale);
				Offset[i] = new Vector2((float) reader.ReadSingle(), (float) reader.ReadSingle()) * offset_downscale;
				if(Downscale == 2)
				{
					Offset[i] -= Vector2.One;
				}
				else if(Downscale == 4)
				{
					Offset[i] -= Vector2.One * 2;
				}
			}
			
			// Read definition
			if(definition != null) { ReadDefinition(definition, data); }
		}

		/// <summary>
		/// The order matters. Frame and direction counts come first, and the remap comes before the
		/// flips, so flip indices refer to remapped slots. The limits come last and remap again.
		/// Each limit acts only at its own Downscale (4, 2 or 1), so at most one of them applies.
		/// </summary>
		protected void ReadDefinition(DefValueArray definition, Data data)
		{
			Directions = definition.GetInt("directions", Directions);
			Total_directions = 4 > Directions ? 4 : Directions;
			Frames = definition.GetInt("frames", Frames);
			Frames = definition.GetInt("variations", Frames);
			Animation_speed = definition.GetFloat("animation_speed", Animation_speed);
			
			Scale = definition.GetFloat("scale", Scale);
			RemapFrames(definition.GetIntArrayParsed("remap"));
			Flip_x = GetFlips(definition.GetIntArrayParsed("flip_x"));
			Flip_y = GetFlips(definition.GetIntArrayParsed("flip_y"));
			Trim = GetRectangles(definition, "trim");
			Trim_flip = definition.GetBool("trim_flip", false);

			LimitLow(definition.GetInt("limit_low", 0));
			LimitMedium(definition.GetInt("limit_medium", 0));
			LimitHigh(definition.GetInt("limit_high", 0));
		}

		private void LimitLow(int amount)
		{
			if(Downscale == 4) { LimitFrames(amount); }
		}

		private void LimitMedium(int amount)
		{
			if(Downscale == 2) { LimitFrames(amount); }
		}

		private void LimitHigh(int amount)
		{
			if(Downscale == 1) { LimitFrames(amount); }
		}

		/// <summary>
		/// A limit of 0 or less does nothing. If there are no more frames than the limit, the
		/// directions are limited instead. Otherwise each direction keeps amount evenly spaced
		/// frames. For example, with Frames 8 and amount 2, slot 5 gives (int)(1.25) = 1, then 1 *
		/// 8 / 2 = 4, so slots 0 to 3 map to 0 and slots 4 to 7 map to 4. The slot count stays the
		/// same.
		/// </summary>
		private void LimitFrames(int amount)
		{
			if(amount <= 0) { return; }

			if(Frames <= amount)
			{
				LimitDirections(amount);
			}
			else
			{
				int[] ids = new int[Rectangle.Length];
				for(int i = 0; i < ids.Length; i++)
				{
					ids[i] = ((int) ((float) i / Frames * amount) * Frames / amount % Frames) + (i / Frames * Frames);
				}
				ApplyLimitIDS(ids);
			}
		}

		/// <summary>
		/// For example, with Frames 1, Directions 8 and amount 4, slot 3 gives (int)(1.5) = 1, then
		/// 1 / 4 * 8 = 2, so directions pair up as 0,1→0 and 2,3→2.
		/// </summary>
		private void LimitDirections(int amount)
		{
			if(amount >= Directions) { return; }
			int[] ids = new int[Rectangle.Length];
			for(int i = 0; i < ids.Length; i++)
			{
				ids[i] = i % Frames + (int) ((float) ((int) (((float) (i / Frames) / Directions) * amount) * Frames) / amount * Directions);
			}
			ApplyLimitIDS(ids);
		}

		/// <summary>
		/// set_original false keeps the definition's remap in original_frames. load_frames composes
		/// both mappings, so it gives the index in the file.
		/// </summary>
		private void ApplyLimitIDS(int[] ids)
		{
			RemapFrames(ids, false);
			if(original_frames == null)
			{
				load_frames = ids;
			}
			else
			{
				load_frames = new int[original_frames.Length];
				for(int i = 0; i < load_frames.Length; i++)
				{
					load_frames[i] = original_frames[ids[i]];
				}
			}
		}

		/// <summary>
		/// The array lists flat slot indices to flip. An index outside Rectangle throws
		/// IndexOutOfRangeException.
		/// </summary>
		private bool[] GetFlips(int[] array)
		{
			if(array == null) { return null; }

			bool[] flips = new bool[Rectangle.Length];
			for(int i = 0; i < array.Length; i++)
			{
				flips[array[i]] = true;
			}
			return flips;
		}

		/// <summary>
		/// The new arrays take the length of frame_ids, so a remap can drop, duplicate or reorder
		/// slots. Frames and Directions are left as they are. Existing flip arrays are remapped the
		/// same way.
		/// </summary>
		protected void RemapFrames(int[] frame_ids, bool set_original = true)
		{
			if(frame_ids == null || frame_ids.Length == 0) { return; }

			Rectangle[] new_rectangles = new Rectangle[frame_ids.Length];
			Vector2[] offsets = new Vector2[frame_ids.Length];
			if(set_original) { original_frames = frame_ids; }

			for(int i = 0; i < frame_ids.Length; i++)
			{
				new_rectangles[i] = Rectangle[frame_ids[i]];
				offsets[i] = Offset[frame_ids[i]];
			}

			Flip_x = RemapFlips(frame_ids, Flip_x);
			Flip_y = RemapFlips(frame_ids, Flip_y);

			Rectangle = new_rectangles;
			Offset = offsets;
		}

		private bool[] RemapFlips(int[] frame_ids, bool[] flips)
		{
			if(flips == null) { return null; }
			bool[] new_flips = new bool[frame_ids.Length];
			for(int i = 0; i < new_flips.Length; i++)
			{
				new_flips[i] = flips[frame_ids[i]];
			}
			return new_flips;
		}

		/// <summary>
		/// Cells are laid out row by row, and their size is the atlas size divided by the count,
		/// truncated; for example, a width of 512 with count_x 4 gives 128. Every slot gets the
		/// same offset.
		/// </summary>
		protected void GenerateData(DefValueArray definition, bool try_crop)
		{
			int count_x = definition.GetInt("count_x", 1);
			int count_y = definition.GetInt("count_y", 1);
			int x = Atlas.Width / count_x;
			int y = Atlas.Height / count_y;
			Vector2 offset = new Vector2(definition.GetFloat("offset_x", 0), definition.GetFloat("offset_y", 0));

			Rectangle = new Rectangle[Frames * Directions];
			Offset = new Vector2[Rectangle.Length];
			Total_directions = 4 > Directions ? 4 : Directions;

			for(int i = 0; i < Rectangle.Length; i++)
			{
				Rectangle[i] = new Rectangle((i % count_x) * x, (i / count_x) * y, x, y);
				Offset[i] = offset;
			}


			// The type comparison is exact, so a subclass of MultSpriteSheet does not match here.
			if(Atlas.GetType() == typeof(MultSpriteSheet))
			{
				((MultSpriteSheet) Atlas).sprites_per_sheet = count_x * count_y;
				((MultSpriteSheet) Atlas).crop = definition.GetBool("crop", try_crop);
			}
		}

		/// <summary>
		/// The base call comes first so load_finish is set. Draw sprites are then built from the
		/// final Rectangle array.
		/// </summary>
		protected override void DoRunAfterLoad()
		{
			base.DoRunAfterLoad();
			
			// Draw sprites
			GenerateDrawSprites();

			// Multi texture drawing
			Multi_texture = new DrawMultiTexture(Atlas.texture.Texture_safe, null);
		}

		internal void GenerateDrawSprites()
		{
			draw_sprites = new DrawSpriteDirectional[Rectangle.Length];
			for(int i = 0; i < draw_sprites.Length; i++)
			{
				draw_sprites[i] = new DrawSpriteDirectional(this, i % Frames, i / Frames);
			}
		}

		/// <summary>
		/// This replaces the whole array with one element, so afterwards only index 0 is valid.
		/// </summary>
		internal DrawSpriteDirectional GenerateDrawSprite(int frame)
		{
			draw_sprites = new DrawSpriteDirectional[1];
			draw_sprites[0] = new DrawSpriteDirectional(this, frame % Frames, frame / Frames);
			return draw_sprites[0];
		}

		/// <summary>
		/// For example, with Frames 4 and Directions 8, frame 5 and direction 10 give 1 + 2 * 4 =
		/// 9. Negative inputs give negative results with C# %.
		/// </summary>
		public int GetFrame(int frame, int direction)
		{
			return (frame % Frames) + ((direction % Directions) * Frames);
		}

		public int GetLoadFrame(int frame)
		{
			if(load_frames == null)
			{
				return GetOriginalFrame(frame);
			}
			return load_frames[frame];
		}

		public int GetOriginalFrame(int frame)
		{
			if(original_frames == null)
			{
				return frame;
			}
			return original_frames[frame];
		}

		/// <summary>
		/// Reverse lookup of original_frames: returns every slot whose source is frame, or just
		/// frame when there is no remap.
		/// </summary>
		public GrowArray<int> GetRemapedFrames(int frame)
		{
			if(original_frames == null)
			{
				return new GrowArray<int>(new int[] { frame });
			}
			
			GrowArray<int> array = new GrowArray<int>(2);
			for(int i = 0; i < original_frames.Length; i++)
			{
				if(original_frames[i] == frame)
				{
					array.Add(i);
				}
			}
			return array;
		}

		public bool Fliped_x(int frame)
		{
			return Flip_x != null && Flip_x[frame];
		}

		public bool Fliped_x(int frame, int direction)
		{
			return Fliped_x(GetFrame(frame, direction));
		}

		public bool Fliped_y(int frame)
		{
			return Flip_y != null && Flip_y[frame];
		}

		/// <summary>
		/// Rounds to the nearest frame without wrapping; for example, Frames 8, animation 0.3 and
		/// speed 1 give 2.4 + 0.5, which becomes 2. GetFrame wraps the result later.
		/// </summary>
		public int GetAnimationFrame(float animation)
		{
			return (int) ((Frames * animation * Animation_speed) + 0.5f);
		}

		public virtual IDrawSpriteDirectional GetDrawSprite(int variation = 0, int direction = 0)
		{
			return draw_sprites[GetFrame(variation, direction)];
		}

		/// <summary>
		/// For example, with Total_directions 8, world_sprite_direction 1 adds 2 direction steps,
		/// and GetFrame then wraps the sum by Directions.
		/// </summary>
		public virtual IDrawSpriteDirectional GetDrawSprite(int variation, int direction, int world_sprite_direction)
		{
			direction += (int) ((world_sprite_direction / 4f) * Total_directions);
			return draw_sprites[GetFrame(variation, direction)];
		}

		public virtual IDrawSpriteDirectional GetDrawSprite(int frame)
		{
			return draw_sprites[frame];
		}

		/// <summary>
		/// Multiplying by Downscale gives the size at full resolution. The id wraps over Frames *
		/// Directions.
		/// </summary>
		public Vector2 GetSize(int id)
		{
			return Rectangle[id % (Frames * Directions)].Size.ToVector2() * Downscale;
		}

		public void DrawAt(SpriteBatch batch, Point point, Point size, Color color)
		{
			batch.Draw(Atlas.texture.Texture_safe, new Rectangle(point, size), Rectangle[0], color);
		}

		/// <summary>
		/// The pixel offset is divided by 128 to shift the world-space rectangle. The corners come
		/// in the order x1y1, x2y1, x1y2, x2y2, matching the UVs.
		/// </summary>
		public VertexPositionColorTexture[] GetWorldSprite(Camera camera, Vector3 position, Color color, int frame, int direction, VectorRectangle rectangle, float angle = 0)
		{
			VertexPositionColorTexture[] quad = new VertexPositionColorTexture[4];
			int index = (frame % Frames) + ((direction % Directions) * Frames);

			// UV Coordinates
			Vector4 uv = new Vector4((float) Rectangle[index].X / Atlas.texture.Width, (float) Rectangle[index].Y / Atlas.texture.Height, (float) Rectangle[index].Right / Atlas.texture.Width, (float) Rectangle[index].Bottom / Atlas.texture.Height);
			rectangle.Offset(Offset[index].X / 128f, Offset[index].Y / 128f);
			
			quad[0] = GetVert(camera, position, rectangle.x1, rectangle.y1, color, uv.X, uv.Y, angle);
			quad[1] = GetVert(camera, position, rectangle.x2, rectangle.y1, color, uv.Z, uv.Y, angle);
			quad[2] = GetVert(camera, position, rectangle.x1, rectangle.y2, color, uv.X, uv.W, angle);
			quad[3] = GetVert(camera, position, rectangle.x2, rectangle.y2, color, uv.Z, uv.W, angle);

			return quad;
		}

		/// <summary>
		/// The cross product with Up gives the sideways direction. width is applied on each side,
		/// so the strip is 2 * width wide.
		/// </summary>
		public VertexPositionColorTexture[] GetWorldSprite(Camera camera, Vector3 start, Vector3 end, Color color, int frame, int direction, float width)
		{
			VertexPositionColorTexture[] quad = new VertexPositionColorTexture[4];
			Vector4 uv = GetUV(frame, direction);

			// Offset by direction
			Vector3 offset = end - start;
			offset.Normalize();
			offset = Vector3.Cross(offset, Vector3.Up) * width;

			quad[0] = GetVert(camera.WorldToScreen(start + offset), color, uv.X, uv.Y);
			quad[1] = GetVert(camera.WorldToScreen(start - offset), color, uv.Z, uv.Y);
			quad[2] = GetVert(camera.WorldToScreen(end + offset), color, uv.X, uv.W);
			quad[3] = GetVert(camera.WorldToScreen(end - offset), color, uv.Z, uv.W);

			return quad;
		}

		public Vector4 GetUV(int frame, int direction)
		{
			int index = (frame % Frames) + ((direction % Directions) * Frames);
			return new Vector4((float) Rectangle[index].X / Atlas.texture.Width, (float) Rectangle[index].Y / Atlas.texture.Height, (float) Rectangle[index].Right / Atlas.texture.Width, (float) Rectangle[index].Bottom / Atlas.texture.Height);
		}

		public static VertexPositionColorTexture GetVert(Vector2 position, Color color, float uv_x, float uv_y)
		{
			return new VertexPositionColorTexture(new Vector3(position.X, position.Y, 0), color, new Vector2(uv_x, uv_y));
		}

		/// <summary>
		/// Rotates the offset about the vertical axis by angle, in radians, before projecting it to
		/// the screen.
		/// </summary>
		public static VertexPositionColorTexture GetVert(Camera camera, Vector3 position, float offset_x, float offset_z, Color color, float uv_x, float uv_y, float angle)
		{
			float x_new = (float) (Math.Cos(angle) * offset_x + Math.Sin(angle) * offset_z);
			float z_new = (float) (Math.Cos(angle) * offset_z - Math.Sin(angle) * offset_x);

			Vector3 position_offset = new Vector3(position.X + x_new, position.Y, position.Z + z_new);
			Vector2 position_screen = camera.WorldToScreen(position_offset);
			return new VertexPositionColorTexture(new Vector3(position_screen.X, position_screen.Y, 0), color, new Vector2(uv_x, uv_y));
		}

		public static VertexPositionColorTexture GetVert(Camera camera, Vector3 position, float offset_x, float offset_z, Color color, float uv_x, float uv_y)
		{
			Vector3 position_offset = new Vector3(position.X + offset_x, position.Y, position.Z + offset_z);
			Vector2 position_screen = camera.WorldToScreen(position_offset);
			return new VertexPositionColorTexture(new Vector3(position_screen.X, position_screen.Y, 0), color, new Vector2(uv_x, uv_y));
		}

		public virtual void SetAtlas(TextureHolder atlas, DrawTexture texture)
		{
			Atlas = atlas;
			Texture = texture;
		}

		/// <summary>
		/// Rectangle and Offset are copied into new arrays, while the flip, trim and
		/// original_frames arrays are shared. load_frames, Name, Multi_texture and draw_sprites are
		/// not copied, so the copy needs GenerateDrawSprites before it can draw.
		/// </summary>
		public SpriteDirectional Copy()
		{
			SpriteDirectional copy = new SpriteDirectional((Data) null);
			copy.Atlas = Atlas;
			copy.Texture = Texture;
			copy.Layer = Layer;
			copy.Downscale = Downscale;
			copy.Crop = Crop;
			copy.Scale = Scale;
			copy.Rectangle = new Rectangle[Rectangle.Length];
			Rectangle.CopyTo(copy.Rectangle, 0);
			copy.Offset = new Vector2[Offset.Length];
			Offset.CopyTo(copy.Offset, 0);
			copy.Directions = Directions;
			copy.Total_directions = Total_directions;
			copy.Frames = Frames;
			copy.Animation_speed = Animation_speed;
			copy.Flip_x = Flip_x;
			copy.Flip_y = Flip_y;
			copy.Trim = Trim;
			copy.Trim_flip = Trim_flip;
			copy.original_frames = original_frames;
			return copy;
		}

		/// <summary>
		/// Side arrays may differ in length, and shorter ones repeat cyclically. For example, left
		/// [1,2] with top [5] gives left edges 1 and 2, both with top 5. A missing side is 0.
		/// </summary>
		private VectorRectangle[] GetRectangles(DefValueArray array, string name_start)
		{
			int[] left = array.GetIntArray(name_start + "_left", null);
			int[] right = array.GetIntArray(name_start + "_right", null);
			int[] top = array.GetIntArray(name_start + "_top", null);
			int[] bottom = array.GetIntArray(name_start + "_bottom", null);

			int max = 0;
			if(left != null) { max = MathHelper.Max(max, left.Length); }
			if(right != null) { max = MathHelper.Max(max, right.Length); }
			if(top != null) { max = MathHelper.Max(max, top.Length); }
			if(bottom != null) { max = MathHelper.Max(max, bottom.Length); }

			if(max == 0)
			{
				return null;
			} 

			VectorRectangle[] rectangles = new VectorRectangle[max];
			for(int i = 0; i < max; i++)
			{
				int x1 = (left == null) ? 0 : left[i % left.Length];
				int x2 = (right == null) ? 0 : right[i % right.Length];
				int y1 = (top == null) ? 0 : top[i % top.Length];
				int y2 = (bottom == null) ? 0 : bottom[i % bottom.Length];
				rectangles[i] = new VectorRectangle(x1, y1, x2, y2);
			}
			return rectangles;
		}

		/// <summary>
		/// The destination overloads always draw slot 0.
		/// </summary>
		public virtual void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1f)
		{
			draw_sprites[0].Draw(layer, destination, color);
		}

		public virtual void Draw(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1f)
		{
			draw_sprites[0].Draw(layer, destination, color);
		}

		public virtual void Draw(DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer, VectorRectangle destination, Color color, Vector2 offset, float zoom = 1f)
		{
			draw_sprites[0].Draw(layer, destination, VectorRectangle.Empty, color, this);
		}

		/// <summary>
		/// Resolves the slot with the world-direction overload, then delegates to that draw sprite.
		/// </summary>
		public virtual void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, int frame, int direction, Vector2 center, Color color, float zoom = 1f, int world_sprite_direction = 0)
		{
			GetDrawSprite(frame, direction, world_sprite_direction).Draw(layer, center, color, zoom);
		}

		public override void Draw(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, int frame, int direction, Vector2 center, Color color, float zoom = 1f, int world_sprite_direction = 0, float sort_offset = 0)
		{
			GetDrawSprite(frame, direction, world_sprite_direction).Draw(layer, center, color, zoom, sort_offset);
		}
	}
}
