/*
 * A texture holder that only adds a public name to the inherited texture, size and cleanup
 * members.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STMG.Utility;
using STVisual.DefReader;
using STVisual.Utility;


namespace Sweet_Transit.CustomGraphics
{
    public class Atlas : TextureHolder
    {
        #region Variables
        public string name;
        #endregion
    }
}
