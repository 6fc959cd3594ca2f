/*
 * Draws an IDrawSpriteDirectional centred in the control's global rectangle, tinted by the control
 * colour and both opacities and scaled by Zoom. Assigning a different sprite marks the control for
 * redraw.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;

namespace Sweet_Transit.UIPresets
{
    public class UISprite : IControl
    {
        IDrawSpriteDirectional graphics;

        public IDrawSpriteDirectional Graphics
        {
            get => graphics;
            set
            { 
                if (graphics == value) return;
                graphics = value; 
                MakeDirtyDraw();
            }
        }

        public UISprite(ContentRectangle rectangle, IDrawSpriteDirectional graphics) : base(rectangle)
        {
            this.graphics = graphics;
            Mouse_visible = false;
        }

        public override void Draw(STMG.Drawing.DrawBatchLayer<VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer, float opacity, Vector2 offset)
        {
            base.Draw(layer, opacity, offset);

            // An invalid sprite draws nothing.
            if (!graphics.Valid) return;

            offset += rectangle.global.Location + rectangle.global.Size / 2f;
            // Exceptions from the sprite's Draw are caught and dropped, so for that frame this
            // control simply draws nothing instead of letting the exception leave Draw.
            try
            {
                graphics.Draw(layer, offset, color * opacity * this.opacity, Zoom);
            }
            catch
            { }
        }
    }
}
