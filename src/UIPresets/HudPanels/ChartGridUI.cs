/*
 * Draws a chart's axes and grid into a draw batch layer as textured, coloured quads. Draw lays
 * down the frame (a left and a bottom axis) and then the grid. Every line is a four-vertex quad
 * filled through SingleFillChartUI.FillColors and FillUvs from one sprite, and each group of quads
 * goes to the layer in a single Add call with the sprite's texture.
 */
using STMG.Drawing;
using STMG.UI;
using STVisual.Utility;
using Microsoft.Xna.Framework;
using STMG.UI.Control;
using Sweet_Transit.CustomGraphics;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.CustomGraphics.Drawing;
namespace Sweet_Transit.UIPresets.HudPanels
{
    public class ChartGridUI : ISpriteUI
    {
        private SpriteDirectional graphics;
        public TextureData Atlas => graphics.Atlas.texture;
        public int Width => graphics.Width;
        public int Height => graphics.Height;
        /// <summary>
        /// values sets how many horizontal grid lines DrawGrid adds and intervals how many vertical
        /// ones; both are read on every draw.
        /// </summary>
        public int values, intervals;

        /// <summary>
        /// Unzoomed line width; each quad extends half of line_thickness * zoom to either side of
        /// its centre line, so 2f at zoom 2 spans 4 units.
        /// </summary>
        public float line_thickness = 2f;
        public ChartGridUI(SpriteDirectional graphics, int values, int intervals)
        {
            this.graphics = graphics;
            this.values = values;
            this.intervals = intervals;
        }

        public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1f)
        {
            DrawFrame(layer, destination, color, zoom);
            DrawGrid(layer, destination, color, zoom);
        }
        private void DrawFrame(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1f)
        {
            DrawSpriteDirectional sprite = GetSprite();
            // Two quads: indices 0-3 are the left axis and 4-7 the bottom axis, each ordered
            // top-left, top-right, bottom-left, bottom-right.
            VertexPositionColorTexture[] vertices = new VertexPositionColorTexture[8];
            float thick_half = line_thickness * zoom / 2f;
            SingleFillChartUI.FillColors(vertices, 0, color);
            SingleFillChartUI.FillColors(vertices, 4, color);
            SingleFillChartUI.FillUvs(vertices, 0, sprite);
            SingleFillChartUI.FillUvs(vertices, 4, sprite);

            vertices[0].Position = new Vector3(destination.x1 - thick_half, destination.y1, 0);
            vertices[1].Position = new Vector3(destination.x1 + thick_half, destination.y1, 0);
            // The left axis runs half a width below y2 and the bottom axis starts half a width
            // left of x1, so the corner is fully covered.
            vertices[2].Position = new Vector3(destination.x1 - thick_half, destination.y2 + thick_half, 0);
            vertices[3].Position = new Vector3(destination.x1 + thick_half, destination.y2 + thick_half, 0);

            vertices[4].Position = new Vector3(destination.x1 - thick_half, destination.y2 - thick_half, 0);
            vertices[5].Position = new Vector3(destination.x2, destination.y2 - thick_half, 0);
            vertices[6].Position = new Vector3(destination.x1 - thick_half, destination.y2 + thick_half, 0);
            vertices[7].Position = new Vector3(destination.x2, destination.y2 + thick_half, 0);
            layer.Add(graphics.Texture, vertices);
        }
        private void DrawGrid(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1f)
        {
            DrawSpriteDirectional sprite = GetSprite();
            VertexPositionColorTexture[] vertices2 = new VertexPositionColorTexture[4 * values];
            float thick_half = line_thickness * zoom / 2f;
            // Horizontal lines start at y1 and step Height / values, so the bottom edge is left to
            // the frame: y1 0, Height 100, values 4 gives lines at 0, 25, 50 and 75.
            float dist = destination.Height / values;
            float y = destination.y1;
            for (int i = 0; i < values; i++)
            {
                int pos = i * 4;
                SingleFillChartUI.FillColors(vertices2, pos, color);
                SingleFillChartUI.FillUvs(vertices2, pos, sprite);
                vertices2[pos].Position = new Vector3(destination.x1, y - thick_half, 0);
                vertices2[pos + 1].Position = new Vector3(destination.x2, y - thick_half, 0);
                vertices2[pos + 2].Position = new Vector3(destination.x1, y + thick_half, 0);
                vertices2[pos + 3].Position = new Vector3(destination.x2, y + thick_half, 0);
                y += dist;
            }
            layer.Add(graphics.Texture, vertices2);

            vertices2 = new VertexPositionColorTexture[4 * intervals];
            thick_half = line_thickness * zoom / 2f;
            dist = destination.Width / intervals;
            // Vertical lines start one step right of x1 and end on x2: x1 0, Width 200, intervals
            // 4 gives 50, 100, 150 and 200. Here y holds an x coordinate.
            y = dist + destination.x1;
            for (int i = 0; i < intervals; i++)
            {
                int pos = i * 4;
                SingleFillChartUI.FillColors(vertices2, pos, color);
                SingleFillChartUI.FillUvs(vertices2, pos, sprite);
                vertices2[pos].Position = new Vector3(y - thick_half, destination.y1, 0);
                vertices2[pos + 1].Position = new Vector3(y + thick_half, destination.y1, 0);
                vertices2[pos + 2].Position = new Vector3(y - thick_half, destination.y2, 0);
                vertices2[pos + 3].Position = new Vector3(y + thick_half, destination.y2, 0);
                y += dist;
            }
            layer.Add(graphics.Texture, vertices2);
        }

        public void Draw(DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer, VectorRectangle destination, Color color, Vector2 offset, float zoom = 1)
        {

        }

        /// <summary>
        /// For a SpritePanel the fifth draw_sprites entry supplies the UVs, otherwise the first.
        /// </summary>
        private DrawSpriteDirectional GetSprite() => (graphics is SpritePanel) ? graphics.draw_sprites[4] : graphics.draw_sprites[0];
    }
}
