using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;

namespace Sweet_Transit.Helper
{
    public static class DrawBatchHelper
    {
        /// <summary>
        /// Adds the whole texture as one screen quad; rectangle is x, y, width, height in pixels.
        /// </summary>
        public static void Add(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, DrawTexture texture, Vector4 rectangle, Color color)
        {
            float x2 = rectangle.X + rectangle.Z;
            float y2 = rectangle.Y + rectangle.W;
            // Corner order as the sprites build their quads: top-left, top-right, bottom-left, bottom-right.
            VertexPositionColorTexture[] quad = new VertexPositionColorTexture[4];
            quad[0] = new VertexPositionColorTexture(new Vector3(rectangle.X, rectangle.Y, 0), color, new Vector2(0, 0));
            quad[1] = new VertexPositionColorTexture(new Vector3(x2, rectangle.Y, 0), color, new Vector2(1, 0));
            quad[2] = new VertexPositionColorTexture(new Vector3(rectangle.X, y2, 0), color, new Vector2(0, 1));
            quad[3] = new VertexPositionColorTexture(new Vector3(x2, y2, 0), color, new Vector2(1, 1));
            layer.Add(texture, quad);
        }
    }
}
