using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;

namespace Sweet_Transit.CustomGraphics.Drawing
{
	/// <summary>
	/// A flat sprite drawn around a screen center point.
	/// </summary>
	public interface IDrawSprite
	{
		/// <summary>
		/// Width of sprite.
		/// </summary>
		public int Width { get; }

		/// <summary>
		/// Height of sprite.
		/// </summary>
		public int Height { get; }

		/// <summary>
		/// Draw sprite relative to center point.
		/// </summary>
		/// <param name="layer">Draw layer.</param>
		/// <param name="center">Center position on screen.</param>
		/// <param name="color">Color.</param>
		/// <param name="zoom">Zoom.</param>
		/// <param name="sort_offset">Draw order offset.</param>
		/// <param name="flag">Draw behavior flags.</param>
		public void Draw(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float zoom, float sort_offset = 0, DrawFlag flag = DrawFlag.None);

		/// <summary>
		/// Draw sprite relative to center point. Doesn't support train splitting.
		/// </summary>
		/// <param name="layer">Draw layer.</param>
		/// <param name="center">Center position on screen.</param>
		/// <param name="color">Color.</param>
		/// <param name="zoom">Zoom.</param>
		/// <param name="sort_offset">Draw order offset.</param>
		/// <param name="flag">Draw behavior flags.</param>
		public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None);
	}
}
