/*
 * Base for shapes that keep their own vertex and index buffers and draw them as one indexed
 * triangle list on a graphics device shared by every instance. A subclass fills the arrays and
 * buffers, and Draw applies a shader pass, optionally binds a texture, and draws.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using Sweet_Transit.GameData;

namespace Sweet_Transit.CustomGraphics.Shapes
{
    /// <summary>
    /// Base for indexed shapes drawn with a shader pass.
    /// </summary>
    public abstract class Shape
    {
        #region Variables
        /// <summary>
        /// Static, so the first Shape constructed sets the device for every later one.
        /// </summary>
        public static GraphicsDevice device;

        protected VertexPositionColorTexture[] vertices;
        protected ushort[] indices;
        protected IndexBuffer index_buffer;
        protected VertexBuffer vertex_buffer;
        #endregion

        #region Constructor
        public Shape()
        {
            if (device == null)
                device = Main.main.GraphicsDevice;
        }
        #endregion

        #region Draw
        // Falls back to the color shader if no effect is given.
        public virtual void Draw(EffectTechnique effect = null, Texture2D texture = null)
        {
            if (effect == null)
                EffectPassUtility.ApplyIfNew(GameShaders.shader_color.CurrentTechnique.Passes[0]);
            else
                EffectPassUtility.ApplyIfNew(effect.Passes[0]);

            // With no texture given, slot 0 keeps whatever texture was bound before.
            if (texture != null)
                device.Textures[0] = texture;

            device.SetVertexBuffer(vertex_buffer);
            device.Indices = index_buffer;
            // The triangle count is indices.Length / 3, so 12 indices draw 4 triangles; indices
            // must be set even though the GPU reads index_buffer.
            device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, indices.Length / 3);
        }
        #endregion
    }
}
