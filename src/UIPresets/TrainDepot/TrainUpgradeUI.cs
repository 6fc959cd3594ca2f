/*
 * Runs a single upgrade window that rebuilds existing trains with a chosen wagon list,
 * item_change. The user picks a target: one train, the trains of a route, or every train whose
 * wagons match a preset. The user also picks how many of those trains to change and which depot
 * builds the replacements. The static Open overloads create the window if needed and call a Select
 * overload, which stores target, target_obj and count and calls UpdateSelection to re-sum the buy
 * and upkeep prices and refresh the labels and previews. UpdateItem only marks the window invalid,
 * so the per-frame Update does the recompute. Confirming charges each train separately, queues its
 * destruction on remove_tasks, adds a queue entry to the chosen depot and then reopens the window
 * on the same target.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets.SmartTools;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using STMG.UI;
using STMG.UI.Control;
using STMG.UI.Utility;
using STVisual.Utility;
using Label = STMG.UI.Control.Label;
using TrainData = Sweet_Transit.World.TrainData;

namespace Sweet_Transit.UIPresets.TrainDepot
{
    /// <summary>
    /// At most one instance is live at a time, held in the static main together with main_grid. The
    /// constructor is private, so windows come only from the Open overloads.
    /// </summary>
    public class TrainUpgradeUI
    {
        /// <summary>
        /// The numeric value of each kind doubles as the IdItem id in the target dropdown, and
        /// SelectTarget casts it back.
        /// </summary>
        enum Target { Train, Route, Preset }

        private const int Width = 1000;

        /// <summary>
        /// Pixel heights of main_grid's five rows, from top to bottom. CalculateSizeFromParts sums
        /// them with Width to size the window.
        /// </summary>
        private const int Header_height = 53;
        private const int Settings_height = 60;
        private const int Preview_height = 180;
        private static int Cost_height => TrainPresetUI.Cost_height;
        private const int State_height = 60;

        /// <summary>
        /// Close nulls both statics, so a closed window reads as not opened. A grid that is still
        /// fading out also counts as not opened.
        /// </summary>
        public static bool Opened => main != null && !main_grid.Closing && main_grid.Ui != null;

        /// <summary>
        /// Static, so it outlives the instance and a reopened window appears where the last one was
        /// dragged.
        /// </summary>
        private static Vector2 last_position;
        /// <summary>
        /// Cursor position minus the window's local location at the start of a drag, in the
        /// parent's unzoomed units.
        /// </summary>
        private Vector2 drag_offset;
        private static TrainUpgradeUI main;

        private static Grid main_grid;
        private Label label_state;

        private Label label_count;
        private Label label_target;
        private Button button_target;
        private Label label_select;
        private Button button_select;
        private Label label_depot;
        private Button button_depot;

        /// <summary>
        /// The wagon list every chosen train is rebuilt into. The constructor starts it at the
        /// first preset, and UpdateItem replaces it.
        /// </summary>
        private TrainData.WagonList item_change;

        /// <summary>
        /// selected previews the current target's wagons and wagons previews item_change. Both are
        /// created in GetPreview.
        /// </summary>
        private TrainPresetWagons selected, wagons;
        private TrainDepotUser depot;

        /// <summary>
        /// price is the buy side of the whole change: removals of old wagons plus builds of new
        /// ones. price_upkeep sums the removed wagons' upkeep and is inverted before the new
        /// wagons' upkeep is added.
        /// </summary>
        private BuildCost price, price_upkeep;
        private PresetCostUI buy_cost, upkeep_cost;

        /// <summary>
        /// total is how many trains the target held when selected. count is how many of them will
        /// be changed, set through the slider from 1 to the current maximum.
        /// </summary>
        private int count, total;

        private Target target;
        /// <summary>
        /// Holds a Train, TrainRoute or WagonList to match target. It is cast back in
        /// UpdateSelection, GetMaxCount and Upgrade.
        /// </summary>
        private object target_obj;

        public IControl Main_control => main_grid;

        /// <summary>
        /// Set by UpdateItem and cleared at the start of UpdateSelection.
        /// </summary>
        private bool invalid;

        /// <summary>
        /// Every caller has already checked that presets and depots are non-empty, so index 0 and
        /// GetFirst have something to return. GetMainControl must come first because every later
        /// Get method transfers into main_grid. GetPreview and GetSettings create the previews,
        /// labels and buttons that Select and UpdateSelection write to.
        /// </summary>
        private TrainUpgradeUI()
        {
            item_change = Main.World.train_presets[0];
            depot = Main.World.depots.GetFirst();
            price = new BuildCost();
            price_upkeep = new BuildCost();
            
            GetMainControl();
            GetPreview();
            GetSettings();
            GetState();
            GetCost();
            GetTrim();
            GetHeader();
            
            Main.ui_gui.Transfer(main_grid);

            main_grid.OnSizeChange += () => ControlPlacement.ClampToScreen(main_grid, Main.window.GWidth, Main.window.GHeight);
        }

        /// <summary>
        /// An open window is only raised. Otherwise, with at least one preset, the window opens on
        /// the first preset, using the depot closest to the camera focus.
        /// </summary>
        public static void Open(TrainDepotUser depot)
        {
            if (Opened)
            {
                Main.ui_gui.MoveToTop(main.Main_control);
                return;
            }
            if (Main.World.train_presets.Count == 0) return;

            if (Main.World.train_presets.Count > 0)
            {
                Open(Main.World.train_presets[0], null);
            }
            else if (Main.World.routes.Count > 0)
            {
                Open(Main.World.routes.GetFirst(), null);
            }
            else if (Main.World.trains.count > 0)
            {
                Open(Main.World.trains.GetFirst(), null);
            }
        }
        /// <summary>
        /// Reuses an open instance or builds one. Without a given depot, the depot nearest the
        /// train is used. Select resets count and total to 1.
        /// </summary>
        public static void Open(Train train, TrainDepotUser depot)
        {
            if (Main.World.train_presets.Count == 0) return;
            if (Main.World.depots.count == 0) return;

            if (!Opened) main = new TrainUpgradeUI();
            main.depot = depot ?? GetClosestDepot(train.position);
            main.Select(train);
            if (main != null) Main.ui_gui.MoveToTop(main.Main_control);
        }
        /// <summary>
        /// Without a given depot, this uses the depot nearest the route's first train, or nearest
        /// the camera focus when the route has no trains.
        /// </summary>
        public static void Open(TrainRoute route, TrainDepotUser depot)
        {
            if (Main.World.train_presets.Count == 0) return;
            if (Main.World.depots.count == 0) return;

            if (!Opened) main = new TrainUpgradeUI();
            if (route.Train_count > 0) main.depot = depot ?? GetClosestDepot(route.Users[0].Parent.position);
            else main.depot = depot ?? GetClosestDepot(Main.World.camera.look_at_position);
            main.Select(route);
            Main.ui_gui.MoveToTop(main.Main_control);

        }
        /// <summary>
        /// Selecting a preset sets count to the number of trains currently matching it.
        /// </summary>
        public static void Open(TrainData.WagonList item, TrainDepotUser depot)
        {
            if (Main.World.train_presets.Count == 0) return;
            if (Main.World.depots.count == 0) return;

            if (!Opened) main = new TrainUpgradeUI();
            main.depot = depot ?? GetClosestDepot(Main.World.camera.look_at_position);
            main.Select(item);
            Main.ui_gui.MoveToTop(main.Main_control);

        }
        /// <summary>
        /// A single depot is returned without a scan. Otherwise every slot up to Capacity is
        /// checked and empty slots are skipped. The first depot found is taken regardless of
        /// distance because closest is still -1, and later ones replace it only when strictly
        /// nearer. Example: depots at distances 30, 10 and 20 give the one at 10. A tie keeps the
        /// earlier slot. Null comes back only when no slot holds a depot.
        /// </summary>
        private static TrainDepotUser GetClosestDepot(Vector3 position)
        {
            if (Main.World.depots.count == 1)
            {
                return Main.World.depots.GetFirst();
            }

            int closest = -1;
            float closest_distance = 0f;

            for (int i = 0; i < Main.World.depots.Capacity; i++)
            {
                if (Main.World.depots[i] == null) continue;

                float distance = Vector3.Distance(position, Main.World.depots[i].position);
                if (distance < closest_distance || closest == -1)
                {
                    closest = i;
                    closest_distance = distance;
                }
            }

            if (closest != -1)
            {
                return Main.World.depots[closest];
            }

            return null;
        }

        public static void Close()
        {
            // Once main is null, Opened is false at once, so an Open call during the close
            // animation builds a fresh instance.
            if (!Opened) return;

            main = null;
            main_grid.CloseWithAnimation(true);
            main_grid = null;
        }

        /// <summary>
        /// Only flags the change. Several calls in one frame cost a single UpdateSelection on the
        /// next Update.
        /// </summary>
        internal static void UpdateItem(TrainData.WagonList item)
        {
            if (!Opened) return;
            main.item_change = item;
            main.invalid = true;
        }

        /// <summary>
        /// Hooked to main_grid.OnUpdate, so it runs once per frame. It does any deferred recompute,
        /// replaces a destroyed depot, refreshes the buy cost and sets the state message.
        /// </summary>
        private void Update()
        {
            if (invalid) UpdateSelection();

            // When the chosen depot is gone, the window falls back to the first remaining depot,
            // or closes when none is left.
            if (depot.destroyed)
            {
                if (Main.World.depots.count == 0)
                {
                    Close();
                }
                else
                {
                    depot = Main.World.depots.GetFirst();
                    label_depot.Text = GetDepotName(depot.global_id);
                }
            }
            
            // Re-evaluated every frame, so the Valid flag and the message below follow changes
            // made elsewhere while the window stays open.
            price.Update();
            buy_cost.Update(price);

            // Messages have a priority order: a train longer than the depot allows wins over a
            // cost problem. Both lengths are rounded by the same TrainPresetUI helper, as in
            // CanUpgrade.
            if (TrainPresetUI.GetRoundedLength(item_change.GetLength()) > TrainPresetUI.GetRoundedLength(depot.Data.Max_train_length))
            {
                label_state.Text = Main.data.Localization.GetDepotUI("build_depot_to_short");
                label_state.Opacity = 1f;
            }
            else if (!price.Valid)
            {
                // The text depends on whether a warehouse exists at all.
                if (Main.World.warehouse == null) label_state.Text = Main.data.Localization.GetDepotUI("build_no_warehouse");
                else label_state.Text = Main.data.Localization.GetDepotUI("build_not_enough_goods");
                label_state.Opacity = 1f;
            }
            else
            {
                // Hiding the label through opacity keeps the state row's height fixed.
                label_state.Opacity = 0f;
            }
        }
        private void Select(Train train)
        {
            target = Target.Train;
            target_obj = train;
            count = 1;
            total = count;
            UpdateSelection();
        }
        private void Select(TrainRoute route)
        {
            target = Target.Route;
            target_obj = route;
            count = route.Train_count;
            total = count;
            UpdateSelection();
        }
        /// <summary>
        /// total is the number of trains whose wagons match item at this moment.
        /// </summary>
        private void Select(TrainData.WagonList item)
        {
            target = Target.Preset;
            target_obj = item;
            count = GetMaxCount();
            total = count;
            UpdateSelection();
        }
        /// <summary>
        /// Rebuilds everything derived from target, target_obj, count and item_change. OnUpdate on
        /// button_select is cleared first because each case adds its own enabling rule; otherwise
        /// the rules would pile up with every call. Both prices are cleared and summed again from
        /// scratch.
        /// </summary>
        private void UpdateSelection()
        {
            invalid = false;
            button_select.OnUpdate.Clear();
            price.Clear();
            price_upkeep.Clear();
            label_depot.Text = GetDepotName(depot.global_id);

            switch (target)
            {
                case Target.Train:
                    Train train = (Train)target_obj;
                    // A train destroyed since it was selected is swapped for the first remaining
                    // train. With no trains left, the window closes and the method stops before
                    // touching prices.
                    if (train.destroyed)
                    {
                        if (Main.World.trains.count > 0)
                        {
                            train = Main.World.trains.GetFirst();
                            target_obj = train;
                        }
                        else
                        {
                            Close();
                            return;
                        }
                    }

                    // The preview gets its own WagonList built from the train's wagons.
                    selected.SetItem(new TrainData.WagonList(train.wagons));
                    selected.SetColor(train.tint);
                    wagons.SetColor(train.tint);

                    label_target.Text = Main.data.Localization.GetTrainUI("train");
                    label_select.Text = train.name;

                    // The select dropdown only makes sense when another train exists to switch to.
                    button_select.OnUpdate += () =>
                    {
                        button_select.Enabled = Main.World.trains.count > 1;
                    };

                    // Example: a 3-wagon train upgraded into a 4-wagon item_change adds 3 removals
                    // and 3 upkeeps, then 4 builds and 4 upkeeps after the inversion.
                    AddRemoveCost(train);
                    price_upkeep.Invert();
                    AddCost(1);
                    break;
                case Target.Route:
                    TrainRoute route = (TrainRoute)target_obj;
                    GrowArrayRead<TrainNavigation> users = route.Users;
                    // The preview shows only the route's first train. A route with no trains
                    // leaves the preview on whatever it showed before.
                    if (route.Train_count > 0)
                    {
                        Train first_train = users[0].Parent;
                        selected.SetItem(new TrainData.WagonList(first_train.wagons));
                        selected.SetColor(first_train.tint);
                        wagons.SetColor(first_train.tint);
                    }
                    
                    label_select.Text = route.name;
                    label_target.Text = Main.data.Localization.GetTrainUI("route");

                    button_select.OnUpdate += () =>
                    {
                        button_select.Enabled = Main.World.routes.Count > 1;
                    };

                    // Only the first count trains of the route are charged. Min keeps the build
                    // side at the same number when the route has fewer trains than count. Example:
                    // 5 trains with count 3 give 3 removals and AddCost(3).
                    for (int i = 0; i < users.Count && i < count; i++)
                    {
                        AddRemoveCost(users[i].Parent);
                    }
                    price_upkeep.Invert();
                    AddCost(System.Math.Min(users.Count, count));
                    break;
                default:
                    TrainData.WagonList item = (TrainData.WagonList)target_obj;
                    selected.SetItem(item);
                    selected.SetColor(Color.White);
                    wagons.SetColor(Color.White);

                    label_select.Text = item.name;
                    label_target.Text = Main.data.Localization.GetDepotUI("train_preset");

                    button_select.OnUpdate += () =>
                    {
                        button_select.Enabled = Main.World.train_presets.Count > 1;
                    };
                    // Every train in the world is checked. MatchAndAddRemoveCost stops charging
                    // once _count reaches count, so _count ends as the number actually charged.
                    // Example: 6 matching trains with count 4 give 4 removals and 4 builds.
                    int _count = 0;
                    Main.World.trains.Invoke(train =>
                    {
                        MatchAndAddRemoveCost(train, item, ref _count);
                    });
                    price_upkeep.Invert();
                    AddCost(_count);
                    break;
            }

            // Both totals are updated before they are pushed into the two cost panels.
            price.Update();
            price_upkeep.Update();

            buy_cost.Set(price, false);
            upkeep_cost.Set(price_upkeep, false);
            buy_cost.Update(price);

            // Deferred through remove_tasks, so count is clamped to the maximum found after the
            // world's pending removals have run.
            Main.World.remove_tasks.Add(() =>
            {
                this.count = System.Math.Min(this.count, GetMaxCount());
            }, true);
        }
        /// <summary>
        /// The parameter count is the running tally shared across the Invoke lambda. It shadows the
        /// field, and the field this.count is the limit.
        /// </summary>
        private void MatchAndAddRemoveCost(Train train, TrainData.WagonList item, ref int count)
        {
            if (!Matches(train, item)) return;
            if (count >= this.count) return;
            AddRemoveCost(train);
            count++;
        }
        /// <summary>
        /// Each wagon adds its removal cost to price and its upkeep to price_upkeep.
        /// </summary>
        private void AddRemoveCost(Train train)
        {
            for (int i = 0; i < train.wagons.Length; i++)
            {
                price.AddRemoveCost(train.wagons[i].entity);
                price_upkeep.AddUpkeepCost(train.wagons[i].entity);
            }
        }
        /// <summary>
        /// The whole of item_change is added once per train. A count of 0 adds nothing.
        /// </summary>
        private void AddCost(int count)
        {
            for (int i = 0; i < count; i++)
            {
                for (int j = 0; j < item_change.Count; j++)
                {
                    price.AddBuildCost(item_change.Wagons[j].entity);
                    price_upkeep.AddUpkeepCost(item_change.Wagons[j].entity);
                }
            }
        }
        #region GUI
        /// <summary>
        /// A single column with five pixel rows. The window starts transparent and fades in through
        /// SetAnimation. A press anywhere on it raises it above other windows.
        /// </summary>
        private void GetMainControl()
        {
            main_grid = new Grid(ContentRectangle.Zero, 1, 5, SizeType.PIXEL);
            main_grid.horizontal_alignment = HorizontalAlignment.Center;
            main_grid.vertical_alignment = VerticalAlignment.Middle;

            main_grid.Location_local = last_position;
            main_grid.Opacity = 0f;

            main_grid.OnMouseActionPress += () => Main.ui_gui.MoveToTop(main_grid);
            main_grid.OnUpdate += Update;

            main_grid.SetColumn(0, SizeType.PIXEL, Width);
            main_grid.SetRow(0, SizeType.PIXEL, Header_height);
            main_grid.SetRow(1, SizeType.PIXEL, Settings_height);
            main_grid.SetRow(2, SizeType.PIXEL, Preview_height);
            main_grid.SetRow(3, SizeType.PIXEL, Cost_height);
            main_grid.SetRow(4, SizeType.PIXEL, State_height);
            main_grid.CalculateSizeFromParts();

            main_grid.SetAnimation(AnimationPresets.Opacity(1f, 0.08f, Keyframe.EaseIn));
            main_grid.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.1F));
        }
        private void GetTrim()
        {
            Image trim = new Image(ContentRectangle.Zero, GraphicsCollection.Panel_trim);
            trim.horizontal_alignment = HorizontalAlignment.Stretch;
            trim.vertical_alignment = VerticalAlignment.Stretch;
            trim.Mouse_visible = false;
            // The trim covers rows 1 to the last row, leaving the header uncovered.
            main_grid.Transfer(trim, 0, 1, main_grid.Columns_count, main_grid.Rows_count - 1);
        }
        private void GetHeader()
        {
            Panel header = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_leather_header);
            header.use_multi_texture = true;
            main_grid.Transfer(header, 0, 0, 1, 1);

            ControlCollection collection = new ControlCollection(ContentRectangle.Stretched);
            header.TransferContent(collection);

            Label label = LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetBuildMode("upgrade"), 20f);
            label.Color = LabelPresets.Color_gold;
            collection.Transfer(label);

            Button button = ButtonPresets.EngravingIcon(new ContentRectangle(0f, 0f, 42f, 32f, 1f), GraphicsCollection.Icon_close);
            button.horizontal_alignment = HorizontalAlignment.Right;
            button.vertical_alignment = VerticalAlignment.Top;
            button.Margin_local = new FloatSpace(5f, 15f, 5f, 6f);
            collection.Transfer(button);

            button.OnButtonPress += Close;
            button.OnMouseStillTime += () => GetCloseTooltip(button);

            // Dragging the header moves the window. Releasing it runs the screen clamp through
            // OnSizeChange.
            header.OnMousePress += StartWindowDrag;
            header.OnMouseHold += WindowDrag;
            header.OnMouseRelease += () => main_grid.OnSizeChange.Invoke();
        }
        /// <summary>
        /// Converts the cursor from screen to parent-local units by subtracting the parent's global
        /// location and dividing by its zoom. Example: parent at (100,50) with zoom 2 and the mouse
        /// at (300,250) give (100,100); a window at (80,90) gives an offset of (20,10).
        /// </summary>
        private void StartWindowDrag()
        {
            ContentRectangle parent = Main_control.Parent.GetRectangleGlobal();
            drag_offset = ((Main_control.Ui.Mouse.Position.ToVector2() - parent.global.Location) / parent.global.zoom - Main_control.Location_local);
        }
        /// <summary>
        /// Repeats the conversion and subtracts the stored offset, so the grab point stays under
        /// the cursor. The result is also kept in last_position for the next window.
        /// </summary>
        private void WindowDrag()
        {
            ContentRectangle parent = Main_control.Parent.GetRectangleGlobal();
            Vector2 result = (Main_control.Ui.Mouse.Position.ToVector2() - parent.global.Location) / parent.global.zoom - drag_offset;
            Main_control.Location_local = result;
            last_position = result;
        }
        private void GetCloseTooltip(IControl parent)
        {
            TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetGeneral("close"));
        }

        private void GetSettings()
        {
            Panel backing = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey);
            backing.use_multi_texture = true;
            main_grid.Transfer(backing, 0, 1, 1, 1);

            // Three relative columns: the depot dropdown, the count label and the confirm button.
            // The last column is fixed at 200 px.
            Grid settings = new Grid(ContentRectangle.Stretched, 3, 1, SizeType.RELATIVE);
            settings.SetColumn(settings.Columns_count - 1, SizeType.PIXEL, 200f);
            backing.TransferContent(settings);

            Button build = ButtonPresets.EngravingBig(ContentRectangle.Stretched, Main.data.Localization.GetGeneral("confirm"));
            build.SetTag(18);
            build.OnButtonPress += Upgrade;
            // CanUpgrade is re-checked every frame, so the button follows cost, length and depot
            // changes.
            build.OnUpdate += () => build.Enabled = CanUpgrade();
            settings.Transfer(build, settings.Columns_count - 1, 0, 1, 1);

            label_count = LabelPresets.GetDefaultCenter("" , 16f);
            label_count.Color = LabelPresets.Color_gold;
            label_count.Mouse_visible = true;
            label_count.Margin_local = new FloatSpace(25f, 10f);
            settings.Transfer(label_count, 1, 0, 1, 1);
            label_count.OnMouseEnter += () => label_count.SetAnimation(AnimationPresets.Zoom(1f, 0.15f));
            label_count.OnMouseLeave += () => label_count.SetAnimation(AnimationPresets.Zoom(0.88888889f, 0.15f));
            string _count_text = Main.data.Localization.GetDepotUI("select");
            label_count.OnMouseStillTime += () => GetCopiesTooltip(label_count);
            // The localized template gets {amount} and {total} replaced each frame, for example 3
            // and 5. With total at 1 or less, the label turns silver and stops taking the mouse,
            // so the slider and tooltip cannot open.
            label_count.OnUpdate += () =>
            {
                label_count.Text = _count_text.Replace("{amount}", count.ToString()).Replace("{total}", total.ToString());

                if (total <= 1)
                {
                    label_count.Color = LabelPresets.Color_silver;
                    label_count.Mouse_visible = false;
                }
                else
                {
                    label_count.Color = LabelPresets.Color_gold;
                    label_count.Mouse_visible = true;
                }
            };
            label_count.OnMousePress += OpenCountControl;

            settings.Transfer(GetDropdown(ExpandDepotDropdown, out label_depot, out button_depot), 0, 0, 1, 1);
            label_depot.Text = GetDepotName(depot.global_id);
            // The depot dropdown is only enabled with more than one depot to choose from.
            button_depot.OnUpdate += () => button_depot.Enabled = Main.World.depots.count > 1;
        }
        /// <summary>
        /// Computed fresh on each call. For a preset, this means a full scan of the trains with
        /// Matches.
        /// </summary>
        private int GetMaxCount()
        {
            if (target == Target.Train)
            {
                return 1;
            }
            else if (target == Target.Route)
            {
                return ((TrainRoute)target_obj).Train_count;
            }
            else
            {
                int _count = 0;
                TrainData.WagonList _item = (TrainData.WagonList)target_obj;
                Main.World.trains.Invoke(train => CountTrains(train, _item, ref _count));
                return _count;
            }
        }
        public static void GetCopiesTooltip(IControl parent)
        {
            TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetDepotUI("copies"));
        }
        private void CountTrains(Train train, TrainData.WagonList item, ref int count)
        {
            if (Matches(train, item)) count++;
        }
        /// <summary>
        /// The slider is not offered when at most one train can be chosen. It is placed in the
        /// tooltip layer, centred below the count label and pushed 10 px lower. It reads the live
        /// count and reports changes to ChangeItemCount.
        /// </summary>
        private void OpenCountControl()
        {
            int max_count = GetMaxCount();

            if (max_count <= 1) return;

            IControl slider = SliderPresets.GetHorizontalPanel(1, max_count, 1, max_count, () => count, ChangeItemCount);

            Main.ui_tooltip.Transfer(slider);
            slider.Absolute_position = true;
            ControlPlacement.MoveBellowMiddleControl(label_count, slider);
            slider.Location_local = new Vector2(slider.Location_local.X, slider.Location_local.Y + 10f);
            Main.ui.AddNestedControl(slider, label_count);
        }
        /// <summary>
        /// Repeated values are ignored so that dragging across the same notch does not trigger a
        /// full recompute. Any other value re-sums both prices through UpdateSelection.
        /// </summary>
        private void ChangeItemCount(int value)
        {
            if (count == value) return;
            count = value;
            UpdateSelection();
        }

        /// <summary>
        /// Shared builder for the three dropdowns. It returns the engraved panel and hands out its
        /// label and arrow button. Pressing the button passes the panel to expand so that the list
        /// can be placed under it, and hovering outlines the panel.
        /// </summary>
        private IControl GetDropdown(System.Action<IControl> expand, out Label label, out Button button)
        {
            Panel panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_engraving);
            panel.Use_scissors = true;
            ControlCollection split = new ControlCollection(ContentRectangle.Stretched);
            panel.TransferContent(split);

            label = LabelPresets.GetDefaultCenter("label", 16f);
            label.Color = LabelPresets.Color_gold;
            split.Transfer(label);

            button = ButtonPresets.Icon(new ContentRectangle(0f, 0f, 50f, 0f, 1f), GraphicsCollection.Icon_down);
            button.horizontal_alignment = HorizontalAlignment.Right;
            button.vertical_alignment = VerticalAlignment.Stretch;
            button.Margin_local = new FloatSpace(10000f, 0f, 0f, 0f);
            split.Transfer(button);

            button.OnMouseEnter += () => panel.Graphics = GraphicsCollection.Panel_outline;
            button.OnMouseLeave += () => panel.Graphics = GraphicsCollection.Panel_engraving;
            button.OnButtonPress += () => expand(panel);

            return panel;
        }
        /// <summary>
        /// Lists only the target kinds that have at least one object. Each item id is the Target
        /// value, which SelectTarget switches on.
        /// </summary>
        private void ExpandTargetDropwdown(IControl parent)
        {
            GrowArray<IdItem> items = new GrowArray<IdItem>(2);
            if (Main.World.trains.count > 0) items.Add(new IdItem((int)Target.Train, Main.data.Localization.GetTrainUI("train")));
            if (Main.World.routes.Count > 0) items.Add(new IdItem((int)Target.Route, Main.data.Localization.GetTrainUI("route")));
            if (Main.World.train_presets.Count > 0) items.Add(new IdItem((int)Target.Preset, Main.data.Localization.GetDepotUI("train_preset")));


            SmartTools.Dropdown dropdown = new SmartTools.Dropdown(parent.Size_local, 10);
            dropdown.SetItems((int)target, items.ToArray());
            dropdown.PlaceBellow(parent);
            dropdown.On_select += SelectTarget;
            // The arrow points up while the list is open and back down when it closes.
            dropdown.On_close += () => ((Image)button_target.Content).Graphics = GraphicsCollection.Icon_down;
            ((Image)button_target.Content).Graphics = GraphicsCollection.Icon_up;
        }
        /// <summary>
        /// Switching kind always selects the first object of that kind.
        /// </summary>
        private void SelectTarget(IdItem item)
        {
            switch (item.id)
            {
                case (int)Target.Train:
                    Select(Main.World.trains.GetFirst());
                    break;
                case (int)Target.Route:
                    Select(Main.World.routes.GetFirst());
                    break;
                case (int)Target.Preset:
                    Select(Main.World.train_presets[0]);
                    break;
            }
        }
        /// <summary>
        /// For trains and routes, i walks the slots while _i counts the filled ones, so the loop
        /// ends after the last live object. Each item id is the slot index, which SelectSelection
        /// uses to index back. The list is sorted, and a search box is added above 10 entries.
        /// Presets use the wagon-picture dropdown instead.
        /// </summary>
        private void ExpandSelectDropwdown(IControl parent)
        {
            int selected = -1;
            GrowArray<IdItem> items;
            switch (target)
            {
                case Target.Train:
                    items = new GrowArray<IdItem>(Main.World.trains.count);
                    for (int i = 0, _i = 0; _i < Main.World.trains.count; i++)
                    {
                        if (Main.World.trains[i] == null) continue;
                        _i++;
                        if (Main.World.trains[i] == target_obj) selected = i;
                        items.Add(new IdItem(i, Main.World.trains[i].name));
                    }
                    break;
                case Target.Route:
                    items = new GrowArray<IdItem>(Main.World.routes.Count);
                    for (int i = 0, _i = 0; _i < Main.World.routes.Count; i++)
                    {
                        if (Main.World.routes[i] == null) continue;
                        _i++;
                        if (Main.World.routes[i] == target_obj) selected = i;
                        items.Add(new IdItem(i, Main.World.routes[i].name));
                    }
                    break;
                case Target.Preset:
                default:
                    if (depot != null)
                    {
                        ExpandWagonDropdown(parent);
                    }
                    return;
            }

            // With nothing to list, no dropdown is shown and the arrow stays down.
            if (items.Count == 0) return;

            SmartTools.Dropdown dropdown = new SmartTools.Dropdown(parent.Size_local, 10);
            dropdown.SetItems(selected, items.ToArray());
            dropdown.Sort(IdItem.Smaller);
            if (items.Count > 10) dropdown.AddSearch();
            dropdown.PlaceBellow(parent);
            dropdown.On_select += SelectSelection;
            dropdown.On_close += () => ((Image)button_select.Content).Graphics = GraphicsCollection.Icon_down;
            ((Image)button_select.Content).Graphics = GraphicsCollection.Icon_up;
        }
        /// <summary>
        /// Builds one wagon preview per preset, drawn against the chosen depot's maximum length.
        /// The picked index comes back as an IdItem without a name. Nothing opens when there is
        /// only one preset or none.
        /// </summary>
        private void ExpandWagonDropdown(IControl parent)
        {
            if (Main.World.train_presets.Count <= 1) return;

            GrowArray<IControl> dropdown_item = new GrowArray<IControl>(Main.World.train_presets.Count);
            for (int i = 0; i < Main.World.train_presets.Count; i++)
            {
                dropdown_item.Add(TrainDepotUI.GetWagons(Main.World.train_presets[i], Color.White, depot.Data.Max_train_length, null)); 
            }

            ButtonPresets.PopulateEngravingDropdown(dropdown_item.ToArray(), parent.Parent, i => SelectSelection(new IdItem(i, null)), () => ((Image)button_select.Content).Graphics = GraphicsCollection.Icon_down, 10, 70f, true);

            ((Image)button_select.Content).Graphics = GraphicsCollection.Icon_up;
        }
        /// <summary>
        /// The id is read as an index into the collection for the current target kind.
        /// </summary>
        private void SelectSelection(IdItem item)
        {
            switch (target)
            {
                case Target.Train:
                    Select(Main.World.trains[item.id]);
                    break;
                case Target.Route:
                    Select(Main.World.routes[item.id]);
                    break;
                case Target.Preset:
                default:
                    Select(Main.World.train_presets[item.id]);
                    break;
            }
        }
        /// <summary>
        /// Uses the same slot walk as the select dropdown. The slot index is both the item id and
        /// the number GetDepotName indexes with, and SelectDepot indexes depots with it.
        /// </summary>
        private void ExpandDepotDropdown(IControl parent)
        {
            GrowArray<IdItem> items = new GrowArray<IdItem>(Main.World.depots.count);
            for (int i = 0, _i = 0; _i < Main.World.depots.count; i++)
            {
                if (Main.World.depots[i] == null) continue;
                _i++;
                items.Add(new IdItem(i, GetDepotName(i)));
            }

            SmartTools.Dropdown dropdown = new SmartTools.Dropdown(parent.Size_local, 10);
            dropdown.SetItems(depot?.global_id ?? -1, items.ToArray());
            dropdown.Sort(IdItem.Smaller);
            dropdown.PlaceBellow(parent);
            dropdown.On_select += SelectDepot;
            dropdown.On_close += () => ((Image)button_depot.Content).Graphics = GraphicsCollection.Icon_down;
            ((Image)button_depot.Content).Graphics = GraphicsCollection.Icon_up;
        }
        /// <summary>
        /// Only the depot and its label change. Prices are not recomputed, since the depot does not
        /// enter them.
        /// </summary>
        private void SelectDepot(IdItem item)
        {
            depot = Main.World.depots[item.id];
            label_depot.Text = GetDepotName(depot.global_id);
        }
        private static string GetDepotName(int id)
        {
            // Indexes the depot collection directly with the number given.
            return Main.World.depots[id].Data.name;
        }

        private void GetPreview()
        {
            Panel backing = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_metal_background);
            backing.use_multi_texture = true;
            main_grid.Transfer(backing, 0, 2, 1, 1);

            // Three rows and three columns: row 0 holds the target and select dropdowns, row 1 the
            // current wagons and row 2 the new wagons. Column 0 fits the two labels, and the first
            // label spans rows 0 and 1.
            Grid preview = new Grid(ContentRectangle.Stretched, 3, 3, SizeType.RELATIVE);
            backing.TransferContent(preview);

            preview.SetRow(0, SizeType.PIXEL, 40f);
            preview.SetColumn(0, SizeType.FIT, 1f);

            Label change_to = LabelPresets.GetDefaultCenter(Main.data.Localization.GetDepotUI("match"), 16f);
            change_to.Color = LabelPresets.Color_silver;
            change_to.Margin_local = new FloatSpace(32f);
            preview.Transfer(change_to, 0, 0, 1, 2);

            preview.Transfer(GetDropdown(ExpandTargetDropwdown, out label_target, out button_target), 1, 0, 1, 1);
            preview.Transfer(GetDropdown(ExpandSelectDropwdown, out label_select, out button_select), 2, 0, 1, 1);

            Label into = LabelPresets.GetDefaultCenter(Main.data.Localization.GetDepotUI("new"), 16);
            into.Color = LabelPresets.Color_silver;
            into.Margin_local = new FloatSpace(32f);
            preview.Transfer(into, 0, 2, 1, 1);

            selected = new TrainPresetWagons(TrainPresetWagons.Parent.UpgradePreview);
            preview.Transfer(selected.Main_control, 1, 1, preview.Columns_count - 1, 1);

            wagons = new TrainPresetWagons(TrainPresetWagons.Parent.Upgrade);
            wagons.SetItem(item_change);
            preview.Transfer(wagons.Main_control, 1, 2, preview.Columns_count - 1, 1);
        }
        private void GetCost()
        {
            Panel backing = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey);
            backing.use_multi_texture = true;
            main_grid.Transfer(backing, 0, 3, 1, 1);

            // Two equal columns: the buy cost on the left and the upkeep cost on the right.
            Grid colors = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.RELATIVE);
            backing.TransferContent(colors);

            buy_cost = new PresetCostUI(Main.data.Localization.GetDepotUI("cost_buy"));
            upkeep_cost = new PresetCostUI(Main.data.Localization.GetDepotUI("cost_upkeep"));
            colors.Transfer(buy_cost.Main_control, 0, 0, 1, 1);
            colors.Transfer(upkeep_cost.Main_control, 1, 0, 1, 1);
        }
        private void GetState()
        {
            Panel state_panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey);
            state_panel.use_multi_texture = true;
            // Placed in the last row, which the state message fills.
            main_grid.Transfer(state_panel, 0, main_grid.Rows_count - 1, 1, 1);

            ControlCollection collection = new ControlCollection(ContentRectangle.Stretched);
            collection.Margin_local = new FloatSpace(0f, 0f, 0f, 4f);
            state_panel.TransferContent(collection);
            label_state = LabelPresets.GetDefaultCenter("", 16f);
            label_state.Margin_local = new FloatSpace(16f);
            label_state.Color = LabelPresets.Color_red;
            collection.Transfer(label_state);
        }
        #endregion

        #region Upgrade
        /// <summary>
        /// Window-level check for the confirm button. It rejects a train that is too long for the
        /// depot, a world without depots, an invalid price unless edit mode is on, and an empty
        /// wagon list.
        /// </summary>
        private bool CanUpgrade()
        {
            if (TrainPresetUI.GetRoundedLength(item_change.GetLength()) > TrainPresetUI.GetRoundedLength(depot.Data.Max_train_length)) return false;
            if (Main.World.depots.count <= 0) return false;
            if (!Main.World.edit_mode && !price.Valid) return false;
            if (item_change.Wagons.Length == 0) return false;
            return true;
        }

        /// <summary>
        /// Each case charges and queues its trains, then defers reopening on the same target
        /// through remove_tasks. The reopened window runs Select again against the world after the
        /// destroyed trains are gone; for a single train, UpdateSelection then falls back to the
        /// first remaining train.
        /// </summary>
        private void Upgrade()
        {
            switch (target)
            {
                case Target.Train:
                    Train train = (Train)target_obj;
                    Upgrade(train);
                    Main.World.remove_tasks.Add(() => Open(train, depot), true);
                    break;

                case Target.Route:
                    TrainRoute route = (TrainRoute)target_obj;
                    GrowArrayRead<TrainNavigation> users = route.Users;
                    // The route's users are read while the trains still exist, because Upgrade
                    // only queues their destruction.
                    for (int i = 0; i < users.Count && i < count; i++)
                    {
                        Upgrade(users[i].Parent);
                    }

                    Main.World.remove_tasks.Add(() => Open(route, depot), true);
                    break;

                case Target.Preset:
                    TrainData.WagonList item = (TrainData.WagonList)target_obj;
                    SearchAndUpgrade(item);
                    Main.World.remove_tasks.Add(() => Open(item, depot), true);
                    break;
            }
        }
        /// <summary>
        /// Walks the filled train slots in order and passes each match to Upgrade. It stops once
        /// searched_count reaches count, so at most count matching trains are passed on.
        /// </summary>
        private void SearchAndUpgrade(TrainData.WagonList item)
        {
            int searched_count = 0;
            for (int i = 0, _i = 0; _i < Main.World.trains.count; i++)
            {
                if (Main.World.trains[i] == null) continue;
                _i++;
                if (!Matches(Main.World.trains[i], item)) continue;
                Upgrade(Main.World.trains[i]);
                searched_count++;
                if (searched_count >= count) return;
            }
        }
        /// <summary>
        /// Matches only when the lengths are equal and the same entity sits at each position, so
        /// order matters. Example: wagons A,B do not match a list B,A.
        /// </summary>
        private bool Matches(Train train, TrainData.WagonList item)
        {
            if (train.wagons.Length != item.Count) return false;
            for (int i = 0; i < item.Count; i++)
            {
                if (train.wagons[i].entity != item[i].entity) return false;
            }
            return true;
        }
        private void Upgrade(Train train)
        {
            if (!CanUpgrade(train))
            {
                return;
            }

            // Both the train's destruction and the queue entry happen only after CanUpgrade(train)
            // has already charged the cost. The train is destroyed through remove_tasks rather
            // than immediately, so a caller that is still walking the train list or a route's
            // users does not see it vanish mid-loop. The entry is made from the train, so the new
            // one keeps its name, tint and drive direction; only the wagons change.
            TrainQueueItem queue_item = new TrainQueueItem(train) { wagons = item_change.Copy() };
            queue_item.route = train.Navigation.Route;

            Main.World.remove_tasks.Add(train.Destroy, true);
            depot.queue.Add(queue_item);

            // Refreshes an open depot window so that its queue shows the new entry.
            if (TrainDepotUI.main != null && !TrainDepotUI.main.Closed) TrainDepotUI.main.Repopulate();
        }
        /// <summary>
        /// Prices this one train on its own: all its wagons removed and every wagon of item_change
        /// built. ApplyCost only runs after Valid passes, so a false return charges nothing, while
        /// a true return has already charged.
        /// </summary>
        private bool CanUpgrade(Train train)
        {
            if (!train.CanDestroy()) return false;
            if (Main.World.depots.count == 0) return false;

            BuildCost price = new BuildCost();
            for (int i = 0; i < train.wagons.Length; i++)
            {
                price.AddRemoveCost(train.wagons[i].entity);
            }
            for (int i = 0; i < item_change.Count; i++)
            {
                price.AddBuildCost(item_change[i].entity);
            }
            price.Update();

            if (!price.Valid) return false;
            price.ApplyCost();
            return true;
        }
        #endregion

        /// <summary>
        /// Returns the index of a preset that TrainPresetUI.WagonListMatches finds equal to item.
        /// When none matches, item is appended. Example: with 3 presets and no match, item is added
        /// and 3 is returned.
        /// </summary>
        public static int GetItemID(TrainData.WagonList item)
        {
            int id = Main.World.train_presets.Find(list => TrainPresetUI.WagonListMatches(item, list));
            if (id == -1)
            {
                id = Main.World.train_presets.Count;
                Main.World.train_presets.Add(item);
            }
            return id;
        }
    }
}
