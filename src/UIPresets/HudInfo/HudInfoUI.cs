/*
 * Builds the top-of-screen HUD bar: a strip of six counters (population, cities, factories,
 * trains, stations, wealth), a warehouse button, and a row of tiles for goods held in the
 * warehouse. A private constructor, reached through Get, builds the controls, fills the labels
 * and, when a loaded world has a warehouse, shows the goods row. The static UI field then points
 * at that instance, so Show, Hide and the save/load methods reach it. Each frame the main control
 * calls UpdateInfo, which recomputes income and expenses into public static fields. Goods tiles
 * sit in a fixed array whose first goods_count slots are filled, and UpdateWarehouseGoods keeps
 * that order.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using STMG.Utility;
using Sweet_Transit.UIPresets.SmartTools;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World;
using Sweet_Transit.World.Goods;
using Sweet_Transit.World.User;
using System.Text;
using Sweet_Transit.GameData;
using STMG.UI.Utility;

namespace Sweet_Transit.UIPresets.HudInfo
{
    public class HudInfoUI
    {
        /// <summary>
        /// The hidden position is -Height - 5, so the bar slides fully above the top edge with five
        /// pixels to spare.
        /// </summary>
        public const int Height = 90;
        public const int Width = 900;
        /// <summary>
        /// Height of the counter strip; the goods row is placed at this y offset so it starts
        /// directly under the strip.
        /// </summary>
        public const int Info_height = 35;
        const int Shadow_height = 55;
        const int Max_tooltip_height = 500;
        /// <summary>
        /// Read on every use, but the goods array is sized from it only in the constructor, so a
        /// later change of compact_ui does not resize the array. Tile width uses integer division:
        /// compact 850 / 6 = 141, normal 1000 / 8 = 125.
        /// </summary>
        public static int Max_goods => Main.settings.compact_ui ? 6 : 8;
        static int Goods_width => (Main.settings.compact_ui ? 850 : 1000) / Max_goods;
        /// <summary>
        /// Set by the constructor to the newest instance; Show and Hide do nothing while it is
        /// null.
        /// </summary>
        public static HudInfoUI UI;

        ControlCollection main_control;

        Label label_population;
        Label label_cities;
        Label label_factories;
        Label label_trains;
        Label label_stations;
        Label label_wealth;

        Button button_warehouse;

        ControlCollection collection_goods;
        Panel panel_shadow;
        /// <summary>
        /// True only while more than one tile is shown.
        /// </summary>
        public bool Can_hide_goods => goods_count > 1;
        /// <summary>
        /// Both limits apply: the warehouse must hold more goods types than tiles shown, and the
        /// fixed array must still have a free slot.
        /// </summary>
        public bool Can_add_goods => goods_count < Main.World.warehouse.goods.Containers.Length && goods_count < goods.Length;
        public bool Can_replace_goods => goods_count < Main.World.warehouse.goods.Containers.Length;
        /// <summary>
        /// After RearrangeGoods, slots 0 to goods_count - 1 hold tiles and the remaining slots are
        /// null.
        /// </summary>
        internal GoodsInfo[] goods;
        internal int goods_count;
        
        /// <summary>
        /// One entry per goods type seen so far, found by reference in GetGoods; this class only
        /// adds entries and never removes them.
        /// </summary>
        internal GrowArray<GoodsVisualData> goods_visual;
        /// <summary>
        /// Guards ShowWarehouseInfo(bool) so repeated calls with the same value do not restart the
        /// fade and zoom animations.
        /// </summary>
        bool warehouse_info_visible;

        /// <summary>
        /// Written by GetBalance on every call, so it holds the balance from the latest label
        /// update.
        /// </summary>
        public static int coins_balance;
        /// <summary>
        /// The upkeep totals are filled outside this class; ClearData resets them, and GetExpenses
        /// sums them.
        /// </summary>
        public static int upkeep_warehouse;
        public static int upkeep_train_depots;
        public static int upkeep_factories;
        public static int upkeep_stations;
        public static int upkeep_trains;
        public static int upkeep_cities;
        /// <summary>
        /// Starts empty, so the tax loops here do nothing until another array is assigned.
        /// </summary>
        public static int[] taxes_people = new int[0];
        /// <summary>
        /// Running totals that GetIncome zeroes and passes by ref to each city's FillTaxes.
        /// </summary>
        public static int services;
        public static int commercial;

        /// <summary>
        /// The order matters: the goods array and goods_visual must exist before tiles are built,
        /// and GetInfo must create the labels before UpdateInfo writes to them.
        /// </summary>
        HudInfoUI()
        {
            UI = this;

            goods = new GoodsInfo[Max_goods];
            goods_visual = new GrowArray<GoodsVisualData>(8);

            GetMainControls();
            GetGoods();
            GetInfo();
            GetWarehouse();

            // Fills the labels at once, so the first frame does not show the placeholder text set
            // in GetInfo.
            this.UpdateInfo();

            // The goods row is shown only for a loaded world that has a warehouse; otherwise
            // SetData or later callers turn it on.
            if (Main.World.warehouse != null && Main.World.loaded)
            {
                ShowWarehouseInfo(true);
                if (Main.World.warehouse.goods != null)
                {
                    UpdateWarehouseGoods();
                    UpdateWarehouseInfo();
                }
            }
        }

        /// <summary>
        /// Only the root control is returned; the instance stays reachable through UI and through
        /// the handlers attached to its controls.
        /// </summary>
        public static IControl Get() => new HudInfoUI().main_control;

        public static void Show() => UI?.SetMainControlAnimation();
        public static void Hide() => UI?.HideUI();
        /// <summary>
        /// Resets upkeep and tax totals only; services, commercial and coins_balance are recomputed
        /// by GetIncome and GetBalance on each use.
        /// </summary>
        public static void ClearData()
        {
            upkeep_warehouse = 0;
            upkeep_train_depots = 0;
            upkeep_factories = 0;
            upkeep_stations = 0;
            upkeep_trains = 0;
            upkeep_cities = 0;
            for (int i = 0; i < taxes_people.Length; i++)
                taxes_people[i] = 0;
        }

        /// <summary>
        /// Returns early when the state is unchanged, so calling it every update does not restart
        /// the animations.
        /// </summary>
        public void ShowWarehouseInfo(bool show)
        {
            if (warehouse_info_visible == show)
                return;

            warehouse_info_visible = show;
            if (show)
                ShowWarehouseInfo();
            else HideWarehouseInfo();
        }
        /// <summary>
        /// Refreshes only the filled slots, so it relies on RearrangeGoods having packed the array
        /// first.
        /// </summary>
        public void UpdateWarehouseInfo()
        {
            for (int i = 0; i < goods_count; i++)
                goods[i].Update();
        }
        /// <summary>
        /// The order is required: ClearInvalidGoods leaves null holes, RearrangeGoods closes them
        /// and recounts goods_count, AddNewGoods appends at goods_count, and PrepareGoodsShadow
        /// sizes the background to the final count.
        /// </summary>
        public void UpdateWarehouseGoods()
        {
            ClearInvalidGoods();
            RearrangeGoods();
            AddNewGoods();
            PrepareGoodsShadow();
        }

        #region Gui controls

        void GetMainControls()
        {
            // Starts above the screen at y = -Height - 5, so the bar is hidden until
            // SetMainControlAnimation slides it to y = 0.
            main_control = new ControlCollection(new ContentRectangle(0, -Height - 5, Width, Height));
            main_control.horizontal_alignment = HorizontalAlignment.Middle;
            main_control.Mouse_visible = false;
            main_control.OnUpdate += UpdateInfo;
            // Slides in only when the world's limitations allow HUD info; otherwise it stays
            // hidden until Show is called.
            if (Main.World.Limitations.Hud_info)
                SetMainControlAnimation();
            main_control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.15f, Keyframe.EaseIn));
            // Pressing anywhere on the bar brings it above other GUI controls.
            main_control.OnMouseActionPress += () => Main.ui_gui.MoveToTop(main_control);
        }
        /// <summary>
        /// Copies the current rectangle, so only y changes and the width and alignment set in
        /// GetMainControls are kept.
        /// </summary>
        void SetMainControlAnimation()
        {
            ContentRectangle rectangle = main_control.GetRectangle();
            rectangle.local.y = 0;
            main_control.SetAnimation(AnimationPresets.Bounds(rectangle, 0.3f, Keyframe.EaseOut));
            main_control.Mouse_visible = true;
        }
        /// <summary>
        /// Mirror of SetMainControlAnimation; it also turns mouse input off, so the hidden bar does
        /// not catch clicks.
        /// </summary>
        void HideUI()
        {
            ContentRectangle rectangle = main_control.GetRectangle();
            rectangle.local.y = -Height - 5;
            main_control.SetAnimation(AnimationPresets.Bounds(rectangle, 0.3f, Keyframe.EaseOut));
            main_control.Mouse_visible = false;
        }

        /// <summary>
        /// Runs on every update of the main control. Through GetWealth, GetBalance and GetIncome,
        /// it asks every city for taxes on each call.
        /// </summary>
        void UpdateInfo()
        {
            label_population.Text = Main.World.threshold.Population.Total.CleanNumber();
            label_cities.Text = Main.World.cities.count.CleanNumber();
            label_factories.Text = Main.World.factories.count.CleanNumber();
            label_trains.Text = Main.World.trains.count.CleanNumber();
            label_stations.Text = Main.World.stations.count.CleanNumber();
            label_wealth.Text = GetWealth();
        }
        string GetWealth() => GetAmount(Main.World.wealth.Coins) + " (" + GetBalance(true) + ")";
        /// <summary>
        /// A zero balance returns "+0" at once, because GetAmount turns 0 into an empty string. A
        /// plus sign is added for positive values; negative values keep their own minus from number
        /// formatting.
        /// </summary>
        string GetBalance(bool trim = false)
        {
            coins_balance = GetIncome() - GetExpenses();
            if (coins_balance == 0)
                return "+0";

            string balance = "";
            if (coins_balance >= 0)
                balance += "+";

            if (trim)
                return balance + GetAmount(coins_balance);
            return balance + coins_balance.ToString();
        }
        /// <summary>
        /// Zero gives an empty string. Integer division drops digits before scaling: 1234567 /
        /// 100000 = 12, then / 10f gives 1.2 plus the million suffix; 12345 / 100 = 123, then / 10f
        /// gives 12.3 plus the thousand suffix. Negative amounts fail both tests and are printed in
        /// full.
        /// </summary>
        public static string GetAmount(int amount)
        {
            if (amount == 0)
                return "";
            else if (amount > 999999)
                return (amount / 100000 / 10f).CleanNumber() + Main.data.Localization.GetGeneral("m_million");
            else if (amount > 9999)
                return (amount / 100 / 10f).CleanNumber() + Main.data.Localization.GetGeneral("k_thousand");

            return amount.CleanNumber();
        }
        void GetInfo()
        {
            // The strip stretches to the bar's width, and mouse_pass lets mouse events reach the
            // counters laid over it.
            Panel panel_main = new Panel(new ContentRectangle(0, 0, 0, Info_height), GraphicsCollection.Panel_info) { horizontal_alignment = HorizontalAlignment.Stretch, mouse_pass = true, use_multi_texture = true };
            main_control.Transfer(panel_main);

            // There are 13 columns. The counters sit in odd columns 1 to 11, and even columns are
            // spacers.
            Grid grid_info_panels = new Grid(ContentRectangle.Zero, 13, 1, SizeType.Auto) { horizontal_alignment = HorizontalAlignment.Stretch, vertical_alignment = VerticalAlignment.Stretch };
            grid_info_panels.SetRow(SizeType.Relative, 1);
            grid_info_panels.SetColumn(SizeType.Relative, 1);
            panel_main.TransferContent(grid_info_panels);

            // Narrow 0.15 spacers at the edges and between counters. Column 6 is widened to 1.6 to
            // leave a central gap.
            grid_info_panels.SetColumn(0, SizeType.Relative, 0.15f);  
            grid_info_panels.SetColumn(2, SizeType.Relative, 0.15f);  
            grid_info_panels.SetColumn(4, SizeType.Relative, 0.15f);
            grid_info_panels.SetColumn(6, SizeType.Relative, 1.6f);
            grid_info_panels.SetColumn(8, SizeType.Relative, 0.15f);  
            grid_info_panels.SetColumn(10, SizeType.Relative, 0.15f);  
            grid_info_panels.SetColumn(12, SizeType.Relative, 0.15f);

            // The population and wealth columns get weight 2, twice the default weight of the
            // other counters.
            grid_info_panels.SetColumn(1, SizeType.Relative, 2);
            grid_info_panels.SetColumn(11, SizeType.Relative, 2);
            // Population and wealth pass null text with a tooltip builder as expand. The other
            // four pass localized tooltip text with a dropdown builder.
            grid_info_panels.Transfer(GetInfo(null, GraphicsCollection.Image_info_population, PopulationTooltip.Get, out label_population), 1, 0);
            grid_info_panels.Transfer(GetInfo(Main.data.Localization.GetHUD("tooltip_cities"), GraphicsCollection.Image_info_cities, ExpandCities, out label_cities), 3, 0);
            grid_info_panels.Transfer(GetInfo(Main.data.Localization.GetHUD("tooltip_factories"), GraphicsCollection.Image_info_factories, ExpandFactories, out label_factories), 5, 0);
            grid_info_panels.Transfer(GetInfo(Main.data.Localization.GetHUD("tooltip_trains"), GraphicsCollection.Image_info_trains, ExpandTrains, out label_trains), 7, 0);
            grid_info_panels.Transfer(GetInfo(Main.data.Localization.GetHUD("tooltip_stations"), GraphicsCollection.Image_info_stations, ExpandStations, out label_stations), 9, 0);
            grid_info_panels.Transfer(GetInfo(null, GraphicsCollection.Image_info_wealth, WealthTooltip.Get, out label_wealth), 11, 0);
            grid_info_panels[grid_info_panels.Items_count - 1].SetTag(20);

            // Added last with the same rectangle as the strip and made mouse-invisible, so it
            // overlays the counters without taking their input.
            Panel panel_trim = new Panel(panel_main.GetRectangle(), GraphicsCollection.Panel_info_trim) { Mouse_visible = false };
            main_control.Transfer(panel_trim);
        }

        /// <summary>
        /// With null tooltip text, expand runs when the mouse rests; with text, a simple tooltip
        /// appears instead. A non-null expand also runs on every press, so population and wealth
        /// build their tooltip on both rest and press.
        /// </summary>
        IControl GetInfo(string tooltip, ISpriteUI image, System.Action<IControl> expand, out Label label)
        {
            Panel panel_hole = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_info_hole) { horizontal_alignment = HorizontalAlignment.Stretch, vertical_alignment = VerticalAlignment.Stretch };

            Panel panel_image = new Panel(new ContentRectangle(0, 0, image.Width, image.Height), image) { horizontal_alignment = HorizontalAlignment.Middle, vertical_alignment = VerticalAlignment.Middle, Mouse_visible = false };
            panel_hole.TransferContent(panel_image);

            // Placeholder text; UpdateInfo replaces it before the first frame.
            label = LabelPresets.GetDefaultCenter("69", 14f);
            label.Color = LabelPresets.Color_gold;
            label.Location_local = new Vector2(0, -2);
            panel_image.TransferContent(label);

            if (tooltip == null)
                panel_hole.OnMouseStillTime += () => expand(panel_hole);
            else panel_hole.OnMouseStillTime += () => GetInfoTooltip(panel_hole, tooltip);

            // An out parameter cannot be captured in a lambda, so the label is copied to a local.
            // The resting zoom is saved so that mouse leave can restore it.
            var _label = label;
            var _zoom = _label.Zoom_local;
            panel_hole.OnMouseEnter += () =>
            {
                Defaults.sound_menu_enter.PlayUI();
                _label.SetAnimation(AnimationPresets.Zoom(0.9f, 0.1f));
            };
            panel_hole.OnMousePress += () =>
            {
                Defaults.sound_menu_press.PlayUI();
                _label.SetAnimation(AnimationPresets.Zoom(0.8f, 0.1f));
            };
            panel_hole.OnMouseLeave += () => _label.SetAnimation(AnimationPresets.Zoom(_zoom, 0.1f));
            panel_hole.OnMouseRelease += () => _label.SetAnimation(AnimationPresets.Zoom(0.9f, 0.1f));
            if (expand != null)
                panel_hole.OnMousePress += () => expand(panel_hole);

            return panel_hole;
        }

        void GetInfoTooltip(IControl parent, string text)
        {
            TooltipPreset.AttachSimpleBellow(parent, text);
        }

        void GetGoods()
        {
            // Created with zero width and full transparency; PrepareGoodsShadow sets the width,
            // and ShowWarehouseInfo fades it in.
            collection_goods = new ControlCollection(new ContentRectangle(0, Info_height, 0, Shadow_height));
            collection_goods.Opacity = 0;
            collection_goods.horizontal_alignment = HorizontalAlignment.Middle;
            collection_goods.Mouse_visible = false;
            main_control.Transfer(collection_goods);

            // The shadow stretches over the whole collection, so resizing the collection in
            // PrepareGoodsShadow also resizes the shadow behind the tiles.
            panel_shadow = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_info_shadow) { horizontal_alignment = HorizontalAlignment.Stretch, vertical_alignment = VerticalAlignment.Stretch };
            collection_goods.Transfer(panel_shadow);
        }

        void GetWarehouse()
        {
            // The resting spot is 50 pixels higher than the hover spot, so the button drops into
            // view when the mouse is over it.
            ContentRectangle _rectangle_off = new ContentRectangle(0, -50, 128, 128) { horizontal_alignment = HorizontalAlignment.Middle, vertical_alignment = VerticalAlignment.Middle };
            ContentRectangle _rectangle_on = new ContentRectangle(0, 0, 128, 128) { horizontal_alignment = HorizontalAlignment.Middle, vertical_alignment = VerticalAlignment.Middle };
            ControlContainer _container = new ControlContainer(_rectangle_off);
            main_control.Transfer(_container);

            // Starts mouse-invisible with an empty graphic; ShowWarehouseInfo gives it the
            // warehouse icon and turns input on.
            button_warehouse = new Button(new ContentRectangle(0, 0, 128, 128, 0), GraphicsCollection.Panel_empty) { horizontal_alignment = HorizontalAlignment.Middle, vertical_alignment = VerticalAlignment.Middle, Mouse_visible = false };
            _container.TransferContent(button_warehouse);

            Image image_map = new Image(ContentRectangle.Zero, GraphicsCollection.Warehouse_info_trim) { horizontal_alignment = HorizontalAlignment.Stretch, vertical_alignment = VerticalAlignment.Stretch };
            button_warehouse.TransferContent(image_map);

            button_warehouse.OnMouseEnter += () =>
            {
                _container.SetAnimation(AnimationPresets.Bounds(_rectangle_on, 0.15f));
                button_warehouse.SetAnimation(AnimationPresets.Zoom(1, 0.15f));
            };
            button_warehouse.OnMouseLeave += () =>
            {
                _container.SetAnimation(AnimationPresets.Bounds(_rectangle_off, 0.15f));
                button_warehouse.SetAnimation(AnimationPresets.Zoom(0.8f, 0.15f));
            };
            button_warehouse.OnMousePress += () =>
            {
                button_warehouse.SetAnimation(AnimationPresets.Zoom(0.9f, 0.15f));
            };
            button_warehouse.OnMouseRelease += () =>
            {
                button_warehouse.SetAnimation(AnimationPresets.Zoom(1f, 0.15f));
            };
            // Selects the warehouse in the world on a full click, as opposed to the press and
            // release handlers, which only animate.
            button_warehouse.OnButtonPress += () =>
            {
                button_warehouse.SetAnimation(AnimationPresets.Zoom(0.75f, 0.15f));
                Main.World.selected.Select(Main.World.warehouse);
            };
        }
        void ShowWarehouseInfo()
        {
            collection_goods.SetAnimation(AnimationPresets.Opacity(1, 0.5f));
            collection_goods.Mouse_visible = true;

            // Needs Main.World.warehouse to be set; every call in this class goes through
            // ShowWarehouseInfo(bool) after a null check.
            button_warehouse.Graphics = Main.World.warehouse.entity.Icon;
            button_warehouse.SetAnimation(AnimationPresets.Zoom(0.8f, 0.25f));
            button_warehouse.Mouse_visible = true;
        }
        void HideWarehouseInfo()
        {
            collection_goods.SetAnimation(AnimationPresets.Opacity(0f, 0.5f));
            collection_goods.Mouse_visible = false;

            // Zooming to 0 makes the button vanish, and turning off mouse input stops it from
            // reacting while hidden.
            button_warehouse.SetAnimation(AnimationPresets.Zoom(0, 0.25f));
            button_warehouse.Mouse_visible = false;
        }

        /// <summary>
        /// Works in two passes: first it builds every city row and records the widest width of each
        /// of the three columns, then it sets every row to those widths so the columns line up. The
        /// dropdown width is the sum of the three.
        /// </summary>
        void ExpandCities(IControl parent)
        {
            if (Main.World.cities.count == 0)
                return;

            IdItem[] items = new IdItem[Main.World.cities.count];
            float[] weights = new float[3];
            // Walks the full capacity and skips empty slots; k counts the cities found, so the
            // array fits only when count equals the number of non-null slots.
            for (int i = 0, k = 0; i < Main.World.cities.Capacity; i++)
                if (Main.World.cities[i] != null)
                {
                    items[k] = GetCityItem(Main.World.cities[i]);
                    var _grid = items[k++].control as Grid;
                    weights[0] = System.Math.Max(weights[0], _grid.GetColumnWeight(0));
                    weights[1] = System.Math.Max(weights[1], _grid.GetColumnWeight(1));
                    weights[2] = System.Math.Max(weights[2], _grid.GetColumnWeight(2));
                }

            for (int i = 0; i < items.Length; i++)
            {
                var _grid = items[i].control as Grid;
                _grid.SetColumn(0, SizeType.Pixel, weights[0]);
                _grid.SetColumn(1, SizeType.Pixel, weights[1]);
                _grid.SetColumn(2, SizeType.Pixel, weights[2]);
            }

            Dropdown dropdown = new Dropdown(new Vector2(weights[0] + weights[1] + weights[2], 40), 20);
            dropdown.SetItems(-1, items);
            dropdown.Sort(IdItem.Smaller);
            // A search field is added only for lists longer than ten entries.
            if (items.Length > 10)
                dropdown.AddSearch();
            dropdown.PlaceBellow(parent);
            dropdown.Main_control.Zoom_local = 0.9f;
            dropdown.On_select += item =>
            {
                // Finds the city by the item's id, which GetCityItem sets to the city's Global_id.
                Main.World.selected.SelectAndTrack(Main.World.cities[item.id]);
            };
        }
        /// <summary>
        /// Each column is as wide as its text plus 30 pixels, which the first pass of ExpandCities
        /// reads back as column weights. The search text joins the name, inhabitants and population
        /// class, so any of them can be typed.
        /// </summary>
        IdItem GetCityItem(CityHallUser user)
        {
            Grid grid = new Grid(ContentRectangle.Stretched, 3, 1, SizeType.Relative);
            var size = 0f;

            Label label;

            label = LabelPresets.GetDefaultCenter(user.name);
            label.horizontal_alignment = HorizontalAlignment.Left;
            label.Margin_local = new FloatSpace(12);
            label.Color = LabelPresets.Color_gold;
            grid.Transfer(label, 0, 0);
            grid.SetColumn(0, SizeType.Pixel, label.GetSizeText.X + 30);

            label = LabelPresets.GetDefaultCenter(user.Inhabitants.CleanNumber());
            label.Margin_local = new FloatSpace(12);
            label.Color = LabelPresets.Color_gold;
            grid.Transfer(label, 1, 0);
            grid.SetColumn(1, SizeType.Pixel, label.GetSizeText.X + 30);

            label = LabelPresets.GetDefaultCenter(user.GetPopulationClass());
            label.horizontal_alignment = HorizontalAlignment.Right;
            label.Margin_local = new FloatSpace(12);
            label.Color = LabelPresets.Color_gold;
            grid.Transfer(label, 2, 0);
            grid.SetColumn(2, SizeType.Pixel, label.GetSizeText.X + 30);

            grid.Size_local = new Vector2(size, 0);

            return new IdItem(user.Global_id, $"{user.name} {user.Inhabitants.CleanNumber()} {user.GetPopulationClass()}")
            { control = grid };
        }

        /// <summary>
        /// Invoke visits each factory and fills the array in visiting order; the fixed 300-pixel
        /// width is used instead of measuring.
        /// </summary>
        void ExpandFactories(IControl parent)
        {
            if (Main.World.factories.count == 0)
                return;

            IdItem[] items = new IdItem[Main.World.factories.count];
            int k = 0;
            Main.World.factories.Invoke(user =>
            {
                items[k++] = GetFactoryItem(user);
            });

            Dropdown dropdown = new Dropdown(new Vector2(300, 40), 20);
            dropdown.SetItems(-1, items);
            dropdown.Sort(IdItem.Smaller);
            if (items.Length > 10)
                dropdown.AddSearch();
            dropdown.PlaceBellow(parent);
            dropdown.Main_control.Zoom_local = 0.9f;
            dropdown.On_select += item =>
            {
                Main.World.selected.SelectAndTrack(Main.World.factories[item.id]);
            };
        }
        /// <summary>
        /// The width is estimated from the name width plus 120, plus 30 per input and output goods.
        /// For example, a 100-pixel name with two inputs and one output gives 100 + 120 + 90 = 310.
        /// </summary>
        IdItem GetFactoryItem(FactoryUser user)
        {
            Grid grid = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.Relative);
            var size = 0f;

            Label label;

            label = LabelPresets.GetDefaultCenter(user.entity.Translated_name);
            label.horizontal_alignment = HorizontalAlignment.Left;
            label.Margin_local = new FloatSpace(12);
            label.Color = LabelPresets.Color_gold;
            grid.Transfer(label, 0, 0);
            size += label.GetSizeText.X + 120;

            grid.Transfer(GetIcons(user.Settings.Input, user.Settings.Output), 1, 0);
            size += (user.Settings.Input.Count + user.Settings.Output.Count) * 30;
            grid.Size_local = new Vector2(size, 0);

            // Goods names are added to the search text, so typing a goods name finds the factories
            // that use or make it.
            StringBuilder builder = new StringBuilder();
            builder.Append(user.entity.Translated_name);
            builder.Append(' ');
            for (int i = 0; i < user.Settings.Input.Count; i++)
            {
                builder.Append(user.Settings.Input[i].Goods.Translated_name);
                builder.Append(' ');
            }
            for (int i = 0; i < user.Settings.Output.Count; i++)
            {
                builder.Append(user.Settings.Output[i].Goods.Translated_name);
                builder.Append(' ');
            }

            return new IdItem(user.Global_id, builder.ToString())
            { control = grid }; ;
        }

        /// <summary>
        /// Inputs are fitted to 30 pixels and outputs to 40, with an arrow label between them, laid
        /// out left to right.
        /// </summary>
        static IControl GetIcons(FactoryContainer input, FactoryContainer output)
        {
            Stack icons = new Stack(ContentRectangle.Zero) { vertical_alignment = VerticalAlignment.Stretch, horizontal_alignment = HorizontalAlignment.Right, Content_direction = Stack.Direction.Right };

            Image icon;

            for (int i = 0; i < input.Count; i++)
            {
                icon = new Image(input.GetGoods(i).Icon) { vertical_alignment = VerticalAlignment.Middle };
                icon.ZoomFit(30f);
                icons.Transfer(icon);
            }

            var label = LabelPresets.GetDefaultCenter("->");
            label.Color = LabelPresets.Color_gold;
            icons.Transfer(label);

            for (int i = 0; i < output.Count; i++)
            {
                icon = new Image(output.GetGoods(i).Icon) { vertical_alignment = VerticalAlignment.Middle };
                icon.ZoomFit(40f);
                icons.Transfer(icon);
            }
            return icons;
        }

        /// <summary>
        /// Same pattern as ExpandFactories, with a wider 500-pixel dropdown to fit train and route
        /// names.
        /// </summary>
        void ExpandTrains(IControl parent)
        {
            if (Main.World.trains.count == 0)
                return;

            IdItem[] items = new IdItem[Main.World.trains.count];
            int k = 0;
            Main.World.trains.Invoke(user =>
            {
                items[k++] = GetTrainItem(user);
            });

            Dropdown dropdown = new Dropdown(new Vector2(500, 40), 20);
            dropdown.SetItems(-1, items);
            dropdown.Sort(IdItem.Smaller);
            if (items.Length > 10)
                dropdown.AddSearch();
            dropdown.PlaceBellow(parent);
            dropdown.Main_control.Zoom_local = 0.9f;
            dropdown.On_select += item =>
            {
                Main.World.selected.SelectAndTrack(Main.World.trains[item.id]);
            };
        }
        /// <summary>
        /// Each label adds its text width plus 60 to the row width. The search text holds the name,
        /// the route, the wagon count and each wagon name.
        /// </summary>
        IdItem GetTrainItem(Train user)
        {
            Grid grid = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.Relative);
            var size = 0f;

            Label label;

            label = LabelPresets.GetDefaultCenter(user.name);
            label.horizontal_alignment = HorizontalAlignment.Left;
            label.Margin_local = new FloatSpace(12);
            label.Color = LabelPresets.Color_gold;
            grid.Transfer(label, 0, 0);
            size += label.GetSizeText.X + 60;

            label = LabelPresets.GetDefaultCenter(user.Navigation.Route_name);
            label.horizontal_alignment = HorizontalAlignment.Right;
            label.Margin_local = new FloatSpace(12);
            label.Color = LabelPresets.Color_gold;
            grid.Transfer(label, 1, 0);
            size += label.GetSizeText.X + 60;
            grid.Size_local = new Vector2(size, 0);

            StringBuilder builder = new StringBuilder();
            builder.Append(user.name);
            builder.Append(' ');

            builder.Append(user.Navigation.Route_name);
            builder.Append(' ');

            // A char plus a string concatenates, so three wagons give "x3", not a numeric sum.
            builder.Append('x' + user.wagons.Length.ToString());
            builder.Append(' ');

            for (int i = 0; i < user.wagons.Length; i++)
            {
                builder.Append(user.wagons[i].entity.Translated_name);
                builder.Append(' ');
            }

            return new IdItem(user.Global_id, builder.ToString())
            { control = grid }; ;
        }

        /// <summary>
        /// Same pattern as ExpandFactories, with a 300-pixel dropdown listing stations.
        /// </summary>
        void ExpandStations(IControl parent)
        {
            if (Main.World.stations.count == 0)
                return;

            IdItem[] items = new IdItem[Main.World.stations.count];
            int k = 0;
            Main.World.stations.Invoke(user =>
            {
                items[k++] = GetStationItem(user);
            });

            Dropdown dropdown = new Dropdown(new Vector2(300, 40), 20);
            dropdown.SetItems(-1, items);
            dropdown.Sort(IdItem.Smaller);
            if (items.Length > 10)
                dropdown.AddSearch();
            dropdown.PlaceBellow(parent);
            dropdown.Main_control.Zoom_local = 0.9f;
            dropdown.On_select += item =>
            {
                Main.World.selected.SelectAndTrack(Main.World.stations[item.id]);
            };
        }
        /// <summary>
        /// The right column names what the station is attached to: a city's name, a factory's name,
        /// the localized warehouse word, or a distribution center's first factory. Anything else,
        /// including a center with no factories, gives an empty string.
        /// </summary>
        IdItem GetStationItem(StationUser user)
        {
            Grid grid = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.Relative);
            var size = 0f;

            Label label;

            label = LabelPresets.GetDefaultCenter(user.Name);
            label.horizontal_alignment = HorizontalAlignment.Left;
            label.Margin_local = new FloatSpace(12);
            label.Color = LabelPresets.Color_gold;
            grid.Transfer(label, 0, 0);
            size += label.GetSizeText.X + 60;

            var attach = user.GetAttached();
            string name_attach;
            if (attach is CityHallUser)
                name_attach = ((CityHallUser)attach.Get_user).name;
            else if (attach is FactoryUser)
                name_attach = ((FactoryUser)attach.Get_user).entity.Translated_name;
            else if (attach is WarehouseUser)
                name_attach = Main.data.Localization.GetWarehouseUI("warehouse");
            else if (attach is DistributionCenterUser center && center.Factories.Count > 0)
                name_attach = center.Factories[0].entity.Translated_name;
            else name_attach = "";
                
            label = LabelPresets.GetDefaultCenter(name_attach);
            label.horizontal_alignment = HorizontalAlignment.Right;
            label.Margin_local = new FloatSpace(12);
            label.Color = LabelPresets.Color_gold;
            grid.Transfer(label, 1, 0);
            size += label.GetSizeText.X + 60;
            grid.Size_local = new Vector2(size, 0);

            return new IdItem(user.Global_id, $"{user.Name} {name_attach}")
            { control = grid }; ;
        }

        #endregion

        /// <summary>
        /// Negates the sum of the six upkeep totals and scales it through GetUpkeep, so the sign
        /// GetBalance subtracts comes from here.
        /// </summary>
        public static int GetExpenses()
        {
            return GetUpkeep(-(upkeep_cities + upkeep_factories + upkeep_stations
                    + upkeep_trains + upkeep_train_depots + upkeep_warehouse));
        }
        /// <summary>
        /// Rounds half away from zero after scaling. With a multiplier of 1.5, 7 gives 10.5, then
        /// 11.0, then 11; -7 gives -10.5, then -11.0, then -11. Zero falls to the negative branch,
        /// and (int)(-0.5) truncates to 0.
        /// </summary>
        public static int GetUpkeep(int amount)
        {
            float upkeep = amount * Main.World.Limitations.M_upkeep;
            if (upkeep > 0)
                return (int)(upkeep + 0.5f);
            return (int)(upkeep - 0.5f);
        }
        /// <summary>
        /// Zeroes the shared accumulators first, because each city's FillTaxes adds into them. The
        /// sum is the travel balance plus services, commercial and each tax class. The static
        /// fields keep this call's breakdown afterwards.
        /// </summary>
        public static int GetIncome()
        {
            for (int i = 0; i < taxes_people.Length; i++)
                taxes_people[i] = 0;
            services = 0;
            commercial = 0;
            Main.World.cities.Invoke(city =>
            {
                city.FillTaxes(taxes_people, ref services, ref commercial);
            });

            int balance = Main.World.wealth.GetTravelBalance() + services + commercial;
            for (int i = 0; i < taxes_people.Length; i++)
                balance += taxes_people[i];

            return balance;
        }

        /// <summary>
        /// Closes and clears each invalid tile but leaves a null hole and does not change
        /// goods_count; RearrangeGoods must run next.
        /// </summary>
        void ClearInvalidGoods()
        {
            for (int i = 0; i < goods_count; i++)
                if (!goods[i].Valid())
                {
                    goods[i].Main_control.CloseWithAnimation(true);
                    goods[i].Visual.Invalidate();
                    goods[i] = null;
                }
        }
        /// <summary>
        /// Packs non-null tiles toward the front using two indices, and returns as soon as the
        /// null-skip runs off the end. For [A, null, B, null], A stays at 0, B moves to 1 and slot
        /// 2 is cleared, giving goods_count = 2. The scan covers the whole array, so tiles placed
        /// at any slot by SetData are counted too.
        /// </summary>
        void RearrangeGoods()
        {
            goods_count = 0;

            int i = 0, k = 0;
            for (; k < goods.Length; ++k)
            {
                // Skips null slots; reaching the end while skipping ends the method, leaving
                // goods_count equal to the tiles already moved.
                while (goods[k] == null)
                    if (++k >= goods.Length)
                        return;

                goods[i] = goods[k];
                goods[i].SetPosition(i);
                ++goods_count;

                // When nothing has been skipped yet, k equals i and the tile moved onto itself, so
                // the slot must not be cleared.
                if (k > i)
                    goods[k] = null;
                ++i;
            }
        }
        /// <summary>
        /// Makes a tile for each warehouse goods whose visual data is visible but not yet created.
        /// When the array is full, that goods is marked hidden instead. Tiles are appended at
        /// goods_count, so the array must be packed first.
        /// </summary>
        void AddNewGoods()
        {
            var containers = Main.World.warehouse.goods.Containers;
            for (int i = 0; i < containers.Length; i++)
            {
                var k = GetGoods(containers[i].Goods);
                if (goods_visual[k].Visible && !goods_visual[k].Created)
                    if (goods_count < goods.Length)
                    {
                        goods[goods_count] = new GoodsInfo(containers[i].Goods, goods_count, Goods_width, goods_visual[k]);
                        collection_goods.Transfer(goods[goods_count++].Main_control);
                    }
                    else goods_visual[k].Hide();
            }
        }
        /// <summary>
        /// Finds the visual entry by reference to the goods entity. An unseen goods gets a new
        /// entry, and its index, Count - 1, is returned.
        /// </summary>
        int GetGoods(Entity.GoodsEntity goods)
        {
            for (int i = 0; i < goods_visual.Count; ++i)
                if (goods_visual[i].Goods == goods)
                    return i;

            goods_visual.Add(new GoodsVisualData(goods));
            return goods_visual.Count - 1;
        }

        void PrepareGoodsShadow()
        {
            // The width is tiles times tile width. An odd count shifts the collection left by half
            // a tile; for example, 3 tiles of 125 give width 375 and x = -62.
            var rectangle = new ContentRectangle((goods_count % 2 == 0? 0 : -Goods_width / 2), Info_height, goods_count * Goods_width, Shadow_height);
            rectangle.horizontal_alignment = HorizontalAlignment.Middle;
            collection_goods.SetAnimation(AnimationPresets.Bounds(rectangle, 0.5f));
        }

        /// <summary>
        /// Moves one tile and shifts the tiles between to fill the gap. For [A, B, C, D], moving id
        /// 3 to position 1 gives [A, D, B, C], and moving id 0 to position 2 gives [B, C, A, D]. A
        /// position outside 0 to goods_count - 1 is ignored; id is not checked.
        /// </summary>
        internal void MoveGoodsTo(int id, int position)
        {
            if (id == position || position < 0 || position >= goods_count)
                return;

            if (position < id)
            {
                GoodsInfo temp = goods[position];
                goods[position] = goods[id];
                goods[position].SetPosition(position);
                for (int i = position + 1; i <= id; i++)
                {
                    GoodsInfo t = goods[i];
                    goods[i] = temp;
                    goods[i].SetPosition(i);
                    temp = t;
                }
            }
            else
            {
                var temp = goods[id];
                temp.SetPosition(position);
                for (int i = id; i < position; i++)
                {
                    goods[i] = goods[i + 1];
                    goods[i].SetPosition(i);
                }
                goods[position] = temp;
            }
        }

        /// <summary>
        /// Writes the count, then for each entry the entity reference from the header, its
        /// visibility and its position. SetData must read them in this order.
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += goods_visual.Count;
            for (int i = 0; i < goods_visual.Count; i++)
            {
                stream += header.AddEntity(goods_visual[i].Goods);
                stream += goods_visual[i].Visible;
                stream += goods_visual[i].Position;
            }
        }
        public void SetData(SavingHeader header, ReadingStream stream)
        {
            // All three fields are read before the null check, so a missing entity skips its
            // record without misaligning the stream.
            int count = (int)stream;
            for (int i = 0; i < count; ++i)
            {
                var ent     = header.GetEntity<Entity.GoodsEntity>((int)stream);
                bool vis    = (bool)stream;
                // Position is read as one byte, so it is always in 0 to 255; the value 255
                // invalidates the entry instead of placing a tile.
                var position = (int)(byte)stream;
                if (ent == null)
                    continue;

                var data = new GoodsVisualData(ent);
                goods_visual.Add(data);
                if (vis)
                    if (position == byte.MaxValue)
                    {
                        data.Invalidate();
                    }
                    else
                    {
                        // Positions beyond the current array size are dropped, for example when a
                        // save made with more slots loads in compact mode.
                        if (position < goods.Length)
                        {
                            goods[position] = new GoodsInfo(ent, position, Goods_width, data);
                            collection_goods.Transfer(goods[position].Main_control);
                        }
                    }
                else
                    data.Hide();
            }

            // Rebuilds the goods row from the loaded visibility data. Unlike the constructor, it
            // does not check that the world is loaded.
            if (Main.World.warehouse != null)
            {
                ShowWarehouseInfo(true);
                if (Main.World.warehouse.goods != null)
                {
                    UpdateWarehouseGoods();
                    UpdateWarehouseInfo();
                }
            }

            // Every tile now present, whether restored or newly added, starts transparent and
            // fades in over half a second.
            for (int i = 0; i < goods.Length; i++)
                if (goods[i] != null)
                {
                    goods[i].Main_control.Opacity = 0;
                    goods[i].Main_control.SetAnimation(AnimationPresets.Opacity(1, 0.5f));
                }
        }
    }
}
