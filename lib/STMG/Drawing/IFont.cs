using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace STMG.Drawing
{
	/// <summary>
	/// A font text is measured and drawn with. Sizes are in pixels at zoom 1.
	/// </summary>
	public interface IFont
	{
		/// <summary>
		/// The font that replaced this one once it was unloaded (set by whoever replaces it).
		/// </summary>
		IFont New { get; set; }

		Vector2 MeasureString(string text);
		Vector2 MeasureString(string text, float zoom);
		Vector2 MeasureString(string text, float zoom, bool large);

		void DrawString(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, string text, Vector2 position, Color color, float zoom);
		void DrawString(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, string text, Vector2 position, Color color, float zoom);
		void DrawStringCenter(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, string text, Vector2 position, Color color, float zoom);
		void DrawStringCenter(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, string text, Vector2 position, Color color, float zoom);
	}
}
