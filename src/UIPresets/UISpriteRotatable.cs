/*
 * Draws a DrawSpriteDirectional centred in the control, rotated by the public angle and scaled by
 * Zoom. Colour and opacity combine as in UISprite, and a new sprite marks the control for redraw.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.CustomGraphics.Drawing;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;

namespace Sweet_Transit.UIPresets
{
    public class UISpriteRotatable : IControl
    {
        DrawSpriteDirectional graphics;
        /// <summary>
        /// Rotation handed to DrawRotated on every draw.
        /// </summary>
        public float angle;

        public DrawSpriteDirectional Graphics
        {
            get => graphics;
            set
            {
                if (graphics == value) return;
                graphics = value;
                MakeDirtyDraw();
            }
        }

        public UISpriteRotatable(ContentRectangle rectangle, DrawSpriteDirectional graphics) : base(rectangle)
        {
            this.graphics = graphics;
            Mouse_visible = false;
        }

        public override void Draw(STMG.Drawing.DrawBatchLayer<VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer, float opacity, Vector2 offset)
        {
            base.Draw(layer, opacity, offset);
            offset += rectangle.global.Location + rectangle.global.Size / 2f;
            // Folds the control's own Opacity into the parent's opacity before tinting.
            opacity *= Opacity;

            graphics.DrawRotated(layer, offset, color * opacity, angle, Zoom);
        }
    }
}
