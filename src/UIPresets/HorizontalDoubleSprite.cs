/*
 * Draws two sprites side by side in one rectangle, split horizontally at a fraction. The left
 * sprite fills the first part tinted with color_left, and the right sprite fills the rest with the
 * caller's color.
 */
using Microsoft.Xna.Framework;
using STMG.Drawing;
using STMG.UI;
using STVisual.Utility;

namespace Sweet_Transit.UIPresets
{
    public class HorizontalDoubleSprite : ISpriteUI
    {
        public Color color_left;
        public ISpriteUI left;
        public ISpriteUI right;
        /// <summary>
        /// Share of the width given to the left sprite: with x1 = 100, x2 = 500 and percent 0.25,
        /// the left rectangle spans 100 to 200 and the right one spans 200 to 500.
        /// </summary>
        public float percent;

        public TextureData Atlas => left.Atlas;
        public int Width => left.Width;
        public int Height => left.Height;

        public HorizontalDoubleSprite(ISpriteUI left, ISpriteUI right)
        {
            this.left = left;
            this.right = right;
        }

        public virtual void Draw(DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1f)
        {
            var rect_left = destination;
            rect_left.x2 = (rect_left.x2 - rect_left.x1) * percent + rect_left.x1;

            destination.x1 = rect_left.x2;

            if (left != null)
            {
                left.Draw(layer, rect_left, color_left, zoom);
            }

            if (right != null)
            {
                right.Draw(layer, destination, color, zoom);
            }
        }

        public void Draw(DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer, VectorRectangle destination, Color color, Vector2 offset, float zoom = 1)
        {

        }
    }
}
