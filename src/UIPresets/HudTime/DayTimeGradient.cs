/*
 * Draws the world's day-time key points as colored bands across the destination, one band per
 * neighbouring pair of Time_values, each band using the matching pair of Visualization_colors.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STMG.UI;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;

namespace Sweet_Transit.UIPresets.HudTime
{
	public class DayTimeGradient : ISpriteUI
	{
		private readonly SpritePanel sprite;
		public TextureData Atlas => GraphicsCollection.Panel_empty.Atlas.texture;
		public int Width => sprite.Width;
		public int Height => sprite.Height;

		public DayTimeGradient()
		{
			sprite = (SpritePanel)GraphicsCollection.Panel_empty;
		}

		public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1f)
		{
			// Nothing is drawn until a world exists and has loaded, because all band data is read
			// from it on every draw.
			if (Main.World is null || !Main.World.loaded) { return; }

			// The band count comes from Day_colors, so Time_values and Visualization_colors need
			// at least Day_colors.Length entries.
			for (int i = Main.World.day_time.Entity.Day_colors.Length - 1, j = 0; j < i; j++)
			{
				float left = Main.World.day_time.Entity.Time_values[j];
				float right = Main.World.day_time.Entity.Time_values[j + 1];
				// Time values are fractions of the destination width: with values 0, 0.25 and 0.5
				// and a width of 200, the bands span x1 to x1+50 and x1+50 to x1+100.
				VectorRectangle destination2 = new(destination.x1 + destination.Width * left, destination.y1, destination.x1 + destination.Width * right, destination.y2);

				sprite.draw_sprites[4].Draw(layer, destination2, new Color[]
				{
					Main.World.day_time.Entity.Visualization_colors[j], Main.World.day_time.Entity.Visualization_colors[j + 1],
					Main.World.day_time.Entity.Visualization_colors[j], Main.World.day_time.Entity.Visualization_colors[j + 1]
				});
			}
		}

		public void Draw(DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer, VectorRectangle destination, Color color, Vector2 offset, float zoom = 1f)
		{ }
	}
}
