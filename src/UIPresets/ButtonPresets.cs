/*
 * Builds ready-made game UI buttons and a dropdown list that opens from a parent control. Most
 * button factories create a Button, hand it a label or image as content, and hook its mouse events
 * to lambdas that play UI sounds and animate the content's zoom, plus enabled and disabled
 * handlers that fade the whole button. The lambdas capture the controls they animate, so each
 * button keeps its own hover state in its closures. PopulateEngravingDropdown builds one option
 * button per control in a stack and registers the result as a nested control of the parent in
 * Main.ui. It shows every item directly when they fit in max_items, or otherwise wraps them in a
 * vertical scroll with a separately clipped selection highlight.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STMG.UI.Utility;
using STVisual.Utility;
using Sweet_Transit.GameData;
using System;

namespace Sweet_Transit.UIPresets
{
    /// <summary>
    /// Stateless; each call returns a newly built control, and every handler is wired to that
    /// control alone.
    /// </summary>
    public static class ButtonPresets
    {
        #region Content

        /// <summary>
        /// Sized to the sprite's own width and height at the origin, with no content or event
        /// handlers, so it has no sound or zoom feedback.
        /// </summary>
        public static Button Button(ISpriteUI sprite)
        {
            return new Button(new ContentRectangle(0, 0, sprite.Width, sprite.Height), sprite);
        }

        /// <summary>
        /// The label's zoom settles at 16/18 after the mouse leaves, 17/18 on hover and after
        /// release, and 15/18 while pressed, so a press briefly shrinks the text below its resting
        /// size.
        /// </summary>
        public static Button Text(ContentRectangle rectangle, string text)
        {
            Button _button = new Button(rectangle, GraphicsCollection.Panel_dark_grey)
            {
                use_multi_texture = true,
                button_press_on_release = false,
                snaps_to_pixel = true
            };

            Label _label = LabelPresets.
                GetDefaultCenter(text, 16).
                SetColor(LabelPresets.Color_gold);

            // The label becomes the button's content, and the handlers below capture _label, so
            // they animate this label only.
            _button.TransferContent(_label);
            _button.OnMouseEnter += () =>
            {
                Defaults.sound_button_enter.PlayUI();
                _label.SetAnimation(AnimationPresets.Zoom(17 / 18f));
            };
            _button.OnMousePress += () =>
            {
                Defaults.sound_button_press.PlayUI();
                _label.SetAnimation(AnimationPresets.Zoom(15 / 18f));
            };
            _button.OnMouseLeave += () => _label.SetAnimation(AnimationPresets.Zoom(16 / 18f));
            _button.OnMouseRelease += () => _label.SetAnimation(AnimationPresets.Zoom(17 / 18f));
            // Enabled restores full opacity and disabled fades the whole button, content included,
            // to half.
            _button.OnEnabled += () => _button.SetAnimation(AnimationPresets.Opacity(1));
            _button.OnDisabled += () => _button.SetAnimation(AnimationPresets.Opacity(0.5f));
            return _button;
        }

        /// <summary>
        /// No background graphic is passed here, unlike the other content factories. The icon zooms
        /// to 1.25 on hover and release, to 0.75 while pressed, and back to 1 on leave.
        /// </summary>
        public static Button Icon(ContentRectangle rectangle, ISpriteUI sprite)
        {
            Button _button = new Button(rectangle, null)
            {
                button_press_on_release = false,
                snaps_to_pixel = true
            };

            Image _icon = new Image(sprite)
            {
                horizontal_alignment = HorizontalAlignment.Middle,
                vertical_alignment = VerticalAlignment.Middle
            };

            _button.TransferContent(_icon);
            _button.OnMouseEnter += () =>
            {
                Defaults.sound_button_enter.PlayUI();
                _icon.SetAnimation(AnimationPresets.Zoom(5 / 4f));
            };
            _button.OnMousePress += () =>
            {
                Defaults.sound_button_press.PlayUI();
                _icon.SetAnimation(AnimationPresets.Zoom(3 / 4f));
            };
            _button.OnMouseLeave += () => _icon.SetAnimation(AnimationPresets.Zoom(4 / 4f));
            _button.OnMouseRelease += () => _icon.SetAnimation(AnimationPresets.Zoom(5 / 4f));
            _button.OnEnabled += () => _button.SetAnimation(AnimationPresets.Opacity(1));
            _button.OnDisabled += () => _button.SetAnimation(AnimationPresets.Opacity(0.5f));
            return _button;
        }

        public static Button Float(ISpriteUI icon)
        {
            // Starts from ContentRectangle.Zero, so Size_local sets a fixed 60 by 60 button
            // regardless of any layout rectangle.
            Button _button = new Button(ContentRectangle.Zero, GraphicsCollection.Panel_metal_background)
            {
                use_multi_texture = true,
                Size_local = new Vector2(60),
                button_press_on_release = false,
                snaps_to_pixel = true
            };

            // A stretched collection holds both the centred icon and the trim outline, so the two
            // layers share the button's full area.
            ControlCollection main = new ControlCollection(ContentRectangle.Stretched);
            _button.TransferContent(main);

            Image _icon = new Image(icon)
            {
                horizontal_alignment = HorizontalAlignment.Middle,
                vertical_alignment = VerticalAlignment.Middle
            };
            main.Transfer(_icon);

            _button.OnMouseEnter += () =>
            {
                Defaults.sound_button_enter.PlayUI();
                _icon.SetAnimation(AnimationPresets.Zoom(5 / 4f));
            };
            _button.OnMousePress += () =>
            {
                Defaults.sound_button_press.PlayUI();
                _icon.SetAnimation(AnimationPresets.Zoom(3 / 4f));
            };
            _button.OnMouseLeave += () => _icon.SetAnimation(AnimationPresets.Zoom(4 / 4f));
            _button.OnMouseRelease += () => _icon.SetAnimation(AnimationPresets.Zoom(5 / 4f));
            _button.OnEnabled += () => _button.SetAnimation(AnimationPresets.Opacity(1));
            _button.OnDisabled += () => _button.SetAnimation(AnimationPresets.Opacity(0.5f));

            Image _outline = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_trim_full);
            // The outline is added after the icon and its handlers, and no handler animates it, so
            // only the icon zooms.
            main.Transfer(_outline);

            return _button;
        }

        /// <summary>
        /// fit_width lets a caller shrink long text to a width. The hover zoom then scales from
        /// whatever zoom the label ends up with, not from a fixed fraction.
        /// </summary>
        public static Button Engraving(ContentRectangle rectangle, string text, float fit_width = 0)
        {
            Button _button = new Button(rectangle, GraphicsCollection.Panel_engraving)
            {
                button_press_on_release = false
            };

            Label _label = LabelPresets.
                GetDefaultCenter(text, 16).
                SetColor(LabelPresets.Color_gold);

            _button.TransferContent(_label);
            _button.snaps_to_pixel = true;

            // fit_width is optional; zero or less leaves the label's zoom alone. The zoom at this
            // point is the base for every zoom animation below.
            if (fit_width > 0)
                _label.ZoomFitMaxWidth(fit_width);
            // Captured once, after any fit, and reused by every handler. For example, if fitting
            // leaves 0.8, hover and release animate to 0.88, while press and leave return to 0.8.
            // A press therefore never shrinks the label below its fitted size.
            float zoom = _label.Zoom_local;

            _button.OnMouseEnter += () =>
            {
                Defaults.sound_button_enter.PlayUI();
                _label.SetAnimation(AnimationPresets.Zoom(zoom * 1.1f));
            };
            _button.OnMousePress += () =>
            {
                Defaults.sound_button_press.PlayUI();
                _label.SetAnimation(AnimationPresets.Zoom(zoom));
            };
            _button.OnMouseLeave += () => _label.SetAnimation(AnimationPresets.Zoom(zoom));
            _button.OnMouseRelease += () => _label.SetAnimation(AnimationPresets.Zoom(zoom * 1.1f));
            _button.OnEnabled += () => _button.SetAnimation(AnimationPresets.Opacity(1));
            _button.OnDisabled += () => _button.SetAnimation(AnimationPresets.Opacity(0.5f));
            return _button;
        }

        /// <summary>
        /// Uses a bold size-17 label. Its zoom sits at 17/18 after leave, rises to 19/18 on hover
        /// and release, and drops to 16/18 on press.
        /// </summary>
        public static Button EngravingBig(ContentRectangle rectangle, string text)
        {
            Button _button = new Button(rectangle, GraphicsCollection.Panel_engraving)
            {
                button_press_on_release = false,
                snaps_to_pixel = true
            };

            Label _label = LabelPresets.
                GetDefaultBoldCenter(text, 17).
                SetColor(LabelPresets.Color_gold);

            _button.TransferContent(_label);
            _button.OnMouseEnter += () =>
            {
                Defaults.sound_button_enter.PlayUI();
                _label.SetAnimation(AnimationPresets.Zoom(19 / 18f));
            };
            _button.OnMousePress += () =>
            {
                Defaults.sound_button_press.PlayUI();
                _label.SetAnimation(AnimationPresets.Zoom(16 / 18f));
            };
            _button.OnMouseLeave += () => _label.SetAnimation(AnimationPresets.Zoom(17 / 18f));
            _button.OnMouseRelease += () => _label.SetAnimation(AnimationPresets.Zoom(19 / 18f));
            _button.OnEnabled += () => _button.SetAnimation(AnimationPresets.Opacity(1));
            _button.OnDisabled += () => _button.SetAnimation(AnimationPresets.Opacity(0.5f));
            return _button;
        }

        /// <summary>
        /// Same icon zoom cycle as Icon, but on the engraving panel background.
        /// </summary>
        public static Button EngravingIcon(ContentRectangle rectangle, ISpriteUI sprite)
        {
            Button _button = new Button(rectangle, GraphicsCollection.Panel_engraving)
            {
                button_press_on_release = false,
                snaps_to_pixel = true
            };

            Image _icon = new Image(sprite)
            {
                horizontal_alignment = HorizontalAlignment.Middle,
                vertical_alignment = VerticalAlignment.Middle
            };

            _button.TransferContent(_icon);
            _button.OnMouseEnter += () =>
            {
                Defaults.sound_button_enter.PlayUI();
                _icon.SetAnimation(AnimationPresets.Zoom(5 / 4f));
            };
            _button.OnMousePress += () =>
            {
                Defaults.sound_button_press.PlayUI();
                _icon.SetAnimation(AnimationPresets.Zoom(3 / 4f));
            };
            _button.OnMouseLeave += () => _icon.SetAnimation(AnimationPresets.Zoom(4 / 4f));
            _button.OnMouseRelease += () => _icon.SetAnimation(AnimationPresets.Zoom(5 / 4f));
            _button.OnEnabled += () => _button.SetAnimation(AnimationPresets.Opacity(1));
            _button.OnDisabled += () => _button.SetAnimation(AnimationPresets.Opacity(0.5f));
            return _button;
        }

        /// <summary>
        /// Adds a glow: hover swaps the background to the outline panel and leave swaps it back.
        /// Press and release change only the icon zoom, so the outline stays on while the mouse is
        /// over the button.
        /// </summary>
        public static Button EngravingIconGlow(ContentRectangle rectangle, ISpriteUI sprite)
        {
            Button _button = new Button(rectangle, GraphicsCollection.Panel_engraving)
            {
                button_press_on_release = false,
                snaps_to_pixel = true
            };

            Image _icon = new Image(sprite)
            {
                horizontal_alignment = HorizontalAlignment.Middle,
                vertical_alignment = VerticalAlignment.Middle
            };

            _button.TransferContent(_icon);
            _button.OnMouseEnter += () =>
            {
                Defaults.sound_button_enter.PlayUI();
                _icon.SetAnimation(AnimationPresets.Zoom(5 / 4f));
                _button.Graphics = GraphicsCollection.Panel_outline;
            };
            _button.OnMouseLeave += () =>
            {
                _icon.SetAnimation(AnimationPresets.Zoom(4 / 4f));
                _button.Graphics = GraphicsCollection.Panel_engraving;
            };

            _button.OnMousePress += () =>
            {
                Defaults.sound_button_press.PlayUI();
                _icon.SetAnimation(AnimationPresets.Zoom(3 / 4f));
            };
            _button.OnMouseRelease += () => _icon.SetAnimation(AnimationPresets.Zoom(5 / 4f));
            _button.OnEnabled += () => _button.SetAnimation(AnimationPresets.Opacity(1));
            _button.OnDisabled += () => _button.SetAnimation(AnimationPresets.Opacity(0.5f));
            return _button;
        }
        #endregion

        #region Dropdown

        /// <param name="options"> Option controls. </param>
        /// <param name="above"> Place above button. </param>
        public static IControl PopulateEngravingDropdown(IControl[] options, IControl parent, Action<int> on_select, Action on_close = null, int max_items = 10, float height = 0, bool above = false)
        {
            // The parent's global rectangle supplies each row's width and, unless overridden, its
            // height. Its zoom is set to 1 before those sizes are read.
            ContentRectangle rect_parent = parent.GetRectangleGlobal();
            rect_parent.local.zoom = 1;

            // A positive height replaces the parent's height as the row height; zero or less keeps
            // the parent's height.
            if (height > 0)
                rect_parent.local.height = height;

            //Main collection
            float maxHeight = rect_parent.local.height * (max_items < options.Length ? max_items : options.Length);
            // The visible height is the row height times the smaller of max_items and the option
            // count. For example, 30-pixel rows with 25 options and max_items 10 give 300.
            ControlCollection _controls = new ControlCollection(new ContentRectangle(0, 0, rect_parent.local.width, maxHeight));
            _controls.Absolute_position = true;

            // Rebuilt at the origin with the same width and height; it serves as the template for
            // the highlight and for every option row.
            rect_parent = new ContentRectangle(0, 0, rect_parent.local.width, rect_parent.local.height);
            rect_parent.horizontal_alignment = HorizontalAlignment.Stretched;

            //Panel under
            Panel _panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey)
            {
                use_multi_texture = true,
                Mouse_visible = false
            };
            // Background panel with Mouse_visible off, so it stays out of mouse handling.
            _controls.Transfer(_panel);

            //Selection highlight
            Image _selection = new Image(rect_parent, GraphicsCollection.Panel_outline)
            { Opacity = 0 };

            //Items
            Stack _items = new Stack(ContentRectangle.Zero)
            {
                horizontal_alignment = HorizontalAlignment.Stretched
            };

            for (int i = 0; i < options.Length; i++)
            {
                // Copies the loop index, because a C# for-loop variable is shared across
                // iterations. Without the copy, every handler would see the final value of i.
                int _i = i;
                Button _option = new Button(rect_parent, GraphicsCollection.Panel_dropdown)
                {
                    require_collision_for_mouse_release = false,
                    button_press_on_release = false,
                    use_multi_texture = true
                };
                _option.TransferContent(options[i]);
                _option.OnButtonPress += () =>
                {
                    // Only a left-button press selects an option. The callback gets the option's
                    // index, and then the whole dropdown is removed from Main.ui.
                    if (_option.Ui == null || _option.Ui.Mouse.Button != MouseButton.Left)
                        return;
                    Defaults.sound_button_press.PlayUI();
                    on_select(_i);
                    Main.ui.RemoveNestedControls(_controls);
                };
                _option.OnMouseEnter += () =>
                {
                    Defaults.sound_button_enter.PlayUI();
                    _selection.Opacity = 1;
                    // Moves the highlight onto the hovered row, using the stack's offset to follow
                    // scrolling. For example, with 30-pixel rows, index 3 and the stack moved to
                    // -60, the highlight sits at y 30.
                    _selection.Location_local = new Vector2(0, _selection.Size_local.Y * _i + _items.Location_local.Y);
                };
                _option.OnMouseRelease += () =>
                {
                    // Repositions the highlight, then keeps it visible only if the mouse is still
                    // over it on release.
                    _selection.Location_local = new Vector2(0, _selection.Size_local.Y * _i + _items.Location_local.Y);

                    if (_selection.Ui == null)
                        return;

                    var rect = _selection.GetRectangleGlobal();
                    if (!rect.CollisionRectangle.Intersects(_selection.Ui.Mouse.Position.X, _selection.Ui.Mouse.Position.Y))
                        _selection.Opacity = 0;
                    else
                        _selection.Opacity = 1;
                };
                // Each option is added to the stack in order, so its stack position matches its
                // index _i.
                _option.OnMouseLeave += () => _selection.Opacity = 0;
                _items.Transfer(_option);
            }

            //Border around dropdown
            Image shadow = new Image(GraphicsCollection.Panel_shadow)
            {
                horizontal_alignment = HorizontalAlignment.Stretched,
                vertical_alignment = VerticalAlignment.Stretched,
                Margin_local = new FloatSpace(1, 0, 1, 1),
            };

            // The dropdown sits on the tooltip layer and is registered as a nested control of the
            // parent in Main.ui.
            Main.ui_tooltip.Transfer(_controls);
            Main.ui.AddNestedControl(_controls, parent, false, true);

            //Position
            _controls.OnSizeChange += () =>
            {
                // Runs on every size change: it places the list above or below the middle of the
                // parent, then clamps it within the back buffer size.
                if (above)
                    ControlPlacement.MoveAboveMiddleControl(parent, _controls);
                else
                    ControlPlacement.MoveBellowMiddleControl(parent, _controls);

                ControlPlacement.ClampToScreen(_controls,
                    Main.graphics.PreferredBackBufferWidth,
                    Main.graphics.PreferredBackBufferHeight);
            };

            // on_close is optional; a null value is not subscribed.
            if (on_close != null)
                _controls.OnClose += on_close;

            //Set items directly
            if (options.Length <= max_items)
            {
                // No scrolling is needed here. Items, shadow and highlight go straight into the
                // collection, and the highlight stays in the same collection as the rows.
                _controls.Transfer(_items);
                _controls.Transfer(shadow);
                _controls.Transfer(_selection);
                return _controls;
            }

            //Items on scroll
            _items.Optimized = true;
            // From here on there are more options than max_items, so the stack is placed inside a
            // vertical scroll.
            _items.draw_only_on_parent = true;

            ScrollPresets scroll = ScrollPresets.GetBasicVertical();
            // One wheel step scrolls exactly one row height.
            scroll.wheel_scroll_sensitivity = rect_parent.local.height;
            // The maximum scroll covers the rows beyond max_items. For 25 options, max 10 and
            // 30-pixel rows, that is 450. The bar size is the visible fraction of the list times
            // the visible height, but never less than 50. For example, 300 / (30 × 25) × 300 =
            // 120.
            scroll.SetVerticalMaxScroll((int)(rect_parent.local.height * (options.Length - max_items)));

            //On scroll set scroll bar size relative to the amount of items
            scroll.SetVerticalScrollSize((int)Math.Max(50,
                _controls.Size_local.Y / (rect_parent.local.height * options.Length) * _controls.Size_local.Y));

            scroll.SetContent(_items);

            // Each row also responds to the middle button. Holding it drags the scroll, pressing
            // it hides the highlight, and wheel events on any row scroll the list.
            for (int i = 0; i < _items.Count; i++)
            {
                _items[i].button |= MouseButton.Middle;
                _items[i].OnMouseHold += () =>
                {
                    if (Main.ui.Mouse.Button == MouseButton.Middle)
                        scroll.ScrollVerticalWithMouseObject();
                };

                _items[i].OnMousePress += () =>
                {
                    if (_controls.Ui != null && _controls.Ui.Mouse.Button == MouseButton.Middle)
                        _selection.Opacity = 0;
                };
                _items[i].OnMouseWheel += scroll.ScrollVerticalWithWheel;
            }

            // Scissors clip the scrolled stack to the dropdown's area, so rows outside the visible
            // window are cut off.
            ControlContainer item_cont = new ControlContainer(ContentRectangle.Stretched);
            item_cont.Use_scissors = true;
            item_cont.TransferContent(scroll.Main_control);
            _controls.Transfer(item_cont);
            _controls.Transfer(shadow);

            //Selection needs its own depth in a different collection (because of depth issues)
            ControlContainer _selection_container = new ControlContainer(_controls.GetRectangleGlobal());
            // Sized from the dropdown's global rectangle at this moment, with scissors to clip the
            // highlight and with the mouse ignored so it does not block the rows.
            _selection_container.Use_scissors = true;
            _selection_container.Mouse_visible = false;
            _selection_container.TransferContent(_selection);
            // Narrows the clipping area by 28 pixels, so the highlight is cut off before the right
            // edge of the list.
            _selection_container.Size_local = new Vector2(_selection_container.Size_local.X - 28, _selection_container.Size_local.Y);

            Main.ui_tooltip.Transfer(_selection_container);
            // Registered as a nested control of the dropdown itself, on the same tooltip layer.
            Main.ui.AddNestedControl(_selection_container, _controls, false, true);
            // Keeps the highlight container at the dropdown's global location every time the
            // dropdown moves or resizes, since it lives in a separate collection.
            _controls.OnSizeChange += () =>
            {
                var gr = _controls.GetRectangleGlobal();
                _selection_container.Location_local = gr.global.Location;
            };
            // Callers receive the dropdown collection. Its OnClose handler runs on_close, and a
            // left-click selection removes it from Main.ui.
            return _controls;
        }
        #endregion
    }
}
