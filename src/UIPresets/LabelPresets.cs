/*
 * Creates label and long-text controls in the default regular or bold font, and measures strings
 * with the same fonts. Every call is scaled through GetFontSize, so a measured size matches the
 * control built from the same text and size. It also exposes text colours taken from Defaults.
 */
using Microsoft.Xna.Framework;
using STMG.UI.Control;
using Sweet_Transit.GameData;

namespace Sweet_Transit.UIPresets
{
    public static class LabelPresets
    {
        public const float default_font_size = 18;

        public static Label GetDefault(string text, float size = default_font_size)
        {
            return new Label(GraphicsCollection.Font_default)
            {
                Zoom_local = GetFontSize(size),
                Text = text,
                snaps_to_pixel = true
            };
        }

        public static Label GetDefaultCenter(string text, float size = default_font_size)
        {
            var label = GetDefault(text, size);

            label.horizontal_alignment = HorizontalAlignment.center;
            label.vertical_alignment = VerticalAlignment.center;

            return label;
        }

        public static Label GetDefaultBold(string text, float size = default_font_size) => new Label(GraphicsCollection.Font_default_bold)
        {
            Zoom_local = GetFontSize(size),
            Text = text,
            snaps_to_pixel = true
        };

        public static Label GetDefaultBoldCenter(string text, float size = default_font_size)
        {
            var label = GetDefaultBold(text, size);

            label.horizontal_alignment = HorizontalAlignment.center;
            label.vertical_alignment = VerticalAlignment.center;

            return label;
        }

        public static LongText GetDefaultText(string text, float size = default_font_size) => new LongText(GraphicsCollection.Font_default)
        {
            Zoom_local = GetFontSize(size),
            Text = text,
            snaps_to_pixel = true
        };

        /// <summary>
        /// Measures with the regular font at the same quantized scale GetDefault applies, so the
        /// result matches the text size of that label.
        /// </summary>
        public static Vector2 GetDefaultSize(string text, float size = default_font_size)
        {
            size = GetFontSize(size);

            return GraphicsCollection.Font_default.MeasureString(text, size);
        }

        public static Vector2 GetDefaultTextSize(string text, float size = default_font_size)
        {
            size = GetFontSize(size);

            return GraphicsCollection.Font_default.MeasureString(text, size);
        }

        public static Vector2 GetDefaultBoldSize(string text, float size = default_font_size)
        {
            size = GetFontSize(size);

            return GraphicsCollection.Font_default_bold.MeasureString(text, size);
        }

        /// <summary>
        /// These are copied from Defaults when the class's static fields are initialised; Color is
        /// a value type, so later changes to Defaults do not reach these fields.
        /// </summary>
        public static Color Color_gold = Defaults.color_text_main;
        public static Color Color_silver = Defaults.color_text_secondary;
        public static Color Color_red = Defaults.color_text_negative;

        public static Color Color_dark = Defaults.color_text_tertiary;

        public static Color Color_selection = Defaults.color_text_selection;
        public static Color Color_selection_text = Defaults.color_text_selection_text;

        /// <summary>
        /// Returns a scale factor relative to default_font_size, not a point size. The requested
        /// size is divided by the UI zoom and truncated to a whole unit, then turned back into a
        /// factor and multiplied by the zoom. With size 20 and zoom 1.5, 20 / 1.5 = 13.33 truncates
        /// to 13, giving 13 / 18 * 1.5 ≈ 1.083; size 18 at zoom 1 gives exactly 1.
        /// </summary>
        public static float GetFontSize(float size)
        {
            // font size quantization

            size = (int)(default_font_size * ((float)size / default_font_size / Main.ui_gui.Zoom));
            return (size / default_font_size) * Main.ui_gui.Zoom;
        }
    }
}
