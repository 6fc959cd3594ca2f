/*
 * Builds two faint, centred lines of development-status text stacked near the bottom of the
 * screen, with a 100-unit margin around the group and 8 units around each line.
 */
using STMG.UI.Control;
using Microsoft.Xna.Framework;
using STVisual.Utility;

namespace Sweet_Transit.UIPresets.Debug
{
    public static class Disclaimer
    {
        private const string Text_a = "Please be aware that the game is still in development. There is a chance you may encounter some bugs.";
        private const string Text_b = "Any content shown in the demo is not the final version of the game going into early access and may be subject to changes.";

        public static IControl GetBottom()
        {
            Stack _container = new(ContentRectangle.Zero)
            {
                horizontal_alignment = HorizontalAlignment.Middle,
                vertical_alignment = VerticalAlignment.Bottom,
                Margin_local = new(100)
            };
            Label _text_a = new(GraphicsCollection.Font_default)
            {
                horizontal_alignment = HorizontalAlignment.Middle,
                Text = Text_a,
                Color = Color.White * 0.5f,
                Margin_local = new(8)
            };
            _container.Transfer(_text_a);
            Label _text_b = new(GraphicsCollection.Font_default)
            {
                horizontal_alignment = HorizontalAlignment.Middle,
                Text = Text_b,
                Color = Color.White * 0.5f,
                Margin_local = new(8)
            };
            _container.Transfer(_text_b);

            return _container;
        }
    }
}
