/*
 * Builds slider controls that tie a numeric range to a getter and a setter. A track panel holds a
 * zero-size container, and that container's Location_local is the knob position; the button inside
 * it is the visible knob. On every update, OnUpdate reads get, clamps it to [min, max] and places
 * the knob. While the mouse is held, OnMouseHold on the track turns the pointer position into a
 * value, calls set and moves the knob. The private track builders handle layout and hover/press
 * zoom feedback, the value methods add the mapping, and the text and panel variants place a
 * NumberBlock beside the horizontal slider.
 */
using System;
using Microsoft.Xna.Framework;
using STMG.UI.Control;
using STMG.UI;
using STVisual.Utility;
using Steamworks;

namespace Sweet_Transit.UIPresets
{
    public static class SliderPresets
    {
        public static IControl GetVertical(float min, float max, Func<float> get, Action<float> set)
        {
            Panel _track = GetVertical(out Button _button, out ControlContainer _button_container);
            _track.OnMouseHold += () =>
            {
                // With no Ui there is no mouse position to read, so the hold is ignored.
                if (_track.Ui == null)
                {
                    return;
                }

                ContentRectangle r = _track.GetRectangleGlobal();

                // Screen offset of the pointer from the track's top edge.
                float mouse_y = _track.Ui.Mouse.Position.Y - r.@global.y;

                // Dividing by Zoom turns screen pixels into the track's local units, so the offset
                // can be compared with Size_local. The clamp pins drags above or below the track
                // to its ends.
                mouse_y = Math.Clamp(mouse_y / _track.Zoom, 0, _track.Size_local.Y);

                // The container is bottom-aligned, so an offset of minus the track height puts the
                // knob at the top (max) and zero puts it at the bottom (min).
                _button_container.Location_local = new Vector2(0, mouse_y - _track.Size_local.Y);

                // Maps the knob back to a value: a location of 0 gives min, a location of minus
                // the track height gives max. With min 0, max 10 and a track of 100, a mouse at 25
                // gives location -75 and value 7.5.
                set.Invoke(-_button_container.Location_local.Y / _track.Size_local.Y * (max - min) + min);
            };
            _track.OnUpdate += () =>
            {
                // Clamping keeps an out-of-range getter value from pushing the knob off the track.
                // The getter's own value is not changed.
                float value = Math.Clamp(get.Invoke(), min, max);

                // Inverse of the hold mapping: with min 0, max 10 and a track of 100, the value
                // 2.5 gives location -25, a quarter of the way up from the bottom.
                _button_container.Location_local = new Vector2(0, -(value - min) / (max - min) * _track.Size_local.Y);
            };
            return _track;
        }

        /// <summary>
        /// Makes a slim track 9 wide, centred horizontally, with the knob container aligned to the
        /// bottom so negative y offsets move it up. The knob zooms to 1.1 on hover and 0.9 on
        /// press, back to 1.1 on release while the pointer is still over it, and to 1 on leave;
        /// unlike the horizontal track, it plays no sounds.
        /// </summary>
        private static Panel GetVertical(out Button button, out ControlContainer button_container)
        {
            Panel track = new Panel(new ContentRectangle(0, 0, 9, 0, 1), GraphicsCollection.Panel_slider_track_slim)
            {
                horizontal_alignment = HorizontalAlignment.CENTER,
                // Stretched, the track keeps its laid-out height in Size_local, which places the knob.
                vertical_alignment = VerticalAlignment.Stretch,
                Margin_local = new FloatSpace(16, 12)
            };

            // The container has zero size and only carries the offset; the mouse handlers sit on
            // the track, so a press anywhere along it moves the knob.
            button_container = new ControlContainer(ContentRectangle.Zero);
            button_container.horizontal_alignment = HorizontalAlignment.CENTER;
            button_container.vertical_alignment = VerticalAlignment.BOTTOM;
            button_container.Mouse_visible = false;
            track.TransferContent(button_container);

            button = new Button(new ContentRectangle(0, 0, 18, 20, 1), GraphicsCollection.Panel_slider);
            button.horizontal_alignment = HorizontalAlignment.CENTER;
            button.vertical_alignment = VerticalAlignment.CENTER;
            button_container.TransferContent(button);

            IControl _zoom = button;
            track.OnMouseEnter += () =>
            {
                _zoom.SetAnimation(AnimationPresets.Zoom(1.1f, 0.1f));
            };
            track.OnMouseLeave += () =>
            {
                _zoom.SetAnimation(AnimationPresets.Zoom(1, 0.1f));
            };
            track.OnMousePress += () =>
            {
                _zoom.SetAnimation(AnimationPresets.Zoom(0.9f, 0.1f));
            };
            track.OnMouseRelease += () =>
            {
                _zoom.SetAnimation(AnimationPresets.Zoom(1.1f, 0.1f));
            };
            return track;
        }

        /// <summary>
        /// Column 1 holds the number box and column 0 the slider, both bound to the same get and
        /// set. A typed value moves the knob on the next update, and a drag changes the text on the
        /// next update unless the box has focus. A text_width of 0 or less leaves both columns
        /// relative.
        /// </summary>
        public static Grid GetHorizontalWithText(float min, float max, Func<float> get, Action<float> set, int text_width = 0)
        {
            Grid grid = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.RELATIVE);
            if (text_width > 0)
            {
                grid.SetColumn(1, SizeType.ABSOLUTE, text_width);
            }
            grid.Transfer(TextBlockPresets.GetNumber(min, max, get, set, 16), 1, 0, 1, 1);
            grid.Transfer(GetHorizontal(min, max, get, set), 0, 0, 1, 1);
            return grid;
        }

        /// <summary>
        /// Integer counterpart of the method above: the box parses whole numbers and the slider
        /// snaps to whole steps.
        /// </summary>
        public static Grid GetHorizontalWithText(int min, int max, Func<int> get, Action<int> set, int text_width = 0)
        {
            Grid grid = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.RELATIVE);
            if (text_width > 0)
            {
                grid.SetColumn(1, SizeType.ABSOLUTE, text_width);
            }
            grid.Transfer(TextBlockPresets.GetNumber(min, max, get, set, 16), 1, 0, 1, 1);
            grid.Transfer(GetHorizontal(min, max, get, set), 0, 0, 1, 1);
            return grid;
        }

        public static IControl GetHorizontal(float min, float max, Func<float> get, Action<float> set)
        {
            Panel _track = GetHorizontal(out Button _button, out ControlContainer _button_container);
            _track.OnMouseHold += () =>
            {
                if (_track.Ui == null)
                {
                    return;
                }

                ContentRectangle r = _track.GetRectangleGlobal();

                // Pointer offset from the track's left edge in screen pixels, made local by the
                // division by Zoom below.
                float mouse_x = _track.Ui.Mouse.Position.X - r.@global.x;

                // With min 0, max 10, a track of 200 and zoom 1, a pointer at 50 gives 50 / 200 *
                // 10 = 2.5.
                float value = Math.Clamp(mouse_x / _track.Zoom, 0, _track.Size_local.X) / _track.Size_local.X * (max - min) + min;

                value = Math.Clamp(value, min, max);

                set.Invoke(value);

                // The knob follows the pointer in the same frame. If set stores a different value,
                // the next OnUpdate moves the knob to whatever get returns.
                _button_container.Location_local = new Vector2((value - min) / (max - min) * _track.Size_local.X, 0);
            };
            _track.OnUpdate += () =>
            {
                float value = Math.Clamp(get.Invoke(), min, max);

                _button_container.Location_local = new Vector2((value - min) / (max - min) * _track.Size_local.X, 0);
            };
            return _track;
        }

        public static IControl GetHorizontal(int min, int max, Func<int> get, Action<int> set)
        {
            Panel _track = GetHorizontal(out Button _button, out ControlContainer _button_container);
            _track.OnMouseHold += () =>
            {
                if (_track.Ui == null)
                {
                    return;
                }

                ContentRectangle r = _track.GetRectangleGlobal();

                float mouse_x = _track.Ui.Mouse.Position.X - r.@global.x;

                // Adding 0.5 before the truncating cast rounds a non-negative result to the
                // nearest step. With min 0, max 4 and a track of 100, a pointer at 30 gives 1.2 +
                // 0.5 = 1.7, so 1, and a pointer at 40 gives 2.1, so 2.
                int value = (int)(Math.Clamp(mouse_x / _track.Zoom, 0, _track.Size_local.X) / _track.Size_local.X * (max - min) + min + 0.5f);

                value = Math.Clamp(value, min, max);

                set.Invoke(value);

                // The knob snaps to the chosen step, so value 1 of 0..4 sits at 25. The float cast
                // avoids integer division, which would put every value below max at 0.
                _button_container.Location_local = new Vector2((value - min) / (float)(max - min) * _track.Size_local.X, 0);
            };
            _track.OnUpdate += () =>
            {
                int value = Math.Clamp(get.Invoke(), min, max);

                _button_container.Location_local = new Vector2((value - min) / (float)(max - min) * _track.Size_local.X, 0);
            };
            return _track;
        }

        /// <summary>
        /// Makes a slim track 9 high that stretches to the available width. The knob container is
        /// left-aligned, so its Location_local.X is the distance from the left end. Beyond the zoom
        /// feedback, it plays the button enter and press sounds. The button and container come back
        /// through out parameters for the value methods to move.
        /// </summary>
        public static Panel GetHorizontal(out Button button, out ControlContainer button_container)
        {
            Panel track = new Panel(new ContentRectangle(0, 0, 0, 9, 1), GraphicsCollection.Panel_slider_track_h_slim)
            {
                horizontal_alignment = HorizontalAlignment.STRETCH,
                vertical_alignment = VerticalAlignment.CENTER,
                Margin_local = new FloatSpace(16, 12)
            };

            button_container = new ControlContainer(ContentRectangle.Zero);
            button_container.horizontal_alignment = HorizontalAlignment.LEFT;
            button_container.vertical_alignment = VerticalAlignment.CENTER;
            button_container.Mouse_visible = false;
            track.TransferContent(button_container);

            button = new Button(new ContentRectangle(0, 0, 18, 20, 1), GraphicsCollection.Panel_slider);
            button.horizontal_alignment = HorizontalAlignment.CENTER;
            button.vertical_alignment = VerticalAlignment.CENTER;
            button_container.TransferContent(button);

            IControl _zoom = button;
            track.OnMouseEnter += () =>
            {
                GameData.Defaults.sound_button_enter.PlayUI();

                _zoom.SetAnimation(AnimationPresets.Zoom(1.1f, 0.1f));
            };
            track.OnMouseLeave += () =>
            {
                _zoom.SetAnimation(AnimationPresets.Zoom(1, 0.1f));
            };
            track.OnMousePress += () =>
            {
                GameData.Defaults.sound_button_press.PlayUI();

                _zoom.SetAnimation(AnimationPresets.Zoom(0.9f, 0.1f));
            };
            track.OnMouseRelease += () =>
            {
                _zoom.SetAnimation(AnimationPresets.Zoom(1.1f, 0.1f));
            };
            return track;
        }

        /// <summary>
        /// Wraps a slider in a dark panel sized from max. The number box accepts
        /// text_min..text_max, which can differ from the slider's min..max. When text_min equals
        /// text_max, no box is made and column 1 stays empty.
        /// </summary>
        public static IControl GetHorizontalPanel(int min, int max, int text_min, int text_max, Func<int> get, Action<int> set)
        {
            // The panel is 300 wide when max is up to 9999 and 400 wide above that.
            Panel panel = new Panel(new ContentRectangle(0, 0, max <= 9999 ? 300 : 400, 50, 1), GraphicsCollection.Panel_dark_grey);
            panel.use_multi_texture = true;
            Grid grid = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.RELATIVE);
            // The text column widens with the digits of max: 500 gives 75, 5000 gives 100, 50000
            // gives 125, and anything larger gives 150.
            if (max <= 999)
            {
                grid.SetColumn(1, SizeType.ABSOLUTE, 75);
            }
            else if (max <= 9999)
            {
                grid.SetColumn(1, SizeType.ABSOLUTE, 100);
            }
            else if (max <= 99999)
            {
                grid.SetColumn(1, SizeType.ABSOLUTE, 125);
            }
            else
            {
                grid.SetColumn(1, SizeType.ABSOLUTE, 150);
            }
            panel.TransferContent(grid);
            // The arrow sprite spans both columns and sits 20 above the panel's content.
            Panel shadow = new Panel(GraphicsCollection.Metal_arrow_up);
            shadow.Location_local = new Vector2(0, -20);
            shadow.use_multi_texture = true;
            shadow.horizontal_alignment = HorizontalAlignment.CENTER;
            grid.Transfer(shadow, 0, 0, 2, 1);

            NumberBlock? _number_block = null;
            if (text_min != text_max)
            {
                _number_block = new NumberBlock(GraphicsCollection.Font_default);
                _number_block.horizontal_alignment = HorizontalAlignment.CENTER;
                _number_block.vertical_alignment = VerticalAlignment.CENTER;
                _number_block.Margin_local = new FloatSpace(20, 0);
                _number_block.Location_local = new Vector2(0, -3);
                _number_block.Color = LabelPresets.Color_gold;
                // The text is read from get only once here. This box has no OnUpdate refresh; the
                // slider's setter wrapper below keeps it current.
                _number_block.Text = get.Invoke().ToString();
                _number_block.character_limit = 4;
                _number_block.Selection_color = Color.White;
                grid.Transfer(_number_block, 1, 0, 1, 1);
                _number_block.min = text_min;
                _number_block.max = text_max;
                _number_block.use_int = true;
                _number_block.OnTypedTextChange += () =>
                {
                    // Typed text goes straight to set as an int.
                    set.Invoke(_number_block.GetInt());
                };

                ControlGraphics selection = new ControlGraphics()
                {
                    sprite = GraphicsCollection.Panel_empty,
                    color = Color.DeepSkyBlue * 0.5f
                };
                ControlGraphics blinker = new ControlGraphics()
                {
                    sprite = GraphicsCollection.Panel_empty,
                    color = Color.DeepSkyBlue * 0.5f,
                };

                _number_block.selection = selection;
                _number_block.blinker = blinker;

                _number_block.OnMouseEnter += () =>
                {
                    Main.pointer.Set(Helper.PointerControl.PointerType.Text);
                };
                _number_block.OnMouseLeave += () =>
                {
                    Main.pointer.Set(Helper.PointerControl.PointerType.Default);
                };

                _number_block.OnGetFocus += () =>
                {
                    // Only when the last input came from a gamepad does Steam's floating numeric
                    // keyboard open, at the block's location and size truncated to ints.
                    if (!Main.keys.Last_game_pad)
                    {
                        return;
                    }
                    SteamUtils.ShowFloatingGamepadTextInput(EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeNumeric, (int)_number_block.Location.X, (int)_number_block.Location.Y, (int)_number_block.Size.X, (int)_number_block.Size.Y);
                };
                _number_block.OnLoseFocus += () =>
                {
                    SteamUtils.DismissFloatingGamepadTextInput();
                };
            }
            IControl bar;
            if (_number_block != null)
            {
                // After each drag the wrapper calls set and then rewrites the text from get, so
                // the box shows the value the setter actually stored.
                bar = GetHorizontal(min, max, get, (int value) =>
                {
                    set.Invoke(value);
                    _number_block.Text = get.Invoke().ToString();
                });
            }
            else
            {
                bar = GetHorizontal(min, max, get, (int value) =>
                {
                    set.Invoke(value);
                });
            }
            bar.Margin_local = new FloatSpace(20, 12, 4, 12);
            grid.Transfer(bar, 0, 0, 1, 1);
            return panel;
        }
    }
}
