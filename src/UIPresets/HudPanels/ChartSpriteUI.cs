/*
 * Draws one interval of a value history as a line chart with soft edges. Each pair of neighbouring
 * points becomes one segment built from three quads: a solid core of line_thickness * zoom, plus
 * one strip on each side that is gradient * zoom wide and fades from the line colour to
 * transparent. All segments go to the layer in one Add call.
 */
using Microsoft.Xna.Framework;
using STMG.Drawing;
using STMG.UI;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using System;
using Microsoft.Xna.Framework.Graphics;
namespace Sweet_Transit.UIPresets.HudPanels
{
    public class ChartSpriteUI : ISpriteUI
    {
        private SpriteDirectional graphics;
        public ValueHistory<int>.Interval interval;
        /// <summary>
        /// Value mapped to the top edge of the destination; a value of 0 maps to the bottom. The
        /// caller sets it before Draw, since the constructor leaves it unset.
        /// </summary>
        public int max;
        public TextureData Atlas => graphics.Atlas.texture;
        public int Width => graphics.Width;
        public int Height => graphics.Height;

        public float line_thickness = 2f;
        public float gradient = 1f;

        public ChartSpriteUI(SpriteDirectional graphics, ValueHistory<int>.Interval interval)
        {
            this.graphics = graphics;
            this.interval = interval;
        }

        public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1f)
        {
            DrawSpriteDirectional sprite = GetSprite();
            int count = interval.values.Length;
            // Twelve vertices per point (three quads of four), so 60 values give 720 vertices.
            var vertices = new VertexPositionColorTexture[count * 3 * 4];
            float thick_half = line_thickness * zoom / 2f;
            float gradient = this.gradient * zoom;
            for (int i = 0; i < count; i++)
            {
                // For i == 0 both ends read step 0, so the first segment is level. Otherwise the
                // start reads GetStep(i + count - 1): with count 10 and i 3, that is step 12 for
                // the start and step 3 for the end.
                int index = i + count - 1;
                int index_next = i;
                if (i == 0) index = index_next;
                // X advances Width / count per segment, so the last segment ends on x2. Y is
                // flipped so larger values sit higher: y2 - Height / max * value.
                Vector2 from = new Vector2(destination.Width / count * i + destination.x1, destination.y2 - destination.Height / max * interval.GetStep(index));
                Vector2 to = new Vector2(destination.Width / count * (i + 1) + destination.x1, destination.y2 - destination.Height / max * interval.GetStep(index_next));
                Vector2 thick = to - from;
                thick.Normalize();
                float radian = (float)(Math.PI / 2);
                // Rotates the unit direction by a quarter turn, which gives the segment's normal
                // (y, -x). The quads are offset along this normal, so they stay perpendicular to
                // sloped segments.
                thick = new Vector2((float)(Math.Cos(radian) * thick.X + Math.Sin(radian) * thick.Y), (float)(Math.Cos(radian) * thick.Y - Math.Sin(radian) * thick.X));
                Vector2 thick_gradient = thick * gradient;
                thick *= thick_half;
                // thick_gradient reaches gradient units beyond the core's edge, so the fading
                // strips sit outside the solid line rather than over it.
                thick_gradient += thick;

                int offset_i = i * 3 * 4;

                SingleFillChartUI.FillColors(vertices, offset_i, color);
                // Vertices 4-5 and 10-11 lie on the outer edge and 6-7 and 8-9 on the core edge;
                // the colour pairs follow that order, putting Transparent on the outside.
                SingleFillChartUI.FillColors(vertices, offset_i + 4, Color.Transparent, color);
                SingleFillChartUI.FillColors(vertices, offset_i + 8, color, Color.Transparent);

                SingleFillChartUI.FillUvs(vertices, offset_i, sprite);
                SingleFillChartUI.FillUvs(vertices, offset_i + 4, sprite);
                SingleFillChartUI.FillUvs(vertices, offset_i + 8, sprite);

                vertices[offset_i].Position = new Vector3(from.X + thick.X, from.Y + thick.Y, 0);
                vertices[offset_i + 1].Position = new Vector3(to.X + thick.X, to.Y + thick.Y, 0);
                vertices[offset_i + 2].Position = new Vector3(from.X - thick.X, from.Y - thick.Y, 0);
                vertices[offset_i + 3].Position = new Vector3(to.X - thick.X, to.Y - thick.Y, 0);

                vertices[offset_i + 4].Position = new Vector3(from.X + thick_gradient.X, from.Y + thick_gradient.Y, 0);
                vertices[offset_i + 5].Position = new Vector3(to.X + thick_gradient.X, to.Y + thick_gradient.Y, 0);
                vertices[offset_i + 6].Position = new Vector3(from.X + thick.X, from.Y + thick.Y, 0);
                vertices[offset_i + 7].Position = new Vector3(to.X + thick.X, to.Y + thick.Y, 0);

                vertices[offset_i + 8].Position = new Vector3(from.X - thick.X, from.Y - thick.Y, 0);
                vertices[offset_i + 9].Position = new Vector3(to.X - thick.X, to.Y - thick.Y, 0);
                vertices[offset_i + 10].Position = new Vector3(from.X - thick_gradient.X, from.Y - thick_gradient.Y, 0);
                vertices[offset_i + 11].Position = new Vector3(to.X - thick_gradient.X, to.Y - thick_gradient.Y, 0);
            }
            layer.Add(graphics.Texture, vertices);
        }

        public void Draw(DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer, VectorRectangle destination, Color color, Vector2 offset, float zoom = 1)
        {

        }

        private DrawSpriteDirectional GetSprite() => (graphics is SpritePanel) ? graphics.draw_sprites[4] : graphics.draw_sprites[0];
    }
}
