/*
 * Draws a sprite as a clockwise pie fill controlled by a progress value from 0 to 1. At progress 1
 * the sprite's first draw sprite is drawn whole. Below 1, Draw cuts both the screen bounds and the
 * sprite's atlas UV rectangle into four matching quarters, starting at the top right and going
 * clockwise, and adds a textured quad for each quarter reached. A partly filled quarter is split
 * into two eighths, drawn by GetVerticesHalfA and GetVerticesHalfB, which slide one corner along
 * the quarter's outer edge with Lerp. Changing Graphics or Progress marks the control for redraw.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.GameData;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using System;

namespace Sweet_Transit.UIPresets
{
    public class UIPie : IControl
    {
        SpriteDirectional graphics;
        float progress;

        public SpriteDirectional Graphics
        {
            get => graphics;
            set
            {
                // Assigning the same sprite again skips the redraw.
                if (graphics == value) return;
                graphics = value;
                // A changed sprite needs a redraw.
                MakeDirtyDraw();
            }
        }
        public float Progress
        {
            get => progress;
            set
            {
                // Clamped to 0..1, so -0.2 stores 0 and 1.5 stores 1. Every assignment marks a
                // redraw, even when the value is unchanged.
                if (value < 0) progress = 0;
                else if (value > 1) progress = 1;
                else progress = value;
                MakeDirtyDraw();
            }
        }

        public UIPie(ContentRectangle rectangle, SpriteDirectional graphics) : base(rectangle)
        {
            this.graphics = graphics;
            // The pie is not mouse-visible.
            Mouse_visible = false;
        }
        /// <summary>
        /// Sizes the control to the sprite's Width and Height at position 0,0.
        /// </summary>
        public UIPie(SpriteDirectional graphics) : this(new ContentRectangle(0, 0, graphics.Width, graphics.Height), graphics) { }

        public override void Draw(STMG.Drawing.DrawBatchLayer<VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer, float opacity, Vector2 offset)
        {
            base.Draw(layer, opacity, offset);

            VectorRectangle bounds = rectangle.GetDrawRectangle(offset);
            // The tint combines the control colour, the opacity passed down from the parent and
            // the control's own Opacity.
            Color c = color * opacity * Opacity;

            // Full sprite
            if (progress == 1) graphics.draw_sprites[0].Draw(layer, bounds, c);
            // Start fill clockwise
            else
            {
                // Bounds
                VectorRectangle[] quarters = new VectorRectangle[]
                {
                    bounds.Copy().Scale(0.5f).Offset(bounds.Width / 4, -bounds.Height / 4),
                    bounds.Copy().Scale(0.5f).Offset(bounds.Width / 4, bounds.Height / 4),
                    bounds.Copy().Scale(0.5f).Offset(-bounds.Width / 4, bounds.Height / 4),
                    bounds.Copy().Scale(0.5f).Offset(-bounds.Width / 4, -bounds.Height / 4),
                };

                // UV
                VectorRectangle uv_bounds = new VectorRectangle(
                    graphics.Rectangle[0].X / (float) graphics.Atlas.Width,
                    graphics.Rectangle[0].Y / (float) graphics.Atlas.Height,
                    graphics.Rectangle[0].Width / (float) graphics.Atlas.Width,
                    graphics.Rectangle[0].Height / (float) graphics.Atlas.Height);
                // Width and height were stored in x2 and y2, and adding x1 and y1 turns them into
                // the right and bottom edges. For example, a 32-pixel region at X 64 in a 256-wide
                // atlas gives x1 0.25 and x2 0.125 + 0.25 = 0.375.
                uv_bounds.x2 += uv_bounds.x1;
                uv_bounds.y2 += uv_bounds.y1;

                // Same order as the screen quarters (0 top right, 1 bottom right, 2 bottom left, 3
                // top left), so texture quarter i lands on screen quarter i.
                VectorRectangle[] uvs = new VectorRectangle[]
                {
                    uv_bounds.Copy().Scale(0.5f).Offset(uv_bounds.Width / 4, -uv_bounds.Height / 4),
                    uv_bounds.Copy().Scale(0.5f).Offset(uv_bounds.Width / 4, uv_bounds.Height / 4),
                    uv_bounds.Copy().Scale(0.5f).Offset(-uv_bounds.Width / 4, uv_bounds.Height / 4),
                    uv_bounds.Copy().Scale(0.5f).Offset(-uv_bounds.Width / 4, -uv_bounds.Height / 4),
                };

                // Check for 4 quarters (of the actual progress)
                float current = 0;
                // This branch has progress below 1, and current grows by 0.25 each pass, so there
                // are at most four passes and i stays within 0..3. Progress 0 draws nothing. At
                // progress 0.3, quarter 0 is drawn full; quarter 1 is in its first eighth with
                // local fraction (0.3 - 0.25) / 0.125 = 0.4; then current reaches 0.5 and the loop
                // stops.
                for (int i = 0; current < progress; i++)
                {
                    // Draw full quarter
                    if (progress >= current + 0.25f) layer.Add(graphics.Texture, GetVerticesFull(quarters[i], uvs[i], c));
                    // Draw one side of pi quarter (eighth)
                    else if (progress <= current + 1 / 8f) layer.Add(graphics.Texture, GetVerticesHalfA(quarters[i], uvs[i], c, i, (progress - current) / (1 / 8f)));
                    // Draw other side of pi quarter (eighth)
                    else layer.Add(graphics.Texture, GetVerticesHalfB(quarters[i], uvs[i], c, i, (progress - current - 1 / 8f) / (1 / 8f)));

                    current += 0.25f;
                }
            }
        }
        /// <summary>
        /// Quad with the corners top-left, top-right, bottom-left and bottom-right, each paired
        /// with the matching UV corner.
        /// </summary>
        VertexPositionColorTexture[] GetVerticesFull(VectorRectangle bounds, VectorRectangle uv, Color color)
            => new VertexPositionColorTexture[]
            {
                new VertexPositionColorTexture(new Vector3(bounds.x1, bounds.y1, 0), color, new Vector2(uv.x1, uv.y1)),
                new VertexPositionColorTexture(new Vector3(bounds.x2, bounds.y1, 0), color, new Vector2(uv.x2, uv.y1)),
                new VertexPositionColorTexture(new Vector3(bounds.x1, bounds.y2, 0), color, new Vector2(uv.x1, uv.y2)),

                new VertexPositionColorTexture(new Vector3(bounds.x2, bounds.y2, 0), color, new Vector2(uv.x2, uv.y2)),
            };
        /// <summary>
        /// Partial first eighth of quarter i. Adding 3 rotates the clockwise corner list so that
        /// index i+3 is the quarter corner at the sprite centre (the bottom-left corner for quarter
        /// 0). The quad is the centre, the edge midpoint, a point moved from that midpoint toward
        /// the outer corner by progress, and the midpoint again. This covers the wedge from the
        /// centre to the moving point.
        /// </summary>
        VertexPositionColorTexture[] GetVerticesHalfA(VectorRectangle bounds, VectorRectangle uv, Color color, int i, float progress)
        {
            Vector2[] vertices = GetVectors(bounds);
            Vector2[] uvs = GetVectors(uv);

            i+=3;
            VertexPositionColorTexture[] vertices_full = new VertexPositionColorTexture[]
            {
                new VertexPositionColorTexture(new Vector3(vertices[i % 4].X, vertices[i % 4].Y, 0), color, uvs[i % 4]),
                new VertexPositionColorTexture(new Vector3(vertices[(i+1) % 4].X, vertices[(i+1) % 4].Y, 0), color, uvs[(i+1) % 4]),
                new VertexPositionColorTexture(new Vector3(vertices[(i+2) % 4].X, vertices[(i+2) % 4].Y, 0), color, uvs[(i+2) % 4]),
                new VertexPositionColorTexture(new Vector3(vertices[(i+1) % 4].X, vertices[(i+1) % 4].Y, 0), color, uvs[(i+1) % 4]),
            };

            // Shift
            vertices_full[1] = Lerp(vertices_full[0], vertices_full[1], 0.5f);
            vertices_full[2] = Lerp(vertices_full[3], vertices_full[2], progress);
            return vertices_full;
        }
        /// <summary>
        /// Partial second eighth, using the same rotated corners. The quad is the centre, the edge
        /// midpoint, a point moved from the outer corner toward the next edge midpoint by progress,
        /// and the outer corner, so the first eighth stays full. For quarter 0 at progress 0.5, the
        /// moving point sits halfway between the top-right corner and the middle of the right edge.
        /// </summary>
        VertexPositionColorTexture[] GetVerticesHalfB(VectorRectangle bounds, VectorRectangle uv, Color color, int i, float progress)
        {
            Vector2[] vertices = GetVectors(bounds);
            Vector2[] uvs = GetVectors(uv);

            i+=3;
            VertexPositionColorTexture[] vertices_full = new VertexPositionColorTexture[]
            {
                new VertexPositionColorTexture(new Vector3(vertices[i % 4].X, vertices[i % 4].Y, 0), color, uvs[i % 4]),
                new VertexPositionColorTexture(new Vector3(vertices[(i+1) % 4].X, vertices[(i+1) % 4].Y, 0), color, uvs[(i+1) % 4]),
                new VertexPositionColorTexture(new Vector3(vertices[(i+3) % 4].X, vertices[(i+3) % 4].Y, 0), color, uvs[(i+3) % 4]),
                new VertexPositionColorTexture(new Vector3(vertices[(i+2) % 4].X, vertices[(i+2) % 4].Y, 0), color, uvs[(i+2) % 4]),
            };

            // Shift
            vertices_full[2] = Lerp(vertices_full[3], vertices_full[2], progress);
            return vertices_full;
        }
        /// <summary>
        /// Corners in clockwise order: top-left, top-right, bottom-right, bottom-left.
        /// </summary>
        Vector2[] GetVectors(VectorRectangle bounds)
            => new Vector2[]
            {
                new Vector2(bounds.x1, bounds.y1),
                new Vector2(bounds.x2, bounds.y1),
                new Vector2(bounds.x2, bounds.y2),
                new Vector2(bounds.x1, bounds.y2),
            };
        /// <summary>
        /// Moves a toward b by factor in both position and texture coordinate and keeps a's colour,
        /// so a clipped corner still samples the matching point of the texture.
        /// </summary>
        VertexPositionColorTexture Lerp(VertexPositionColorTexture a, VertexPositionColorTexture b, float factor)
        {
            a.Position = (b.Position - a.Position) * factor + a.Position;
            a.TextureCoordinate = (b.TextureCoordinate - a.TextureCoordinate) * factor + a.TextureCoordinate;

            return a;
        }
    }
}
