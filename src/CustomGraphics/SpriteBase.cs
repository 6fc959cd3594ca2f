/*
 * Defines the common sprite base: the constructors work out the downscale factor and, when load
 * data is given, add the instance under a lock to the shared all_sprites list. Later, RunAfterLoad
 * wraps the atlas texture in a DrawTexture and calls the virtual DoRunAfterLoad hook, which sets
 * load_finish. Draw does nothing here and is overridden.
 */
using STMG.Drawing;
using STVisual.Utility;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sweet_Transit.CustomGraphics
{
	public class SpriteBase
	{
		/// <summary>
		/// Once set, RunAfterLoad returns at once. Overrides of DoRunAfterLoad must call the base,
		/// or this flag is never set.
		/// </summary>
		protected bool load_finish;

		public int Downscale { get; protected set; }
		public SpriteLayer Layer { get; internal set; }
		public TextureHolder Atlas { get; internal set; }
		public DrawTexture Texture { get; internal set; }
		public bool Crop { get; protected set; }

		public SpriteBase(GameData.Data data, int downscale = 1)
		{
			this.Downscale = downscale;

			if(data != null && data.load_collection != null)
			{
				// all_sprites is shared, so each Add is serialized by locking the list itself.
				lock(data.load_collection.all_sprites)
				{
					data.load_collection.all_sprites.Add(this);
				}
			}
		}

		/// <summary>
		/// A downscale of 0 means "derive it from the layer and the settings" through GetDownscale.
		/// </summary>
		public SpriteBase(SpriteLayer layer, GameData.Data data, int downscale = 0)
		{
			Downscale = GetDownscale(layer, downscale);
			this.Layer = layer;

			if(data == null) { return; }

			// DynamicSpriteDummy sprites are not added to all_sprites.
			if(data.load_collection != null && layer != SpriteLayer.DynamicSpriteDummy)
			{
				lock(data.load_collection.all_sprites)
				{
					data.load_collection.all_sprites.Add(this);
				}
			}
		}

		public void RunAfterLoad()
		{
			if(load_finish) { return; }

			if(Atlas != null)
			{
				Texture = new DrawTexture(Atlas.texture);
			}

			DoRunAfterLoad();
		}

		protected virtual void DoRunAfterLoad()
		{
			load_finish = true;
		}

		public virtual void Draw(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, int frame, int direction, Vector2 center, Color color, float zoom, int world_sprite_direction, float sort_offset = 0)
		{

		}

		/// <summary>
		/// A nonzero argument wins. UI is always 1. Shadow, shape and light layers double
		/// texture_resolution, capped at 4, when their feature is on. For example, resolution 2
		/// gives 4, and resolution 4 gives 8, which is capped to 4.
		/// </summary>
		public static int GetDownscale(SpriteLayer layer, int downscale)
		{
			if(downscale != 0) { return downscale; }

			if(layer == SpriteLayer.UI) { return 1; }

			if(layer == SpriteLayer.Shadows || layer == SpriteLayer.Shape || layer == SpriteLayer.ShapeBackground)
			{
				if(Main.settings.shadows == ShadowsResolution.Off)
				{
					return (int) Main.settings.texture_resolution;
				}
				else
				{
					downscale = (int) Main.settings.texture_resolution * 2;
					return downscale > 4 ? 4 : downscale;
				}
			}

			if(layer == SpriteLayer.LightShape)
			{
				if(Main.settings.lights == ShadowsResolution.Off)
				{
					return (int) Main.settings.texture_resolution;
				}
				else
				{
					downscale = (int) Main.settings.texture_resolution * 2;
					return downscale > 4 ? 4 : downscale;
				}
			}

			return (int) Main.settings.texture_resolution;
		}
	}
}
