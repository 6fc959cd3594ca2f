/*
 * Draws a sprite split into several slices as one unit by forwarding each call to every slice in
 * turn. For the plain Draw calls, each slice is shifted from the shared centre by its entry in the
 * sprite's slice_offsets, starting at the stored offset index and scaled by zoom. Size, flip and
 * validity are all reported from the first slice.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;

namespace Sweet_Transit.CustomGraphics.Drawing
{
    public class DrawSpriteDirectionalSliced : IDrawSpriteDirectional
    {
        private SpriteDirectionalSliced sprite;
        private IDrawSpriteDirectional[] slices;

        /// <summary>
        /// Index of this direction's first entry in sprite.slice_offsets; slice i uses entry offset
        /// + i, so that array must reach offset + slices.Length - 1.
        /// </summary>
        private int offset;

        public bool Fliped => slices[0].Fliped;
        public int Width => slices[0].Width;
        public int Height => slices[0].Height;
        public bool Valid => slices[0] != null && slices[0].Valid;
        
        public DrawSpriteDirectionalSliced(SpriteDirectionalSliced sprite, IDrawSpriteDirectional[] slices, int offset)
        {
            this.sprite = sprite;
            this.slices = slices;
            this.offset = offset;
        }
        public virtual void Draw(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float zoom = 1f, float sort_offset = 0f, DrawFlag flag = DrawFlag.None)
        {
            for (int i = 0; i < slices.Length; i++)
            {
                slices[i].Draw(layer, center + sprite.slice_offsets[offset + i] * zoom, color, zoom, sort_offset, flag);
            }
        }
        public virtual void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float zoom = 1f, float sort_offset = 0f, DrawFlag flag = DrawFlag.None)
        {
            for (int i = 0; i < slices.Length; i++)
            {
                slices[i].Draw(layer, center + sprite.slice_offsets[offset + i] * zoom, color, zoom, sort_offset, flag);
            }
        }
        /// <summary>
        /// Every slice is drawn at the same centre here, without the per-slice offsets that the
        /// Draw overloads add.
        /// </summary>
        public virtual void DrawAngle(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float angle, float zoom = 1f, float sort_offset = 0f)
        {
            for (int i = 0; i < slices.Length; i++)
            {
                slices[i].DrawAngle(layer, center, color, angle, zoom, sort_offset);
            }
        }
        /// <summary>
        /// Raises the centre by height × 91 × zoom and adds the same amount to the sort offset,
        /// then goes through Draw so each slice is still placed at its own offset.
        /// </summary>
        public virtual void DrawHeight(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, float height, Color color, float zoom = 1f, float sort_offset = 0f, DrawFlag flag = DrawFlag.None)
        {
            height = height * 91 * zoom;
            center.Y -= height;
            Draw(layer, center, color, zoom, sort_offset + height, flag);
        }
    }
}
