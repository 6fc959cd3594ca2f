/*
 * Holds a texture's data, exposes its size, and lets the raw data be dropped once the GPU texture
 * exists.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STMG.Utility;
using STVisual.DefReader;
using STVisual.Utility;
using Sweet_Transit.GameData;

namespace Sweet_Transit.CustomGraphics
{
    public class TextureHolder
    {
        #region Variables
        public TextureData texture;
        public bool marked_for_dynamic;
        #endregion

        #region Properties
        /// <summary>
        /// Size, Width and Height all read texture, so it must be set first.
        /// </summary>
        public Vector2 Size => new Vector2(Width, Height);
        public int Width => texture.Width;
        public int Height => texture.Height;
        #endregion

        // Clear the raw texture data.
        public virtual void CleanUp()
        {
            // There is nothing to clean when no texture was assigned.
            if (texture == null)
                return;

            // Get one time to create XNA instance.
            texture.GetTexture2D(Main.graphics.GraphicsDevice);
            // Clearing must come after the GPU texture is created, because creating it still needs
            // the data.
            texture.ClearData();
        }
    }
}
