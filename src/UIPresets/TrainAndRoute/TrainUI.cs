/*
 * Builds and keeps alive the selection panel for one train. The panel has an info strip with fuel,
 * state text, an enable/pause toggle, an edit menu, a tint picker and a stats icon. Below it is a
 * two-column route area: nodes the train is currently working through on one side, nodes still
 * coming on the other. The constructor builds everything inside a SelectionUITemplate, registers
 * the instance in the static Main_ui, and installs world draw hooks that ghost-draw whatever
 * occupies a hovered signal segment on this train's path. Outside code reaches the open panel only
 * through the static ChangeWaitConditions, ChangeDestination and ValidateNodes, which act only
 * while Main_ui is valid and shows the affected route. Both route columns are rebuilt together by
 * ValidateNodesInternal, while most labels and buttons re-read the train's state every frame
 * through OnUpdate handlers.
 */
using System;
using STMG.UI.Control;

namespace Sweet_Transit.UIPresets.TrainAndRoute
{
    public class TrainUI
    {
        /// <summary>
        /// Panel width handed to the SelectionUITemplate constructor in the constructor below.
        /// </summary>
        private const int Width = 1100;

        /// <summary>
        /// Handle to the most recently constructed panel; every constructor overwrites it, and
        /// OnClose clears it only while it still points at the closing instance, so closing an
        /// older panel never drops a newer one.
        /// </summary>
        public static TrainUI Main_ui;

        private SelectionUITemplate template;
        /// <summary>
        /// The train this panel shows; nearly every callback reads it, and the static entry points
        /// compare its route with the route they were given.
        /// </summary>
        internal World.User.Train user;

        /// <summary>
        /// Scroll wrapper around route_next; ValidateNext sets its maximum scroll, thumb size and
        /// visibility by hand after every rebuild.
        /// </summary>
        internal ScrollPresets scroll_next;
        /// <summary>
        /// Holds the TrainRouteNext controls (or a single empty-state label); ValidateNext
        /// positions each child itself by stacking their heights.
        /// </summary>
        private ControlCollection route_next;

        /// <summary>
        /// Scroll wrapper for the current column; route_current and every button in its header row
        /// forward mouse hold and wheel input to it.
        /// </summary>
        internal ScrollPresets scroll_current;
        /// <summary>
        /// Its first child is the route header grid added by GetRouteControl, followed by the
        /// TrainRouteCurrent controls from ValidateRouteCurrent.
        /// </summary>
        private ControlCollection route_current;

        /// <summary>
        /// Shows the route name or the no-route text, rewritten and rescaled every frame by
        /// GetCurrentRouteName.
        /// </summary>
        private Label label_route;
        /// <summary>
        /// Warning icon laid over the current column; ValidateNext fades it in only while the train
        /// has no route at all.
        /// </summary>
        private Image problem_route;

        /// <summary>
        /// Created with true, while visualizer_b is created with false; b is only visualized when
        /// the train drives in Multi direction, and both are cleared on close and whenever the
        /// state is not NoPath.
        /// </summary>
        private World.TrainData.TrainPathVisualizer visualizer_a;
        private World.TrainData.TrainPathVisualizer visualizer_b;

        // List that holds all routes "Next", to be able to create/destroy them
        private TrainRouteNext[] items_next;

        // List that holds all route "Current", to be able to create/destroy them
        private TrainRouteCurrent[] item_current;

        /// <summary>
        /// The rail connection under the mouse that PrepareProblem kept for the current draw; null
        /// whenever there is nothing to ghost-draw.
        /// </summary>
        private World.User.RailsConnection last_connection;

        /// <summary>
        /// Static entry points test this before touching Main_ui, so they do nothing once the panel
        /// has started closing.
        /// </summary>
        public static bool Main_ui_valid => Main_ui != null && !Main_ui.template.main_control.Closing;

        /// <summary>
        /// Construction order matters: GetRoute creates route_next, route_current, problem_route
        /// and the scroll presets that ValidateNodesInternal reads, so it has to run before the
        /// first validation.
        /// </summary>
        private TrainUI(World.User.Train user)
        {
            Main_ui = this;
            this.user = user;
            visualizer_a = new World.TrainData.TrainPathVisualizer(user, true);
            visualizer_b = new World.TrainData.TrainPathVisualizer(user, false);

            template = new SelectionUITemplate(user.name, Width, true, 300);


            // Renaming in the template header writes straight into the train's name.
            template.OnNameChange += (name) => { user.name = name; };

            template.button_locate.OnButtonPress += () =>
            {
                // Re-selects the object the world selection currently holds.
                Main.World.selected.Select(Main.World.selected.User);
            };

            // Teardown: drop the static handle if it is ours, clear both path overlays, then
            // detach the selection draw hooks.
            template.main_control.OnClose += () =>
            {
                if (Main_ui == this)
                    Main_ui = null;

                visualizer_a.Clear();
                visualizer_b.Clear();

                // Main.World can be null at close time; the visualizers are cleared either way,
                // but the selection hooks are only detached when a world exists.
                if (Main.World == null)
                    return;

                Main.World.selected.additional_draw = null;
                Main.World.selected.additional_draw_map = null;
            };

            // While the panel is live and the selected parent is still this train, the hooks are
            // re-installed every frame, which puts them back after any other code replaced them.
            template.main_control.OnUpdate += () =>
            {
                if (template.main_control.Closing || template.main_control.Ui == null || Main.World.selected.User_parent != user)
                    return;

                Main.World.selected.additional_draw = DrawProblem;
                Main.World.selected.additional_draw_map = DrawProblemMap;
            };

            // Info strip first, route area second; both fill different parts of the template.
            GetInfo();
            GetRoute();

            // Fills both route columns immediately rather than waiting for the grid's first
            // update.
            ValidateNodesInternal();

            // Hooks go in right away so the first frame draws problems before any OnUpdate has
            // run.
            Main.World.selected.additional_draw = DrawProblem;
            Main.World.selected.additional_draw_map = DrawProblemMap;
        }

        /// <summary>
        /// Constructing the panel also registers it as Main_ui; only its root control is handed
        /// back for the caller to host.
        /// </summary>
        public static IControl Get(World.UIInstance instance, World.User.Train user)
        {
            TrainUI ui = new TrainUI(user);
            return ui.template.main_control;
        }

        /// <summary>
        /// Refreshes the current column's layout only when the open panel's train follows this
        /// exact route.
        /// </summary>
        public static void ChangeWaitConditions(World.TrainData.TrainRoute route, int id)
        {
            if (Main_ui_valid && route == Main_ui.user.Navigation.Route)
            {
                Main_ui.ChangeWaitConditionsInternal(id);
            }
        }

        /// <summary>
        /// A destination change is handled the same way as any node change: both columns are
        /// revalidated if the panel shows this route.
        /// </summary>
        public static void ChangeDestination(World.TrainData.TrainRoute route, int id)
        {
            ValidateNodes(route);
        }

        /// <summary>
        /// Also rebuilds when the panel's train has no route, so a route-less panel refreshes on
        /// any route change anywhere.
        /// </summary>
        public static void ValidateNodes(World.TrainData.TrainRoute route)
        {
            if (Main_ui_valid && (route == Main_ui.user.Navigation.Route || Main_ui.user.Navigation.Route == null))
            {
                Main_ui.ValidateNodesInternal();
            }
        }

        #region Train Info

        /// <summary>
        /// Lays out one row of nine columns: column 0 takes the remaining width for fuel, then
        /// 3-wide separators alternate with 40-wide slots for the toggle, edit menu, tint picker
        /// and info icon.
        /// </summary>
        private void GetInfo()
        {
            Grid grid = new Grid(ContentRectangle.Zero, 9, 1);
            grid.horizontal_alignment = HorizontalAlignment.Stretched;
            grid.vertical_alignment = VerticalAlignment.Stretched;

            grid.SetRow(SizeType.Weight, 1);

            grid.SetColumn(SizeType.Weight, 1);
            grid.SetColumn(1, SizeType.Absolute, 3);
            grid.SetColumn(2, SizeType.Absolute, 40);
            grid.SetColumn(3, SizeType.Absolute, 3);
            grid.SetColumn(4, SizeType.Absolute, 40);
            grid.SetColumn(5, SizeType.Absolute, 3);
            grid.SetColumn(6, SizeType.Absolute, 40);
            grid.SetColumn(7, SizeType.Absolute, 3);
            grid.SetColumn(8, SizeType.Absolute, 40);

            grid.Transfer(GetFuel(), 0, 0);
            // Placed at column 0 spanning every column, so the centered state text is laid across
            // the whole strip instead of one cell.
            grid.Transfer(GetStateInfo(), 0, 0, grid.Columns_count);

            grid.Transfer(SelectionUITemplate.GetInfoSeparator(), 1, 0);
            grid.Transfer(GetControlButton(), 2, 0);

            grid.Transfer(SelectionUITemplate.GetInfoSeparator(), 3, 0);
            grid.Transfer(GetEditButton(), 4, 0);

            grid.Transfer(SelectionUITemplate.GetInfoSeparator(), 5, 0);
            grid.Transfer(GetColorButton(), 6, 0);

            grid.Transfer(SelectionUITemplate.GetInfoSeparator(), 7, 0);

            Image icon_info = new Image(GraphicsCollection.Icon_info);
            icon_info.horizontal_alignment = HorizontalAlignment.Centered;
            icon_info.vertical_alignment = VerticalAlignment.Centered;

            icon_info.Mouse_visible = true;
            // The stats tooltip is built only when the mouse rests on the icon, and always for
            // this panel's train.
            icon_info.OnMouseStillTime += () => { UIPresets.Tooltips.TrainStatsTooltip.GetInfo(icon_info, user); };
            grid.Transfer(icon_info, 8, 0);

            template.info.TransferContent(grid);
        }

        #region Fuel

        /// <summary>
        /// Fuel cell: the percentage is re-read every frame, resting the mouse shows per-container
        /// levels, and pressing opens the edit-mode fill/clear menu.
        /// </summary>
        private IControl GetFuel()
        {
            IControl fuel = SelectionUITemplate.GetInfoLabel(GraphicsCollection.Icon_fuel, out Label label, 1);
            fuel.horizontal_alignment = HorizontalAlignment.Left;

            label.Text = (user.fuel.GetPercentage()).Percent();

            label.OnUpdate += () => { label.Text = (user.fuel.GetPercentage()).Percent(); };

            fuel.OnMouseStillTime += () => { GetFuelTooltip(fuel); };
            fuel.OnMousePress += () => { GetFuelOptions(fuel); };

            return fuel;
        }

        private void GetFuelTooltip(IControl parent)
        {
            // One tooltip row per fuel container; each row's value is a closure that re-reads that
            // container's percentage while the tooltip is visible.
            TooltipListItem[] items = new TooltipListItem[user.fuel.Containers.Length];
            for (int i = 0; i < items.Length; i++)
            {
                // A for-loop variable is shared by all closures created in the loop, so without
                // this copy every row would read Containers[items.Length] once the loop has
                // finished.
                int _i = i;
                items[i] = new TooltipListItem(user.fuel.Containers[i].Goods.Translated_name,
                    () =>
                    {
                        return user.fuel.Containers[_i].Percentage.Percent();
                    }, true);
            }

            UIPresets.Tooltips.TooltipPreset preset = UIPresets.Tooltips.TooltipPreset.GetAdvanced(Main.data.Localization.GetTrainUI("fuel"), 0);
            preset.AddDescription(Main.data.Localization.GetTrainUI("fuel_info"));
            preset.AddStats(items.Length, items);

            preset.AddToControlRight(parent);
        }

        private void GetFuelOptions(IControl parent)
        {
            // Outside world edit mode, pressing the fuel cell does nothing.
            if (!Main.World.edit_mode)
                return;

            // Ids 0 and 1 are the values OnFuelOptionSelect switches on.
            STMG.UI.Utility.IdItem[] options = new STMG.UI.Utility.IdItem[2];
            options[0] = new STMG.UI.Utility.IdItem(0, Main.data.Localization.GetGeneral("fill"));
            options[1] = new STMG.UI.Utility.IdItem(1, Main.data.Localization.GetGeneral("clear"));

            UIPresets.SmartTools.Dropdown dropdown = new UIPresets.SmartTools.Dropdown(new Microsoft.Xna.Framework.Vector2(parent.Size_local.X, 40), 10);
            dropdown.SetItems(-1, options);
            dropdown.PlaceBellow(parent);
            dropdown.On_select += OnFuelOptionSelect;
        }

        /// <summary>
        /// Fills or empties every container through the fuel object, then recomputes the train's
        /// fuel change data; the recompute runs for any id.
        /// </summary>
        private void OnFuelOptionSelect(STMG.UI.Utility.IdItem item)
        {
            switch (item.id)
            {
                case 0: user.fuel.Fill(); break;
                case 1: user.fuel.Clear(); break;
            }

            user.CalculateFuelChangeData();
        }

        #endregion

        #region State

        /// <summary>
        /// Gold centered label whose text and color SetStateInfoText rewrites every frame.
        /// </summary>
        private Label GetStateInfo()
        {
            Label label = LabelPresets.GetDefaultCenter("", 16);
            label.Margin_local = new STVisual.Utility.FloatSpace(40, 0);
            label.Color = LabelPresets.Color_gold;

            label.OnUpdate += () => { SetStateInfoText(label); };
            return label;
        }

        /// <summary>
        /// Priority is fixed: a navigation problem wins and turns the label red, otherwise an
        /// enabled train shows its movement state in gold, otherwise a disabled train shows red.
        /// The same pass decides whether the path overlays are drawn.
        /// </summary>
        private void SetStateInfoText(Label label)
        {
            // Stops once the label is closing or detached, so the overlays are not switched back
            // on after the panel goes away.
            if (label.Closing || label.Ui == null)
                return;

            // Any value other than None takes this branch; a problem not listed in the switch
            // keeps the previous text but still turns red.
            if (user.Navigation.Last_problem != World.TrainData.TrainNavigation.Problem.None)
            {
                switch (user.Navigation.Last_problem)
                {
                    case World.TrainData.TrainNavigation.Problem.NoPath:
                        label.Text = Main.data.Localization.GetTrainUI("state_no_path");
                        // While the routes editor is open the overlays are removed; otherwise
                        // visualizer_a is drawn, and visualizer_b joins it only for
                        // Multi-direction trains.
                        if (RoutesUI.Opened)
                        {
                            // Remove from visualizer
                            visualizer_a.Clear();
                            visualizer_b.Clear();
                        }
                        else
                        {
                            visualizer_a.Visualize();
                            if (user.Drive_direction == World.User.Train.Direction.Multi)
                                visualizer_b.Visualize();
                        }
                        break;
                    // A collision shows its own text and removes the first overlay.
                    case World.TrainData.TrainNavigation.Problem.Collision:
                        label.Text = Main.data.Localization.GetTrainUI("state_collision");
                        visualizer_a.Clear();
                        break;
                }

                label.Color = LabelPresets.Color_red;
            }
            else
            {
                // No problem reported: overlays are removed and the text follows the navigation
                // state.
                if (user.Navigation.Enabled)
                {
                    // All things are ok.So remove visualizer=
                    visualizer_a.Clear();
                    visualizer_b.Clear();

                    switch (user.Navigation.State)
                    {
                        case World.TrainData.TrainNavigation.NavState.Braking: label.Text = Main.data.Localization.GetTrainUI("state_braking"); break;
                        case World.TrainData.TrainNavigation.NavState.Moving:
                            // A moving train that has already arrived reports waiting; otherwise
                            // "{speed}" in the localized text is replaced by the speed, for
                            // example 80 km/h gives "80".
                            if (!user.Navigation.Arrived)
                                label.Text = Main.data.Localization.GetTrainUI("state_moving").Replace("{speed}", user.Navigation.Speed_in_kmh.ToString());
                            else
                                label.Text = Main.data.Localization.GetTrainUI("state_waiting");
                            break;
                        case World.TrainData.TrainNavigation.NavState.Loading: label.Text = Main.data.Localization.GetTrainUI("state_loading"); break;
                        case World.TrainData.TrainNavigation.NavState.Unloading: label.Text = Main.data.Localization.GetTrainUI("state_unloading"); break;
                        case World.TrainData.TrainNavigation.NavState.Swaping: label.Text = Main.data.Localization.GetTrainUI("state_swapping"); break;
                        case World.TrainData.TrainNavigation.NavState.SwapingTravelers: label.Text = Main.data.Localization.GetTrainUI("state_swapping_travelers"); break;
                        case World.TrainData.TrainNavigation.NavState.Idle: label.Text = Main.data.Localization.GetTrainUI("state_idle"); break;
                    }

                    label.Color = LabelPresets.Color_gold;
                }
                else
                {
                    // All things are ok.So remove visualizer=
                    visualizer_a.Clear();
                    visualizer_b.Clear();

                    // A disabled train that is still rolling shows the stopping text until Speed
                    // drops to 0.
                    if (user.Navigation.Speed > 0)
                        label.Text = Main.data.Localization.GetTrainUI("state_disabled_stopping");
                    else
                        label.Text = Main.data.Localization.GetTrainUI("state_disabled");
                    label.Color = LabelPresets.Color_red;
                }
            }
        }

        #endregion

        #region Control

        /// <summary>
        /// Toggle button: a press flips Navigation.Enabled, and its icon is re-chosen every frame.
        /// </summary>
        private Button GetControlButton()
        {
            Button button = new Button(ContentRectangle.Zero, GraphicsCollection.Icon_pause);
            button.horizontal_alignment = HorizontalAlignment.Centered;
            button.vertical_alignment = VerticalAlignment.Centered;

            button.OnUpdate += () => { SetControlButtonGraphics(button); };

            // Toggle
            button.OnButtonPress += () => { user.Navigation.Enable(!user.Navigation.Enabled); };

            // Tooltip
            button.OnMouseStillTime += () => { GetControlTooltip(button); };

            // These four hover/press handlers give the button its sound and zoom feedback; the
            // edit and tint buttons repeat the same set.
            button.OnMouseEnter += () => { GameData.Defaults.sound_button_enter.PlayUI(); button.SetAnimation(AnimationPresets.Zoom(1.15f)); };
            button.OnMouseLeave += () => { button.SetAnimation(AnimationPresets.Zoom(1)); };
            button.OnMousePress += () => { GameData.Defaults.sound_button_press.PlayUI(); button.SetAnimation(AnimationPresets.Zoom(0.9f)); };
            button.OnMouseRelease += () => { button.SetAnimation(AnimationPresets.Zoom(1.15f)); };

            return button;
        }

        /// <summary>
        /// The tooltip names the action a press would take: disable while enabled, enable while
        /// disabled.
        /// </summary>
        private void GetControlTooltip(IControl parent)
        {
            UIPresets.Tooltips.TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetGeneral(user.Navigation.Enabled ? "disable" : "enable"));
        }

        private void SetControlButtonGraphics(Button button)
        {
            // Pause icon while enabled, play icon while disabled; the button is resized to the
            // chosen icon each time.
            button.Graphics = user.Navigation.Enabled ? GraphicsCollection.Icon_pause : GraphicsCollection.Icon_play;
            button.Size_local = new Microsoft.Xna.Framework.Vector2(button.Graphics.Width, button.Graphics.Height);

            // During a collision the button is dimmed to half opacity and stops taking mouse
            // input.
            if (user.Navigation.Last_problem == World.TrainData.TrainNavigation.Problem.Collision)
            {
                button.Opacity = 0.5f;
                button.Mouse_visible = false;
            }
        }

        #endregion

        #region Edit

        /// <summary>
        /// Gear button that opens the train's edit menu anchored below itself.
        /// </summary>
        private Button GetEditButton()
        {
            Button button = new Button(ContentRectangle.Zero, GraphicsCollection.Icon_gear);
            button.horizontal_alignment = HorizontalAlignment.Centered;
            button.vertical_alignment = VerticalAlignment.Centered;
            button.Size_local = new Microsoft.Xna.Framework.Vector2(button.Graphics.Width, button.Graphics.Height);

            button.OnButtonPress += () => { GetEditOptions(button); };
            button.OnMouseStillTime += () => { GetEditTrainTooltip(button); };

            button.button_press_on_release = false;
            button.OnMouseEnter += () => { GameData.Defaults.sound_button_enter.PlayUI(); button.SetAnimation(AnimationPresets.Zoom(1.15f)); };
            button.OnMouseLeave += () => { button.SetAnimation(AnimationPresets.Zoom(1)); };
            button.OnMousePress += () => { GameData.Defaults.sound_button_press.PlayUI(); button.SetAnimation(AnimationPresets.Zoom(0.9f)); };
            button.OnMouseRelease += () => { button.SetAnimation(AnimationPresets.Zoom(1.15f)); };

            return button;
        }

        /// <summary>
        /// Builds the edit menu from the train's current state. Ids 0 (sell), 1 (send to depot), 4
        /// (lift to depot) and 5 (upgrade) appear only when Limitations.D_trains allows; id 2
        /// (drive-direction switch) is always present; id 3 (reverse) needs Multi drive, power at
        /// both ends and a stopped train. OnOptionSelect and GetEditTooltip switch on the same ids.
        /// </summary>
        private void GetEditOptions(IControl parent)
        {
            UIPresets.SmartTools.Dropdown dropdown = new UIPresets.SmartTools.Dropdown(new Microsoft.Xna.Framework.Vector2(parent.Size_local.X, 40), 10);

            STVisual.Utility.GrowArray<STMG.UI.Utility.IdItem> options_array = new STVisual.Utility.GrowArray<STMG.UI.Utility.IdItem>(4);
            if (Main.World.Limitations.D_trains)
            {
                // Each hover callback receives the dropdown's main control, so GetEditTooltip can
                // stay silent while the dropdown has a nested child open.
                options_array.Add(new STMG.UI.Utility.IdItem(0, Main.data.Localization.GetGeneral("sell"), (control) => { GetEditTooltip(control, dropdown.Main_control, 0); }));

                // Sending to a depot needs at least one depot to exist.
                if (Main.World.depots.count > 0)
                {
                    options_array.Add(new STMG.UI.Utility.IdItem(1, Main.data.Localization.GetTrainUI("send_to_depot"), (control) => { GetEditTooltip(control, dropdown.Main_control, 1); }));
                }
                
                // During collisions, engines cannot move, otherwise this option isnt available
                if (Main.World.depots.count > 0 && user.Navigation.Last_problem != World.TrainData.TrainNavigation.Problem.Collision)
                {
                    options_array.Add(new STMG.UI.Utility.IdItem(4, Main.data.Localization.GetTrainUI("lift_to_depot"), (control) => { GetEditTooltip(control, dropdown.Main_control, 4); }));
                }

                // Upgrading needs both a preset to upgrade to and a depot.
                if (Main.World.train_presets.Count > 0 && Main.World.depots.count > 0)
                {
                    options_array.Add(new STMG.UI.Utility.IdItem(5, Main.data.Localization.GetBuildMode("upgrade")));
                }
            }

            // The same id 2 switches in either direction; only its label and tooltip differ.
            if (user.Drive_direction == World.User.Train.Direction.Forward)
                options_array.Add(new STMG.UI.Utility.IdItem(2, Main.data.Localization.GetTrainUI("set_multi_drive"), (control) => { GetEditTooltip(control, dropdown.Main_control, 2); }));
            else
                options_array.Add(new STMG.UI.Utility.IdItem(2, Main.data.Localization.GetTrainUI("set_forward_drive"), (control) => { GetEditTooltip(control, dropdown.Main_control, 2); }));

            // Speed is checked again in OnOptionSelect, because the train can start moving between
            // opening the list and choosing.
            if (user.Drive_direction == World.User.Train.Direction.Multi && user.Front_power > 0 && user.Back_power > 0 && user.Navigation.Speed == 0)
                options_array.Add(new STMG.UI.Utility.IdItem(3, Main.data.Localization.GetTrainUI("try_to_reverse"), (control) => { GetEditTooltip(control, dropdown.Main_control, 3); }));

            // The menu lists only the options added above, in the order they were added.
            dropdown.SetItems(-1, options_array.ToArray());
            dropdown.PlaceBellow(parent);
            dropdown.On_select += (item) => { OnOptionSelect(item, dropdown.Main_control); };
        }

        /// <summary>
        /// Hover tooltips for the edit menu, keyed by option id; nothing is shown while the menu
        /// already has a nested child such as the depot list. Id 5 has no case, so upgrade has no
        /// tooltip.
        /// </summary>
        private void GetEditTooltip(IControl parent, IControl nest_parent, int id)
        {
            if (Main.ui.NestedHasChild(nest_parent))
                return;

            switch (id)
            {
                // Sell
                case 0:
                    // The sell tooltip sums the removal cost of every wagon entity, the same
                    // figure RefundTrain(1) applies when the sale is confirmed.
                    World.Build.BuildCost sell_cost = new World.Build.BuildCost();
                    for (int i = 0; i < user.wagons.Length; i++)
                        sell_cost.AddRemoveCost(user.wagons[i].entity);
                    sell_cost.Update();

                    UIPresets.Tooltips.TooltipPreset sell_preset = UIPresets.Tooltips.TooltipPreset.GetAdvanced(Main.data.Localization.GetGeneral("sell"), 0);
                    sell_preset.AddCost(sell_cost);
                    sell_preset.AddToControlRight(parent);
                    break;
                // Send to depot
                case 1:
                     UIPresets.Tooltips.TooltipPreset lift_tooltip = UIPresets.Tooltips.TooltipPreset.GetAdvanced(Main.data.Localization.GetTrainUI("send_to_depot"), 0);
                    lift_tooltip.AddDescription(Main.data.Localization.GetTrainUI("send_to_depot_help"));
                    lift_tooltip.AddToControlRight(parent);
                    break;
                case 2:
                    if (user.Drive_direction == World.User.Train.Direction.Forward)
                        UIPresets.Tooltips.TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetTrainUI("set_multi_drive_help"));
                    else
                        UIPresets.Tooltips.TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetTrainUI("set_forward_drive_help"));
                    break;
                case 4:
                    // Lift preset
                    World.Build.BuildCost cost = new World.Build.BuildCost();
                    for (int i = 0; i < user.wagons.Length; i++)
                        cost.AddBuildCost(user.wagons[i].entity);

                    cost.Multiplty(0.5f);
                    cost.Update();

                    UIPresets.Tooltips.TooltipPreset preset = UIPresets.Tooltips.TooltipPreset.GetAdvanced(Main.data.Localization.GetTrainUI("lift_to_depot"), 0);
                    preset.AddDescription(Main.data.Localization.GetTrainUI("lift_to_depot_help"));
                    preset.AddCost(cost);
                    preset.AddToControlRight(parent);
                    break;
                case 3:
                    UIPresets.Tooltips.TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetTrainUI("try_to_reverse_help"));
                    break;
            }
        }

        /// <summary>
        /// Acts on the chosen edit option; parent is the menu's main control, passed on so the
        /// depot list can open beside it.
        /// </summary>
        private void OnOptionSelect(STMG.UI.Utility.IdItem item, IControl parent)
        {
            switch (item.id)
            {
                // Sell
                case 0:
                    // Selling needs CanDestroy; the sale itself runs through TrySellTrain as a
                    // callback of the acknowledgement dialog, and a train that cannot be destroyed
                    // only gets the error sound.
                    if (user.CanDestroy())
                    {
                        IControl confirm = AknowledgeUI.Get(Main.data.Localization.GetGeneral("delete"), Main.data.Localization.GetGeneral("delete_save").Replace("{name}", user.name), () => { }, TrySellTrain);
                        Main.ui_tooltip.Transfer(confirm);
                    }
                    else
                        GameData.Defaults.sound_error.PlayUI();
                    break;
                // Send to depot
                case 1:
                    // The chosen depot is sent to OnDepotSelect, possibly straight away when
                    // exactly one depot is available.
                    SelectDepot(parent, item.control, OnDepotSelect);

                    break;
                // Set multi drive
                case 2:
                    // Flips between Forward and Multi, matching the label chosen when the menu was
                    // built.
                    if (user.Drive_direction == World.User.Train.Direction.Forward)
                        user.SetDriveDirection(World.User.Train.Direction.Multi);
                    else
                        user.SetDriveDirection(World.User.Train.Direction.Forward);
                    break;
                // Try to reverse
                case 3:
                    // Reversing is refused once the train moves, even though the option was
                    // offered while it was stopped.
                    if (user.Navigation.Speed > 0)
                        break;

                    // Flips the Inverted flag, then recalculates the path for the new heading.
                    user.InvertDirection(!user.Inverted);
                    user.Navigation.CalculatePath(false);
                    break;
                // Send to deport train swap
                case 4:
                    // Lifting also requires CanDestroy; when that fails the selection is dropped
                    // silently, without the error sound selling uses.
                    if (user.CanDestroy())
                    {
                        SelectDepot(parent, item.control, OnDepotSelectLift);
                    }
                    break;
                // Upgrade
                case 5:
                    UIPresets.TrainDepot.TrainUpgradeUI.Open(user, null);
                    break;
            }
        }

        /// <summary>
        /// Charges the full refund first; destruction is only queued in remove_tasks, never done
        /// inline, and happens only if the cost was valid.
        /// </summary>
        private void TrySellTrain()
        {
            if (RefundTrain(1))
            {
                Main.World.remove_tasks.Add(user.Destroy);
                GameData.Defaults.sound_sell.PlayUI();
            }
            else
                GameData.Defaults.sound_error.PlayUI();
        }

        /// <summary>
        /// Sums either removal costs (remove true) or build costs (remove false) for every wagon,
        /// scales by percent, and applies the cost only when it is Valid. Returns false without
        /// applying anything otherwise, so callers decide whether to go ahead.
        /// </summary>
        private bool RefundTrain(float percent = 1, bool remove = true)
        {
            World.Build.BuildCost cost = new World.Build.BuildCost();
            if (remove)
            {
                for (int i = 0; i < user.wagons.Length; i++)
                    cost.AddRemoveCost(user.wagons[i].entity);
            }
            else
            {
                for (int i = 0; i < user.wagons.Length; i++)
                    cost.AddBuildCost(user.wagons[i].entity);
            }
            

            cost.Multiplty(percent);
            cost.Update();

            if (!cost.Valid)
                return false;
            else
                cost.ApplyCost();

            return true;
        }

        /// <summary>
        /// Offers every non-null depot slot except the selection's parent; ids are slot indices, so
        /// action can index Main.World.depots directly. With exactly one candidate the action fires
        /// at once with no list; otherwise the list is sorted, and a search box is added for more
        /// than five entries.
        /// </summary>
        public static void SelectDepot(IControl parent, IControl position_parent, Action<STMG.UI.Utility.IdItem> action)
        {
            // Find options
            STVisual.Utility.GrowArray<STMG.UI.Utility.IdItem> depot_array = new STVisual.Utility.GrowArray<STMG.UI.Utility.IdItem>(8);
            // Walks Capacity rather than count, because slots can be null; the null check below
            // skips them.
            for (int i = 0; i < Main.World.depots.Capacity; i++)
            {
                if (Main.World.depots[i] == null || Main.World.selected.User_parent == Main.World.depots[i])
                    continue;

                depot_array.Add(new STMG.UI.Utility.IdItem(i, Main.World.depots[i].Data.name));
            }

            if (depot_array.Count == 1)
            {
                action(depot_array[0]);
                return;
            }

            // Select options
            UIPresets.SmartTools.Dropdown depot_dropdown = new UIPresets.SmartTools.Dropdown(new Microsoft.Xna.Framework.Vector2(0, 40), 5);
            depot_dropdown.SetItems(-1, depot_array.ToArray());
            depot_dropdown.Sort(STMG.UI.Utility.IdItem.Smaller);

            if (depot_array.Count > 5)
                depot_dropdown.AddSearch();

            depot_dropdown.PlaceRight(parent, position_parent);
            depot_dropdown.On_select += action;
        }

        /// <summary>
        /// Sends the train to the depot in the chosen slot.
        /// </summary>
        private void OnDepotSelect(STMG.UI.Utility.IdItem item)
        {
            user.SendToDepot(Main.World.depots[item.id]);
        }

        /// <summary>
        /// Charges half the wagons' build cost before anything happens; only on success is the
        /// transfer queued, and the queued closure reads depots[item.id] when it runs, not when it
        /// was queued.
        /// </summary>
        private void OnDepotSelectLift(STMG.UI.Utility.IdItem item)
        {
            if (RefundTrain(0.5f, false))
            {
                Main.World.remove_tasks.Add(() =>
                 {
                     user.TransferToDepot(Main.World.depots[item.id]);
                 });
                GameData.Defaults.sound_sell.PlayUI();
            }
            else
                GameData.Defaults.sound_error.PlayUI();
        }

        private void GetEditTrainTooltip(IControl parent)
        {
            UIPresets.Tooltips.TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetTrainUI("edit_train"));
        }

        #endregion

        #region Color

        /// <summary>
        /// Tint button: its color tracks user.tint every frame, and a left or middle press opens
        /// the color picker that writes the chosen color back to the train.
        /// </summary>
        private Button GetColorButton()
        {
            Button button = new Button(ContentRectangle.Zero, GraphicsCollection.Icon_color);
            button.horizontal_alignment = HorizontalAlignment.Centered;
            button.vertical_alignment = VerticalAlignment.Centered;
            button.Size_local = new Microsoft.Xna.Framework.Vector2(button.Graphics.Width, button.Graphics.Height);

            button.button = STMG.UI.MouseButton.Left | STMG.UI.MouseButton.Middle;
            // Tagged InstantCloseTooltip.
            button.SetTag((short)ControlTag.InstantCloseTooltip);

            button.OnUpdate += () => { button.Color = user.tint; };

            button.OnButtonPress += () =>
            {
                ColorPicker.PressColor(button, user.tint, (color) => { user.tint = color; });
            };

            button.OnMouseStillTime += () => { ColorPicker.GetColorTooltip(button); };

            button.button_press_on_release = false;
            button.OnMouseEnter += () => { GameData.Defaults.sound_button_enter.PlayUI(); button.SetAnimation(AnimationPresets.Zoom(1.15f)); };
            button.OnMouseLeave += () => { button.SetAnimation(AnimationPresets.Zoom(1)); };
            button.OnMousePress += () => { GameData.Defaults.sound_button_press.PlayUI(); button.SetAnimation(AnimationPresets.Zoom(0.9f)); };
            button.OnMouseRelease += () => { button.SetAnimation(AnimationPresets.Zoom(1.15f)); };

            return button;
        }

        #endregion

        #endregion

        #region Route

        /// <summary>
        /// Route area: a two-column grid with the current column at 0 and the next column at 1, a
        /// shadow separator in column 1, and the problem icon over column 0. A size change re-lays
        /// the current column's scroll.
        /// </summary>
        private void GetRoute()
        {
            Grid grid = new Grid(ContentRectangle.Stretched, 2, 1);
            template.items.TransferContent(grid);
            template.items.Use_scissors = true;
            grid.OnSizeChange += ValidateScrollCurrent;
            grid.OnUpdate += () => // Update check if current node is changed...
            {
                // Rebuilds whenever the first current item no longer shows the current node, or
                // the route is missing or empty. While the train has no route this stays true, so
                // validation runs every frame, but ValidateNext returns early once its empty label
                // is in place. The null check comes first so item_current[0] is never read on a
                // missing array.
                if (item_current == null || item_current[0].Node != user.Navigation.Current_node || user.Navigation.Route == null || user.Navigation.Route_count == 0)
                    ValidateNodesInternal();
            };

            // The next column is added before the separator and current column, which go into
            // their own cells.
            grid.Transfer(GetRouteNext(), 1, 0);
            Image separator = new Image(GraphicsCollection.Panel_side_shadow);
            separator.vertical_alignment = VerticalAlignment.Stretched;
            grid.Transfer(separator, 1, 0, 1, 1);
            grid.Transfer(GetRouteCurrent(), 0, 0);

            problem_route = new Image(GraphicsCollection.Icon_problems);
            problem_route.horizontal_alignment = HorizontalAlignment.Centered;
            problem_route.vertical_alignment = VerticalAlignment.Centered;
            problem_route.Margin_local = new STVisual.Utility.FloatSpace(8);
            problem_route.Opacity = 0;
            grid.Transfer(problem_route, 0, 0, 1, 1);
            // Resting the mouse on the icon shows the shared "trains without route" problem
            // tooltip.
            problem_route.OnMouseStillTime += () => 
            { Sweet_Transit.UIPresets.HudNotifications.HudProblemsItem.GetTooltip(UIPresets.HudNotifications.HudProblemsItem.ProblemType.Trains_no_route, problem_route); };
        }

        #region Comming

        /// <summary>
        /// Next column: items_next starts as an empty array so ValidateNext can always test its
        /// Length without a null check.
        /// </summary>
        private IControl GetRouteNext()
        {
            route_next = new ControlCollection(ContentRectangle.Zero);
            route_next.horizontal_alignment = HorizontalAlignment.Stretched;
            route_next.Margin_local = new STVisual.Utility.FloatSpace(0, 4, 4, 4);

            // Set on the collection before it goes into the scroll preset.
            route_next.draw_only_on_parent = true;

            items_next = new TrainRouteNext[0];

            scroll_next = ScrollPresets.GetBasicVertical(new STVisual.Utility.FloatSpace(0,8,4,8));
            scroll_next.SetContent(route_next);
            scroll_next.HideScroll();
            // Wheel sensitivity for this column; the current column uses 42.
            scroll_next.wheel_scroll_sensitivity = 50;
            return scroll_next.Main_control;
        }

        /// <summary>
        /// Range only items that are closing to replace themeselves
        /// </summary>
        private void ValidateNext()
        {
            // Check route problems
            if (user.Navigation.Route == null)
            {
                // No route: show the icon with the current problem color and make it hoverable; it
                // is hidden again only when it is currently fully visible.
                problem_route.Mouse_visible = true; 
                problem_route.Opacity = 1;
                problem_route.Color = WorldProblemIcons.GetColor();
            }
            else if (problem_route.Opacity == 1)
            {
                problem_route.Mouse_visible = false;
                problem_route.Opacity = 0;
            }


            // No route, an empty route or no current node: replace every item with one dim "no
            // next route" label and stretch the collection so the label centers.
            if (user.Navigation.Route == null || user.Navigation.Route.Empty || user.Navigation.Current_node_id <= -1)
            {
                // The empty label is already the last child and no items exist, so nothing is
                // added again; this keeps the label from piling up on every frame.
                if (items_next.Length == 0 && route_next.Count > 0 && route_next.Items[route_next.Count - 1] is Label)
                    return;

                // Remove all items from control collection, to add empty label
                for (int i = 0; i < items_next.Length; i++)
                    items_next[i].Main_control.CloseWithAnimation(true);

                // Emptied here so the other branch later sees Length 0 with one child and knows to
                // clear the label.
                items_next = new TrainRouteNext[0];
                Label label = UIPresets.LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetTrainUI("no_next_route"), 18);
                label.Color = Microsoft.Xna.Framework.Color.White * 0.2f;

                route_next.Transfer(label);

                route_next.vertical_alignment = VerticalAlignment.Stretched;
            }
            else
            {
                // Leaving the empty state: with no items and exactly one child, that child is
                // treated as the empty label and cleared, and the column returns to top alignment.
                if (items_next.Length == 0 && route_next.Count == 1)
                {
                    route_next.ClearWithAnimation();
                    route_next.vertical_alignment = VerticalAlignment.Top;
                }

                // Counts the current node plus each following node flagged Extends, stopping at
                // the first unflagged one; those belong to the current column. Example:
                // Route_count 5, current id 3, node 3 Extends, node 4 not gives skip 2, so the
                // next list shows 3 nodes with ids 0, 1 and 2.
                int skip_count = 1;
                for (int i = 0; i < user.Navigation.Route_count - 1; i++)
                {
                    if (!user.Navigation.Route[(i + user.Navigation.Current_node_id) % user.Navigation.Route_count].Extends)
                        break;
                    skip_count++;
                }

                // On a depot trip the current column shows only the depot node, so the whole route
                // is listed as coming.
                if (user.Navigation.Going_to_the_depot)
                    skip_count = 0;

                TrainRouteNext[] _items = new TrainRouteNext[user.Navigation.Route_count - skip_count];
                if (_items.Length != 0)
                    for (int i = 0, n = 0; i < user.Navigation.Route_count && n < _items.Length; i++)
                    {
                        // Indexes wrap modulo Route_count, starting just past the skipped block.
                        int id = (i + user.Navigation.Current_node_id + skip_count) % user.Navigation.Route_count;

                        // A node identical to Current_node is left out unless heading to a depot;
                        // n advances only when a slot is filled.
                        if (user.Navigation.Route[id] != user.Navigation.Current_node || skip_count == 0)
                            _items[n++] = GetRouteNext(id, user.Navigation.Route[id]);
                    }

                // Remove all items from control collection in order to add new labels
                for (int i = 0; i < items_next.Length; i++)
                    if (items_next[i] != null)
                        items_next[i].Main_control.CloseWithAnimation(true);

                items_next = _items;

                // Set items and location
                float current = 0;
                // Stacks items top to bottom by their total heights. New items, still below full
                // opacity, are placed at their spot and faded in; reused items slide to their new
                // Y.
                for (int i = 0; i < items_next.Length; i++)
                {
                    if (items_next[i].Main_control.Opacity < 1)
                    {
                        items_next[i].Main_control.Location_local = new Microsoft.Xna.Framework.Vector2(0, current);
                        items_next[i].Main_control.SetAnimation(AnimationPresets.Opacity(1f));
                    }
                    else
                        items_next[i].Main_control.SetAnimation(AnimationPresets.Location(new Microsoft.Xna.Framework.Vector2(0, current)));

                    current += items_next[i].Main_control.Size_local_total.Y;
                }

                // The collection's height is the stacked total, which the scroll math below
                // compares against the viewport.
                route_next.Size_local = new Microsoft.Xna.Framework.Vector2(0, current);

                // Move to top if size is ok
                float size = scroll_next.Main_control.Size.Y / scroll_next.Main_control.Zoom;
                // Scrolling is needed only when content is taller than a measured viewport.
                // Example: viewport 300, content 600 gives max scroll 310 (10 extra) and a thumb
                // of max(50, 0.5 × 300) = 150.
                if (size < current && size != 0)
                {
                    scroll_next.SetVerticalMaxScroll((int)(current - size + 10));
                    scroll_next.SetVerticalScrollSize((int)Math.Max(50, (size / current) * size));
                    scroll_next.ShowScroll();

                    // Keeps the scroll position unless the list's bottom would end above the
                    // viewport's bottom; then it is pulled down to size − content, so −400 becomes
                    // −300 in the example.
                    current = Math.Max(route_next.Location_local.Y, size - current);

                    if (current != route_next.Location_local.Y)
                        route_next.SetAnimation(AnimationPresets.Location(new Microsoft.Xna.Framework.Vector2(0, current), 0.1f));
                }
                else
                {
                    // Content fits: scrolling is disabled and the list slides back to the top.
                    scroll_next.SetVerticalMaxScroll(0);
                    scroll_next.HideScroll();
                    route_next.SetAnimation(AnimationPresets.Location(Microsoft.Xna.Framework.Vector2.Zero, 0.1f));
                }
            }
        }

        /// <summary>
        /// Reuses the existing control for the same node reference, updating its id and nulling its
        /// old slot so ValidateNext does not close it; otherwise creates a new TrainRouteNext and
        /// adds it to route_next. The first match in the array wins.
        /// </summary>
        private TrainRouteNext GetRouteNext(int id, World.TrainData.TrainRouteNode node)
        {
            for (int i = 0; i < items_next.Length; i++)
            {
                if (items_next[i] != null && items_next[i].Node == node)
                {
                    TrainRouteNext _item = items_next[i];
                    _item.SetId(id);
                    items_next[i] = null;
                    return _item;
                }
            }

            TrainRouteNext label = new TrainRouteNext(id, node, this);
            route_next.Transfer(label.Main_control);
            return label;
        }

        #endregion

        #region Current

        /// <summary>
        /// Current column: the collection catches mouse input itself and forwards hold and wheel to
        /// its scroll, and GetRouteControl adds the route header as its first child.
        /// </summary>
        private IControl GetRouteCurrent()
        {
            route_current = new ControlCollection(ContentRectangle.Zero);
            route_current.horizontal_alignment = HorizontalAlignment.Stretched;
            route_current.Margin_local = new STVisual.Utility.FloatSpace(4, 4, 4, 4);

            scroll_current = ScrollPresets.GetBasicVertical(new STVisual.Utility.FloatSpace(0,8,4,8));
            scroll_current.SetContent(route_current);
            scroll_current.HideScroll();
            scroll_current.wheel_scroll_sensitivity = 42;

            // With mouse_pass off, drags and wheel over empty parts of the column reach the
            // handlers below instead of passing through.
            route_current.mouse_pass = false;
            route_current.button = STMG.UI.MouseButton.Left | STMG.UI.MouseButton.Right;
            route_current.OnMouseHold += scroll_current.ScrollVerticalWithMouseObject;
            route_current.OnMouseWheel += scroll_current.ScrollVerticalWithWheel;

            GetRouteControl();

            return scroll_current.Main_control;
        }

        /// <summary>
        /// Header row: a three-column grid holding the route-name dropdown in the remaining width,
        /// add/edit in a 38-wide column and remove in a 30-wide one. Add and edit share column 1
        /// and swap places by fading opacity.
        /// </summary>
        private void GetRouteControl()
        {
            Grid grid = new Grid(new ContentRectangle(0, 0, 0, 42, 1), 3, 1);
            grid.horizontal_alignment = HorizontalAlignment.Stretched;

            grid.SetColumn(1, SizeType.Absolute, 38);
            grid.SetColumn(2, SizeType.Absolute, 30);

            grid.Margin_local = new STVisual.Utility.FloatSpace(8, 4);
            route_current.Transfer(grid);

            // Dropdown
            ControlCollection collection = new ControlCollection(ContentRectangle.Stretched);
            collection.SetTag((short)UITag.TrainRoute);
            grid.Transfer(collection, 0, 0);

            Panel name_panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_engraving);
            name_panel.Mouse_visible = false;
            collection.Transfer(name_panel);

            ControlContainer container = new ControlContainer(ContentRectangle.Stretched);
            container.Margin_local = new STVisual.Utility.FloatSpace(0, 0, 30, 0);
            name_panel.TransferContent(container);

            // The label starts empty and is filled immediately, then kept current every frame.
            label_route = LabelPresets.GetDefaultCenter("", 16);
            label_route.Color = LabelPresets.Color_gold;
            container.TransferContent(label_route);
            GetCurrentRouteName();
            label_route.OnUpdate += GetCurrentRouteName;

            Button button_dropdown = ButtonPresets.Icon(new ContentRectangle(0,0,50,0,1), GraphicsCollection.Icon_down);
            button_dropdown.Margin_local = new STVisual.Utility.FloatSpace(1000, 0, 0, 0);
            button_dropdown.horizontal_alignment = HorizontalAlignment.Right;
            button_dropdown.vertical_alignment = VerticalAlignment.Stretched;
            button_dropdown.button = STMG.UI.MouseButton.Left | STMG.UI.MouseButton.Right;
            collection.Transfer(button_dropdown);

            // The name panel shows an outline while the dropdown arrow is hovered and returns to
            // the engraved look when the mouse leaves.
            button_dropdown.OnMouseEnter += () => {  name_panel.Graphics = GraphicsCollection.Panel_outline; };
            button_dropdown.OnMouseLeave += () => { name_panel.Graphics = GraphicsCollection.Panel_engraving; };

            button_dropdown.OnMouseStillTime += () =>
            {
                RoutesUI.GetSelectTooltip(button_dropdown);
            };
            // Hold and wheel over this button scroll the current column, like every other button
            // in the row.
            button_dropdown.OnMouseHold += scroll_current.ScrollVerticalWithMouseObject;
            button_dropdown.OnMouseWheel += scroll_current.ScrollVerticalWithWheel;

            button_dropdown.OnButtonPress += () =>
            {
                // Right presses are accepted by the button but ignored here; only a left press
                // opens the route list.
                if (Main.ui.Mouse.Button == STMG.UI.MouseButton.Left)
                    ExpandNameDropdown(collection, button_dropdown);
            };

            #region Add Edit Remove

            // Add
            Button button_add = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_add);
            button_add.Margin_local = new STVisual.Utility.FloatSpace(8, 0, 0, 0);
            button_add.button = STMG.UI.MouseButton.Left | STMG.UI.MouseButton.Right;
            // Add starts disabled and invisible; the remove button's OnUpdate decides on the first
            // frame whether to show it.
            button_add.Enabled = false;
            button_add.ClearAnimation();
            button_add.Opacity = 0;
            grid.Transfer(button_add, 1, 0);
            button_add.OnMouseStillTime += () =>
            {
                GetAddTooltip(button_add);
            };
            button_add.OnButtonPress += () =>
            {
                // Create new route instant - move to edit if its collapsed tho
                if (Main.ui.Mouse.Button == STMG.UI.MouseButton.Right)
                    return;

                // The new route takes the train's tint and is assigned at once, then shown in the
                // routes editor, selecting it if the editor is already open.
                World.TrainData.TrainRoute route = new World.TrainData.TrainRoute(false);
                route.color = user.tint;
                user.Navigation.SetRoute(route);

                if (RoutesUI.Opened)
                    RoutesUI.SelectRoute(user.Navigation.Route);
                else
                    RoutesUI.Open(user.Navigation.Route);
            };
            button_add.OnMouseHold += scroll_current.ScrollVerticalWithMouseObject;
            button_add.OnMouseWheel += scroll_current.ScrollVerticalWithWheel;

            // Edit
            Button button_edit = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_pencil);
            button_edit.Margin_local = new STVisual.Utility.FloatSpace(8, 0, 0, 0);
            button_edit.button = STMG.UI.MouseButton.Left | STMG.UI.MouseButton.Right;
            // Edit stays available only while routes are allowed and the train has one.
            button_edit.OnUpdate += () => { button_edit.Enabled = Main.World.Limitations.Routes && user.Navigation.Route != null; };

            grid.Transfer(button_edit, 1, 0);
            button_edit.OnMouseStillTime += () =>
            {
                GetEditTooltip(button_edit);
            };
            button_edit.OnButtonPress += () =>
            {
                if (Main.ui.Mouse.Button == STMG.UI.MouseButton.Right)
                    return;

                if (user.Navigation.Route != null)
                {
                    if (RoutesUI.Opened)
                        RoutesUI.SelectRoute(user.Navigation.Route);
                    else
                        RoutesUI.Open(user.Navigation.Route);
                }
            };
            button_edit.OnMouseHold += scroll_current.ScrollVerticalWithMouseObject;
            button_edit.OnMouseWheel += scroll_current.ScrollVerticalWithWheel;

            // Remove
            Button button_close = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_close);
            button_close.button = STMG.UI.MouseButton.Left | STMG.UI.MouseButton.Right;
            grid.Transfer(button_close, 2, 0);
            button_close.OnMouseStillTime += () =>
            {
                GetRemoveTooltip(button_close);
            };
            // Remove's Enabled flag records which state was last applied, so each transition runs
            // exactly once. A route appearing enables remove, disables add and fades add out and
            // edit in; a route disappearing does the reverse, and add becomes enabled only if
            // routes are allowed.
            button_close.OnUpdate += () =>
            {
                if (user.Navigation.Route != null && !button_close.Enabled)
                {
                    button_close.Enabled = true;
                    button_add.Enabled = false;

                    button_add.SetAnimation(AnimationPresets.Opacity(0, 0.15f));
                    button_edit.SetAnimation(AnimationPresets.Opacity(1, 0.15f));
                }
                else if (user.Navigation.Route == null && button_close.Enabled)
                {
                    button_close.Enabled = false;
                    button_add.Enabled = Main.World.Limitations.Routes;

                    button_edit.SetAnimation(AnimationPresets.Opacity(0, 0.15f));
                    button_add.SetAnimation(AnimationPresets.Opacity(1, 0.15f));
                }
            };

            button_close.OnButtonPress += () =>
            {
                if (Main.ui.Mouse.Button == STMG.UI.MouseButton.Left)
                {
                    // A left press detaches the train from its route; the per-frame checks then
                    // swap the buttons and rebuild the columns.
                    user.Navigation.SetRoute(null);
                }
            };
            #endregion

            button_close.OnMouseHold += scroll_current.ScrollVerticalWithMouseObject;
            button_close.OnMouseWheel += scroll_current.ScrollVerticalWithWheel;
        }

        /// <summary>
        /// Tooltip for the add button, which creates a new route for this train.
        /// </summary>
        private static void GetAddTooltip(IControl parent)
        {
            UIPresets.Tooltips.TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetTrainUI("add_local_route"));
        }

        public static void GetEditTooltip(IControl parent)
        {
            UIPresets.Tooltips.TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetTrainUI("edit_route"));
        }

        public static void GetRemoveTooltip(IControl parent)
        {
            UIPresets.Tooltips.TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetTrainUI("remove_route"));
        }

        /// <summary>
        /// Opens the list of all routes below the name field, or closes it if it is already open,
        /// since RemoveNestedControlsByParent reports a removal. Ids are route slot indices for
        /// SelectRoute. The current route is preselected, four rows show with a search box when
        /// there are more than six routes, otherwise five, and the arrow icon points up while the
        /// list is open.
        /// </summary>
        private void ExpandNameDropdown(IControl parent, Button button_dropdown)
        {
            if (Main.World.routes.Count == 0)
                return;

            if (Main.ui.RemoveNestedControlsByParent(parent))
                return;

            // Find options
            STVisual.Utility.GrowArray<STMG.UI.Utility.IdItem> route_array = new STVisual.Utility.GrowArray<STMG.UI.Utility.IdItem>(8);
            // Walks Capacity and skips null slots, so ids stay equal to slot positions.
            for (int i = 0; i < Main.World.routes.Capacity; i++)
            {
                if (Main.World.routes[i] != null)
                {
                    route_array.Add(new STMG.UI.Utility.IdItem(i, Main.World.routes[i].name));
                }
            }

            // Nothing opens if every slot turned out to be null.
            if (route_array.Count == 0)
                return;

            // Select options
            UIPresets.SmartTools.Dropdown route_dropdown = new UIPresets.SmartTools.Dropdown(new Microsoft.Xna.Framework.Vector2(parent.Size_local.X, 40), route_array.Count > 6 ? 4 : 5);

            if (user.Navigation.Route != null)
                route_dropdown.SetItems(user.Navigation.Route.Id, route_array.ToArray());
            else
                route_dropdown.SetItems(-1, route_array.ToArray());

            route_dropdown.Sort(STMG.UI.Utility.IdItem.Smaller);

            if (route_array.Count > 6)
                route_dropdown.AddSearch();

            route_dropdown.PlaceBellow(parent);
            route_dropdown.On_select += SelectRoute;
            route_dropdown.On_close += () => 
            {
                ((Image)button_dropdown.Content).Graphics = GraphicsCollection.Icon_down;
            };

            ((Image)button_dropdown.Content).Graphics = GraphicsCollection.Icon_up;
        }

        /// <summary>
        /// Assigns the chosen route slot to the train's navigation.
        /// </summary>
        private void SelectRoute(STMG.UI.Utility.IdItem item)
        {
            user.Navigation.SetRoute(Main.World.routes[item.id]);
        }

        /// <summary>
        /// Chooses the route name or the no-route text, then shrinks the label to fit 380 units: a
        /// text 475 wide gets zoom 380/475 = 0.8, anything narrower stays at 1.
        /// </summary>
        private void GetCurrentRouteName()
        {
            if (user.Navigation.Route == null)
                label_route.Text = Main.data.Localization.GetTrainUI("no_route");
            else
                label_route.Text = user.Navigation.Route.name;

            label_route.Zoom_local = Math.Min(1, 380 / label_route.GetSizeTextAbs.X);
        }

        /// <summary>
        /// Rebuilds the current column from scratch, with no reuse unlike the next column. It
        /// closes every old item, then builds the current node plus the following Extends-flagged
        /// nodes, or a single depot node. The first item keeps the location it got on transfer, and
        /// the rest are stacked beneath it.
        /// </summary>
        private void ValidateRouteCurrent()
        {
            if (item_current != null)
            {
                for (int i = 0; i < item_current.Length; i++)
                    item_current[i].Main_control.CloseWithAnimation(true);

                item_current = null;
            }

            // No current node, or no usable route while not heading to a depot: the column stays
            // empty, and only its scroll height is recalculated.
            if (user.Navigation.Current_node_id <= -1 || ((user.Navigation.Route == null || user.Navigation.Route_count == 0) && !user.Navigation.Going_to_the_depot))
            {
                ValidateScrollCurrent();
                return;
            }
            // Some tricks
            int skip_count = 1;
            // On a depot trip skip_count stays 1, so exactly one item is built from Current_node
            // with id 0.
            if (!user.Navigation.Going_to_the_depot)
                for (int i = 0; i < user.Navigation.Route_count - 1; i++)
                {
                    // Same wrap as in ValidateNext: current id 3 in a 5-node route checks nodes 3
                    // and 4.
                    int id = (user.Navigation.Current_node_id + i) % user.Navigation.Route.Count;
                    if (!user.Navigation.Route[id].Extends)
                        break;
                    skip_count++;
                }

            item_current = new TrainRouteCurrent[skip_count];

            float current = 0;
            for (int i = 0; i < item_current.Length; i++)
            {
                if (user.Navigation.Going_to_the_depot)
                    item_current[i] = new TrainRouteCurrent(0, user.Navigation.Current_node, this);
                else
                {
                    int id = (user.Navigation.Current_node_id + i) % user.Navigation.Route.Count;
                    item_current[i] = new TrainRouteCurrent(id, user.Navigation.Route[id], this);
                }

                route_current.Transfer(item_current[i].Main_control);

                // The first item's own position is the starting offset; each later item is placed
                // directly under the previous one.
                if (i == 0)
                    current = item_current[i].Main_control.Location_local.Y;
                else
                    item_current[i].Main_control.Location_local = new Microsoft.Xna.Framework.Vector2(0, current);
                current += item_current[i].Main_control.Size_local.Y;
            }

            ValidateScrollCurrent();
        }

        /// <summary>
        /// Sizes the current column as 100 plus the heights of all non-null items, then sets
        /// scrolling. Example: viewport 400, items totalling 500 give content 600, max scroll 200
        /// and a thumb of max(50, 400/600 × 400) ≈ 266. Unlike the next column it adds no extra 10.
        /// </summary>
        internal void ValidateScrollCurrent()
        {
            float current = 100;
            if (item_current != null)
            {
                for (int i = 0; i < item_current.Length; i++)
                {
                    if (item_current[i] != null)
                        current += item_current[i].Main_control.Size_local.Y;
                }
            }

            // Width 0 here; the collection is stretched horizontally.
            route_current.Size_local = new Microsoft.Xna.Framework.Vector2(0, current);

            float size = scroll_current.Main_control.Size.Y / scroll_current.Main_control.Zoom;
            if (size < current && size != 0)
            {
                scroll_current.SetVerticalMaxScroll((int)(current - size));
                scroll_current.SetVerticalScrollSize((int)Math.Max(50, (size / current) * size));
                scroll_current.ShowScroll();

                current = Math.Max(route_current.Location_local.Y, size - current); // Move to bottom
                if (current != route_current.Location_local.Y)
                    route_current.SetAnimation(AnimationPresets.Location(new Microsoft.Xna.Framework.Vector2(0, current), 0.1f));
            }
            else
            {
                scroll_current.SetVerticalMaxScroll(0);
                scroll_current.HideScroll();
                route_current.SetAnimation(AnimationPresets.Location(Microsoft.Xna.Framework.Vector2.Zero, 0.1f));
            }
        }

        private void ChangeWaitConditionsInternal(int id)
        {
            // No current items means nothing to re-stack.
            if (item_current == null)
                return;

            // The first item keeps its place below the route row, as ValidateRouteCurrent leaves it.
            float add = item_current[0].Main_control.Location_local.Y;
            for (int i = 0; i < item_current.Length; i++)
            {
                // Conditions can change an item's height, so every item is re-stacked from the first
                // after refreshing.
                item_current[i].InvalidateConditions();
                item_current[i].Main_control.Location_local = new Microsoft.Xna.Framework.Vector2(0, add);
                add += item_current[i].Main_control.Size_local.Y;
            }
        }

        #endregion

        #region Generic

        /// <summary>
        /// Rebuilds both columns from the train's navigation: the current column first, then the
        /// next column. Called from the constructor, the grid's per-frame check and the static
        /// ValidateNodes.
        /// </summary>
        private void ValidateNodesInternal()
        {
            ValidateRouteCurrent();
            ValidateNext();
        }

        #endregion

        #endregion

        // Drawing problem track/route
        private void DrawProblem(World.Camera camera, CustomGraphics.Drawing.DrawSpriteCollectionLayers layers, Microsoft.Xna.Framework.Color color)
        {
            // PrepareProblem picks the hovered connection fresh on every draw; nothing is drawn
            // unless it kept one.
            PrepareProblem();
            if (last_connection == null)
                return;

            // The incoming color is replaced by one whose blue and alpha both come from
            // WorldProblemIcons.GetOpacity().
            color = new Microsoft.Xna.Framework.Color(0f, 0f, WorldProblemIcons.GetOpacity(), WorldProblemIcons.GetOpacity());

            World.SignalSegment segment = last_connection.signal_segment.Segment;

            // Ghost train
            if (last_connection.signal_segment.Train != null)
                last_connection.signal_segment.Train.DrawGhost(camera, layers, color);

            // Then every connection point of the segment that belongs to the same signal segment
            // ID ghost-draws its parent user, outlining the blocked stretch.
            for (int i = 0; i < segment.Connection_points; i++)
            {
                World.User.RailsConnection connection = segment[i];
                if (connection.signal_segment.ID == last_connection.signal_segment.ID)
                    connection.Parent.User.DrawGhost(camera, layers, color);
            }
        }

        /// <summary>
        /// Installed as the map-view hook alongside DrawProblem; its body is empty, so the map view
        /// gets no overlay.
        /// </summary>
        private void DrawProblemMap(World.Camera camera, STMG.Drawing.DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer, Microsoft.Xna.Framework.Color color)
        {

        }

        /// <summary>
        /// Keeps the hovered connection only when its signal segment is held by another train and
        /// also appears among this train's path entries before Real_front.path_target; in every
        /// other case last_connection ends up null, so only segments blocking this train's planned
        /// path are highlighted.
        /// </summary>
        private void PrepareProblem()
        {
            last_connection = GetMouseConnection();

            if (last_connection == null)
                return;

            // Check if its train's problem's connection
            if (last_connection.signal_segment.Train != null && last_connection.signal_segment.Train != user)
            {
                // Only path entries up to the front's path_target are searched; entries without a
                // connection are skipped.
                for (int i = 0; i < user.Real_front.path_target; i++)
                {
                    if (user.Navigation[i].Connection == null)
                        continue;

                    if (user.Navigation[i].Connection.signal_segment != last_connection.signal_segment)
                        continue;

                    // Since we found segment in train's path, we are sure that its last connection
                    if (user.Navigation[i].Connection.signal_segment.ID == last_connection.signal_segment.ID)
                        return; 
                }                    
            }

            last_connection = null;
        }

        /// <summary>
        /// Finds the tile user under the mouse's world position and returns its closest rail
        /// connection, or null when the tile has no user.
        /// </summary>
        private World.User.RailsConnection GetMouseConnection()
        {
            World.User.TileUser tile_user = World.WorldChunkHandler.GetUserOrNull(Main.mouse.mouse_world);
            return tile_user == null ? null : World.Build.BuildRails.GetClosestConnection(Main.mouse.mouse_world, tile_user);
        }
    }
}
