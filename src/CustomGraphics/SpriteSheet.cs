/*
 * Texture holders for sprite sheets read from disk. SpriteSheet keeps its source path and a
 * pending compressed image, which GenerateTexture loads into the texture once. MultSpriteSheet
 * spreads a large sprite over several textures and hides the base path and write time with
 * per-texture arrays.
 */
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using Sweet_Transit.GameData;
using System;

namespace Sweet_Transit.CustomGraphics
{
    public class SpriteSheet : TextureHolder
    {
        #region Variables
        public CompressedImageLink link;
        public string path_loaded_from;
        public DateTime last_written_on;
        #endregion

        public int downscale;
        public bool premultiply;
        public int copies;

        public SpriteSheet(string path_loaded_from)
        {
            this.path_loaded_from = path_loaded_from;
            copies = 1;
        }

        /// <summary>
        /// The lock makes concurrent calls load only once: the first call loads link and clears it,
        /// and later calls find it null and return.
        /// </summary>
        public void GenerateTexture()
        {
            lock (this)
            {
                if (link == null)
                    return;
                texture = link.Load();
                link = null;
            }
        }
    }

    /// <summary>
    /// Holds large sprites over multiple textures.
    /// </summary>
    public class MultSpriteSheet : SpriteSheet
    {
        #region Variables
        public TextureData[] textures;
        /// <summary>
        /// Declared with new, so code holding the object as a SpriteSheet still sees the single
        /// base value.
        /// </summary>
        public new DateTime[] last_written_on;
        #endregion

        #region Variables
        public new string[] path_loaded_from;
        public int sprites_per_sheet;
        public int loaded;
        public bool crop;
        #endregion

        #region Constructor
        public MultSpriteSheet(string path_loaded_from) : base(path_loaded_from)
        {

        }
        #endregion

        /// <summary>
        /// Cleans the base texture, then creates each non-null GPU texture before clearing its raw
        /// data.
        /// </summary>
        public override void CleanUp()
        {
            base.CleanUp();
            for(int a = 0; a < textures.Length; a++)
            {
                if(textures[a] != null)
                {
                   textures[a].GetTexture2D(Main.graphics.GraphicsDevice);
                   textures[a].ClearData();
                }
            }
        }
    }
}
