/*
 * A control that draws an arrow with a directional sprite between a fixed origin point and its own
 * local location, both scaled by zoom.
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
    class Arrow : IControl
    {
        private DrawSpriteDirectional graphics;
        public DrawSpriteDirectional Graphics
        {
            get { return graphics; }
            set  {
                // Setting the same reference does nothing; a different sprite marks the control
                // dirty so it is drawn again.
                if (graphics == value)
                    return;
                graphics = value;
                this.MakeDirtyDraw();
            }
        }

        public Vector2 origin;

        public Arrow(DrawSpriteDirectional graphics, Vector2 origin) : base(ContentRectangle.Zero)
        {
            this.graphics = graphics;
            this.origin = origin;
            this.Mouse_visible = false;
        }

        public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            base.Draw(layer, opacity, offset);
            // Both points are scaled by Zoom and then shifted by offset: origin (10,0),
            // Location_local (30,0), Zoom 2 and offset (100,50) give (120,50) and (160,50).
            graphics.DrawArrow(layer, (offset + origin * Zoom), (offset + Location_local * Zoom), this.color, this.Zoom);
        }
    }
}
