/*
 * A control that draws one sprite over its arranged rectangle, tinted by the control's colour
 * times its combined opacity. Made from a sprite alone, it takes its size from the sprite in
 * Measure and marks its size dirty again whenever a different sprite is assigned. Made with an
 * explicit rectangle, it keeps that size and never measures the sprite.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;

namespace STMG.UI.Control
{
    /// <summary>
    /// Shows one sprite stretched over its box. Made from a sprite alone, the box takes the sprite's size
    /// and follows it when the sprite changes.
    /// </summary>
    public class Image : IControl
    {
        ISpriteUI graphics;
        readonly bool sized_by_sprite;

        /// <summary>
        /// A null sprite gives a 0 by 0 box, and Measure leaves the size unchanged until a sprite
        /// is set.
        /// </summary>
        public Image(ISpriteUI graphics) : base(new ContentRectangle(0, 0, graphics?.Width ?? 0, graphics?.Height ?? 0))
        {
            this.graphics = graphics;
            sized_by_sprite = true;
        }

        public Image(ContentRectangle rectangle, ISpriteUI graphics) : base(rectangle)
        {
            this.graphics = graphics;
            // The given rectangle already has its size, so no measuring is requested.
            dirty_size = false;
        }

        public ISpriteUI Graphics
        {
            get => graphics;
            set
            {
                // Setting the same sprite again does nothing, so no redraw or measure is queued.
                if (graphics == value) return;
                graphics = value;
                if (sized_by_sprite) dirty_size = true;
                MakeDirtyDraw();
            }
        }

        protected override void Measure()
        {
            if (sized_by_sprite && graphics != null) rectangle.local.Size = new Vector2(graphics.Width, graphics.Height);
        }

        public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            base.Draw(layer, opacity, offset);
            opacity *= this.opacity;
            // Base drawing runs first; the sprite is skipped when missing or when the combined
            // opacity is zero or below.
            if (graphics == null || opacity <= 0) return;
            graphics.Draw(layer, rectangle.GetDrawRectangle(offset), color * opacity, Zoom);
        }
    }
}
