/*
 * Streams a directional sprite between three resolutions, keyed by downscale 4 (low), 2 (medium)
 * and 1 (high). The low_res sprite stays loaded and supplies frame counts, flips and the direction
 * layout. When that sprite is coarser than the allowed Downscale, a shared StsiLink loads medium
 * and high cells into an atlas on demand, and the sprite registers with the DynamicSpriteHandler
 * for its layer. On each handler tick, Update first demotes cells whose data is gone, then moves
 * every requested cell toward the wanted resolution and preloads its neighbours. RefrestPriority
 * then decays the link's priority. Drawing goes through GetDrawSprite, which indexes draw_sprites
 * using the resolution chosen by the last Update.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics.Drawing;
using STMG.Drawing;
using Sweet_Transit.GameData;
using Microsoft.Xna.Framework.Graphics;
using STVisual.DefReader;
using STVisual.Utility;
using System.IO;
using static Sweet_Transit.GameData.DefReader.DefValueUtility;
using LZ4;
using Sweet_Transit.World;
using Sweet_Transit.Threading;

namespace Sweet_Transit.CustomGraphics
{
	public class DynamicSprite : SpriteBase
	{
		public int Priority { get; private set; }
		/// <summary>
		/// Base sprite that is never replaced after construction; after load its atlas and texture
		/// are handed to med_res and high_res.
		/// </summary>
		private SpriteDirectional low_res;
		private SpriteDirectional med_res;
		private SpriteDirectional high_res;

		/// <summary>
		/// One slot per low_res rectangle; a slot's downscale records which resolution it currently
		/// shows, and its requests are read and zeroed by UpdateSpriteResolution.
		/// </summary>
		private DrawDynamicSprite[] draw_sprites;
		private StsiLink stsi;
		public int Draw_sprites => draw_sprites.Length;

		public int Frames => low_res.Frames;

		public int Directions => low_res.Directions;

		public int Total_directions => low_res.Total_directions;

		public float Animation_speed => low_res.Animation_speed;

		/// <summary>
		/// Resolution picked by the most recent Update, already clamped to Downscale; it stays 0
		/// until the first Update, which makes GetFrame use the low_res layout.
		/// </summary>
		private byte last_downscale;

		private DynamicSprite(SpriteLayer layer, SpriteDirectional low_res, DefValueArray definition, Data data, SpriteEntity parent, int downscale = 0) : base(layer,data, downscale)
		{
			this.low_res = low_res;
			// A missing key gives 1, and 0 or negative values are raised to 1.
			Priority = definition.GetInt("load_priority", 1);
			if (Priority < 1)
				Priority = 1;

			// Streaming is only set up when the resident sprite is coarser than allowed; otherwise
			// stsi, med_res and high_res stay null and no handler registration happens.
			if (low_res.Downscale > Downscale)
			{
				string medium = null;
				if (definition.ContainsValue("stsi_medium"))
					medium = definition.GetPath("stsi_medium", data);

				stsi = GetStsi(definition.GetPath("stsi", data), data, layer, medium);
				stsi.Register(this);

				// The lock plus marked_for_dynamic ensure that only the first dynamic sprite on a
				// given atlas queues the texture update task.
				lock (low_res.Atlas)
				{
					if (!low_res.Atlas.marked_for_dynamic)
					{
						ThreadWorker.Tasks.Add(() => stsi.UpdateTexture(), true);
					}
					low_res.Atlas.marked_for_dynamic = true;
				}

				// The high-res layout exists only when full resolution is allowed, and the medium
				// layout whenever downscale 2 or finer is allowed; both are dummies that borrow
				// the low_res atlas in DoRunAfterLoad.
				if (Downscale == 1)
					high_res = SpriteDirectional.Get(SpriteLayer.DynamicSpriteDummy, definition, data, parent, 1);
				if (Downscale <= 2)
					med_res = SpriteDirectional.Get(SpriteLayer.DynamicSpriteDummy, definition, data, parent, 2);

				if (layer == SpriteLayer.Entity)
					data.Entity_sprites.Register(this);
				else if (layer == SpriteLayer.Shape)
					data.Shape_sprites.Register(this);
				else if (layer == SpriteLayer.Shadows)
					data.Shadows_sprites.Register(this);
				else if (layer == SpriteLayer.LightShape)
					data.Light_shape_sprites.Register(this);
				else if (layer == SpriteLayer.Background)
					data.Background_sprites.Register(this);
			}
		}

		public static DynamicSprite Get(SpriteLayer layer, DefValueArray definition ,Data data, SpriteEntity parent = null, int downscale = 0)
		{
			if (definition == null || Main.graphics == null)
				return null;

			// Plain path: there is no stsi entry, the file is missing, dynamic sprites are off in
			// settings, or the layer lies past Background; the sprite is then loaded once at the
			// requested downscale.
			if (!definition.ContainsValue("stsi") ||
				!File.Exists(definition.GetPath("stsi", data)) ||
				!Main.settings.dynamic_sprites ||
				layer > SpriteLayer.Background)
			{
				SpriteDirectional sprite = SpriteDirectional.Get(layer, definition, data, parent, downscale);
				if (sprite != null)
					return new DynamicSprite(layer, sprite, definition, data, parent, downscale);
				else
					return null;
			}

			// Streaming path loads only the downscale 4 version up front, so for any requested
			// downscale below 4 the constructor sees it as coarser and wires up the stsi link.
			SpriteDirectional only_medium = SpriteDirectional.Get(layer, definition, data, parent, 4);
			if (only_medium == null)
				return null;
			return new DynamicSprite(layer, only_medium, definition, data, parent, downscale);
		}

		public void Update(byte downscale_needed, DynamicSpriteHandler handler)
		{
			// Clamp to the finest allowed level: with Downscale 2, a camera asking for 1 gets 2.
			downscale_needed = downscale_needed < Downscale ? (byte)Downscale : downscale_needed;
			last_downscale = downscale_needed;
			for (int d = 0; d < draw_sprites.Length; d++)
			{
				// Demote first, so a slot whose medium or high data is no longer loaded falls back
				// before any upgrade is attempted.
				CheckIfSpriteIsLoaded(d);
				if (draw_sprites[d].requests > 0)
				{
					UpdateSpriteResolution(d, downscale_needed, handler);

					// Indices are direction-major (index = direction * Frames + frame); with
					// Frames 8, d 19 is direction 2, frame 3. Sprites with more than 4 directions
					// preload neighbouring directions; otherwise, sprites with more than 4 frames
					// preload neighbouring frames.
					if (Directions > 4)
					{
						int direction = d / Frames;
						int frame = d % Frames;
						PreloadDirections(frame, direction, downscale_needed, handler);
					}
					else if (Frames > 4)
					{
						int direction = d / Frames;
						int frame = d % Frames;
						PreloadFrames(frame, direction, downscale_needed, handler);
					}
				}
			}
		}

		public void ResetQuality(int frame)
		{
			// Every slot that GetRemapedFrames maps from this frame goes back to the resident
			// cell, marked downscale 4.
			GrowArray<int> indices = low_res.GetRemapedFrames(frame);
			for (int i = 0; i < indices.Count; i++)
				draw_sprites[indices[i]].AssignSprite(low_res.GetDrawSprite(indices[i]), 4);
		}

		public void RefrestPriority()
		{
			// Decay: a priority above 100 loses 10 percent (250 becomes 225); otherwise it drops
			// by 1 toward 0, and the handler discards requests whose link reaches 0.
			if (stsi.priority > 100)
				stsi.priority = (int)(stsi.priority - (stsi.priority * 0.10f));
			else if (stsi.priority > 0)
				stsi.priority--;
			// Request counts are per tick; the next Update sums them again before the handler
			// sorts by them.
			stsi.load_requests = 0;
		}

		public void ReloadStsi(DynamicSpriteHandler handler)
		{
			// When UpdateTexture reports true, the handler first frees the link's atlas entries
			// and then the link reloads.
			if (stsi.UpdateTexture())
			{
				handler.Unload(stsi);
				stsi.Reload();
			}
		}

		static private StsiLink GetStsi(string path, Data data, SpriteLayer layer, string path_medium)
		{
			// Links are shared by path and layer; the search and add run under the list lock
			// because sprites are also built from ThreadWorker tasks.
			lock (data.load_collection.all_stsi)
			{
				for (int s = 0; s < data.load_collection.all_stsi.Count; s++)
				{
					if (data.load_collection.all_stsi[s].Path == path && data.load_collection.all_stsi[s].Layer == layer)
						return data.load_collection.all_stsi[s];
				}
				StsiLink stsi = new StsiLink(path, layer, path_medium);
				data.load_collection.all_stsi.Add(stsi);
				return stsi;
			}
		}
		protected override void DoRunAfterLoad()
		{
			// low_res must finish first: GenerateDrawSprites sizes its array from low_res
			// rectangles, and the atlas and texture handed to the dummies come from it.
			low_res.RunAfterLoad();
			base.DoRunAfterLoad();
			GenerateDrawSprites();
			high_res?.SetAtlas(low_res.Atlas, low_res.Texture);
			med_res?.SetAtlas(low_res.Atlas, low_res.Texture);
		}
		private void GenerateDrawSprites()
		{
			// Every slot starts on the resident low_res cell.
			draw_sprites = new DrawDynamicSprite[low_res.Rectangle.Length];
			for (int i = 0; i < draw_sprites.Length; i++)
				draw_sprites[i] = new DrawDynamicSprite(Priority, low_res.GetDrawSprite(i), low_res.GetLoadFrame(i));
		}

		internal void ReloadStsi()
		{
			// Medium uses the main stsi path when no separate medium file was given.
			med_res.ReloadStsi(stsi.Path_medium ?? stsi.Path, Main.data);
			high_res?.ReloadStsi(stsi.Path, Main.data);
		}

		private void PreloadDirections(int frame, int direction, int downscale_needed, DynamicSpriteHandler handler)
		{
			// Neighbours one and two steps either way; Directions - 1 and Directions - 2 stand for
			// one and two steps back while keeping the argument non-negative.
			UpdateSpriteResolution(GetFrame(frame, direction + 1, downscale_needed), downscale_needed, handler);
			UpdateSpriteResolution(GetFrame(frame, direction + Directions - 1, downscale_needed), downscale_needed, handler);
			UpdateSpriteResolution(GetFrame(frame, direction + 2, downscale_needed), downscale_needed, handler);
			UpdateSpriteResolution(GetFrame(frame, direction + Directions - 2, downscale_needed), downscale_needed, handler);
		}

		private void PreloadFrames(int frame, int direction, int downscale_needed, DynamicSpriteHandler handler)
		{
			// Same pattern over frames, using Frames - 1 and Frames - 2 for the steps back.
			UpdateSpriteResolution(GetFrame(frame + 1, direction, downscale_needed), downscale_needed, handler);
			UpdateSpriteResolution(GetFrame(frame + Frames - 1, direction, downscale_needed), downscale_needed, handler);
			UpdateSpriteResolution(GetFrame(frame + 2, direction, downscale_needed), downscale_needed, handler);
			UpdateSpriteResolution(GetFrame(frame + Frames - 2, direction, downscale_needed), downscale_needed, handler);
		}

		/// <summary>
		/// A larger downscale means a coarser image. A slot finer than needed steps down to low_res
		/// or medium. A slot coarser than needed keeps its image until the wanted data is in the
		/// atlas, and queues a load meanwhile. Example: slot at 4, need 1, high missing but medium
		/// loaded; the slot shows medium (2), its requests go into load_requests, and LoadHigh is
		/// queued.
		/// </summary>
		internal void UpdateSpriteResolution(int frame, int downscale_needed, DynamicSpriteHandler handler)
		{
			if (draw_sprites[frame].downscale < downscale_needed)
			{
				if (downscale_needed == 4)
					draw_sprites[frame].AssignSprite(low_res.GetDrawSprite(frame), 4);
				else
				{
					if (stsi.MediumLoaded(med_res.GetLoadFrame(frame)))
						draw_sprites[frame].AssignSprite(med_res.GetDynamicDrawSprite(stsi, frame), 2);
					else
					{
						stsi.load_requests += draw_sprites[frame].requests;
						stsi.LoadMedium(med_res.GetLoadFrame(frame), handler);
					}
				}
			}
			else if (draw_sprites[frame].downscale > downscale_needed)
			{
				if (downscale_needed == 1)
				{
					if (stsi.HighLoaded(high_res.GetLoadFrame(frame)))
						draw_sprites[frame].AssignSprite(high_res.GetDynamicDrawSprite(stsi, frame), 1);
					else
					{
						if (stsi.MediumLoaded(med_res.GetLoadFrame(frame)))
							draw_sprites[frame].AssignSprite(med_res.GetDynamicDrawSprite(stsi, frame), 2);

						stsi.load_requests += draw_sprites[frame].requests;
						stsi.LoadHigh(high_res.GetLoadFrame(frame), handler);
					}
				}
				else
				{
					if (stsi.MediumLoaded(med_res.GetLoadFrame(frame)))
						draw_sprites[frame].AssignSprite(med_res.GetDynamicDrawSprite(stsi, frame), 2);
					else
					{
						stsi.load_requests += draw_sprites[frame].requests;
						stsi.LoadMedium(med_res.GetLoadFrame(frame), handler);
					}
				}
			}
			// The slot's requests raise the link's priority whether or not a load was needed, then
			// are cleared so they count once.
			stsi.priority += draw_sprites[frame].requests;
			draw_sprites[frame].requests = 0;
		}

		private void CheckIfSpriteIsLoaded(int frame)
		{
			int downscale = draw_sprites[frame].downscale;
			// Falls back one level at a time: high to medium if medium is loaded, else to low;
			// medium to low.
			if (downscale < 4)
			{
				if (downscale == 1 && !stsi.HighLoaded(high_res.GetLoadFrame(frame)))
				{
					if (stsi.MediumLoaded(med_res.GetLoadFrame(frame)))
						draw_sprites[frame].AssignSprite(med_res.GetDynamicDrawSprite(stsi, frame), 2);
					else
						draw_sprites[frame].AssignSprite(low_res.GetDrawSprite(frame), 4);
				}
				else if (downscale == 2 && !stsi.MediumLoaded(med_res.GetLoadFrame(frame)))
					draw_sprites[frame].AssignSprite(low_res.GetDrawSprite(frame), 4);
			}
		}

		public int GetAnimationFrame(float animation)
		{
			return low_res.GetAnimationFrame(animation);
		}

		public int GetFrame(int frame, int direction)
		{
			return GetFrame(frame, direction, last_downscale);
		}

		private int GetFrame(int frame, int direction, int downscale_needed)
		{
			// Each level has its own frame layout, so the index comes from the requested level; 4
			// and any other value use the resident layout.
			if (downscale_needed == 1)
				return high_res.GetFrame(frame, direction);
			else if (downscale_needed == 2)
				return med_res.GetFrame(frame, direction);
			else
				return low_res.GetFrame(frame, direction);
		}

		/// <summary>
		/// Use to get a dynamic uv where resolution is dependent on downscale
		/// </summary>
		public virtual IDrawSpriteDirectional GetDrawSprite(int variation = 0, int direction = 0)
		{
			return draw_sprites[GetFrame(variation, direction, last_downscale)];
		}

		/// <summary>
		/// Asks for the finest allowed level rather than what the camera wants. If that data is not
		/// in the atlas, a load is queued on the layer's handler and the current slot is returned.
		/// Layers without a handler give null.
		/// </summary>
		public virtual IDrawSpriteDirectional GetDrawSpriteMaxRes(int variation, int direction)
		{
			DynamicSpriteHandler handler;
			if (low_res.Layer == SpriteLayer.Entity)
				handler = Main.data.Entity_sprites;
			else if (low_res.Layer == SpriteLayer.Background)
				handler = Main.data.Background_sprites;
			else if (low_res.Layer == SpriteLayer.Shadows)
				handler = Main.data.Shadows_sprites;
			else if (low_res.Layer == SpriteLayer.LightShape)
				handler = Main.data.Light_shape_sprites;
			else if (low_res.Layer == SpriteLayer.Shape)
				handler = Main.data.Shape_sprites;
			else
				return null;

			// Without a high-res layout, the slot is looked up in the resident layout.
			if (high_res == null)
				return draw_sprites[low_res.GetFrame(variation, direction)];

			int draw_sprite = GetFrame(variation, direction, Downscale);
			if (Downscale == 1)
			{
				if (stsi.HighLoaded(high_res.GetLoadFrame(draw_sprite)))
					return high_res.GetDynamicDrawSprite(stsi, draw_sprite);
				else
					stsi.LoadHigh(high_res.GetLoadFrame(draw_sprite), handler);
			}
			else if (Downscale == 2)
			{
				if (stsi.MediumLoaded(med_res.GetLoadFrame(draw_sprite)))
					return med_res.GetDynamicDrawSprite(stsi, draw_sprite);
				else
					stsi.LoadMedium(med_res.GetLoadFrame(draw_sprite), handler);
			}
			return draw_sprites[draw_sprite];
		}

		public virtual IDrawSpriteDirectional GetDrawSprite(int variation, int direction, int world_sprite_direction)
		{
			// World rotation in quarter turns: with 16 total directions, world_sprite_direction 1
			// adds 4.
			direction += (int)(world_sprite_direction / 4f * Total_directions);
			return draw_sprites[GetFrame(variation, direction, last_downscale)];
		}

		public bool Fliped_x(int frame)
		{
			return low_res.Fliped_x(frame);
		}

		public bool Fliped_x(int frame, int direction)
		{
			return low_res.Fliped_x(frame, direction);
		}

		public bool Fliped_y(int frame)
		{
			return low_res.Fliped_y(frame);
		}

		public SpriteDirectionalSliced TryGetSliced()
		{
			// Null when the resident sprite is not sliced.
			return low_res as SpriteDirectionalSliced;
		}

		public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, int frame, int direction, Vector2 center, Color color, float zoom = 1, int world_sprite_direction = 0)
		{
			GetDrawSprite(frame, direction, world_sprite_direction)
				.Draw(layer, center, color, zoom);
		}

		public override void Draw(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, int frame, int direction, Vector2 center, Color color, float zoom, int world_sprite_direction, float sort_offset = 0)
		{
			GetDrawSprite(frame, direction, world_sprite_direction)
				.Draw(layer, center, color, zoom, sort_offset);
		}
	}
}
