/*
 * A sprite that stretches the whole blurred game view, or the unblurred view when no blurred one
 * exists, over a destination rectangle with a separate tint at each corner. GetTexture is called
 * by every property and by Draw, so the texture used is whichever view is current at that moment.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STMG.UI;
using STMG.UI.Control;

namespace Sweet_Transit.UIPresets
{
    public class BlurPanelUI : ISpriteUI
    {
        /// <summary>
        /// Needs at least four entries, in the vertex order (x1,y1), (x2,y1), (x1,y2), (x2,y2).
        /// </summary>
        public Color[] colors;
        public TextureData Atlas
        {
            get { return GetTexture().Data; }
        }

        public int Width
        {
            get { return GetTexture().Width; }
        }

        public int Height
        {
            get { return GetTexture().Height; }
        }

        public BlurPanelUI(Color[] colors)
        {
            this.colors = colors;
        }

        private DrawTexture GetTexture()
        {
            if (Main.game_view_blurred != null) return Main.game_view_blurred;
            return Main.game_view;
        }

        public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, STVisual.Utility.VectorRectangle destination, Color color, float zoom = 1)
        {
            var texture = GetTexture();

            // Only the alpha of color is used: A = 128 gives about 0.5, which scales every channel
            // of each corner color, while the RGB of color is ignored.
            float opacity = color.A / 255f;

            // Texture coordinates span 0 to 1, so the full texture is squeezed into destination
            // whatever its size.
            VertexPositionColorTexture[] vert = new VertexPositionColorTexture[4]
            {
                new VertexPositionColorTexture(new Vector3(destination.x1, destination.y1, 0), this.colors[0] * opacity, new Vector2(0f, 0f)),
                new VertexPositionColorTexture(new Vector3(destination.x2, destination.y1, 0f), this.colors[1] * opacity, new Vector2(1f, 0f)),
                new VertexPositionColorTexture(new Vector3(destination.x1, destination.y2, 0f), this.colors[2] * opacity, new Vector2(0f, 1f)),
                new VertexPositionColorTexture(new Vector3(destination.x2, destination.y2, 0f), this.colors[3] * opacity, new Vector2(1f, 1f))
            };
            layer.Add(texture, vert);
        }

        public void Draw(DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer, STVisual.Utility.VectorRectangle destination, Color color, Vector2 offset, float zoom = 1)
        {

        }
    }
}
