using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;

namespace STMG.UI.Control
{
    /// <summary>
    /// Cuts what controls draw to a box: what the layers hold so far is drawn first, then the device
    /// draws only inside the box (inside the box of an outer cut too) until Pop.
    /// </summary>
    internal static class Scissors
    {
        static readonly Stack<(Rectangle rectangle, RasterizerState state)> saved = new Stack<(Rectangle, RasterizerState)>();
        static RasterizerState cut;

        static GraphicsDevice Device => DrawBatchSystem<VertexPositionColorTexture, DrawTexture>.device;

        public static void Push(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Rectangle box)
        {
            GraphicsDevice device = Device;
            if (device == null) return;
            Flush(layer);
            saved.Push((device.ScissorRectangle, device.RasterizerState));
            if (device.RasterizerState.ScissorTestEnable) box = Rectangle.Intersect(box, device.ScissorRectangle);
            cut ??= new RasterizerState { CullMode = CullMode.None, ScissorTestEnable = true };
            device.RasterizerState = cut;
            device.ScissorRectangle = box;
        }

        public static void Pop(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer)
        {
            GraphicsDevice device = Device;
            if (device == null || saved.Count == 0) return;
            Flush(layer);
            var (rectangle, state) = saved.Pop();
            device.RasterizerState = state;
            device.ScissorRectangle = rectangle;
        }

        public static void Flush(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer)
        {
            // The multi-texture panels so far (a window's background) go under the rest, as UIHandler draws them.
            IControl.Layer_multi_texture?.Draw();
            IControl.Layer_multi_texture?.Clear();
            layer.Draw();
            layer.Clear();
        }
    }
}
