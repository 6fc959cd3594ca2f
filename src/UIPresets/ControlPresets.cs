/*
 * Factory helpers for common controls: a dark grey panel with 12-unit margin and padding, an
 * empty-background button that tints itself on hover, press and leave with 0.1 s colour
 * animations, and a label in the default font.
 */
using Microsoft.Xna.Framework;
using STMG.UI.Control;
using STVisual.Utility;

namespace Sweet_Transit.UIPresets
{
    public static class ControlPresets
    {
        public static Panel GetDefaultPanel(Point position, Point size)
        {
            return new Panel(new(position.X, position.Y, size.X, size.Y), GraphicsCollection.Panel_dark_grey) { Margin_local = new(12), Padding_local = new(12) };
        }
        public static Button GetDefaultButton(Point position, Point size)
        {
            Button _button = new Button(new(position.X, position.Y, size.X, size.Y), GraphicsCollection.Panel_empty);
            _button.OnMouseLeave += () =>
            {
                _button.SetAnimation(AnimationPresets.Color(Color.White, 0.1f));
            };
            _button.OnMouseEnter += () =>
            {
                _button.SetAnimation(AnimationPresets.Color(new Color(242, 222, 194), 0.1f));
            };
            // The pressed tint stays until the next leave (white) or enter (hover tint) event
            // replaces it.
            _button.OnMousePress += () =>
            {
                _button.SetAnimation(AnimationPresets.Color(new Color(220, 166, 143), 0.1f));
            };
            return _button;
        }
        public static Label GetDefaultLabel()
        {
            return new Label(Main.data.Fonts["font_default"].font);
        }
    }
}
