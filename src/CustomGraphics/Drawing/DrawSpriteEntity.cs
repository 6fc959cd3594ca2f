/*
 * Draws one configured sprite entity. The constructor resolves the main sprite and the optional
 * shape, shadow, light, light-shape and halo sprites for one variation and direction, and
 * precomputes a screen offset and a sort offset. Every draw method shifts the center by that
 * offset times zoom and adds the stored sort offset times zoom to the caller's. The layered
 * overloads also draw a red or green shape sprite and a shadow sprite, chosen by the static
 * ChunkDrawHelper.direction_shadow that every call reads. Height variants lift sprites 91 pixels
 * per unit, and light variants draw only once the world's darkness reaches a per-variation
 * threshold.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STMG.Utility;
using Sweet_Transit.World;

namespace Sweet_Transit.CustomGraphics.Drawing
{
	public class DrawSpriteEntity : IDrawSpriteEntity
	{
		/// <summary>
		/// Shape sprites are tinted red for an even direction_shadow and green for an odd one; the
		/// opacity-taking variants scale these colors.
		/// </summary>
		public static readonly Color Red = new Color(255, 0, 0, 255);
		public static readonly Color Green = new Color(0, 255, 0, 255);

		private SpriteEntity entity;
		/// <summary>
		/// The light, light-shape and halo sprites stay null when the entity defines none, and the
		/// light methods skip them through null-conditional calls.
		/// </summary>
		private IDrawSpriteDirectional sprite, light, light_shape, halo;
		/// <summary>
		/// shape holds two sprites picked per variation and shadows holds four, one per
		/// direction_shadow value; either is null when the entity lacks that sprite.
		/// </summary>
		private IDrawSpriteDirectional[] shape, shadows;
		/// <summary>
		/// Stored negated, then added, scaled by zoom, to every caller-supplied sort offset.
		/// </summary>
		private float sort_offset;

		public bool Has_lights { get; private set; }
		private Vector2 offset;

		public int Width { get => sprite.Width; }
		public int Height { get => sprite.Height; }

		internal DrawSpriteEntity() { }

		public DrawSpriteEntity(SpriteEntity entity, int variation = 0, int direction = 0)
		{
			this.entity = entity;
			sprite = entity.Sprite.GetDrawSprite(variation, direction);
			shape = GetShape(variation, direction, entity.Shape);
			shadows = GetShadows(variation, direction, entity.Shadows);
			if (entity.Light != null)
			{ light = entity.Light.GetDrawSprite(variation, direction); }
			if (entity.Light_shape != null)
			{ light_shape = entity.Light_shape.GetDrawSprite(variation, direction); }
			if (entity.Halo != null)
			{ halo = entity.Halo.GetDrawSprite(variation, direction); }

			// The frame picks the sort offset entry unless Offset_by_direction selects by
			// direction instead.
			int frame = entity.Sprite.GetFrame(variation, direction);
			offset = entity.Offset;

			if (entity.Sort_offset != null)
			{
				if (entity.Offset_by_direction)
				{
					// Entries repeat by modulo: with two entries, direction 3 uses entry 1.
					sort_offset = -entity.Sort_offset[direction % entity.Sort_offset.Length];
				}
				else
				{
					sort_offset = -entity.Sort_offset[frame % entity.Sort_offset.Length];
				}
			}

			// Only four-direction sprites take a world offset. It is rotated by the direction's
			// rotation, and only its X and Y are added to the screen offset, so Z is dropped.
			if (entity.Offset_world != Vector3.Zero && entity.Sprite.Total_directions == 4)
			{
				Vector3 world_offset = Vector3.Transform(entity.Offset_world, GameData.Data.Rotation[direction % 4]);
				offset.X += world_offset.X;
				offset.Y += world_offset.Y;
			}

			// Lets callers skip the light passes for entities that have nothing to light.
			Has_lights = light != null || light_shape != null || halo != null;
		}

		/// <summary>
		/// Splits the shape frames into two equal halves and takes the same variation slot from
		/// each. For example, 6 frames give count 3, so variation 4 picks frames 1 and 4. A count
		/// of 0 from a single frame is raised to 1, so the modulo never divides by zero.
		/// </summary>
		internal static IDrawSpriteDirectional[] GetShape(int variation, int direction, DynamicSprite sprite)
		{
			if (sprite == null)
			{ return null; }

			int count = sprite.Frames / 2;
			if (count == 0)
			{ count = 1; }

			return new IDrawSpriteDirectional[]
			{
				sprite.GetDrawSprite(variation % count, direction),
				sprite.GetDrawSprite(count + variation % count, direction)
			};
		}

		/// <summary>
		/// Uses the same scheme with four quarters, one per direction_shadow value. For example, 8
		/// frames give count 2, so variation 3 picks frames 1, 3, 5 and 7.
		/// </summary>
		internal static IDrawSpriteDirectional[] GetShadows(int variation, int direction, DynamicSprite sprite)
		{
			if (sprite == null)
			{ return null; }

			int count = sprite.Frames / 4;
			if (count == 0)
			{ count = 1; }

			return new IDrawSpriteDirectional[]
			{
				sprite.GetDrawSprite(variation % count, direction),
				sprite.GetDrawSprite(count + variation % count, direction),
				sprite.GetDrawSprite(2 * count + variation % count, direction),
				sprite.GetDrawSprite(3 * count + variation % count, direction)
			};
		}

		/// <summary>
		/// Draws only the main sprite, with no blend, shape or shadow.
		/// </summary>
		public virtual void Draw(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None)
		{
			center += offset * zoom;
			sprite.Draw(layer, center, color, zoom, sort_offset + this.sort_offset * zoom, flag);
		}

		public virtual void Draw(DrawSpriteCollectionLayers layers, Vector2 center, Color color, byte layer, byte layer_shape, byte layer_shadows, float zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None)
		{
			center += offset * zoom;
			sort_offset += this.sort_offset * zoom;

			// Blend_has_color multiplies the caller's color by the entity's blend color; the shape
			// and shadow keep their fixed colors.
			if (entity.Blend_has_color)
			{
				sprite.Draw(layers[layer], center, color.Multiply(entity.Blend), zoom, sort_offset, flag);
			}
			else
			{
				sprite.Draw(layers[layer], center, color, zoom, sort_offset, flag);
			}

			// Shape and shadow take the caller's alpha as opacity, so alpha 128 scales the red or
			// green and the white by about 0.5.
			DrawShape(shape, layers[layer_shape], center, zoom, sort_offset, flag, (float)color.A / byte.MaxValue);
			DrawShadows(shadows, layers[layer_shadows], center, zoom, flag, (float)color.A / byte.MaxValue);
		}

		public virtual void DrawAngle(DrawSpriteCollectionLayers layers, Vector2 center, Color color, byte layer, byte layer_shape, byte layer_shadows, float angle, float zoom = 1, float sort_offset = 0)
		{
			center += offset * zoom;
			sort_offset += this.sort_offset * zoom; 
			
			if (entity.Blend_has_color)
			{
				sprite.DrawAngle(layers[layer], center, color.Multiply(entity.Blend), angle, zoom, sort_offset);
			}
			else
			{
				sprite.DrawAngle(layers[layer], center, color, angle, zoom, sort_offset);
			}

			// The angled path gives shape and shadow full opacity and no flag.
			DrawShapeAngle(shape, layers[layer_shape], center, zoom, angle, sort_offset);
			DrawShadows(shadows, layers[layer_shadows], center, zoom);
		}

		public virtual void DrawAngle(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float angle, float zoom = 1, float sort_offset = 0)
		{
			center += offset * zoom;
			sort_offset += this.sort_offset * zoom; 
			sprite.DrawAngle(layer, center, color, angle, zoom, sort_offset);
		}

		public virtual void DrawHeight(DrawSpriteCollectionLayers layers, Vector2 center, float height, Color color, byte layer, byte layer_shape, byte layer_shadows, float zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None)
		{
			center += offset * zoom;

			// The shadow is placed before the lift, moved from the ground center by
			// ChunkDrawHelper.shadow_offset times height and zoom, so it drifts further as the
			// entity rises.
			if (shadows != null)
			{
				Vector2 shadow_offset = center + (ChunkDrawHelper.shadow_offset * height * zoom);

				shadows[ChunkDrawHelper.direction_shadow].Draw(layers[layer_shadows], shadow_offset, Color.White, zoom, 0, flag);
			}

			// Height 0.5 at zoom 2 becomes 91 pixels, which raises the sprite and is also added to
			// the sort offset.
			height = height * 91f * zoom;
			center.Y -= height;
			sort_offset += this.sort_offset * zoom + height;

			if (entity.Blend_has_color)
			{
				sprite.Draw(layers[layer], center, color.Multiply(entity.Blend), zoom, sort_offset, flag);
			}
			else
			{
				sprite.Draw(layers[layer], center, color, zoom, sort_offset, flag);
			}

			// Here the shape is always drawn at full opacity, whatever the color's alpha.
			DrawShape(shape, layers[layer_shape], center, zoom, sort_offset, flag, 1);
		}

		/// <summary>
		/// Positions and lift scale with zoom, but the sprite, shape and shadow are sized by
		/// particle_zoom, and the shape and shadow fade with the color's alpha.
		/// </summary>
		public virtual void DrawParticleHeight(DrawSpriteCollectionLayers layers, Vector2 center, float height, Color color, byte layer, byte layer_shape, byte layer_shadows, float zoom = 1, float particle_zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None)
		{
			center += offset * zoom;

			float alpha = (float)color.A / byte.MaxValue;

			if (shadows != null)
			{
				Vector2 shadow_offset = center + (ChunkDrawHelper.shadow_offset * height * zoom);

				shadows[ChunkDrawHelper.direction_shadow].Draw(layers[layer_shadows], shadow_offset, Color.White * alpha, particle_zoom);
			}

			height = height * 91f * zoom;
			center.Y -= height;
			sort_offset += this.sort_offset * zoom + height;

			if (entity.Blend_has_color)
			{
				sprite.Draw(layers[layer], center, color.Multiply(entity.Blend), particle_zoom, sort_offset, flag);
			}
			else
			{
				sprite.Draw(layers[layer], center, color, particle_zoom, sort_offset, flag);
			}

			DrawShapeParticle(shape, layers[layer_shape], center, alpha, particle_zoom, sort_offset, flag);
		}

		public virtual void DrawHeight(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, float height, Color color, float zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None)
		{
			center += offset * zoom;
			
			height = height * 91f * zoom;
			center.Y -= height;
			sort_offset += this.sort_offset * zoom + height;
			sprite.Draw(layer, center, color, zoom, sort_offset, flag);
		}

		public virtual void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None)
		{
			center += offset * zoom;
			sprite.Draw(layer, center, color, zoom, sort_offset + this.sort_offset * zoom, flag);
		}

		/// <summary>
		/// direction_shadow must lie in 0 to 3, since half of it indexes the two shapes. Even
		/// values draw red and odd values green. When shape[0] is flipped and the value is even,
		/// the other half is used instead: direction 0 then draws shape 1 and direction 2 draws
		/// shape 0. Direction 3 always draws shape 1 in green.
		/// </summary>
		internal static void DrawShape(IDrawSpriteDirectional[] shape, DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, float zoom, float sort_offset = 0, DrawFlag flag = DrawFlag.None, float opacity = 1)
		{
			if (shape == null)
			{ return; }

			bool even = ChunkDrawHelper.direction_shadow % 2 == 0;
			if (shape[0].Fliped && even)
			{
				shape[(ChunkDrawHelper.direction_shadow / 2 + 1) % 2].Draw(layer, center, Red * opacity, zoom, sort_offset, flag);
				return;
			}

			shape[ChunkDrawHelper.direction_shadow / 2].Draw(layer, center, (even ? Red : Green) * opacity, zoom, sort_offset, flag);
		}

		internal static void DrawShapeAngle(IDrawSpriteDirectional[] shape, DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, float zoom, float angle, float sort_offset = 0)
		{
			if (shape == null)
			{ return; }

			// Unlike DrawShape, this tests the other half for flipping: direction 0 tests shape 1
			// and direction 2 tests shape 0.
			bool even = ChunkDrawHelper.direction_shadow % 2 == 0;
			IDrawSpriteDirectional other = shape[(ChunkDrawHelper.direction_shadow / 2 + 1) % 2];
			if (other.Fliped && even)
			{
				other.DrawAngle(layer, center, Red, angle, zoom, sort_offset);
				return;
			}

			shape[ChunkDrawHelper.direction_shadow / 2].DrawAngle(layer, center, even ? Red : Green, angle, zoom, sort_offset);
		}

		internal static void DrawShapeParticle(IDrawSpriteDirectional[] shape, DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, float alpha, float zoom, float sort_offset = 0, DrawFlag flag = DrawFlag.None)
		{
			if (shape == null)
			{ return; }

			bool even = ChunkDrawHelper.direction_shadow % 2 == 0;
			IDrawSpriteDirectional other = shape[(ChunkDrawHelper.direction_shadow / 2 + 1) % 2];
			if (other.Fliped && even)
			{
				other.Draw(layer, center, Red * alpha, zoom, sort_offset, flag);
				return;
			}

			shape[ChunkDrawHelper.direction_shadow / 2].Draw(layer, center, even ? Red * alpha : Green * alpha, zoom, sort_offset, flag);
		}

		/// <summary>
		/// Draws the shadow for the current direction_shadow in white scaled by opacity, with sort
		/// offset 0 regardless of the entity's own.
		/// </summary>
		internal static void DrawShadows(IDrawSpriteDirectional[] shadows, DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, float zoom, DrawFlag flag = DrawFlag.None, float opacity = 1)
		{
			if (shadows != null)
			{
				shadows[ChunkDrawHelper.direction_shadow].Draw(layer, center, Color.White * opacity, zoom, 0, flag);
			}
		}

		public void DrawLights(DrawSpriteCollectionLayers layers, Vector2 center, byte layer, byte layer_shape, int variation, float zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None)
		{
			// Nothing is drawn until the world's darkness reaches this entity's threshold.
			float light_threshold = GetLightThreshold(variation);

			if (light_threshold > Main.World.day_time.Darkness)
			{ return; }

			center += offset * zoom;
			// The extra 1 places the lights one unit past the sprite's sort offset.
			sort_offset += this.sort_offset * zoom + 1;

			light?.Draw(layers[layer], center, entity.Color_light, zoom, sort_offset, flag);
			light_shape?.Draw(layers[layer_shape], center, entity.Color_light_shape, zoom, sort_offset, flag);
			if (entity.Halo_strength > 0)
			{
				// The halo always goes to the ShadowsHalo layer, tinted by the light-shape color
				// times Halo_strength, and only when that strength is positive.
				halo?.Draw(layers[(byte)DrawLayers.ShadowsHalo], center, entity.Color_light_shape * entity.Halo_strength, zoom);
			}
		}

		public void DrawLightsHeight(DrawSpriteCollectionLayers layers, Vector2 center, float height, byte layer, byte layer_shape, int variation, float zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None)
		{
			float light_threshold = GetLightThreshold(variation);

			if (light_threshold > Main.World.day_time.Darkness)
			{ return; }

			height = height * 91f * zoom;
			center += offset * zoom;
			center.Y -= height;
			sort_offset += this.sort_offset * zoom + 1 + height;

			light?.Draw(layers[layer], center, entity.Color_light, zoom, sort_offset, flag);
			light_shape?.Draw(layers[layer_shape], center, entity.Color_light_shape, zoom, sort_offset, flag);
			if (entity.Halo_strength > 0)
			{
				// Here the halo also receives the lifted sort offset and the flag.
				halo?.Draw(layers[(byte)DrawLayers.ShadowsHalo], center, entity.Color_light_shape * entity.Halo_strength, zoom, sort_offset, flag);
			}
		}

		/// <summary>
		/// Spreads thresholds across variations. A threshold of 0.5, a range of 0.2 and variation
		/// 300 use slot 44, giving 0.5 + 0.2 / 256 * 44 = 0.534375.
		/// </summary>
		private float GetLightThreshold(int variation)
		{
			return entity.Light_darkness_threshold + entity.Light_darkness_threshold_range / 256f * (variation % 256);
		}
	}
}
