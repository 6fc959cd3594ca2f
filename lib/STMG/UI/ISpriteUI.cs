using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STVisual.Utility;

namespace STMG.UI
{
    /// <summary>
    /// A sprite the UI can stretch over a box (panel backgrounds, images, button looks).
    /// </summary>
    public interface ISpriteUI
    {
        TextureData Atlas { get; }
        int Width { get; }
        int Height { get; }

        void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1f);

        // Sprites that don't draw into a collection themselves draw into a layer of their own, whose quads go to the collection.
        void Draw(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1f)
        {
            var own = new DrawBatchLayer<VertexPositionColorTexture, DrawTexture>();
            Draw(own, destination, color, zoom);
            own.TransferTo(layer);
        }

        void Draw(DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer, VectorRectangle destination, Color color, Vector2 offset, float zoom = 1f);
    }
}
