/*
 * Factory methods for editable text and number fields with gold text, selection colours, a text
 * pointer on hover and, for gamepad users, Steam's floating on-screen keyboard. Get and the string
 * GetNumber build a bare field. The bound GetNumber overloads add a range, send typed values to a
 * setter, and refresh the text from a getter on every update while the field lacks focus.
 * ApplyGraphics holds the shared styling and focus handling.
 */
using System;
using STMG.UI.Control;
using Steamworks;
using Microsoft.Xna.Framework;

namespace Sweet_Transit.UIPresets
{
    public static class TextBlockPresets
    {
        /// <summary>
        /// Size scales relative to 18: 18 gives zoom 1 and 27 gives 1.5. The bold flag picks the
        /// font, and the text is limited to 20 characters.
        /// </summary>
        public static TextBlock Get(string text, float size = 18, bool bold = true)
        {
            TextBlock block = new TextBlock(bold ? GraphicsCollection.Font_default_bold : GraphicsCollection.Font_default)
            {
                Zoom_local = size / 18,
                horizontal_alignment = HorizontalAlignment.CENTER,
                vertical_alignment = VerticalAlignment.CENTER,
                Margin_local = new(200),
                Text = text,
                character_limit = 20,
            };

            // true selects Steam's single-line keyboard, for free text.
            ApplyGraphics(block, true);

            block.OnMouseEnter += () =>
            {
                Main.pointer.Set(Helper.PointerControl.PointerType.Text);
            };
            block.OnMouseLeave += () =>
            {
                Main.pointer.Set(Helper.PointerControl.PointerType.Default);
            };

            return block;
        }

        public static NumberBlock GetNumber(string text, float size = 18, bool bold = true)
        {
            NumberBlock block = new NumberBlock(bold ? GraphicsCollection.Font_default_bold : GraphicsCollection.Font_default)
            {
                Zoom_local = size / 18,
                horizontal_alignment = HorizontalAlignment.CENTER,
                vertical_alignment = VerticalAlignment.CENTER,
                Margin_local = new(200),
                Text = text,
                character_limit = 20,
            };

            // false selects Steam's numeric keyboard.
            ApplyGraphics(block, false);

            block.OnMouseEnter += () =>
            {
                Main.pointer.Set(Helper.PointerControl.PointerType.Text);
            };
            block.OnMouseLeave += () =>
            {
                Main.pointer.Set(Helper.PointerControl.PointerType.Default);
            };

            return block;
        }

        public static NumberBlock GetNumber(float min, float max, Func<float> get, Action<float> set, float size = 18)
        {
            // The starting text comes from get, in the regular font. The size defaults to 18, and
            // the slider presets pass 16.
            NumberBlock _block = GetNumber(get.Invoke().ToString(), size, false);
            _block.min = min;
            _block.max = max;
            _block.OnTypedTextChange += () =>
            {
                set.Invoke(_block.GetFloat());
            };

            _block.OnUpdate += () =>
            {
                // Skipping the refresh while the field has focus keeps the getter from overwriting
                // text being typed. After focus leaves, the next update shows what set stored.
                if (_block == Main.ui.Focused)
                {
                    return;
                }

                _block.Text = get.Invoke().ToString();
            };

            return _block;
        }

        public static NumberBlock GetNumber(int min, int max, Func<int> get, Action<int> set, float size = 18)
        {
            NumberBlock _block = GetNumber(get.Invoke().ToString(), size, false);
            _block.min = min;
            _block.max = max;
            // use_int and GetInt make the field read whole numbers.
            _block.use_int = true;
            _block.OnTypedTextChange += () =>
            {
                set.Invoke(_block.GetInt());
            };

            _block.OnUpdate += () =>
            {
                if (_block == Main.ui.Focused)
                {
                    return;
                }

                _block.Text = get.Invoke().ToString();
            };

            return _block;
        }

        private static void ApplyGraphics(TextBlock text_block, bool keys)
        {
            text_block.Color = LabelPresets.Color_gold;
            text_block.Selection_color = LabelPresets.Color_selection_text;

            ControlGraphics selection = new ControlGraphics()
            {
                sprite = GraphicsCollection.Panel_empty,
                color = LabelPresets.Color_selection
            };
            ControlGraphics blinker = new ControlGraphics()
            {
                sprite = GraphicsCollection.Panel_empty,
                color = LabelPresets.Color_selection,
            };

            text_block.selection = selection;
            text_block.blinker = blinker;

            text_block.OnGetFocus += () =>
            {
                // The keyboard opens only when the last input was a gamepad; mouse and keyboard
                // users type directly. It is dismissed whenever focus is lost.
                if (!Main.keys.Last_game_pad)
                {
                    return;
                }
                SteamUtils.ShowFloatingGamepadTextInput(keys ? EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeSingleLine : EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeNumeric, (int)text_block.Location.X, (int)text_block.Location.Y, (int)text_block.Size.X, (int)text_block.Size.Y);
            };
            text_block.OnLoseFocus += () =>
            {
                SteamUtils.DismissFloatingGamepadTextInput();
            };
        }
    }
}
