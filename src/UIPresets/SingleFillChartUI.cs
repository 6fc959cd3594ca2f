using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics.Drawing;

namespace Sweet_Transit.UIPresets
{
    /// <summary>
    /// Draws a filled line chart of the history as a sprite. Every quad samples one plain region of
    /// Panel_empty, so colour comes only from vertex colours.
    /// </summary>
    public class SingleFillChartUI : ISpriteUI
    {
        public static Color Color_background_bottom = new Color(30, 30, 30);

        public static Color Color_background_top = new Color(60, 60, 60);

        public static int Line_thickness = 2;

        public static int Gradient = 2;

        private GraphValueList<int> history;

        private Sweet_Transit.CustomGraphics.SpriteDirectional Graphics => GraphicsCollection.Panel_empty;

        TextureData ISpriteUI.Atlas => Graphics.Atlas.texture;

        private DrawTexture Texture => Graphics.Texture;

        int ISpriteUI.Width => Graphics.Width;

        int ISpriteUI.Height => Graphics.Height;

        private SingleFillChartUI(GraphValueList<int> history)
        {
            this.history = history;
        }

        public static IControl Get(ContentRectangle rectangle, GraphValueList<int> history, Color color)
        {
            ControlCollection controlCollection = new ControlCollection(rectangle);
            ControlContainer controlContainer = new ControlContainer(ContentRectangle.Stretched)
            {
                Use_scissors = true
            };
            controlCollection.Transfer(controlContainer);
            Image image = new Image(ContentRectangle.Stretched, new SingleFillChartUI(history));
            image.Color = color;
            controlContainer.TransferContent(image);
            Image image2 = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_trim_full);
            controlCollection.Transfer(image2);
            return controlCollection;
        }

        /// <summary>
        /// The layer is drawn and cleared right away so the chart is not batched with later
        /// sprites. The effect is restored afterwards.
        /// </summary>
        public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1f)
        {
            Effect effect = layer.effect;
            DrawBackground(layer, destination);
            DrawFill(layer, destination, color);
            DrawLine(layer, destination, color, zoom);
            layer.Draw();
            layer.Clear();
            layer.effect = effect;
        }

        /// <summary>
        /// The multi-texture path draws nothing.
        /// </summary>
        public void Draw(DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer, VectorRectangle destination, Color color, Vector2 offset, float zoom = 1f)
        {
        }

        private void DrawBackground(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination)
        {
            VertexPositionColorTexture[] array = new VertexPositionColorTexture[4];
            FillUvs(array, 0);
            FillColors(array, 0, Color_background_top, Color_background_bottom);
            array[0].Position = new Vector3(destination.x1, destination.y1, 0f);
            array[1].Position = new Vector3(destination.x2, destination.y1, 0f);
            array[2].Position = new Vector3(destination.x1, destination.y2, 0f);
            array[3].Position = new Vector3(destination.x2, destination.y2, 0f);
            layer.Add(Texture, array);
        }

        private void DrawFill(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color)
        {
            // N values give N - 1 segments, each a quad from the line down to the bottom edge.
            // Heights are scaled by history.max, so a zero max divides by zero.
            int num = history.Values.Length - 1;
            VertexPositionColorTexture[] array = new VertexPositionColorTexture[num * 4];
            for (int i = 0; i < num; i++)
            {
                float num2 = 1f / num * i;
                float num3 = 1f / num * (i + 1);
                float num4 = destination.y2 - destination.Height / history.max * history.GetStep(i);
                float num5 = destination.y2 - destination.Height / history.max * history.GetStep(i + 1);
                int num6 = i * 4;
                // Top vertices brighten with the value and with distance along x, from 0.4 up to
                // 1.0. Bottom vertices brighten only with distance along x, from 0.4 to 0.7.
                array[num6].Color = color * (0.4f + 0.3f / history.max * history.GetStep(i) + num2 * 0.3f);
                array[num6 + 1].Color = color * (0.4f + 0.3f / history.max * history.GetStep(i + 1) + num3 * 0.3f);
                array[num6 + 2].Color = color * (0.4f + num2 * 0.3f);
                array[num6 + 3].Color = color * (0.4f + num3 * 0.3f);
                // Only after the colours use the 0..1 fractions are they converted to screen x.
                num2 = num2 * destination.Width + destination.x1;
                num3 = num3 * destination.Width + destination.x1;
                FillUvs(array, num6);
                array[num6].Position = new Vector3(num2, num4, 0f);
                array[num6 + 1].Position = new Vector3(num3, num5, 0f);
                array[num6 + 2].Position = new Vector3(num2, destination.y2, 0f);
                array[num6 + 3].Position = new Vector3(num3, destination.y2, 0f);
            }

            layer.Add(Texture, array);
        }

        private void DrawLine(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom)
        {
            int num = history.Values.Length - 1;
            // Each segment takes three quads of 4 vertices. The solid line is Line_thickness
            // thick, with a Gradient-high fade above it and another below it.
            VertexPositionColorTexture[] array = new VertexPositionColorTexture[num * 12];
            float num2 = Line_thickness * zoom;
            float num3 = Gradient * zoom;
            for (int i = 0; i < num; i++)
            {
                float num4 = destination.Width / num * i + destination.x1;
                float num5 = destination.Width / num * (i + 1) + destination.x1;
                float num6 = destination.y2 - destination.Height / history.max * history.GetStep(i);
                float num7 = destination.y2 - destination.Height / history.max * history.GetStep(i + 1);
                int num8 = i * 12;
                FillColors(array, num8, color);
                // The upper band fades from transparent at its top to solid at the line. The lower
                // band fades from solid to transparent.
                FillColors(array, num8 + 4, Color.Transparent, color);
                FillColors(array, num8 + 8, color, Color.Transparent);
                FillUvs(array, num8);
                FillUvs(array, num8 + 4);
                FillUvs(array, num8 + 8);
                array[num8].Position = new Vector3(num4, num6, 0f);
                array[num8 + 1].Position = new Vector3(num5, num7, 0f);
                array[num8 + 2].Position = new Vector3(num4, num6 + num2, 0f);
                array[num8 + 3].Position = new Vector3(num5, num7 + num2, 0f);
                array[num8 + 4].Position = new Vector3(num4, num6 - num3, 0f);
                array[num8 + 5].Position = new Vector3(num5, num7 - num3, 0f);
                array[num8 + 6].Position = new Vector3(num4, num6, 0f);
                array[num8 + 7].Position = new Vector3(num5, num7, 0f);
                array[num8 + 8].Position = new Vector3(num4, num6 + num2, 0f);
                array[num8 + 9].Position = new Vector3(num5, num7 + num2, 0f);
                array[num8 + 10].Position = new Vector3(num4, num6 + num2 + num3, 0f);
                array[num8 + 11].Position = new Vector3(num5, num7 + num2 + num3, 0f);
            }

            layer.Add(Texture, array);
        }

        private void FillUvs(VertexPositionColorTexture[] vertices, int pos)
        {
            // Sprite index 4 is the region every chart quad samples.
            FillUvs(vertices, pos, Graphics.draw_sprites[4]);
        }

        /// <summary>
        /// Vertex order per quad is top-left, top-right, bottom-left, bottom-right; the positions
        /// set by the callers follow the same order.
        /// </summary>
        public static void FillUvs(VertexPositionColorTexture[] vertices, int pos, DrawSpriteDirectional draw_sprite)
        {
            vertices[pos].TextureCoordinate = draw_sprite.UV_top_left;
            vertices[pos + 1].TextureCoordinate = draw_sprite.UV_top_right;
            vertices[pos + 2].TextureCoordinate = draw_sprite.UV_bottom_left;
            vertices[pos + 3].TextureCoordinate = draw_sprite.UV_bottom_right;
        }

        public static void FillColors(VertexPositionColorTexture[] vertices, int pos, Color color)
        {
            ref VertexPositionColorTexture reference = ref vertices[pos];
            ref VertexPositionColorTexture reference2 = ref vertices[pos + 1];
            ref VertexPositionColorTexture reference3 = ref vertices[pos + 2];
            ref VertexPositionColorTexture reference4 = ref vertices[pos + 3];
            reference.Color = (reference2.Color = (reference3.Color = (reference4.Color = color)));
        }

        /// <summary>
        /// The top pair gets color_top and the bottom pair gets color_bottom, giving a vertical
        /// gradient.
        /// </summary>
        public static void FillColors(VertexPositionColorTexture[] vertices, int pos, Color color_top, Color color_bottom)
        {
            ref VertexPositionColorTexture reference = ref vertices[pos];
            ref VertexPositionColorTexture reference2 = ref vertices[pos + 1];
            reference.Color = (reference2.Color = color_top);
            ref VertexPositionColorTexture reference3 = ref vertices[pos + 2];
            ref VertexPositionColorTexture reference4 = ref vertices[pos + 3];
            reference3.Color = (reference4.Color = color_bottom);
        }
    }
}
