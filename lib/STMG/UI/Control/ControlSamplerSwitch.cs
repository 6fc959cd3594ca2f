using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;

namespace STMG.UI.Control
{
    /// <summary>
    /// Draws nothing: where it stands in the drawing order it switches the texture sampler (what was
    /// drawn before it keeps the old one), e.g. point sampling for pixel sprites and back.
    /// </summary>
    public class ControlSamplerSwitch : IControl
    {
        readonly SamplerState sampler;

        public ControlSamplerSwitch(SamplerState sampler) : base(ContentRectangle.Zero)
        {
            this.sampler = sampler;
            Mouse_visible = false;
        }

        public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            base.Draw(layer, opacity, offset);
            GraphicsDevice device = DrawBatchSystem<VertexPositionColorTexture, DrawTexture>.device;
            if (device == null) return;
            Scissors.Flush(layer);
            device.SamplerStates[0] = sampler;
        }
    }
}
