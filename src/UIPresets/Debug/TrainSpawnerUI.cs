/*
 * A window for one train spawner or consumer: a live status line, a preset picker, and a
 * scrollable stack of queued trains. Update rewrites the status text on every frame. Choosing a
 * preset appends a queue item and forces a rebuild of the stack. Repopulate reuses the existing
 * row control for any item it already shows, creates rows for new items, closes the rows that are
 * left, and then lays the rows out top to bottom. ValidateScroll keeps the scroll range and offset
 * consistent whenever the items collection changes size.
 */
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using System;
using Microsoft.Xna.Framework;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.TrainAndRoute;
using Sweet_Transit.UIPresets.TrainDepot;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using STMG.UI.Utility;

namespace Sweet_Transit.UIPresets.Debug
{
    public class TrainSpawnerUI
    {
        private const int Width = 1100;

        private SelectionUITemplate template;
        internal TrainSpawnerUser user;
        private Label state;

        internal ScrollPresets items_scroll;
        private ControlCollection items;
        /// <summary>
        /// Row controls, one per entry of user.items and in the same order; StackChanged compares
        /// against this array.
        /// </summary>
        internal DepotStackItemUI[] depot_stack;

        public IControl Main_control { get { return template.main_control; } }



        private TrainSpawnerUI(TrainSpawnerUser user)
        {
            this.user = user;

            // The spawner's position in the world list plus one gives the 1-based number shown in
            // the title.
            int i = Main.World.train_spawners.Find(_u => _u == user) + 1;

            template = new(Main.data.Localization.GetDepotUI("border").Replace("{id}", i.ToString()), Width);
            template.button_locate.OnButtonPress += () => Main.World.camera.look_at_position = user.position;
            // The handler is attached before state is created, but it only reads state on later
            // updates, after GetInfo has run.
            Main_control.OnUpdate += Update;

            GetInfo();
            GetItems();
        }



        public static IControl Get(UIInstance instance, TrainSpawnerUser user)
        {
            TrainSpawnerUI depot = new(user);
            return depot.Main_control;
        }



        public void Update()
        {
            // Spawners and consumers each show a "busy" text while their start segment is
            // reserved, and a "ready" text otherwise.
            if (user.Spawner)
            {
                if (user.Connection_start.signal_segment.Reserved)
                {
                    state.Text = Main.data.Localization.GetDepotUI("border_spawning");
                }
                else
                {
                    // Both values are truncated before subtracting: a goal of 60 and progress of
                    // 42.7 give 60 − 42 = 18.
                    string time = StrConversions.GetTime((int)user.Timer.goal - (int)user.Timer.progress);
                    state.Text = Main.data.Localization.GetDepotUI("border_spawn_ready").Replace("{amount}", time);
                }
            }
            else
            {
                if (user.Connection_start.signal_segment.Reserved)
                {
                    state.Text = Main.data.Localization.GetDepotUI("border_consuming");
                }
                else
                {
                    state.Text = Main.data.Localization.GetDepotUI("border_consume_ready");
                }
            }
        }



        private void GetInfo()
        {
            Grid _grid = new(ContentRectangle.Stretched, 3, 1);
            _grid.SetColumn(1, SizeType.Absolute, 3);
            _grid.SetColumn(2, SizeType.Absolute, 40);
            // The label is given a span of 3 by 1 starting at cell 0,0; the separator and preset
            // button are placed in columns 1 and 2.
            _grid.Transfer(GetStateInfo(), 0, 0, 3, 1);
            _grid.Transfer(SelectionUITemplate.GetInfoSeparator(), 1, 0);
            _grid.Transfer(GetPresetButton(), 2, 0);
            template.info.TransferContent(_grid);
        }

        private IControl GetStateInfo()
        {
            state = LabelPresets.GetDefaultCenter("", 16);
            state.Color = LabelPresets.Color_gold;
            state.Margin_local = new(1000);
            // Making the label mouse-visible is what lets pressing it open the timer slider.
            state.Mouse_visible = true;
            state.OnMousePress += GetTimerControl;
            return state;
        }

        private void GetTimerControl()
        {
            // Only spawners have a timer goal to edit.
            if (!user.Spawner) return;

            // The slider runs from 0 to 60, reads the current Timer.goal, and writes the chosen
            // value back to it.
            IControl panel = SliderPresets.GetHorizontalPanel(0, 60, 0, 60, () => (int)user.Timer.goal, val => user.Timer.goal = val);

            Main.ui_tooltip.Transfer(panel);
            panel.Absolute_position = true;

            ControlPlacement.MoveBellowMiddleControl(state, panel);
            // The panel is first placed centred below the status label, then pushed 10 units
            // lower. Registering it as nested under the label ties it to that control.
            panel.Location_local = new(panel.Location_local.X, panel.Location_local.Y + 10);
            Main.ui.AddNestedControl(panel, state);
        }

        private IControl GetPresetButton()
        {
            Button _button = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_folder);
            _button.OnMouseStillTime += () => TrainDepotUI.GetPresetTooltip(_button);
            _button.OnButtonPress += ExpandWagonDropdown;
            // Re-evaluated on every update, so the button is disabled whenever there are no
            // presets.
            _button.OnUpdate += () => _button.Enabled = Main.World.train_presets.Count > 0;
            return _button;
        }

        private void ExpandWagonDropdown()
        {
            GrowArray<IControl> controls = new(Main.World.train_presets.Count);
            for (int i = 0; i < Main.World.train_presets.Count; i++)
            {
                controls.Add(TrainDepotUI.GetWagons(Main.World.train_presets[i], Color.White, 0, ExpandWagonDropdown));
            }
            // The number of visible rows is 70% of the back-buffer height divided by the 70-unit
            // row height: 1080 × 0.7 / 70 = 10.8, which becomes 10.
            ButtonPresets.PopulateEngravingDropdown(controls.ToArray(), template.info, SelectPreset, null,
                (int)(Main.graphics.PreferredBackBufferHeight * 0.7f / 70), 70,
                true);
        }

        private void SelectPreset(int id)
        {
            TrainQueueItem item = new(Main.World.train_presets[id].Copy());

            Defaults.sound_select.PlayUI();

            item.deploy = true;

            // The queue list is created with capacity 8 the first time a preset is added.
            user.items ??= new(8);
            user.items.Add(item);
            // Forced, because the new item must get a row even if the stack comparison were
            // skipped.
            Repopulate(true);
        }



        private void GetItems()
        {
            items = new ControlCollection(ContentRectangle.Zero)
            {
                draw_only_on_parent = true,
                horizontal_alignment = HorizontalAlignment.StretchedMiddle
            };

            //scroll
            template.items.Use_scissors = true;
            // Starts empty so the first Repopulate compares against zero rows.
            depot_stack = new DepotStackItemUI[0];
            items_scroll = ScrollPresets.GetBasicVertical(new FloatSpace(0, 8, 4, 8));
            items_scroll.SetContent(items);
            items_scroll.HideScroll();
            items_scroll.wheel_scroll_sensitivity = 85;
            template.items.TransferContent(items_scroll.Main_control);
            items.mouse_pass = false;
            items.button = MouseButton.LeftButton;
            // Holding the left button on the list drags it, and the wheel scrolls it; each size
            // change rechecks the scroll limits.
            items.OnMouseHold += items_scroll.ScrollVerticalWithMouseObject;
            items.OnMouseWheel += items_scroll.ScrollVerticalWithWheel;
            items.OnSizeChange += () => ValidateScroll();

            //depot items
            Repopulate(false);
        }



        public void Repopulate(bool force)
        {
            // Without force, rows are rebuilt only when the queue differs from the shown rows.
            if (force || StackChanged()) UpdateStack();

            float total_height = 4;

            for (int i = 0; i < depot_stack.Length; i++)
            {
                // Rows at zero opacity are placed directly at their slot and faded in, while
                // visible rows slide to their new slot. Example: rows 60 and 80 high land at y = 4
                // and 64, total_height becomes 148, and the list height is set to 157.
                if (depot_stack[i].Main_control.Opacity == 0)
                {
                    depot_stack[i].Main_control.Location_local = new(0, total_height);
                    depot_stack[i].Main_control.SetAnimation(AnimationPresets.Opacity(1f, 0.2f));
                }
                else
                {
                    depot_stack[i].Main_control.SetAnimation(AnimationPresets.Location(new(0, total_height), 0.2f));
                }
                total_height += depot_stack[i].Main_control.Size_local_total.Y;
            }

            items.Size_local = new(0, total_height + 9);
        }

        private bool StackChanged()
        {
            // Queue items are compared by reference, position by position.
            if (user.items == null && depot_stack.Length == 0) return false;
            if (user.items == null || user.items.Count != depot_stack.Length) return true;

            for (int i = 0; i < user.items.Count; i++)
            {
                if (user.items[i] != depot_stack[i].Item)
                    return true;
            }

            return false;
        }

        private void ValidateScroll(bool override_offset = false)
        {
            float my_height = items.Size_local.Y;
            // The viewport height is divided by zoom so it is in the same units as the list's
            // local size.
            float bounding_height = items_scroll.Main_control.Size.Y / items_scroll.Main_control.Zoom;

            // A viewport height of 0 is treated as "no scrolling" rather than being divided into.
            if (bounding_height < my_height && bounding_height != 0)
            {
                items_scroll.SetVerticalMaxScroll((int)(my_height - bounding_height));
                // The thumb is proportional to the visible fraction but never below 50. Example: a
                // 500-high list in a 300-high view gives a max scroll of 200 and a thumb of
                // max(50, 0.6 × 300) = 180.
                items_scroll.SetVerticalScrollSize((int)Math.Max(50, (bounding_height / my_height) * bounding_height));
                items_scroll.ShowScroll();

                // This clamps the offset so the list's bottom never rises above the view: with a
                // current y of −250 in the example above, the list animates to −200. With
                // override_offset set, the list always snaps to the bottom.
                float max_y = Math.Max(override_offset ? -100000 : items.Location_local.Y, bounding_height - my_height);
                if (max_y != items.Location_local.Y)
                    items.SetAnimation(AnimationPresets.Location(new(0, max_y), 0.1f));
            }
            else
            {
                items_scroll.SetVerticalMaxScroll(0);
                items_scroll.HideScroll();
                items.SetAnimation(AnimationPresets.Location(Vector2.Zero, 0.1f));
            }
        }

        private void UpdateStack()
        {
            // With no queue list, every row is closed and the stack is emptied.
            if (user.items == null)
            {
                for (int i = 0; i < depot_stack.Length; i++)
                {
                    depot_stack[i].Main_control.CloseWithAnimation();
                }
                depot_stack = new DepotStackItemUI[0];
                return;
            }

            DepotStackItemUI[] new_control_stack = new DepotStackItemUI[user.items.Count];
            for (int i = 0; i < user.items.Count; i++)
            {
                new_control_stack[i] = GetItemControl(user.items[i]);
            }

            // Rows that were reused have been set to null in the old array, so only rows with no
            // matching item are closed here.
            for (int i = 0; i < depot_stack.Length; i++)
            {
                depot_stack[i]?.Main_control.CloseWithAnimation();
            }

            depot_stack = new_control_stack;
        }

        private DepotStackItemUI GetItemControl(TrainQueueItem item)
        {
            for (int i = 0; i < depot_stack.Length; i++)
            {
                // Taking a row out of the old array means it is not closed afterwards, and a
                // second reference to the same item gets a row of its own.
                if (depot_stack[i] != null && depot_stack[i].Item == item)
                {
                    DepotStackItemUI temp = depot_stack[i];
                    depot_stack[i] = null;
                    return temp;
                }
            }

            DepotStackItemUI item_ui = new(item, this);
            // Only newly created rows are added to the items collection; reused rows are already
            // in it.
            items.Transfer(item_ui.Main_control);
            return item_ui;
        }
    }
}
