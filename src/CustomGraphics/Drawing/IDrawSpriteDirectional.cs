using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;

namespace Sweet_Transit.CustomGraphics.Drawing
{
	/// <summary>
	/// A sprite that can also be rotated, raised or mirrored.
	/// </summary>
	public interface IDrawSpriteDirectional : IDrawSprite
	{
		/// <summary>
		/// Draw sprite relative to center point, angle in radians.
		/// </summary>
		/// <param name="layer">Draw layer.</param>
		/// <param name="center">Center position on screen.</param>
		/// <param name="color">Color.</param>
		/// <param name="angle">Angle in radians.</param>
		/// <param name="zoom">Zoom.</param>
		/// <param name="sort_offset">Draw order offset.</param>
		public void DrawAngle(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float angle, float zoom = 1, float sort_offset = 0);

		/// <summary>
		/// Draw sprite relative to center with height value.
		/// </summary>
		/// <param name="layer">Draw layer.</param>
		/// <param name="center">Center position on screen.</param>
		/// <param name="height">Height in world coordinates.</param>
		/// <param name="color">Color.</param>
		/// <param name="zoom">Zoom.</param>
		/// <param name="sort_offset">Draw order offset.</param>
		/// <param name="flag">Draw behavior flags.</param>
		public void DrawHeight(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, float height, Color color, float zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None);

		/// <summary>
		/// Is this sprite mirrored on vertical axis.
		/// </summary>
		public bool Fliped { get; }

		/// <summary>
		/// Reports whether this sprite can be drawn.
		/// </summary>
		public bool Valid { get; }
	}
}
