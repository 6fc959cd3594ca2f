/*
 * Draws a directional arrow on each draw, from the center of another control's global rectangle to
 * the mouse's screen position. The arrow's color is faded by both its own opacity and the opacity
 * passed in. The control ignores the mouse, and replacing its graphics marks it for redraw.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.CustomGraphics.Drawing;
using STMG.Drawing;
using STMG.UI.Control;

namespace Sweet_Transit.UIPresets
{
    internal class SelectionArrow : IControl
    {
        private DrawSpriteDirectional graphics;
        public DrawSpriteDirectional Graphics 
        { 
            get => graphics; 
            set
            {
                // Assigning the same graphics object skips the redraw mark.
                if (graphics == value) return;
                graphics = value;
                MakeDirtyDraw();
            }
        }

        private IControl origin;

        public SelectionArrow(DrawSpriteDirectional graphics, IControl origin) : base(ContentRectangle.Zero)
        {
            this.graphics = graphics;
            this.origin = origin;
            Mouse_visible = false;
        }

        public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            base.Draw(layer, opacity, offset);
            ContentRectangle rect = origin.GetRectangleGlobal();
            graphics.DrawArrow(layer, rect.global.Center, Main.mouse.mouse_screen, color * opacity * this.opacity, Zoom);
        }
    }
}
