using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using STMG.Drawing;
using Sweet_Transit.CustomGraphics;

namespace Sweet_Transit.Helper
{
    /// <summary>
    /// The mouse pointer: which kind is shown, as the system cursor or, with Use_graphics, as the
    /// game's own sprite drawn each frame.
    /// </summary>
    public class PointerControl
    {
        public enum PointerType { Default, Hand, Text, LoadBackground }

        private PointerType type;
        private bool use_graphics;
        private SpriteDirectional[] graphics = new SpriteDirectional[Enum.GetValues<PointerType>().Length];

        public PointerType Type => type;

        /// <summary>
        /// Drawing the sprite hides the system cursor; without it the system cursor shows the kind.
        /// </summary>
        public bool Use_graphics
        {
            get => use_graphics;
            set
            {
                use_graphics = value;
                if (Main.main != null) Main.main.IsMouseVisible = !value;
                SetSystemCursor();
            }
        }

        public PointerControl()
        {
            if (Main.main != null) Main.main.IsMouseVisible = true;
        }

        public void Set(PointerType type)
        {
            if (this.type == type) return;
            this.type = type;
            SetSystemCursor();
        }

        public void SetDefault()
        {
            Set(PointerType.Default);
        }

        public void SetGraphics(PointerType type, SpriteDirectional sprite)
        {
            graphics[(int)type] = sprite;
        }

        /// <summary>
        /// A kind with no sprite of its own is drawn with the default one.
        /// </summary>
        public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 position, float zoom)
        {
            if (!use_graphics) return;
            SpriteDirectional sprite = graphics[(int)type] ?? graphics[(int)PointerType.Default];
            sprite?.Draw(layer, 0, 0, position, Color.White, zoom);
        }

        private void SetSystemCursor()
        {
            if (use_graphics || Main.main == null) return;
            switch (type)
            {
                case PointerType.Hand: Mouse.SetCursor(MouseCursor.Hand); break;
                case PointerType.Text: Mouse.SetCursor(MouseCursor.IBeam); break;
                case PointerType.LoadBackground: Mouse.SetCursor(MouseCursor.WaitArrow); break;
                default: Mouse.SetCursor(MouseCursor.Arrow); break;
            }
        }
    }
}
