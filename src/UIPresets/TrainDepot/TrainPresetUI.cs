/*
 * Two train-preset editors live here. TrainPresetUI is a single window, held in static fields,
 * that is tied to one depot UI and shows the selected queue item's stats, capacity, buy and upkeep
 * cost, plus an add-wagon column, in a fixed pixel grid. It refreshes the cost every frame and
 * closes itself when its depot closes. TrainPresetWagons is a horizontal strip of wagon sprites
 * for a WagonList. It keeps its sprite array in step with the list, index for index, so each flip,
 * duplicate, remove or lock edits both. Holding the right mouse button drags the strip, and an
 * optional dropdown swaps in a saved preset.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.SmartTools;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.UIPresets.TrainAndRoute;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.TrainData;
using STMG.UI;
using STMG.UI.Control;
using STMG.UI.Utility;
using System;
using static Sweet_Transit.UIPresets.ButtonPresets;
using static Sweet_Transit.UIPresets.LabelPresets;
using Vector2 = Microsoft.Xna.Framework.Vector2;

namespace Sweet_Transit.UIPresets.TrainDepot
{
    public class TrainPresetUI
    {
        /// <summary>
        /// Fixed pixel sizes for the grid rows and side columns. Stats and cost heights shrink when
        /// compact_ui is on, for example 230 to 190 for stats.
        /// </summary>
        const int Header_height = 53;
        internal const int Width_add_wagon = 450;
        internal const int Capacity_height = 180;
        internal static int Width => TrainDepotUI.Width;
        internal static int Stats_height => Main.settings.compact_ui ? 190 : 230;
        internal static int Cost_height => Main.settings.compact_ui ? 190 : 200;

        TrainDepotUI depot;
        /// <summary>
        /// Null once CloseInternal clears depot, so code that reads Item after closing sees no
        /// selection.
        /// </summary>
        public TrainQueueItem Item => depot == null ? null : depot.Selected_item;
        public static Func<bool> can_build;

        /// <summary>
        /// The one open instance. The constructor sets it and CloseInternal clears it, so at most
        /// one window is tracked at a time.
        /// </summary>
        internal static TrainPresetUI main;
        static Grid main_grid;
        Panel trim;

        BuildCost price;
        PresetCostUI buy_cost, upkeep_cost;
        CapacityUI capacity;
        internal TrainStatsUI stats;
        AddWagonUI add_wagon;

        public static IControl Main_control => main_grid;
        /// <summary>
        /// Reads false while the close animation plays, because Closing is checked as well as the
        /// UI attachment.
        /// </summary>
        public static bool Opened => main != null && main_grid.Ui != null && !main_grid.Closing;

        /// <summary>
        /// Order matters here. The grid must exist before any part is transferred into it, and
        /// capacity must exist before GetStats, because GetStats calls UpdateStats, which updates
        /// capacity. UpdatePrice needs both cost panels.
        /// </summary>
        private TrainPresetUI(TrainDepotUI depot)
        {
            main = this;
            Defaults.sound_open_ui_soft.PlayUI();
            this.depot = depot;
            GetMainControl();
            GetCost();
            GetCapacity();
            GetStats();

            GetTrim();
            GetHeader();

            UpdatePrice();
            main_grid.OnUpdate += Update;
            Main.ui_gui.Transfer(main_grid);
        }
        /// <summary>
        /// Does nothing unless the world allows train presets. Opening again for the same depot
        /// acts as a toggle that closes the window; a different depot retargets the existing window
        /// instead of building a new one.
        /// </summary>
        public static void Open(TrainDepotUI depot)
        {
            if (!Main.World.Limitations.Train_presets) return;

            if (Opened)
            {
                if (depot == main.depot)
                {
                    Defaults.sound_button_press.PlayUI();
                    main.CloseInternal();
                    return;
                }

                main.UpdateTo(depot);
            }
            else new TrainPresetUI(depot);
        }
        /// <summary>
        /// Recomputes cost and stats and rebuilds the add-wagon items after the edit mode changes.
        /// </summary>
        public void ValidateEditModeChange()
        {
            UpdatePrice();
            add_wagon.PopulateItems();
        }
        public static void Close()
        {
            if (Opened) main?.CloseInternal();
        }
        /// <summary>
        /// Returns null while the window is closed, so callers must handle a missing control.
        /// </summary>
        public static IControl GetWagon(WagonEntity entity) => !Opened ? null : main.add_wagon.GetWagon(entity);
        /// <summary>
        /// With no selected item, buy and upkeep both show an empty BuildCost. depot must be
        /// non-null, because its user's max train length feeds the stats.
        /// </summary>
        internal void UpdatePrice()
        {
            price = Item == null ? new BuildCost() : Item.GetBuildCost();
            stats.Update(Item, depot.user.Data.Max_train_length);
            capacity.Update(Item);
            buy_cost.Set(price, false);
            upkeep_cost.Set(Item == null ? new BuildCost() : Item.GetUpkeepCost(), false);
            buy_cost.Update(price);
        }
        /// <summary>
        /// Runs every frame through the grid's OnUpdate. If the depot has closed, the window closes
        /// itself. The price is built lazily if it is still null.
        /// </summary>
        void Update()
        {
            if (depot.Closed) CloseInternal();
            if (price == null) price = Item == null ? new BuildCost() : Item.GetBuildCost();
            buy_cost.Update(price);
        }
        /// <summary>
        /// Swaps to another depot and refreshes figures without rebuilding any controls.
        /// </summary>
        void UpdateTo(TrainDepotUI depot)
        {
            this.depot = depot;
            UpdatePrice();
        }


        /// <summary>
        /// Two lists match when they are the same reference, or when they have equal length and
        /// each position has the same entity and locks. Flip counts only for entities without
        /// random rotation: two one-wagon lists that differ only in flip match if that entity has
        /// Random_rotation. Both lists must be non-null unless they are the same reference.
        /// </summary>
        internal static bool WagonListMatches(WagonList a, WagonList b)
        {
            if (a == b) return true;
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i].entity != b[i].entity) return false;
                if (!a[i].entity.Random_rotation && a[i].flip != b[i].flip) return false;
                if (a[i].Goods_lock != b[i].Goods_lock) return false;
                if (a[i].People_lock != b[i].People_lock) return false;
            }
            return true;
        }
        void GetMainControl()
        {
            // Normal layout has three columns (add-wagon, main, add-wagon width) and compact has
            // two. Rows are header, stats, capacity, cost and a 395 px bottom row.
            main_grid = new Grid(ContentRectangle.Zero, Main.settings.compact_ui ? 2 : 3, 5, SizeType.Pixel);
            main_grid.horizontal_alignment = Main.settings.compact_ui ? HorizontalAlignment.Right : HorizontalAlignment.Center;
            main_grid.vertical_alignment = VerticalAlignment.Bottom;
            main_grid.Opacity = 0;
            // Clicking anywhere on the window brings it above other UI.
            main_grid.OnMouseActionPress += () => Main.ui_gui.MoveToTop(main_grid);

            main_grid.SetColumn(0, SizeType.Pixel, Width_add_wagon);
            main_grid.SetColumn(1, SizeType.Pixel, Width);
            if (!Main.settings.compact_ui) main_grid.SetColumn(2, SizeType.Pixel, Width_add_wagon);

            main_grid.SetRow(0, SizeType.Pixel, Header_height);
            main_grid.SetRow(1, SizeType.Pixel, Stats_height);
            main_grid.SetRow(2, SizeType.Pixel, Capacity_height);
            main_grid.SetRow(3, SizeType.Pixel, Cost_height);
            main_grid.SetRow(4, SizeType.Pixel, 395);
            // The grid size is the sum of the column widths and row heights set above, so those
            // calls must come first.
            main_grid.CalculateSizeFromParts();
            main_grid.SetAnimation(AnimationPresets.Opacity(1, 0.08f, Keyframe.EaseIn));
            main_grid.SetCloseAnimation(AnimationPresets.Opacity(0, 0.1f));

            // The add-wagon list sits in column 0 when compact and column 2 otherwise, and spans
            // rows 1 to 4 (Rows_count - 1 = 4 rows starting at row 1).
            add_wagon = new AddWagonUI();
            main_grid.Transfer(add_wagon.Main_control, Main.settings.compact_ui ? 0 : 2, 1, 1, main_grid.Rows_count - 1);
        }
        void GetHeader()
        {
            // The header fills column 1, row 0, holding a centered gold title and a close button
            // at its bottom right.
            Panel header = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_leather_header);
            header.use_multi_texture = true;
            main_grid.Transfer(header, 1, 0);
            ControlCollection con = new ControlCollection(ContentRectangle.Stretched);
            header.TransferContent(con);
            Label title = GetDefaultBoldCenter(Main.data.Localization.GetDepotUI("train_preset"), 20);
            title.Color = Color_gold;
            con.Transfer(title);

            Button _button = EngravingIcon(new ContentRectangle(0, 0, 42, 32), GraphicsCollection.Icon_close);
            _button.horizontal_alignment = HorizontalAlignment.Right;
            _button.vertical_alignment = VerticalAlignment.Bottom;
            _button.Margin_local = new STVisual.Utility.FloatSpace(5, 15, 5, 6);
            con.Transfer(_button);
            _button.OnButtonPress += Close;
            _button.OnMouseStillTime += () => GetCloseTooltip(_button);
        }
        void GetCloseTooltip(IControl parent)
        {
            TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetGeneral("close"));
        }
        /// <summary>
        /// Guarded so a second call does nothing. Clearing OnUpdate stops Update from running again
        /// during the close animation. Nulling the statics lets Open build a fresh window, and
        /// removing this from Mouse_left_action drops any mouse action registered under this
        /// instance.
        /// </summary>
        void CloseInternal()
        {
            if (!Opened) return;
            main_grid.OnUpdate.Clear();
            depot = null;
            main = null;
            main_grid.CloseWithAnimation(true);
            main_grid = null;
            Main.World.Mouse_left_action.Remove(this);
        }
        void GetTrim()
        {
            // The trim covers column 1, rows 1 to 3 (Rows_count - 2 = 3 rows). It hides itself
            // from the mouse so clicks reach the panels beneath it.
            trim = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_trim_full);
            trim.horizontal_alignment = HorizontalAlignment.Stretch;
            trim.vertical_alignment = VerticalAlignment.Stretch;
            trim.Mouse_visible = false;
            main_grid.Transfer(trim, 1, 1, 1, main_grid.Rows_count - 2);
        }
        /// <summary>
        /// Truncates toward zero to one decimal: 12.37 becomes 123.7, then 123, then 12.3, and
        /// -1.25 becomes -1.2.
        /// </summary>
        internal static float GetRoundedLength(float length) => (int)(length * 10) / 10f;
        void GetStats()
        {
            stats = new TrainStatsUI();
            main_grid.Transfer(stats.Main_control, 1, 1);
            UpdateStats();
        }
        /// <summary>
        /// Refreshes stats and capacity only, leaving the cost panels as they are.
        /// </summary>
        internal void UpdateStats()
        {
            stats.Update(Item, depot.user.Data.Max_train_length);
            capacity.Update(Item);
        }
        void GetCapacity()
        {
            capacity = new CapacityUI();
            main_grid.Transfer(capacity.Main_control, 1, 2);
        }
        void GetCost()
        {
            // A two-column grid in row 3 puts the buy cost on the left and the upkeep cost on the
            // right.
            Grid cost = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.Grid);
            main_grid.Transfer(cost, 1, 3);
            buy_cost = new PresetCostUI(Main.data.Localization.GetDepotUI("cost_buy"));
            upkeep_cost = new PresetCostUI(Main.data.Localization.GetDepotUI("cost_upkeep"));
            cost.Transfer(buy_cost.Main_control, 0, 0);
            cost.Transfer(upkeep_cost.Main_control, 1, 0);
        }
    }
    internal class TrainPresetWagons
    {
        /// <summary>
        /// UpgradePreview builds the strip without the preset dropdown button.
        /// </summary>
        public enum Parent { Upgrade, UpgradePreview }

        public IControl Main_control => main_panel;
        Panel main_panel;
        Button button_dropdown;
        Parent parent;

        WagonList wagon_list;
        /// <summary>
        /// Kept parallel to wagon_list, so sprite i always shows list entry i. Every edit below
        /// changes both together.
        /// </summary>
        WagonSprite[] wagon_sprites;
        ControlCollection wagons;
        int drag_id;
        float drag_offset;
        Color color;

        public TrainPresetWagons(Parent parent)
        {
            this.parent = parent;
            color = Color.White;
            GetMainControl();
            wagon_sprites = Array.Empty<WagonSprite>();
        }
        /// <summary>
        /// Closes the old sprites with their fade-out, then builds a new sprite for each entry of
        /// the given list and lays them out.
        /// </summary>
        public void SetItem(WagonList item)
        {
            for (int i = 0; i < wagon_sprites.Length; i++) wagon_sprites[i].main_control.CloseWithAnimation(true);
            wagon_list = item;
            wagon_sprites = new WagonSprite[item.Count];
            for (int i = 0; i < wagon_sprites.Length; i++) wagon_sprites[i] = GetWagonSprite(item[i]);
            PopulateWagons();
        }
        /// <summary>
        /// Appends the sprite at the end of the array and adds the item to the list, then re-lays
        /// the strip.
        /// </summary>
        public void AddWagon(WagonItem item)
        {
            WagonSprite[] sprites = new WagonSprite[wagon_sprites.Length + 1];
            wagon_sprites.CopyTo(sprites, 0);
            sprites[wagon_sprites.Length] = GetWagonSprite(item);
            wagon_sprites = sprites;
            wagon_list.Add(item, -1);
            PopulateWagons();
        }
        /// <summary>
        /// An empty strip is left as is. Otherwise id must be a valid index. The removed sprite
        /// fades out while the others keep their order.
        /// </summary>
        public void RemoveWagon(int id)
        {
            if (wagon_sprites.Length == 0) return;
            WagonSprite[] sprites = new WagonSprite[wagon_sprites.Length - 1];
            wagon_sprites[id].main_control.CloseWithAnimation(true);
            for (int i = 0, j = 0; i < wagon_sprites.Length; i++) if (i != id) sprites[j++] = wagon_sprites[i];
            wagon_sprites = sprites;
            wagon_list.Remove(id);
            PopulateWagons();
        }
        public void SetColor(Color color)
        {
            this.color = color;
            for (int i = 0; i < wagon_sprites.Length; i++)
            {
                wagon_sprites[i].SetColor(color);
            }
        }

        void GetMainControl()
        {
            main_panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_engraving);
            ControlCollection cont = new ControlCollection(ContentRectangle.Stretched);
            main_panel.TransferContent(cont);

            // The right margin of 40 leaves room for the dropdown button, and scissors clip wagons
            // that scroll past the visible area.
            ControlContainer inner_out = new ControlContainer(ContentRectangle.Stretched);
            inner_out.Margin_local = new STVisual.Utility.FloatSpace(0, 0, 40, 0);
            inner_out.Use_scissors = true;
            cont.Transfer(inner_out);

            wagons = new ControlCollection(ContentRectangle.Zero);
            wagons.vertical_alignment = VerticalAlignment.Stretch;
            // The wagons are drawn at 0.4 zoom, so the scroll and layout math divides parent
            // widths by Zoom_local to work in the strip's own units.
            wagons.Zoom_local = 0.4f;
            inner_out.TransferContent(wagons);

            // A preview strip stops here, with no dropdown button.
            if (parent == Parent.UpgradePreview) return;

            button_dropdown = Icon(new ContentRectangle(0, 0, 40, 0), GraphicsCollection.Icon_down);
            button_dropdown.horizontal_alignment = HorizontalAlignment.Right;
            button_dropdown.vertical_alignment = VerticalAlignment.Stretch;
            cont.Transfer(button_dropdown);

            button_dropdown.Margin_local = new STVisual.Utility.FloatSpace(10000, 0, 0, 0);
            button_dropdown.OnMouseEnter += () => main_panel.Graphics = GraphicsCollection.Panel_outline;
            button_dropdown.OnMouseLeave += () => main_panel.Graphics = GraphicsCollection.Panel_engraving;
            button_dropdown.OnButtonPress += ExpandWagonDropdown;
            button_dropdown.OnMouseStillTime += () => GetExpandTooltip(button_dropdown);
            // The button is enabled only when there is more than one preset to choose from.
            button_dropdown.OnUpdate += () => button_dropdown.Enabled = Main.World.train_presets.Count > 1;
        }
        void ExpandWagonDropdown()
        {
            // With one or no presets there is nothing to switch to. If a dropdown from this panel
            // is already open, removing it closes it and the method ends, so the button acts as a
            // toggle.
            if (Main.World.train_presets.Count <= 1) return;
            if (Main.ui.RemoveNestedControlsByParent(main_panel)) return;

            STVisual.Utility.GrowArray<IControl> previews = new STVisual.Utility.GrowArray<IControl>(Main.World.train_presets.Count);
            TrainUpgradeUI.GetItemID(wagon_list);
            for (int i = 0; i < Main.World.train_presets.Count; i++)
            {
                previews.Add(TrainDepotUI.GetWagons(Main.World.train_presets[i], color, 1100000, null));
            }
            ContentSize bounds = main_panel.GetRectangleGlobal().global;
            // Counts how many 100 px rows fit below the panel. With a back buffer 1080 high and
            // the panel ending at y 680, (1080 - 680) / 100 gives 4.
            int max_count = (int)((Main.graphics.PreferredBackBufferHeight - bounds.y - bounds.height) / 100);
            PopulateEngravingDropdown(previews.ToArray(), main_panel, SelectPreset, () => ((Image)button_dropdown.Content).Graphics = GraphicsCollection.Icon_down, max_count, 100, false);
            ((Image)button_dropdown.Content).Graphics = GraphicsCollection.Icon_up;
        }
        /// <summary>
        /// The upgrade UI receives a copy of the preset, while the strip shows the stored preset
        /// itself. The color is reapplied because SetItem creates fresh sprites.
        /// </summary>
        void SelectPreset(int id)
        {
            TrainUpgradeUI.UpdateItem(Main.World.train_presets[id].Copy());
            SetItem(Main.World.train_presets[id]);
            SetColor(color);
        }
        void GetExpandTooltip(IControl parent)
        {
            TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetDepotUI("select_presets"));
        }
        WagonSprite GetWagonSprite(WagonItem item)
        {
            // New sprites start fully transparent. PopulateWagons treats opacity 0 as not yet
            // placed, so it puts them straight into their slot and fades them in. The right mouse
            // button drives them, and holding it scrolls the strip.
            WagonSprite _sprite = new WagonSprite(item, -1);
            _sprite.main_control.vertical_alignment = VerticalAlignment.Center;
            _sprite.main_control.mouse_pass = false;
            _sprite.main_control.button = MouseButton.Right;
            _sprite.main_control.Opacity = 0;
            wagons.Transfer(_sprite.main_control);
            _sprite.main_control.OnMouseHold += ScrollWagons;
            _sprite.main_control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
            _sprite.main_control.OnMouseStillTime += () => WagonTooltip.Get(item.entity).AddToControlBellow(_sprite.main_control);
            return _sprite;
        }
        void UpdateWagon(IdItem item, IControl parent, IControl dropdown)
        {
            // An unrecognised control yields wagon_sprites.Length, which is ignored here.
            int id = GetId(parent);
            if (id >= wagon_sprites.Length) return;
            switch (item.id)
            {
                case 0: // Flip
                    wagon_list.Flip(id);
                    wagon_sprites[id].main_control.CloseWithAnimation(true);
                    wagon_sprites[id] = GetWagonSprite(wagon_list[id]);
                    break;
                case 1: // Duplicate
                    // Duplicate inserts a new sprite at id and shifts the original one place
                    // right: [A,B,C] with id 1 becomes [A,B',B,C]. The list gets the same entry at
                    // id.
                    WagonSprite[] new_wagons = new WagonSprite[wagon_sprites.Length + 1];
                    WagonSprite add = GetWagonSprite(wagon_list[id]);
                    for (int i = 0, j = 0; i < new_wagons.Length; i++)
                    {
                        if (i == id) new_wagons[i] = add;
                        else new_wagons[i] = wagon_sprites[j++];
                    }
                    wagon_sprites = new_wagons;
                    wagon_list.Add(wagon_list[id], id);
                    break;
                case 2: // Remove
                    wagon_list.Remove(id);
                    // Remove edits the list first, then closes the sprite and rebuilds the array
                    // without it.
                    WagonSprite[] _wagons = new WagonSprite[wagon_sprites.Length - 1];
                    wagon_sprites[id].main_control.CloseWithAnimation(true);
                    for (int i = 0, j = 0; i < wagon_sprites.Length; i++)
                        if (i != id)
                            _wagons[j++] = wagon_sprites[i];
                    wagon_sprites = _wagons;
                    break;
                case 3: // People Lock
                    // Offers only passenger types not already locked on this wagon, plus a clear
                    // entry with id -1 when a lock exists. Cases 3 and 4 return early without
                    // re-layout; the lock is applied later when a dropdown entry is chosen.
                    PeopleContainerEntity[] pass = wagon_list[id].entity.Passengers;
                    STVisual.Utility.GrowArray<IdItem> pass_items = new STVisual.Utility.GrowArray<IdItem>(pass.Length);
                    for (int i = 0; i < pass.Length; i++)
                        if (!wagon_list[id].ContainsPassengerLock(pass[i].People.Entity.Type_id))
                            pass_items.Add(new IdItem(pass[i].People.Entity.Type_id, pass[i].People.Entity.Translated_name));
                    if (wagon_list[id].People_lock != null) pass_items.Add(new IdItem(-1, Main.data.Localization.GetGeneral("clear")));

                    Dropdown pass_drop = new Dropdown(new Vector2(40, 40), 10);
                    pass_drop.SetItems(-1, pass_items.ToArray());
                    pass_drop.PlaceRight(dropdown, item.control);
                    pass_drop.On_select += a => SetPeopleLock(a, id);
                    return;
                case 4: // Goods lock
                    GoodsContainerEntity[] goods = wagon_list[id].entity.Cargo;
                    STVisual.Utility.GrowArray<IdItem> goods_items = new STVisual.Utility.GrowArray<IdItem>(goods.Length);
                    // Stays -1 when no goods lock is set. Otherwise it is the locked goods'
                    // Threshold_id, which the dropdown shows as selected.
                    int selected = -1;
                    for (int i = 0; i < goods.Length; i++)
                    {
                        if (wagon_list[id].Goods_lock == goods[i].Goods.Entity) selected = goods[i].Goods.Entity.Threshold_id;
                        goods_items.Add(new IdItem(goods[i].Goods.Entity.Threshold_id, goods[i].Goods.Entity.Translated_name));
                    }
                    if (wagon_list[id].Goods_lock != null) goods_items.Add(new IdItem(-1, Main.data.Localization.GetGeneral("clear")));

                    Dropdown good_drop = new Dropdown(new Vector2(40, 40), 10);
                    good_drop.SetItems(selected, goods_items.ToArray());
                    good_drop.PlaceRight(dropdown, item.control);
                    good_drop.On_select += a => SetGoodsLock(a, id);
                    return;
            }

            PopulateWagons();
        }
        void SetPeopleLock(IdItem item, int id)
        {
            // An id of -1 clears the lock; any other id locks the wagon to that one passenger
            // type. The sprite's lock display is refreshed in place, with no re-layout.
            if (item.id == -1) wagon_list.SetPassengers(id, null);
            else wagon_list.SetPassengers(id, new byte[] { (byte)item.id });
            wagon_sprites[id].SetLock(wagon_list[id].People_lock, wagon_list[id].Goods_lock);
        }
        void SetGoodsLock(IdItem item, int id)
        {
            if (item.id == -1) wagon_list.SetGoods(id, null);
            else wagon_list.SetGoods(id, Main.data.Goods[item.id]);
            wagon_sprites[id].SetLock(wagon_list[id].People_lock, wagon_list[id].Goods_lock);
        }
        int GetId(IControl parent)
        {
            // Returns Length when no sprite owns the control, so callers treat it as no match.
            for (int i = 0; i < wagon_sprites.Length; i++) if (wagon_sprites[i].main_control == parent) return i;
            return wagon_sprites.Length;
        }
        void ScrollWagons()
        {
            // Scrolls only with the right button held, and only when the strip is wider than the
            // visible area in its own units.
            if (Main.ui.Mouse.Button != MouseButton.Right || wagons.Parent.Size_local.X / wagons.Zoom_local > wagons.Size_local.X) return;
            float location = (Main.ui.Mouse.Position.X - Main.ui.Mouse.Past_position.X) / wagons.Zoom;
            // Clamps the offset between visible minus content width and 0. A 200 px view at 0.4
            // zoom is 500 units wide, so 800 units of wagons gives a range of -300 to 0.
            location = Math.Clamp(wagons.Location_local.X + location, wagons.Parent.Size_local.X / wagons.Zoom_local - wagons.Size_local.X, 0);
            wagons.Location_local = new Vector2(location, 0);
        }
        /// <summary>
        /// Lays sprites left to right starting 16 units in, each directly after the previous one.
        /// New sprites snap into place and fade in, while existing ones slide to their new x over
        /// 0.2 s. Afterwards x is the total width of the strip.
        /// </summary>
        void PopulateWagons()
        {
            const float spacing = 16;
            float x = spacing;
            for (int i = 0; i < wagon_sprites.Length; i++)
            {
                if (wagon_sprites[i].main_control.Opacity == 0)
                {
                    wagon_sprites[i].main_control.Location_local = new Vector2(x, 0);
                    wagon_sprites[i].main_control.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
                }
                else wagon_sprites[i].main_control.SetAnimation(AnimationPresets.Location(new Vector2(x, 0), 0.2f));

                wagon_sprites[i].x = x;
                x += wagon_sprites[i].main_control.Size_local.X;
            }
            wagons.Size_local = new Vector2(x, 0);
            // When everything fits, the strip snaps back to the left edge. Otherwise the current
            // offset is clamped so that a shorter strip does not leave empty space at the right.
            if (wagons.Parent.Size_local.X / wagons.Zoom_local > wagons.Size_local.X)
            {
                wagons.Location_local = new Vector2(0, 0);
                return;
            }
            float new_x = wagons.Location_local.X;
            new_x = Math.Clamp(new_x, wagons.Parent.Size_local.X / wagons.Zoom_local - wagons.Size_local.X, 0);
            wagons.Location_local = new Vector2(new_x, 0);
        }
    }
}
