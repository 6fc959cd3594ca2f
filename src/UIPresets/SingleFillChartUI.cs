/*
 * Draws an area chart of a GraphValueList as a sprite. Get wraps an instance in a scissored image
 * tinted with the chart color and lays a full trim panel over it. Draw paints a vertical
 * background gradient, one shaded quad for each pair of neighbouring values, and a line with soft
 * edges along the top of the fill, then flushes and clears the layer. Atlas, size and UVs come
 * from the Panel_empty sprite, and the shape comes from vertex positions and colors.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics.Drawing;

namespace Sweet_Transit.UIPresets
{
    public class SingleFillChartUI : ISpriteUI
    {
        /// <summary>
        /// Shared by all charts: the top (60) is lighter than the bottom (30).
        /// </summary>
        public static Color Color_background_bottom = new Color(30, 30, 30);

        public static Color Color_background_top = new Color(60, 60, 60);

        /// <summary>
        /// Line thickness and glow height at zoom 1; the draw code multiplies both by zoom.
        /// </summary>
        public static int Line_thickness = 2;

        public static int Gradient = 2;

        /// <summary>
        /// Read on every Draw.
        /// </summary>
        private GraphValueList<int> history;

        private Sweet_Transit.CustomGraphics.SpriteDirectional Graphics => GraphicsCollection.Panel_empty;

        TextureData ISpriteUI.Atlas => Graphics.Atlas.texture;

        private DrawTexture Texture => Graphics.Texture;

        /// <summary>
        /// The natural size is that of the Panel_empty sprite; Get stretches the image to its
        /// rectangle.
        /// </summary>
        int ISpriteUI.Width => Graphics.Width;

        int ISpriteUI.Height => Graphics.Height;

        private SingleFillChartUI(GraphValueList<int> history)
        {
            this.history = history;
        }

        /// <summary>
        /// The scissored container clips the chart to the rectangle, and the trim is transferred
        /// after it.
        /// </summary>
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
            Image trim = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_trim_full);
            controlCollection.Transfer(trim);
            return controlCollection;
        }

        /// <summary>
        /// Each call builds all geometry anew, draws it and clears the layer, then puts back the
        /// effect held on entry.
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

        public void Draw(DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer, VectorRectangle destination, Color color, Vector2 offset, float zoom = 1f)
        {
        }

        /// <summary>
        /// Quad vertices go top-left, top-right, bottom-left, bottom-right, the same order that
        /// FillUvs and FillColors use.
        /// </summary>
        private void DrawBackground(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination)
        {
            VertexPositionColorTexture[] vertices = new VertexPositionColorTexture[4];
            FillUvs(vertices, 0);
            FillColors(vertices, 0, Color_background_top, Color_background_bottom);
            vertices[0].Position = new Vector3(destination.x1, destination.y1, 0f);
            vertices[1].Position = new Vector3(destination.x2, destination.y1, 0f);
            vertices[2].Position = new Vector3(destination.x1, destination.y2, 0f);
            vertices[3].Position = new Vector3(destination.x2, destination.y2, 0f);
            layer.Add(Texture, vertices);
        }

        private void DrawFill(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color)
        {
            // n values give n - 1 quads. A single value draws no fill, and an empty list makes the
            // count -1, which fails the array allocation.
            int segments = history.Values.Length - 1;
            VertexPositionColorTexture[] vertices = new VertexPositionColorTexture[segments * 4];
            for (int i = 0; i < segments; i++)
            {
                // x is first a 0..1 fraction so the shading can use it, and is scaled to screen
                // further down.
                float x_start = 1f / segments * i;
                float x_end = 1f / segments * (i + 1);
                // Values map so that max reaches the top: with Height 100, max 50 and a step of
                // 25, y is y2 - 50.
                float y_start = destination.y2 - destination.Height / history.max * history.GetStep(i);
                float y_end = destination.y2 - destination.Height / history.max * history.GetStep(i + 1);
                int first_vertex = i * 4;
                // Top brightness is 0.4 plus up to 0.3 from the value and up to 0.3 from x, so a
                // point at max on the far right reaches 1.0. Bottom corners get only the x part,
                // 0.4 to 0.7.
                vertices[first_vertex].Color = color * (0.4f + 0.3f / history.max * history.GetStep(i) + x_start * 0.3f);
                vertices[first_vertex + 1].Color = color * (0.4f + 0.3f / history.max * history.GetStep(i + 1) + x_end * 0.3f);
                vertices[first_vertex + 2].Color = color * (0.4f + x_start * 0.3f);
                vertices[first_vertex + 3].Color = color * (0.4f + x_end * 0.3f);
                x_start = x_start * destination.Width + destination.x1;
                x_end = x_end * destination.Width + destination.x1;
                FillUvs(vertices, first_vertex);
                vertices[first_vertex].Position = new Vector3(x_start, y_start, 0f);
                vertices[first_vertex + 1].Position = new Vector3(x_end, y_end, 0f);
                vertices[first_vertex + 2].Position = new Vector3(x_start, destination.y2, 0f);
                vertices[first_vertex + 3].Position = new Vector3(x_end, destination.y2, 0f);
            }

            layer.Add(Texture, vertices);
        }

        /// <summary>
        /// Three quads (12 vertices) per segment: the solid line from y to y + thickness, a glow
        /// above fading from transparent to color, and one below fading from color to transparent.
        /// </summary>
        private void DrawLine(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom)
        {
            int segments = history.Values.Length - 1;
            VertexPositionColorTexture[] vertices = new VertexPositionColorTexture[segments * 12];
            float thickness = Line_thickness * zoom;
            float gradient_height = Gradient * zoom;
            for (int i = 0; i < segments; i++)
            {
                float x_start = destination.Width / segments * i + destination.x1;
                float x_end = destination.Width / segments * (i + 1) + destination.x1;
                float y_start = destination.y2 - destination.Height / history.max * history.GetStep(i);
                float y_end = destination.y2 - destination.Height / history.max * history.GetStep(i + 1);
                int first_vertex = i * 12;
                FillColors(vertices, first_vertex, color);
                FillColors(vertices, first_vertex + 4, Color.Transparent, color);
                FillColors(vertices, first_vertex + 8, color, Color.Transparent);
                FillUvs(vertices, first_vertex);
                FillUvs(vertices, first_vertex + 4);
                FillUvs(vertices, first_vertex + 8);
                // The thickness is a vertical offset, so steep segments look thinner than flat
                // ones.
                vertices[first_vertex].Position = new Vector3(x_start, y_start, 0f);
                vertices[first_vertex + 1].Position = new Vector3(x_end, y_end, 0f);
                vertices[first_vertex + 2].Position = new Vector3(x_start, y_start + thickness, 0f);
                vertices[first_vertex + 3].Position = new Vector3(x_end, y_end + thickness, 0f);
                vertices[first_vertex + 4].Position = new Vector3(x_start, y_start - gradient_height, 0f);
                vertices[first_vertex + 5].Position = new Vector3(x_end, y_end - gradient_height, 0f);
                vertices[first_vertex + 6].Position = new Vector3(x_start, y_start, 0f);
                vertices[first_vertex + 7].Position = new Vector3(x_end, y_end, 0f);
                vertices[first_vertex + 8].Position = new Vector3(x_start, y_start + thickness, 0f);
                vertices[first_vertex + 9].Position = new Vector3(x_end, y_end + thickness, 0f);
                vertices[first_vertex + 10].Position = new Vector3(x_start, y_start + thickness + gradient_height, 0f);
                vertices[first_vertex + 11].Position = new Vector3(x_end, y_end + thickness + gradient_height, 0f);
            }

            layer.Add(Texture, vertices);
        }

        private void FillUvs(VertexPositionColorTexture[] vertices, int pos)
        {
            // Every quad uses the UVs of sprite 4 of Panel_empty.
            FillUvs(vertices, pos, Graphics.draw_sprites[4]);
        }

        public static void FillUvs(VertexPositionColorTexture[] vertices, int pos, DrawSpriteDirectional draw_sprite)
        {
            vertices[pos].TextureCoordinate = draw_sprite.UV_top_left;
            vertices[pos + 1].TextureCoordinate = draw_sprite.UV_top_right;
            vertices[pos + 2].TextureCoordinate = draw_sprite.UV_bottom_left;
            vertices[pos + 3].TextureCoordinate = draw_sprite.UV_bottom_right;
        }

        /// <summary>
        /// Sets all four corners of the quad at pos to one color.
        /// </summary>
        public static void FillColors(VertexPositionColorTexture[] vertices, int pos, Color color)
        {
            ref VertexPositionColorTexture top_left = ref vertices[pos];
            ref VertexPositionColorTexture top_right = ref vertices[pos + 1];
            ref VertexPositionColorTexture bottom_left = ref vertices[pos + 2];
            ref VertexPositionColorTexture bottom_right = ref vertices[pos + 3];
            top_left.Color = (top_right.Color = (bottom_left.Color = (bottom_right.Color = color)));
        }

        /// <summary>
        /// Vertical gradient: the two top corners get color_top and the bottom two get
        /// color_bottom. The line glows pass Transparent on one side.
        /// </summary>
        public static void FillColors(VertexPositionColorTexture[] vertices, int pos, Color color_top, Color color_bottom)
        {
            ref VertexPositionColorTexture top_left = ref vertices[pos];
            ref VertexPositionColorTexture top_right = ref vertices[pos + 1];
            top_left.Color = (top_right.Color = color_top);
            ref VertexPositionColorTexture bottom_left = ref vertices[pos + 2];
            ref VertexPositionColorTexture bottom_right = ref vertices[pos + 3];
            bottom_left.Color = (bottom_right.Color = color_bottom);
        }
    }
}
