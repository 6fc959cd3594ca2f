/*
 * A sprite that shows the part of the blurred game view lying under its destination, so the quad
 * reveals the blurred scene at that same screen spot. The blurred texture is captured once, at
 * construction, and a single tint is applied to all four corners.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STMG.UI;
using STVisual.Utility;

namespace Sweet_Transit.UIPresets
{
    class BlurSprite : ISpriteUI
    {
        DrawTexture texture;

        public TextureData Atlas { get; set; }
        public int Width { get; set; }
        /// <summary>
        /// Width and Height stay 0 unless a caller sets them.
        /// </summary>
        public int Height { get; set; }

        public BlurSprite()
        {
            // Main.game_view_blurred must be non-null here. The reference is kept, so a later
            // replacement of the blurred view is not picked up by this sprite.
            this.Atlas = new TextureData(Main.game_view_blurred.Texture);
            texture = Main.game_view_blurred;
        }

        public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1)
        {
            VertexPositionColorTexture[] vert = new VertexPositionColorTexture[4]
            {
                new VertexPositionColorTexture(),
                new VertexPositionColorTexture(),
                new VertexPositionColorTexture(),
                new VertexPositionColorTexture()
            };
            vert[0].Color = vert[1].Color = vert[2].Color = vert[3].Color = color;
            vert[0].Position = new Vector3(destination.x1, destination.y1, 0.0f);
            vert[1].Position = new Vector3(destination.x2, destination.y1, 0.0f);
            vert[2].Position = new Vector3(destination.x1, destination.y2, 0.0f);
            vert[3].Position = new Vector3(destination.x2, destination.y2, 0.0f);
            // Coordinates are destination divided by the game view's size, so the quad samples the
            // same screen area it covers: with a 1920x1080 view, x1 = 960 gives u = 0.5.
            vert[0].TextureCoordinate = new Vector2(destination.x1 / Main.game_view.Width, destination.y1 / Main.game_view.Height);
            vert[1].TextureCoordinate = new Vector2(destination.x2 / Main.game_view.Width, destination.y1 / Main.game_view.Height);
            vert[2].TextureCoordinate = new Vector2(destination.x1 / Main.game_view.Width, destination.y2 / Main.game_view.Height);
            vert[3].TextureCoordinate = new Vector2(destination.x2 / Main.game_view.Width, destination.y2 / Main.game_view.Height);

            layer.Add(this.texture, vert);
        }

        public void Draw(DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer, VectorRectangle destination, Color color, Vector2 offset, float zoom = 1)
        {

        }
    }
}
