/*
 * Draws a set of slices that all share one centre but are sorted at different depths, so parts of
 * one object can be ordered separately against other sprites. Each slice's entry in sort_offsets
 * adds its Y value, scaled by zoom, to the sort offset, and a null slice is skipped. The
 * properties fall back to false for the flip and 1 for the size when the first slice is missing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;

namespace Sweet_Transit.CustomGraphics.Drawing
{
    public class DrawSpriteDirectionalSlicedSmart : IDrawSpriteDirectional
    {
        private static Color[] test_colors = new Color[] { Color.Red * 0.5f, Color.Blue * 0.5f, Color.Yellow * 0.5f, Color.Green * 0.5f, Color.White * 0.5f};

        private IDrawSpriteDirectional[] slices;
        /// <summary>
        /// Entries are paired with slices by index, so sort_offsets must have at least as many
        /// entries as slices; only the Y component is read.
        /// </summary>
        private Vector2[] sort_offsets;

        public bool Fliped 
        { 
            get
            {
                if (slices[0] == null)
                    return false;
                return slices[0].Fliped;
            }
        }
        public int Width
        {
            get
            {
                if (slices[0] == null)
                    return 1;
                return slices[0].Width;
            }
        }
        public int Height
        {
            get
            {
                if (slices[0] == null)
                    return 1;
                return slices[0].Height;
            }
        }
        /// <summary>
        /// Invalid when the first slice is missing, even if later slices exist.
        /// </summary>
        public bool Valid => slices[0] != null && slices[0].Valid;

        public DrawSpriteDirectionalSlicedSmart(IDrawSpriteDirectional[] slices, Vector2[] sort_offsets)
        {
            this.slices = slices;
            this.sort_offsets = sort_offsets;
        }
        public virtual void Draw(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float zoom = 1f, float sort_offset = 0f, DrawFlag flag = DrawFlag.None)
        {
            for (int i = 0; i < slices.Length; i++)
            {
                // Every slice is placed at the same centre; only its sort position changes, so a
                // slice with sort offset Y = 10 at zoom 2 sorts 20 units lower on screen.
                slices[i]?.Draw(layer, center, color, zoom, sort_offset + sort_offsets[i].Y * zoom, flag);
            }
        }
        public virtual void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float zoom = 1f, float sort_offset = 0f, DrawFlag flag = DrawFlag.None)
        {
            for (int i = 0; i < slices.Length; i++)
            {
                slices[i]?.Draw(layer, center, color, zoom, sort_offset + sort_offsets[i].Y * zoom, flag);
            }
        }
        public virtual void DrawAngle(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float angle, float zoom = 1f, float sort_offset = 0f)
        {
            for (int i = 0; i < slices.Length; i++)
            {
                // No per-slice sort offsets are added on this path, so every slice sorts by the
                // same value.
                slices[i]?.DrawAngle(layer, center, color, angle, zoom, sort_offset);
            }
        }
        public virtual void DrawHeight(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, float height, Color color, float zoom = 1f, float sort_offset = 0f, DrawFlag flag = DrawFlag.None)
        {
            // The same lift as in the other classes: the sprite moves up by height × 91 × zoom and
            // the sort offset grows by the same amount, and the per-slice sort offsets are then
            // added by Draw.
            height = height * 91 * zoom;
            center.Y -= height;
            Draw(layer, center, color, zoom, sort_offset + height, flag);
        }
    }
}
