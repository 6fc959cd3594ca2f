using System;
using STMG.UI.Control;
using STVisual.Utility;
using static Sweet_Transit.UIPresets.LabelPresets;
using static Sweet_Transit.UIPresets.ButtonPresets;
using Microsoft.Xna.Framework.Input;
using STMG.UI.Utility;
using Microsoft.Xna.Framework;
using STMG.Utility;
using Steamworks;
using static Sweet_Transit.UIPresets.GraphicsCollection;
using Sweet_Transit.Input;
using Sweet_Transit.GameData;
using Sweet_Transit.Helper;
using InputKey = Sweet_Transit.Input.InputKey;

namespace Sweet_Transit.UIPresets.MainMenu
{
    /// <summary>
    /// Base for one settings row: a two-column grid with the name panel in column 0, the control
    /// body in column 1 and a revert icon over the name cell. Subclasses supply the value logic via
    /// Revert, CanRevert and GetControlBody.
    /// </summary>
    public abstract class SettingsControlItem
    {
        private Grid main_grid;

        protected abstract void Revert();
        protected abstract bool CanRevert();
        protected abstract IControl GetControlBody(ScrollPresets scroll);

        public IControl Main_control => main_grid;

        /// <summary>
        /// Polled every frame, so the row greys out or comes back as soon as the condition changes;
        /// the opacity checks keep Enable and Disable from running again while the state is
        /// unchanged.
        /// </summary>
        public void SetEnableCondition(Func<bool> condition)
        {
            Main_control.OnUpdate += () =>
            {
                if(condition.Invoke() && Main_control.Opacity < 1)
                {
                    Enable();
                    return;
                }
                if(!condition.Invoke() && Main_control.Opacity == 1)
                {
                    Disable();
                }
            };
        }

        /// <summary>
        /// Order matters: GetMainControl creates main_grid, which every later step transfers into,
        /// and the revert button is added last so it sits over the name panel in cell 0,0.
        /// </summary>
        protected void Generate(string name, int id, ScrollPresets scroll, string tooltip)
        {
            GetMainControl(id, scroll, tooltip);
            GetControl(scroll);
            GetName(name);
            AddRevertButton(scroll);
        }

        protected void Enable()
        {
            main_grid.Opacity = 1;
            main_grid.Mouse_visible = true;
        }

        protected void Disable()
        {
            main_grid.Opacity = 0.5f;
            main_grid.Mouse_visible = false;
        }

        /// <summary>
        /// Rows are laid out two per line of height Height_item: id 0 and 1 get offset 0, id 2
        /// and 3 get one Height_item, and so on. A negative id places the row at offset 0 with no
        /// margin.
        /// </summary>
        private void GetMainControl(int id, ScrollPresets scroll, string tooltip)
        {
            int offset;
            if(id >= 0)
            {
                offset = (id / 2) * SettingsUI.Height_item;
            }
            else
            {
                offset = 0;
            }

            main_grid = new Grid(new ContentRectangle(0, offset, 0, SettingsUI.Height_item-20, 1), 2, 1, SizeType.Relative);
            main_grid.mouse_pass = false;
            if (id >= 0)
            {
                main_grid.Margin_local = new FloatSpace(10);
            }
            main_grid.horizontal_alignment = HorizontalAlignment.Center;

            main_grid.button = STMG.UI.MouseButton.LEFT;

            // Column 1 takes 0.9 of the relative width for the control body.
            main_grid.SetColumn(1, SizeType.Relative, 0.9f);

            // With no scroll the row gets no scroll forwarding and no tooltip.
            if (scroll == null)
            {
                return;
            }

            main_grid.OnMouseHold += scroll.ScrollVerticalWithMouseObject;
            main_grid.OnMouseWheel += scroll.ScrollVerticalWithWheel;

            main_grid.OnMouseStillTime += () => GetTooltip(tooltip);
        }

        /// <summary>
        /// Strings ending in the localization's invalid ending get no tooltip.
        /// </summary>
        private void GetTooltip(string name)
        {
            if (name.EndsWith(Main.data.Localization.Invalid_ending))
            {
                return;
            }
            Tooltips.TooltipPreset.AttachSimpleBellow(Main_control, name);
        }

        private void GetName(string name)
        {
            Panel name_panel = new Panel(ContentRectangle.Stretched, Panel_dark_grey);
            name_panel.use_multi_texture = true;
            name_panel.Mouse_visible = false;
            main_grid.Transfer(name_panel, 0, 0);

            Label label = GetDefault(name, SettingsUI.TextHeight);
            label.vertical_alignment = VerticalAlignment.Middle;
            label.Margin_local = new FloatSpace(SettingsUI.Margin_item);
            label.Color = Color_silver;
            // Shrinks long names to fit a quarter of the settings width minus both margins.
            label.ZoomFitMaxWidth(SettingsUI.Width/4-2*SettingsUI.Margin_item);
            name_panel.TransferContent(label);
        }

        private void GetControl(ScrollPresets scroll)
        {
            Panel control_panel = new Panel(ContentRectangle.Stretched, Panel_paper);
            control_panel.use_multi_texture = true;
            main_grid.Transfer(control_panel, 1, 0);
            control_panel.TransferContent(GetControlBody(scroll));
        }

        /// <summary>
        /// The revert icon starts hidden and unclickable, and each frame CanRevert decides whether
        /// it shows, so it only appears while the value differs from its original.
        /// </summary>
        private void AddRevertButton(ScrollPresets scroll)
        {
            Button _revert = Icon(new ContentRectangle(0, 0, SettingsUI.Height_buttons, SettingsUI.Height_buttons, 1), Icon_revert);
            _revert.horizontal_alignment = HorizontalAlignment.Right;
            _revert.button = STMG.UI.MouseButton.RIGHT | STMG.UI.MouseButton.LEFT;
            _revert.Mouse_visible = false;
            _revert.Opacity = 0;
            _revert.OnButtonPress += Revert;

            main_grid.Transfer(_revert, 0, 0);

            _revert.OnUpdate += () =>
            {
                if (CanRevert())
                {
                    _revert.Mouse_visible = true;
                    _revert.Opacity = 1;
                }
                else
                {
                    _revert.Mouse_visible = false;
                    _revert.Opacity = 0;
                }
            };

            if (scroll == null)
            {
                return;
            }

            _revert.OnMouseHold += scroll.ScrollVerticalWithMouseObject;
            _revert.OnMouseWheel += scroll.ScrollVerticalWithWheel;
        }

        /// <summary>
        /// Shared hover, press and release feedback plus scroll forwarding for a control body.
        /// scroll must not be null here.
        /// </summary>
        protected void SetUpGridAnimations(IControl grid, ScrollPresets scroll)
        {
            grid.button = STMG.UI.MouseButton.RIGHT | STMG.UI.MouseButton.LEFT;
            grid.OnMouseHold += scroll.ScrollVerticalWithMouseObject;
            grid.OnMouseWheel += scroll.ScrollVerticalWithWheel;

            grid.OnMousePress += () =>
            {
                // LEFT (the right button) only drag-scrolls the list; the same check guards every
                // press and hold handler in these rows.
                if (Main.ui.Mouse.Button == STMG.UI.MouseButton.LEFT)
                {
                    return;
                }

                Defaults.sound_menu_press.PlayUI();
                grid.SetAnimation(AnimationPresets.Zoom(0.9f, 0.1f));
            };
            grid.OnMouseEnter += () =>
            {
                Defaults.sound_menu_enter.PlayUI();
                grid.SetAnimation(AnimationPresets.Zoom(1.1f, 0.2f));
            };
            grid.OnMouseRelease += () =>
            {
                grid.SetAnimation(AnimationPresets.Zoom(1.1f, 0.2f));
            };
            grid.OnMouseLeave += () =>
            {
                grid.SetAnimation(AnimationPresets.Zoom(1, 0.2f));
            };
        }
    }

    /// <summary>
    /// Dropdown row. original and the value returned by get are used as indexes into options, so
    /// both must lie within 0 to options.Length - 1.
    /// </summary>
    class SettingsDropdownItem : SettingsControlItem
    {
        private int original;
        private Func<int> get;
        private Action<IdItem> set;
        private IdItem[] options;

        public SettingsDropdownItem(string name, int id, int original, Func<int> get, Action<IdItem> set, ScrollPresets scroll, params IdItem[] options)
        {
            this.original = original;
            this.get = get;
            this.set = set;
            this.options = options;

            Generate(Main.data.Localization.GetSettings(name), id, scroll, Main.data.Localization.GetSettings(name + "_info"));
        }

        /// <summary>
        /// Reverts by passing the whole option at index original to set.
        /// </summary>
        protected override void Revert()
        {
            set.Invoke(options[original]);
        }

        protected override bool CanRevert()
        {
            return original != get.Invoke();
        }

        protected override IControl GetControlBody(ScrollPresets scroll)
        {
            Grid grid = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.Relative);
            grid.mouse_pass = false;
            grid.SetColumn(1, SizeType.Absolut, SettingsUI.Height_buttons);

            // id is captured by the handlers below and is kept in sync with get by the update
            // handler.
            int id = get.Invoke();
            Label label = GetDefaultCenter(options[id].name, SettingsUI.TextHeight);
            label.Color = Color_gold;
            grid.Transfer(label, 0, 0, 2, 1);

            Image arrow = new Image(Icon_down);
            arrow.horizontal_alignment = HorizontalAlignment.Left;
            arrow.vertical_alignment = VerticalAlignment.Middle;
            grid.Transfer(arrow, 1, 0);

            grid.OnMousePress += () =>
            {
                // A single option gives nothing to choose, so no list opens.
                if(options.Length == 1 || Main.ui.Mouse.Button == STMG.UI.MouseButton.LEFT)
                {
                    return;
                }

                // Copies of the options are handed to the dropdown so the shown list does not
                // share IdItem instances with options.
                IdItem[] dropdown_items = new IdItem[options.Length];
                int i = 0;
                for (int j = 0; j < options.Length; j++)
                {
                    dropdown_items[i++] = new IdItem(options[j].id, options[j].name);
                }

                SmartTools.Dropdown dropdown = new SmartTools.Dropdown(new Vector2(grid.Size_local.X, 40), 10);
                dropdown.SetItems(id, dropdown_items);
                dropdown.PlaceBellow(grid);
                // The chosen item goes straight to set; the label catches up on the next update.
                dropdown.On_select += set;
            };

            grid.OnUpdate += () =>
            {
                var new_id = get.Invoke();

                if (id == new_id)
                {
                    return;
                }

                id = new_id;

                label.Text = options[id].name;
            };

            if(scroll != null)
            {
                SetUpGridAnimations(grid, scroll);
            }

            return grid;
        }
    }

    /// <summary>
    /// Key binding row for one SpecificKeys entry, with up to two bindings (slots 0 and 1).
    /// key_changes is a counter shared across rows, counting bindings that differ from their
    /// originals.
    /// </summary>
    class SettingsHotkeyItem : SettingsControlItem
    {
        private KeyData original_a;
        private KeyData original_b;
        private SpecificKeys key;
        private RefInt key_changes;

        private event Action OnRevert;

        public SettingsHotkeyItem(int id, SpecificKeys key, ScrollPresets scroll, KeyData[] original_keys, RefInt key_changes)
        {
            this.key_changes = key_changes;
            // Snapshots of the first and second bindings at build time; a missing binding is a
            // default KeyData whose key is 0.
            original_a = Get(original_keys, key, 0);
            original_b = Get(original_keys, key, 1);
            this.key = key;

            Generate(GetKeyName(key), id, scroll, Main.data.Localization.GetSettings(key.ToString() + "_info"));

            OnRevert += () =>
            {
                key_changes.value--;
            };
        }

        /// <summary>
        /// Returns the entry at position repeat among those whose id matches key, e.g. repeat 1
        /// gives the second match, or a default KeyData if there are not that many.
        /// </summary>
        private static KeyData Get(KeyData[] keys, SpecificKeys key, int repeat)
        {
            for (int i = 0; i < keys.Length; i++)
            {
                if (keys[i].id == (int)key)
                {
                    if (repeat == 0)
                    {
                        return keys[i];
                    }
                    repeat--;
                }
            }

            return new KeyData();
        }

        /// <summary>
        /// Slots with no original binding (key 0) are left as they are.
        /// </summary>
        protected override void Revert()
        {
            if (original_a.key != 0)
            {
                Main.keys.SetKeyData(original_a, 0);
            }
            if (original_b.key != 0)
            {
                Main.keys.SetKeyData(original_b, 1);
            }
            OnRevert?.Invoke();
        }

        protected override bool CanRevert()
        {
            if(original_a.key != 0)
            {
                // Looks up the live binding by array_id and compares key and modifiers only.
                if(!Compare(Main.keys.GetKeyDataByArrayid(original_a.array_id), original_a))
                {
                    return true;
                }
            }
            if(original_b.key != 0)
            {
                if (!Compare(Main.keys.GetKeyDataByArrayid(original_b.array_id), original_b))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Equality by key and the ctrl, alt and shift modifiers; id and array_id are ignored.
        /// </summary>
        private static bool Compare(KeyData a, KeyData b)
        {
            return 
                    a.key == b.key &&
                    a.ctrl == b.ctrl &&
                    a.alt == b.alt &&
                    a.shift == b.shift;
        }

        protected override IControl GetControlBody(ScrollPresets scroll)
        {
            Grid grid = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.Relative);
            grid.mouse_pass = false;

            KeyData a = Main.keys.GetKeyData((int)key, 0);
            KeyData b = Main.keys.GetKeyData((int)key, 1);

            // Without a second binding the first one spans both columns.
            if (b.key == 0)
            {
                grid.Transfer(GetHotkeyChange(a, false, scroll), 0, 0, 2);
            }
            else
            {
                grid.Transfer(GetHotkeyChange(a, false, scroll), 0, 0);
                grid.Transfer(GetHotkeyChange(b, true, scroll), 1, 0);
            }

            return grid;
        }

        private static string GetKeyName(SpecificKeys key)
        {
            return Main.data.Localization.GetSettings(key.ToString());
        }

        private IControl GetHotkeyChange(KeyData key, bool alt, ScrollPresets scroll)
        {
            ControlCollection collection = new ControlCollection(ContentRectangle.Stretched);
            collection.mouse_pass = false;

            collection.button = STMG.UI.MouseButton.RIGHT | STMG.UI.MouseButton.LEFT;
            collection.OnMouseHold += scroll.ScrollVerticalWithMouseObject;
            collection.OnMouseWheel += scroll.ScrollVerticalWithWheel;

            Label label = GetDefaultCenter(InputKey.GetKeyString(key, true), SettingsUI.TextHeight);
            label.Color = Color_gold;
            label.can_focus = true;
            collection.Transfer(label);

            // Keeps the label in step with the live binding each frame, including changes made
            // from other rows.
            label.OnUpdate += () =>
            {
                AutoLabelText(label, key, alt);
            };

            // Leaving capture mode drops the capture handler added in PrepareHotkeyChange and
            // restores plain refreshing.
            label.OnLoseFocus += () =>
            {
                AutoLabelText(label, key, alt);
                label.SetAnimation(AnimationPresets.Opacity(1, 0.1f));

                label.OnUpdate.Clear();
                label.OnUpdate += () =>
                {
                    AutoLabelText(label, key, alt);
                };
            };

            OnRevert += () =>
            {
                label.Text = InputKey.GetKeyString(Main.keys.GetKeyData(key.id, alt ? 1 : 0), true);
            };

            collection.OnMousePress += () =>
            {
                if (Main.ui.Mouse.Button == STMG.UI.MouseButton.LEFT)
                {
                    return;
                }

                collection.SetAnimation(AnimationPresets.Zoom(0.9f, 0.1f));
                Defaults.sound_menu_press.PlayUI();
                PrepareHotkeyChange(label, key, alt);
            };

            collection.OnMouseEnter += () =>
            {
                Defaults.sound_menu_enter.PlayUI();
                collection.SetAnimation(AnimationPresets.Zoom(1.1f, 0.2f));
            };

            collection.OnMouseRelease += () =>
            {
                collection.SetAnimation(AnimationPresets.Zoom(1.1f, 0.2f));
            };

            collection.OnMouseLeave += () =>
            {
                collection.SetAnimation(AnimationPresets.Zoom(1, 0.2f));
            };

            return collection;
        }

        /// <summary>
        /// Reads the live binding for this slot; an empty binding (key 0) is shown in red.
        /// </summary>
        private void AutoLabelText(Label label, KeyData key, bool alt)
        {
            key = Main.keys.GetKeyData(key.id, alt ? 1 : 0);
            label.Text = InputKey.GetKeyString(key, true);
            label.Color = key.key == 0 ? Color_red : Color_gold;
        }

        /// <summary>
        /// Puts the label in capture mode: it takes focus and its update handler starts polling for
        /// a key.
        /// </summary>
        private void PrepareHotkeyChange(Label label, KeyData key, bool alt)
        {
            Main.ui.Focus(label);
            label.Text = Main.data.Localization.GetSettings("press_any_key");
            label.Color = Color_silver;

            label.OnUpdate += () =>
            {
                UpdateHotkeyChange(label, key, alt);
            };
        }

        /// <summary>
        /// Finds any other binding with the same key and modifiers, or a default KeyData (key 0) if none.
        /// </summary>
        private KeyData KeyExists(KeyData key)
        {
            for (int i = 0; i < Main.keys.Key_data.Length; i++)
            {
                if (Main.keys.Key_data[i].array_id != key.array_id && Compare(key, Main.keys.Key_data[i]))
                {
                    return Main.keys.Key_data[i];
                }
            }
            return new KeyData();
        }

        /// <summary>
        /// Runs every frame while capturing. A valid key release commits; until then the label
        /// previews the held key and modifiers.
        /// </summary>
        private void UpdateHotkeyChange(Label label, KeyData key, bool alt)
        {
            PressedKeyData new_key = Main.keys.GetKey(STMG.Utility.KeyState.Released, int.MaxValue);
            if (Valid(new_key))
            {
                KeyData original = alt ? this.original_b : this.original_a;

                // Re-reads the live binding, since the captured KeyData may be out of date.
                key = Main.keys.GetKeyDataByArrayid(key.array_id);

                KeyData _new = key;
                _new.key = new_key.Key;
                _new.shift = Main.keys.Shift;
                _new.alt = Main.keys.Alt;
                _new.ctrl = Main.keys.Ctrl;
                _new.array_id = key.array_id;

                KeyData _override = KeyExists(_new);

                if (_override.key != 0)
                {
                    string warning;
                    // Ids from Escape upward are handled as reserved: only a warning tooltip
                    // appears and the binding stays unchanged. Lower ids get a dialog offering to
                    // override.
                    if (_override.id >= (int)SpecificKeys.Escape)
                    {
                        warning = Main.data.Localization.GetSettings("reserved_key");
                    }
                    else
                    {
                        warning = Main.data.Localization.GetSettings("assigned_key");
                    }
                    warning = warning.Replace("{name}", GetKeyName((SpecificKeys)_override.id));
                    warning = warning.Replace("{key}", InputKey.GetKeyString(_override, true));

                    if (_override.id >= (int)SpecificKeys.Escape)
                    {
                        Tooltips.TooltipPreset tooltip = Tooltips.TooltipPreset.GetSimple(warning);
                        tooltip.as_menu = true;
                        tooltip.AddToControlRight(Main_control);
                    }
                    else
                    {
                        IControl window = AknowledgeUI.Get(Main.data.Localization.GetGeneral("override"), 
                            warning, 
                            () => { }, 
                            () =>
                            {
                                Override(label, key, _new, _override, alt);
                            });
                        Main.ui_tooltip.Transfer(window);
                    }
                }
                else if(!Compare(key, _new))
                {
                    // Counter rule: moving away from the original adds one and moving back to it
                    // removes one, so key_changes counts changed bindings. Changes between two
                    // non-original values leave it as is.
                    Main.keys.SetKeyData(_new, alt ? 1 : 0);

                    if (Compare(key, original))
                    {
                        key_changes.value++;
                    }
                    else if (Compare(_new, original))
                    {
                        key_changes.value--;
                    }
                }

                // Dropping focus ends capture through the lose-focus handler, even when nothing
                // was stored.
                Main.ui.Focus(null);
                return;
            }
            PressedKeyData held_key = Main.keys.GetKey(STMG.Utility.KeyState.Pressed, 1);

            string s;

            if (Valid(held_key))
            {
                s = held_key.Key.ToString();
            }
            else
            {
                // With no key and no modifiers held, s stays empty and the prompt is shown again.
                s = "";
            }

            if (Main.keys.Shift)
            {
                s = "Shift + " + s;
            }
            if (Main.keys.Alt)
            {
                s = "Alt + " + s;
            }
            if (Main.keys.Ctrl)
            {
                s = "Ctrl + " + s;
            }

            if(s == "")
            {
                label.Text = Main.data.Localization.GetSettings("press_any_key");
            }
            else
            {
                label.Text = s;
            }
        }

        /// <summary>
        /// Applies a confirmed override. The counter follows the same rule as in
        /// UpdateHotkeyChange, and the clashing binding is removed afterwards.
        /// </summary>
        private void Override(Label label, KeyData key, KeyData new_key, KeyData existing, bool alt)
        {
            KeyData original = alt ? this.original_b : this.original_a;
            key = Main.keys.GetKeyDataByArrayid(key.array_id);
            Main.keys.SetKeyData(new_key, alt ? 1 : 0);
            label.Text = InputKey.GetKeyString(key, true);

            if (Compare(key, original))
            {
                key_changes.value++;
            }
            else if (Compare(new_key, original))
            {
                key_changes.value--;
            }

            Main.keys.RemoveKey(existing.array_id);
        }

        /// <summary>
        /// Rejects null, Escape and every key at or below it, the NumLock to LaunchApplication2
        /// range and the LeftWindows to Sleep range.
        /// </summary>
        private bool Valid(PressedKeyData key)
        {
            if (key != null && (key.Key < Keys.NumLock || key.Key > Keys.LaunchApplication2)
                && (key.Key < Keys.LeftWindows || key.Key > Keys.Sleep)
                && key.Key > Keys.Escape)
            {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Slider row with a numeric box, clamped to min to max. max must differ from min or the
    /// position math divides by zero.
    /// </summary>
    class SettingsSliderItem : SettingsControlItem
    {
        private float original;
        private Func<float> get;
        private Action<float> set;
        private float min;
        private float max;
        private bool use_int;

        public SettingsSliderItem(string name, int id, float original, Func<float> get, Action<float> set, ScrollPresets scroll, float min, float max, bool use_int)
        {
            this.original = original;
            this.get = get;
            this.set = set;
            this.min = min;
            this.max = max;
            this.use_int = use_int;

            Generate(Main.data.Localization.GetSettings(name), id, scroll, Main.data.Localization.GetSettings(name + "_info"));
        }

        protected override void Revert()
        {
            set.Invoke(original);
        }

        protected override bool CanRevert()
        {
            return original != get.Invoke();
        }

        protected override IControl GetControlBody(ScrollPresets scroll)
        {
            Grid grid = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.Relative);
            // The value column holds a four-character value such as 0.49 after its left margin.
            grid.SetColumn(1, SizeType.Absolut, 60);
            grid.mouse_pass = false;

            Button _button;
            ControlContainer _button_container;
            Panel _track = SliderPresets.GetHorizontal(out _button, out _button_container);
            grid.Transfer(_track, 0, 0);

            if(scroll != null)
            {
                _track.button = STMG.UI.MouseButton.RIGHT | STMG.UI.MouseButton.LEFT;
                _track.OnMouseHold += scroll.ScrollVerticalWithMouseObject;
                _track.OnMouseWheel += scroll.ScrollVerticalWithWheel;
            }

            // The zoom and global x are taken on press, so the hold handler can map screen pixels
            // to track pixels.
            float zoom = 0;
            float x = 0;

            _track.OnMousePress += () =>
            {
                if(Main.ui.Mouse.Button == STMG.UI.MouseButton.LEFT)
                {
                    return;
                }

                zoom = _track.Zoom;
                x = _track.GetRectangleGlobal().global.x;
            };

            _track.OnMouseHold += () =>
            {
                if (Main.ui.Mouse.Button == STMG.UI.MouseButton.LEFT)
                {
                    return;
                }

                // Maps the mouse to a value. For example, with min 0, max 10 and a 200 px track, a
                // point 50 px in gives 2.5, which rounds to 3 when use_int is set and is otherwise
                // truncated to two decimals.
                var p = Math.Clamp((_track.Ui.Mouse.Position.X - x) / zoom, 0, _track.Size_local.X) / _track.Size_local.X * (max - min) + min;
                if (use_int)
                {
                    p = (int)(p + 0.5f);
                }
                else
                {
                    p = ((int)(p * 100)) / 100f;
                }
                // Clamped again because rounding can step past the range.
                p = Math.Clamp(p, min, max);
                set.Invoke(p);
                _button_container.Location_local = new Vector2((p - min) / (max - min) * _track.Size_local.X, 0);
            };

            _track.OnUpdate += () =>
            {
                var p = Math.Clamp(get.Invoke(), min, max);
                _button_container.Location_local = new Vector2(((p - min) / (max - min)) * _track.Size_local.X, 0);
            };

            NumberBlock number_block = new NumberBlock(Font_default);
            number_block.horizontal_alignment = HorizontalAlignment.Left;
            number_block.vertical_alignment = VerticalAlignment.Middle;
            number_block.Margin_local = new FloatSpace(SettingsUI.Margin_item, 0);
            number_block.Color = Color_gold;
            number_block.Text = get.Invoke().ToString();
            // At most 4 characters can be typed, so longer values cannot be entered by hand.
            number_block.character_limit = 4;
            number_block.Selection_color = Color.White;
            grid.Transfer(number_block, 1, 0);
            number_block.min = min;
            number_block.max = max;

            number_block.OnTypedTextChange += () =>
            {
                set.Invoke(number_block.GetFloat());
            };

            number_block.OnUpdate += () =>
            {
                // Refreshing is skipped while the box is focused so typing is not overwritten.
                if(number_block == Main.ui.Focused)
                {
                    return;
                }
                number_block.Text = get.Invoke().ToString();
            };

            ControlGraphics selection = new ControlGraphics()
            {
                sprite = Panel_empty,
                color = Color.DeepSkyBlue * 0.5f
            };
            ControlGraphics blinker = new ControlGraphics()
            {
                sprite = Panel_empty,
                color = Color.DeepSkyBlue * 0.5f
            };
            number_block.selection = selection;
            number_block.blinker = blinker;

            number_block.OnMouseEnter += () =>
            {
                Main.pointer.Set(PointerControl.PointerType.Text);
            };
            number_block.OnMouseLeave += () =>
            {
                Main.pointer.Set(PointerControl.PointerType.Default);
            };

            // Steam's floating numeric keyboard is shown only when the last input came from a
            // gamepad.
            number_block.OnGetFocus += () =>
            {
                if(!Main.keys.Last_game_pad)
                {
                    return;
                }
                SteamUtils.ShowFloatingGamepadTextInput(EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeNumeric, (int)number_block.Location.X,
                    (int)number_block.Location.Y, 
                    (int)number_block.Size.X, 
                    (int)number_block.Size.Y);
            };
            number_block.OnLoseFocus += () =>
            {
                SteamUtils.DismissFloatingGamepadTextInput();
            };

            return grid;
        }
    }

    /// <summary>
    /// On/off row. A press flips the value through get and set.
    /// </summary>
    public class SettingsToggleItem : SettingsControlItem
    {
        private bool original;
        private Func<bool> get;
        private Action<bool> set;

        public SettingsToggleItem(string name, int id, bool original, Func<bool> get, Action<bool> set, ScrollPresets scroll)
        {
            this.original = original;
            this.get = get;
            this.set = set;

            Generate(Main.data.Localization.GetSettings(name), id, scroll, Main.data.Localization.GetSettings(name + "_info"));
        }

        protected override void Revert()
        {
            set.Invoke(original);
        }

        protected override bool CanRevert()
        {
            return original != get.Invoke();
        }

        protected override IControl GetControlBody(ScrollPresets scroll)
        {
            Grid grid = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.Relative);
            grid.mouse_pass = false;
            grid.SetColumn(1, SizeType.Absolut, SettingsUI.Height_buttons);
            
            // Starts as true to match the initial "on" text and icon; the first update switches
            // them if the value is false.
            bool current = true;

            Label label = GetDefaultCenter(Main.data.Localization.GetSettings("on"), SettingsUI.TextHeight);
            label.Color = Color_gold;
            grid.Transfer(label, 0, 0, 2, 1);

            Image icon = new Image(Icon_on);
            icon.horizontal_alignment = HorizontalAlignment.Left;
            icon.vertical_alignment = VerticalAlignment.Middle;
            grid.Transfer(icon, 1, 0);

            grid.OnMousePress += () =>
            {
                if(Main.ui.Mouse.Button == STMG.UI.MouseButton.LEFT)
                {
                    return;
                }
                set.Invoke(!get.Invoke());
            };

            grid.OnUpdate += () =>
            {
                if(current == get.Invoke())
                {
                    return;
                }
                current = get.Invoke();

                if (current)
                {
                    label.Text = Main.data.Localization.GetSettings("on");
                    icon.Graphics = Icon_on;
                }
                else
                {
                    label.Text = Main.data.Localization.GetSettings("off");
                    icon.Graphics = Icon_off;
                }
            };

            SetUpGridAnimations(grid, scroll);
            return grid;
        }
    }
}
