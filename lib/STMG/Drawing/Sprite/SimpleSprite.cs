/*
 * Draws one whole texture as a four-vertex quad whose texture coordinates run from 0 to 1, so the
 * full image is stretched over the destination box. Each draw target type has its own overload,
 * and all build the same corner order: top left, top right, bottom left, bottom right. The
 * wrapping DrawTexture and DrawMultiTexture are made on the first draw that needs them and reused
 * after that, so Atlas must not change once drawing has begun.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.UI;
using STVisual.Utility;

namespace STMG.Drawing.Sprite
{
	/// <summary>
	/// A whole texture stretched over the box it is drawn in.
	/// </summary>
	public class SimpleSprite : ISpriteUI
	{
		/// <summary>
		/// Wrapper for the single-texture layers, made on first draw and reused by both overloads
		/// below.
		/// </summary>
		private DrawTexture texture;
		/// <summary>
		/// Wrapper for the two-texture layer, kept apart from texture because it wraps
		/// Atlas.Texture_safe with an empty second slot.
		/// </summary>
		private DrawMultiTexture multi_texture;

		public TextureData Atlas { get; private set; }
		public int Width => Atlas.Width;
		public int Height => Atlas.Height;

		public SimpleSprite(TextureData texture)
		{
			Atlas = texture;
		}

		public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1f)
		{
			// Lazy creation keeps sprites that are never drawn from making draw wrappers.
			texture ??= new DrawTexture(Atlas);
			layer.Add(texture, GetVertices(destination, color));
		}

		public void Draw(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1f)
		{
			texture ??= new DrawTexture(Atlas);
			layer.Add(texture, GetVertices(destination, color));
		}

		/// <summary>
		/// Corners in the order top left, top right, bottom left, bottom right, so (x1, y1) gets
		/// texture coordinate (0, 0) and (x2, y2) gets (1, 1).
		/// </summary>
		private static VertexPositionColorTexture[] GetVertices(VectorRectangle destination, Color color)
		{
			return new VertexPositionColorTexture[]
			{
				new VertexPositionColorTexture(new Vector3(destination.x1, destination.y1, 0), color, new Vector2(0, 0)),
				new VertexPositionColorTexture(new Vector3(destination.x2, destination.y1, 0), color, new Vector2(1, 0)),
				new VertexPositionColorTexture(new Vector3(destination.x1, destination.y2, 0), color, new Vector2(0, 1)),
				new VertexPositionColorTexture(new Vector3(destination.x2, destination.y2, 0), color, new Vector2(1, 1)),
			};
		}

		/// <summary>
		/// Drawn with no second texture; its coordinates stay at zero.
		/// </summary>
		public void Draw(DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer, VectorRectangle destination, Color color, Vector2 offset, float zoom = 1f)
		{
			multi_texture ??= new DrawMultiTexture(Atlas.Texture_safe, null);
			layer.Add(multi_texture, new VertexPositionColor2Texture[]
			{
				new VertexPositionColor2Texture(new Vector3(destination.x1, destination.y1, 0), color, new Vector2(0, 0), Vector2.Zero),
				new VertexPositionColor2Texture(new Vector3(destination.x2, destination.y1, 0), color, new Vector2(1, 0), Vector2.Zero),
				new VertexPositionColor2Texture(new Vector3(destination.x1, destination.y2, 0), color, new Vector2(0, 1), Vector2.Zero),
				new VertexPositionColor2Texture(new Vector3(destination.x2, destination.y2, 0), color, new Vector2(1, 1), Vector2.Zero),
			});
		}
	}
}
