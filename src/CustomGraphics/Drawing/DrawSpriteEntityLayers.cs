/*
 * Combines several entity drawers into one. Every draw and light call is forwarded with identical
 * arguments to each child in array order, so each child applies its own offsets, shapes, shadows
 * and light thresholds. Width and Height come from the first child, and Has_lights is true when
 * any child has lights.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;

namespace Sweet_Transit.CustomGraphics.Drawing
{
	public class DrawSpriteEntityLayers : IDrawSpriteEntity
	{
		/// <summary>
		/// Children are drawn in index order within each call; the array is held by reference.
		/// </summary>
		private IDrawSpriteEntity[] layers;

		public bool Has_lights { get; private set; }

		/// <summary>
		/// Both sizes read the first child, so the array must not be empty.
		/// </summary>
		public int Width { get => layers[0].Width; }
		public int Height { get => layers[0].Height; }

		public DrawSpriteEntityLayers(IDrawSpriteEntity[] layers)
		{
			this.layers = layers;
			Has_lights = false;
			// ORs each child's flag, so children reporting false, true, false give true; this is
			// computed only once, at construction.
			for (int i = 0; i < layers.Length; i++)
			{
				Has_lights |= layers[i].Has_lights;
			}
		}

		/// <summary>
		/// Each child receives the same center and sort offset and adds its own offset to them, so
		/// children don't shift one another.
		/// </summary>
		public virtual void Draw(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None)
		{
			for (int i = 0; i < layers.Length; i++)
			{
				layers[i].Draw(layer, center, color, zoom, sort_offset, flag);
			}
		}

		/// <summary>
		/// The same layer indices reach every child, so all children share one set of target
		/// layers.
		/// </summary>
		public virtual void Draw(DrawSpriteCollectionLayers layers, Vector2 center, Color color, byte layer, byte layer_shape, byte layer_shadows, float zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None)
		{
			for (int i = 0; i < this.layers.Length; i++)
			{
				this.layers[i].Draw(layers, center, color, layer, layer_shape, layer_shadows, zoom, sort_offset, flag);
			}
		}

		public virtual void DrawAngle(DrawSpriteCollectionLayers layers, Vector2 center, Color color, byte layer, byte layer_shape, byte layer_shadows, float angle, float zoom = 1, float sort_offset = 0)
		{
			for (int i = 0; i < this.layers.Length; i++)
			{
				this.layers[i].DrawAngle(layers, center, color, layer, layer_shape, layer_shadows, angle, zoom, sort_offset);
			}
		}

		public virtual void DrawAngle(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float angle, float zoom = 1, float sort_offset = 0)
		{
			for (int i = 0; i < layers.Length; i++)
			{
				layers[i].DrawAngle(layer, center, color, angle, zoom, sort_offset);
			}
		}

		public virtual void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None)
		{
			for (int i = 0; i < layers.Length; i++)
			{
				layers[i].Draw(layer, center, color, zoom, sort_offset, flag);
			}
		}

		/// <summary>
		/// Each child lifts itself and places its own shadow from the same height.
		/// </summary>
		public virtual void DrawHeight(DrawSpriteCollectionLayers layers, Vector2 center, float height, Color color, byte layer, byte layer_shape, byte layer_shadows, float zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None)
		{
			for (int i = 0; i < this.layers.Length; i++)
			{
				this.layers[i].DrawHeight(layers, center, height, color, layer, layer_shape, layer_shadows, zoom, sort_offset, flag);
			}
		}

		public virtual void DrawHeight(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, float height, Color color, float zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None)
		{
			for (int i = 0; i < layers.Length; i++)
			{
				layers[i].DrawHeight(layer, center, height, color, zoom, sort_offset, flag);
			}
		}

		/// <summary>
		/// Each child checks its own darkness threshold against the same variation, so some
		/// children may light up while others stay dark.
		/// </summary>
		public void DrawLights(DrawSpriteCollectionLayers layers, Vector2 center, byte layer, byte layer_shape, int variation, float zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None)
		{
			for (int i = 0; i < this.layers.Length; i++)
			{
				this.layers[i].DrawLights(layers, center, layer, layer_shape, variation, zoom, sort_offset, flag);
			}
		}

		public void DrawLightsHeight(DrawSpriteCollectionLayers layers, Vector2 center, float height, byte layer, byte layer_shape, int variation, float zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None)
		{
			for (int i = 0; i < this.layers.Length; i++)
			{
				this.layers[i].DrawLightsHeight(layers, center, height, layer, layer_shape, variation, zoom, sort_offset, flag);
			}
		}
	}
}
