using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STVisual.Utility;

namespace STMG.UI.Control
{
    /// <summary>
    /// A container with a background sprite stretched over its box. With use_multi_texture the sprite
    /// is drawn through the UI's multi-texture layer (paper and leather looks), shifted by
    /// multi_texture_offset; with an Effect it is drawn through that effect.
    /// </summary>
    public class Panel : ControlContainer
    {
        ISpriteUI graphics;
        public bool use_multi_texture;
        public Vector2 multi_texture_offset;
        // Draws the background through this effect when set.
        public Effect Effect { get; set; }
        DrawBatchLayer<VertexPositionColorTexture, DrawTexture> effect_layer;

        public Panel(ISpriteUI graphics) : this(new ContentRectangle(0, 0, graphics?.Width ?? 0, graphics?.Height ?? 0), graphics) { }

        public Panel(ContentRectangle rectangle, ISpriteUI graphics = null) : base(rectangle)
        {
            this.graphics = graphics;
            mouse_pass = false;
        }

        public ISpriteUI Graphics
        {
            get => graphics;
            set
            {
                if (graphics == value) return;
                graphics = value;
                MakeDirtyDraw();
            }
        }

        public VectorRectangle DrawRectangle => rectangle.GetDrawRectangle(Vector2.Zero);

        public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            dirty_draw = false;
            opacity *= this.opacity;
            if (graphics != null && opacity > 0)
            {
                VectorRectangle bounds = rectangle.GetDrawRectangle(offset);
                Color c = color * opacity;
                if (Effect != null)
                {
                    // The background goes through its own batch, drawn between what the UI layer
                    // holds so far and what follows.
                    effect_layer ??= new DrawBatchLayer<VertexPositionColorTexture, DrawTexture>();
                    effect_layer.effect = Effect;
                    graphics.Draw(effect_layer, bounds, c, Zoom);
                    layer.Draw();
                    layer.Clear();
                    effect_layer.Draw();
                    effect_layer.Clear();
                }
                else if (use_multi_texture && Layer_multi_texture != null)
                {
                    // What the window drew before the panel (a menu's blurred view) goes first, so
                    // the panel lies over it: the multi-texture layer is drawn before the plain one.
                    if (layer.Batches_count > 0) Scissors.Flush(layer);
                    graphics.Draw(Layer_multi_texture, bounds, c, multi_texture_offset, Zoom);
                }
                else graphics.Draw(layer, bounds, c, Zoom);
            }
            DrawContent(layer, opacity, offset);
        }
    }
}
