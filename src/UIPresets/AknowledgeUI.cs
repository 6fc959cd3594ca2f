/*
 * Builds a modal confirmation dialog and returns it as one control. The control is a full-area,
 * half-transparent black backdrop with a centred vertical stack on top. The stack holds a gold
 * header, an optional paper panel with the text, and a row of one or two buttons. After the
 * sections are built, the constructor gives them all one common width. The agree and cancel
 * callbacks run only when a button or key closes the dialog, and the static Created flag reports
 * whether a dialog is currently open.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using STMG.UI.Control;
using STMG.Utility;
using STVisual.Utility;
using System;
using KeyState = STMG.Utility.KeyState;

namespace Sweet_Transit.UIPresets
{
    public class AknowledgeUI
    {
        /// <summary>
        /// This flag is static, so every instance shares it. It turns true at the end of
        /// construction and false when a dialog's control closes, so with two dialogs open, closing
        /// one already reports false.
        /// </summary>
        public static bool Created { get; private set; } = false;

        ControlCollection main_control;
        Stack stack;
        /// <summary>
        /// Seconds of keyboard grace. The update handler subtracts each frame's time from it and
        /// ignores Escape and Enter until it reaches zero.
        /// </summary>
        float timer = 0.25f;

        /// <summary>
        /// Null captions fall back to the localized general strings. The sections must be built
        /// after GetMainControl and GetStack, because each one is transferred into the stack.
        /// </summary>
        private AknowledgeUI(string header, string text, Action on_cancel, Action on_agree, string cancel = null, string agree = null)
        {
            cancel = cancel ?? Main.data.Localization.GetGeneral("cancel");
            agree = agree ?? Main.data.Localization.GetGeneral("accept");

            GetMainControl();
            GetStack();

            // A close icon appears in the header only when a cancel action exists.
            GetHeader(header, on_cancel != null);
            if (text != null) GetDescription(text);
            GetButtons(on_cancel, on_agree, cancel, agree);

            // Width starts at 250 and grows to the widest section, scaled by its zoom. For
            // example, a 200-pixel header with a close icon measures 200 + 32 + 80 = 312. Each
            // section is then stretched, so all of them share the stack's width.
            int width = 250;
            for (int i = 0; i < stack.Count; i++)
            {
                if (stack[i].horizontal_alignment != HorizontalAlignment.Stretched)
                {
                    width = (int)Math.Max(width, stack[i].Size_local.X * stack[i].Zoom_local);
                    stack[i].horizontal_alignment = HorizontalAlignment.Stretched;
                }
            }
            stack.Size_local = new Vector2(width, 0);

            main_control.OnClose += () =>
            {
                Created = false;
            };
            Created = true;
        }

        /// <summary>
        /// Returns only the root control; the caller decides where it is shown.
        /// </summary>
        public static IControl Get(string header, string text, Action on_cancel, Action on_agree)
        {
            return new AknowledgeUI(header, text, on_cancel, on_agree).main_control;
        }
        public static IControl Get(string header, string text, Action on_cancel, Action on_agree, string cancel, string agree)
        {
            return new AknowledgeUI(header, text, on_cancel, on_agree, cancel, agree).main_control;
        }

        private void GetMainControl()
        {
            main_control = new ControlCollection(ContentRectangle.Stretched);

            // Covers the whole area, so the dialog dims everything beneath it.
            Panel back = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_empty);
            back.Color = Color.Black * 0.5f;
            main_control.Transfer(back);
        }
        private void GetStack()
        {
            stack = new Stack(ContentRectangle.Zero);

            stack.horizontal_alignment = HorizontalAlignment.Center;
            stack.vertical_alignment = VerticalAlignment.Center;
            stack.Content_direction = Stack.Direction.Up;

            main_control.Transfer(stack);
        }

        private void GetHeader(string text, bool add_close)
        {
            Panel parchment = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_dark_grey);
            parchment.use_multi_texture = true;
            ControlCollection temp = new ControlCollection(ContentRectangle.Stretched);
            parchment.TransferContent(temp);

            Label label = LabelPresets.GetDefaultBoldCenter(text, 16f);
            label.Color = LabelPresets.Color_gold;
            temp.Transfer(label);

            // The panel is the measured text plus 32 horizontal and 16 vertical padding.
            parchment.Size_local = label.GetSizeText + new Vector2(32, 16);

            if (add_close)
            {
                Button button = ButtonPresets.EngravingIcon(new ContentRectangle(0, 0, 42, 32, 1), GraphicsCollection.Icon_close);
                button.horizontal_alignment = HorizontalAlignment.Right;
                button.vertical_alignment = VerticalAlignment.Up;
                button.Margin_local = new FloatSpace(40, 15, 5, 6);
                temp.Transfer(button);

                // This icon closes the dialog without calling on_cancel or on_agree.
                button.OnButtonPress += () =>
                {
                    main_control.CloseWithAnimation(true);
                };

                // Leaves room for the 42-pixel-wide icon and its margins.
                parchment.Size_local = parchment.Size_local + new Vector2(80, 0);
            }

            AddControl(parchment);
        }
        private void GetDescription(string text)
        {
            Panel back = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_paper);
            back.Padding_local = new FloatSpace(16, 8);
            back.use_multi_texture = true;

            LongText label = LabelPresets.GetDefaultText(text, 15f);
            // Text wraps at 700, and the panel is sized from the wrapped text plus padding.
            label.Desired_width = 700;
            label.Color = LabelPresets.Color_silver;
            back.TransferContent(label);
            back.Size_local = label.GetSizeText + new Vector2(32, 16);
            label.horizontal_alignment = HorizontalAlignment.Center;

            AddControl(back);
        }

        private void GetButtons(Action on_cancel, Action on_agree, string cancel, string aggree)
        {
            Panel back = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_paper);
            float width = 0;
            back.use_multi_texture = true;

            // Two uniform columns: the cancel button on the left and the agree button on the
            // right.
            Grid grid = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.Uniform);
            back.TransferContent(grid);

            Button button;
            if (on_cancel != null)
            {
                button = ButtonPresets.Engraving(ContentRectangle.Stretched, cancel, 0f);
                // Adds the caption width plus 20 percent and 32 pixels. A 60-pixel caption adds
                // 104.
                width += ((Label)button.Content).GetSizeText.X * 1.2f + 32;
                button.OnButtonPress += () =>
                {
                    main_control.CloseWithAnimation(true);
                    on_cancel();
                };
                grid.Transfer(button, 0, 0, 1, 1);


                // Only one of the two keyboard handlers is attached. Neither reacts while the
                // dialog is closing or detached from the UI, or before the grace timer runs out.
                grid.OnUpdate += () =>
                {
                    if (main_control.Closing || main_control.Ui == null) return;

                    if (timer > 0)
                    {
                        timer -= Main.ui.Frame_time;
                        return;
                    }

                    // Escape only closes the dialog, while Enter closes it and agrees.
                    if (Main.keys.Escape(KeyState.Press)) main_control.CloseWithAnimation(true);
                    if (Main.keys.GetKey(Keys.Enter, KeyState.Press))
                    {
                        main_control.CloseWithAnimation(true);
                        on_agree?.Invoke();
                    }
                };
            }
            else
            {
                // Without a cancel action, Escape counts as agreeing, and Enter is not handled.
                grid.OnUpdate += () =>
                {
                    if (main_control.Closing || main_control.Ui == null) return;

                    if (timer > 0)
                    {
                        timer -= Main.ui.Frame_time;
                        return;
                    }

                    if (Main.keys.Escape(KeyState.Press))
                    {
                        main_control.CloseWithAnimation(true);
                        on_agree?.Invoke();
                    }
                };
            }

            button = ButtonPresets.Engraving(ContentRectangle.Stretched, aggree, 0f);
            width += ((Label)button.Content).GetSizeText.X * 1.2f + 32;
            button.OnButtonPress += () =>
            {
                main_control.CloseWithAnimation(true);
                on_agree?.Invoke();
            };
            // With no cancel button, the agree button spans both columns.
            grid.Transfer(button, on_cancel == null ? 0 : 1, 0, on_cancel == null ? 2 : 1, 1);

            // Both buttons share the summed width, and 200 is the fallback when nothing was added.
            // The height is fixed at 50.
            back.Size_local = new Vector2(width <= 0 ? 200 : width, 50);

            AddControl(back);
        }

        /// <summary>
        /// Each section is transferred and then moved to the bottom of the stack's order. Together
        /// with the upward content direction, this decides where the header, description and
        /// buttons appear.
        /// </summary>
        private void AddControl(IControl control)
        {
            stack.Transfer(control);
            stack.MoveToBottom(control);
        }
    }
}
