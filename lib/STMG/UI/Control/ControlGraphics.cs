using Microsoft.Xna.Framework;

namespace STMG.UI.Control
{
    /// <summary>
    /// A sprite and its colour, for the parts a text box draws itself (selection, caret).
    /// </summary>
    public class ControlGraphics
    {
        public ISpriteUI sprite;
        public Color color = Color.White;
    }
}
