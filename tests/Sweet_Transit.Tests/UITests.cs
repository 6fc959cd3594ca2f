using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.Factory;
using Sweet_Transit.UIPresets.HudTime;
using Sweet_Transit.UIPresets.MainMenu;
using Sweet_Transit.UIPresets.SmartTools;
using Sweet_Transit.UIPresets.Station;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.UIPresets.TrainAndRoute;
using Sweet_Transit.UIPresets.TrainDepot;
using Sweet_Transit.UIPresets.Warehouse;
using Sweet_Transit.World;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using STVisual.Utility;
using Xunit;

namespace Sweet_Transit.Tests {
    // Panels the game builds for what the player selects or hovers, through the game's own calls.
    [Collection("Game")]
    public class UITests {
        static IEnumerable<string> Texts(IControl control) => WorldDriver.Controls(control).OfType<Label>().Select(label => label.Text);

        [Fact]
        public void A_placed_station_panel_shows_that_it_is_not_connected() {
            WorldDriver.NewWorld(1717, 2);
            Vector3 at = WorldDriver.FindLand(8, 4);
            WorldDriver.Build(Main.data.Stations[0], 0, at);
            var station = (StationUser)WorldChunkHandler.GetUser(at).objects.Locked;

            // The panel's constructor needs a window (its scroll bar's sprites), so its body and the
            // body's first frame are made as the constructor makes them (GetBody, whose Update finds
            // the body still empty), as ConsoleTests opens the console.
            var ui = (StationUI)RuntimeHelpers.GetUninitializedObject(typeof(StationUI));
            var body = new ControlCollection(ContentRectangle.Stretched);
            typeof(StationUI).GetField("user", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ui, station);
            typeof(StationUI).GetField("body", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ui, body);
            typeof(StationUI).GetMethod("Update", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ui, null);

            Assert.Equal(Main.data.Localization.GetStationUI("not_connected"), Assert.IsType<Label>(body[0]).Text);
        }

        [Fact]
        public void A_wagon_tooltip_keeps_updating_its_stats_after_the_list_is_reused() {
            WorldDriver.NewWorld(1718, 2);
            WagonEntity wagon = Main.data.Wagons[0];
            TooltipPreset tooltip = TooltipPreset.GetAdvanced(wagon.Translated_name);
            TrainStatsTooltip.FillTrainInfo(tooltip, wagon);

            // A frame of the tooltip: the mass rows read their stat again.
            tooltip.Main_control.Update(1 / 60f);

            Assert.Contains(wagon.Mass.GetMass(), Texts(tooltip.Main_control));
            Assert.Contains(wagon.Mass_cargo.GetMass(), Texts(tooltip.Main_control));
        }

        // Engraving buttons turned off and on again, as the settings' Apply and the train upgrade's Confirm
        // (EngravingBig) are, fade to half and back to full.
        [Fact]
        public void An_engraving_button_fades_to_half_when_disabled_and_back_to_full_when_enabled() {
            foreach(Button button in new[] { ButtonPresets.Engraving(ContentRectangle.Stretched, "Apply"), ButtonPresets.EngravingBig(ContentRectangle.Stretched, "Confirm") }) {
                button.Enabled = false;
                button.Update(1);
                Assert.Equal(0.5f, button.Opacity, 3);
                button.Enabled = true;
                button.Update(1);
                Assert.Equal(1f, button.Opacity, 3);
            }
        }

        // A route stop's stack gets its conditions, action row and header in that order (RouteDestinationUI's
        // constructor) and is set Vertical: the header with the stop's name reads on top.
        [Fact]
        public void A_route_stop_shows_its_header_above_its_action_and_conditions() {
            WorldDriver.NewWorld(1719, 2);
            // The route's window and its scroll need a window; the stop only hooks the scroll's handlers.
            var route = (RouteStandardUI)RuntimeHelpers.GetUninitializedObject(typeof(RouteStandardUI));
            typeof(RouteStandardUI).GetField("scroll", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(route, RuntimeHelpers.GetUninitializedObject(typeof(ScrollPresets)));
            var stop = new RouteDestinationUI(new TrainRouteNode((World.User.IRailsUser)null, new WaitCondition(20), default), 0, route);
            var stack = (Stack)stop.Main_control;
            stack.Layout(new ContentSize(0, 0, 500, 1080, 1));

            Assert.Contains("1.", Texts(stack[2]));
            Assert.True(stack[2].Location.Y < stack[1].Location.Y && stack[1].Location.Y < stack[0].Location.Y,
                $"header {stack[2].Location.Y}, action {stack[1].Location.Y}, conditions {stack[0].Location.Y}");
        }

        // A depot's train stats (TrainStatsUI, as TrainPresetUI builds and refreshes them) made with the compact
        // setting on, which leaves out the braking power and mass rows, and refreshed after it is turned off.
        [Fact]
        public void Train_stats_made_compact_refresh_after_the_compact_setting_is_turned_off() {
            WorldDriver.NewWorld(1726, 2);
            bool compact = Main.settings.compact_ui;
            Main.settings.compact_ui = true;
            var stats = new TrainStatsUI();
            Main.settings.compact_ui = false;
            try {
                stats.Update(new TrainQueueItem(new WagonList(new WagonItem(Main.data.Wagons["locomotive_st10"]))), 10);
            } finally {
                Main.settings.compact_ui = compact;
            }

            Assert.Contains("x1", Texts(stats.Main_control));
        }

        // The save screen's name box (LoadSaveUI.GetSaveNameControl) in a window: a press in the box
        // beside its text gives it the focus with the default name selected, so the typed name
        // replaces it and is the name the game saves under (GetSaveName). The press is at the box's
        // left end, beside the centred text.
        [Fact]
        public void A_name_typed_after_a_press_in_the_save_name_box_is_the_save_name() {
            WorldDriver.NewWorld(1722, 2);
            var save = (LoadSaveUI)RuntimeHelpers.GetUninitializedObject(typeof(LoadSaveUI));
            void Set(string name, object value) => typeof(LoadSaveUI).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(save, value);
            Set("save_name", Main.data.Localization.GetMainMenu("save_name"));
            Set("path", GameData.Data.GetSaveGamePath());
            Set("browser_paths", new GrowArray<string>(8));
            Set("preview", new Image(null));
            Set("selection", new Image(null));
            Set("info_grid", new Grid(ContentRectangle.Stretched, 1));
            object Call(string name, params object[] args) => typeof(LoadSaveUI).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(save, args);
            var window = new Panel(new ContentRectangle(0, 0, 400, 40));
            window.TransferContent((IControl)Call("GetSaveNameControl"));
            // As the browser's first listing does (RepopulateBrowseStack): the default name is selected.
            Call("SetSaveName", Main.data.Localization.GetMainMenu("save_name"));
            UIHandler ui = Main.ui;
            Main.ui = new UIHandler(null, Main.keys);
            Main.ui.AddControl(window);
            Main.pointer ??= new Helper.PointerControl();
            Main.mouse.mouse_screen = new Vector2(20, 20);

            try {
                foreach(STMG.Utility.KeyState left in new[] { STMG.Utility.KeyState.Up, STMG.Utility.KeyState.Pressed, STMG.Utility.KeyState.Hold, STMG.Utility.KeyState.Released }) {
                    Main.mouse.left = left;
                    Main.ui.Update(Main.mouse, new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(17)), true);
                }
                // The window's typed characters (InputKey.InitialiseTyping), read by the next input update.
                ((System.Text.StringBuilder)typeof(STMG.Utility.InputKey).GetField("typing", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Main.keys)).Append("run1");
                Main.keys.Update(true, 1);
                Main.ui.Update(Main.mouse, new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(17)), true);

                Assert.Equal("run1", Call("GetSaveName"));
            } finally {
                Main.ui = ui;
            }
        }

        [Fact]
        public void The_colour_picker_opened_on_a_dark_colour_keeps_its_brightness() {
            // As ColorPicker.OpenColorPicker starts it on a train's colour; a slider's change and the
            // palette's add button take the picker's colour from GetColor.
            var picker = new ColorPicker();
            var dark = new Color(100, 64, 1);
            picker.SetColor(dark);

            Assert.Equal(dark, picker.GetColor());
        }

        // A UI of its own on a 1280x720 screen: add places its controls under the tooltip layer, then run goes
        // with the left button up; the game's UI is put back after.
        static void InScreenUI(Action add, Action run) {
            UIHandler ui = Main.ui;
            Main.ui = new UIHandler(null, Main.keys);
            Main.ui.SizeChange(new Point(1280, 720));
            add();
            WorldDriver.TooltipLayer();
            Main.graphics = (GraphicsDeviceManager)RuntimeHelpers.GetUninitializedObject(typeof(GraphicsDeviceManager));
            Main.graphics.PreferredBackBufferWidth = 1280;
            Main.graphics.PreferredBackBufferHeight = 720;
            Main.mouse.left = STMG.Utility.KeyState.Up;
            try {
                run();
            } finally {
                Main.ui = ui;
                Main.graphics = null;
                Main.mouse.left = STMG.Utility.KeyState.Up;
            }
        }

        // Half a second of the UI's frames with the mouse still at a point.
        static void Frames(Vector2 mouse) {
            Main.mouse.mouse_screen = mouse;
            for(int i = 0; i < 30; i++)
                Main.ui.Update(Main.mouse, new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(17)), true);
        }

        // The HUD's Fastest button at the screen's right edge (HudTimeUI's TimeButton.Get): a still mouse
        // opens its tooltip right of and below it, the screen clamp (TooltipPreset.AddToControlRightBellow)
        // pushes it back over the button, and it stays open while the button is hovered.
        [Fact]
        public void A_tooltip_pushed_over_its_button_stays_open_while_the_button_is_hovered() {
            InScreenUI(() => {
                Button button = TimeButton.Get(50, GraphicsCollection.Icon_play_faster, () => { }, Main.data.Localization.GetHUD("tooltip_play_x16"));
                button.Location_local = new Vector2(1230, 0);
                Main.ui.AddControl(button);
            }, () => {
                Frames(new Vector2(1265, 8));
                Assert.Equal(1, Main.ui_tooltip.Count);
                IControl tooltip = Main.ui_tooltip[0];
                Assert.True(tooltip.Contains(Main.mouse.mouse_screen), "the tooltip lies under the mouse, over the button");
                Assert.False(tooltip.Closing);
            });
        }

        // Two storage tiles side by side, each opening its tooltip as a menu to its right on a still mouse, as
        // StorageUI does. The menu is as wide as its widest row (a graph) and its line is centred in it: the mouse
        // resting on the empty part beside that line, over the next tile, is on the menu, which stays open
        // (the next tile opens none); once the mouse is off both the menu and its tile, the menu closes.
        [Fact]
        public void A_menu_opened_beside_its_tile_stays_open_while_the_mouse_is_on_its_empty_part() {
            Panel first = null, next = null;
            Panel Tile(float x) {
                var tile = new Panel(new ContentRectangle(x, 100, 120, 120));
                tile.OnMouseStillTime += () => {
                    TooltipPreset tooltip = TooltipPreset.GetSimple("1");
                    tooltip.AddControl(new Panel(new ContentRectangle(0, 0, 300, 60)));
                    tooltip.as_menu = true;
                    tooltip.AddToControlRight(tile);
                };
                Main.ui.AddControl(tile);
                return tile;
            }
            InScreenUI(() => (first, next) = (Tile(100), Tile(228)), () => {
                Frames(first.Location + first.Size / 2);
                IControl menu = Assert.Single(Main.ui_tooltip.Items);
                IControl line = Enumerable.Range(0, menu.Count).Select(i => menu[i]).MinBy(row => row.Size.X);
                var empty = new Vector2(menu.Location.X + 20, line.Location.Y + line.Size.Y / 2);
                Assert.True(next.Contains(empty) && !line.Contains(empty), "the point beside the line lies over the next tile");

                Frames(empty);
                Assert.Same(menu, Assert.Single(Main.ui_tooltip.Items));
                Assert.False(menu.Closing);

                Frames(new Vector2(1000, 600));
                Assert.True(menu.Closing || menu.Ui == null, "off the menu and its tile, the menu closes");
            });
        }

        // A dropdown opened below a button (Dropdown.PlaceBellow registers it to close on a press outside). Main
        // hands the UI a press on the map without mouse input: that press closes the dropdown, which stays
        // open through frames with no press.
        [Fact]
        public void A_press_on_the_map_closes_an_open_dropdown() {
            Dropdown dropdown = new(new Vector2(120, 40));
            Button button = new Button(new ContentRectangle(100, 100, 120, 40));
            InScreenUI(() => Main.ui.AddControl(button), () => {
                dropdown.PlaceBellow(button);
                Main.mouse.mouse_screen = new Vector2(800, 500);
                void Frame(STMG.Utility.KeyState left) {
                    Main.mouse.left = left;
                    Main.ui.Update(Main.mouse, new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(17)), false);
                }
                Frame(STMG.Utility.KeyState.Up);
                Assert.False(dropdown.Main_control.Closing || dropdown.Main_control.Ui == null, "with no press the dropdown stays open");
                Frame(STMG.Utility.KeyState.PRESSED);
                Assert.True(dropdown.Main_control.Closing || dropdown.Main_control.Ui == null, "a press on the map closes it");
            });
        }

        // The train panel's wagon strip (WagonContext) of a three-wagon train: as the mouse leaves a hovered
        // wagon, the train is laid out again (SelectTrain), each wagon placed by its centre around the
        // strip's middle, so the first wagon lies inside the strip.
        [Fact]
        public void The_first_wagon_of_a_train_lies_inside_its_panel_strip() {
            WorldDriver.NewWorld(1725, 2);
            TrainLine line = TrainLine.Build();
            line.depot.queue.Add(new TrainQueueItem(new WagonList(new WagonItem(Main.data.Wagons["wagon_st10"]),
                new WagonItem(Main.data.Wagons["locomotive_st10"]), new WagonItem(Main.data.Wagons["wagon_box_b10"]))));
            WorldDriver.Advance(1);
            Train train = Main.World.trains.GetLast();
            var context = (WagonContext)RuntimeHelpers.GetUninitializedObject(typeof(WagonContext));
            var strip = new ControlCollection(ContentRectangle.Stretched);
            var wagons = train.wagons.Select(wagon => BoxSprite(wagon.entity)).ToArray();
            foreach(WagonSprite sprite in wagons)
                strip.Transfer(sprite.main_control);
            typeof(WagonContext).GetField("user", Any).SetValue(context, train);
            typeof(WagonContext).GetField("wagons", Any).SetValue(context, wagons);

            typeof(WagonContext).GetMethod("SelectTrain", Any).Invoke(context, new object[] { -1 });
            foreach(WagonSprite sprite in wagons)
                sprite.main_control.Update(1);
            strip.Layout(new ContentSize(0, 0, ContextTemplate.Width, 130, 1));

            Assert.InRange(wagons[0].main_control.Location.X, 0, ContextTemplate.Width - wagons[0].main_control.Size.X);
        }

        // A factory row's stock bar (ProductionGoodsUI, its bar grid and fill made as GetBar makes them, whose
        // sprites need a window) for a stock of 50 in a container of 100: the fill is half the row's height and
        // shows.
        [Fact]
        public void A_factory_goods_row_fills_its_bar_to_the_stock_share() {
            WorldDriver.NewWorld(1727, 2);
            GoodsEntity wood = Main.data.Goods["wood"];
            var row = (ProductionGoodsUI)RuntimeHelpers.GetUninitializedObject(typeof(ProductionGoodsUI));
            var bar = new Grid(ContentRectangle.Zero, 1, 2, SizeType.Relative);
            typeof(ProductionGoodsUI).GetField("bar", Any).SetValue(row, bar);
            typeof(ProductionGoodsUI).GetField("label_count", Any).SetValue(row, LabelPresets.GetDefaultCenter("", 16f));
            row.UpdateInfo(new World.Goods.Container(wood, 100, 50));
            Panel fill = new Panel(ContentRectangle.Zero), unfill = new Panel(ContentRectangle.Zero);
            typeof(ProductionGoodsUI).GetMethod("UpdateFillOpacity", Any).Invoke(row, new object[] { fill, unfill });

            Assert.Equal(38.5f, bar.GetRowWeight(1));
            Assert.Equal(1f, fill.Opacity);
        }

        // A factory panel's worker groups (FactoryUI.UpdateProduction) going from one group to two: the row of
        // the group still present is kept, beside a new one.
        [Fact]
        public void A_factory_panel_keeps_the_row_of_a_worker_group_still_present() {
            WorldDriver.NewWorld(1728, 2);
            Vector3 at = WorldDriver.FindLand(4, 4) + new Vector3(1, 0, 1);
            WorldDriver.Build(Main.data.Factories["wheat_farm"], 0, at);
            var farm = (FactoryUser)WorldChunkHandler.GetUser(at).objects.Locked;
            var ui = (FactoryUI)RuntimeHelpers.GetUninitializedObject(typeof(FactoryUI));
            var production = new Grid(ContentRectangle.Stretched, 1, 2);
            typeof(FactoryUI).GetField("user", Any).SetValue(ui, farm);
            typeof(FactoryUI).GetField("production", Any).SetValue(ui, production);
            typeof(FactoryUI).GetField("workforce", Any).SetValue(ui, new GoodsUI[0]);
            // The production gear turns while the farm works; its sprite needs a window.
            typeof(FactoryUI).GetField("gear", Any).SetValue(ui, RuntimeHelpers.GetUninitializedObject(typeof(UISpriteRotatable)));
            void Update() => typeof(FactoryUI).GetMethod("UpdateProduction", Any).Invoke(ui, null);
            Update();
            IControl kept = Assert.Single(production.Items);

            byte type = farm.Settings.Workers.Types[0];
            typeof(FactorySettings).GetProperty("Workers").SetValue(farm.Settings, new World.People.FactoryContainer(new[] { type, type }, new[] { 10, 10 }));
            Update();

            Assert.Equal(2, production.Count);
            Assert.Contains(kept, production.Items);
            Assert.False(kept.Closing);
        }

        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        static readonly Type Row_type = typeof(TrainDepotUI).Assembly.GetType("Sweet_Transit.UIPresets.TrainDepot.DepotStackItemUI");
        static readonly Type Drag_type = typeof(TrainDepotUI).Assembly.GetType("Sweet_Transit.UIPresets.TrainDepot.WagonDragItem");

        // A train's wagon row in a depot's panel (DepotStackItemUI, built as TrainDepotUI lists its trains),
        // laid out 310 px from the screen's left edge, with wagons dropped into it as a drag's release drops
        // them (WagonDragItem.Attach).
        static (TrainDepotUI depot, object row, GrowArray<WagonSprite> sprites) DepotRow(int wagons) {
            WorldDriver.NewWorld(1724, 2);
            var depot = (TrainDepotUI)RuntimeHelpers.GetUninitializedObject(typeof(TrainDepotUI));
            typeof(TrainDepotUI).GetField("items_scroll", Any).SetValue(depot, RuntimeHelpers.GetUninitializedObject(typeof(ScrollPresets)));
            Vector3 at = WorldDriver.FindLand(8, 4) + Vector3.UnitX;
            WorldDriver.Build(Main.data.TrainDepots[0], 0, at - Vector3.UnitX, at, at + Vector3.UnitX);
            typeof(TrainDepotUI).GetField("user", Any).SetValue(depot, WorldChunkHandler.GetUser(at).objects.Locked);
            object row = Activator.CreateInstance(Row_type, new TrainQueueItem(new WagonList()), depot);
            // The panel's list of trains (TrainDepotUI.GetBody), and the screen's layer that a dragged wagon
            // follows the cursor on.
            var list = new ControlCollection(ContentRectangle.Stretched);
            list.Transfer((IControl)Row_type.GetProperty("Main_control").GetValue(row));
            list.Layout(new ContentSize(300, 100, 900, 85, 1));
            Main.ui_gui.Layout(new ContentSize(0, 0, 1280, 720, 1));
            for(int i = 0; i < wagons; i++)
                Drag_type.GetMethod("Attach", Any).Invoke(Drag(row), new object[] { depot });
            var sprites = (GrowArray<WagonSprite>)Row_type.GetField("wagon_sprites", Any).GetValue(row);
            // The wagons slide to their places (DepotStackItemUI.RearrangeWagons).
            for(int i = 0; i < sprites.Count; i++)
                sprites[i].main_control.Update(1);
            list.Layout(new ContentSize(300, 100, 900, 85, 1));
            return (depot, row, sprites);
        }

        // A wagon's sprite as the headless start can make it: it loads no sprites, so the sprite is its box
        // alone (WagonSprite.GetMainControl).
        static WagonSprite BoxSprite(WagonEntity entity) {
            var sprite = (WagonSprite)RuntimeHelpers.GetUninitializedObject(typeof(WagonSprite));
            typeof(WagonSprite).GetMethod("GetMainControl", Any).Invoke(sprite, new object[] { entity });
            return sprite;
        }

        // A wagon picked up to be dragged into the row, its sprite at the row's zoom (DepotStackItemUI.CreateSprite).
        static object Drag(object row) {
            WagonEntity entity = Main.data.Wagons[0];
            WagonSprite sprite = BoxSprite(entity);
            sprite.main_control.Zoom_local = (float)Row_type.GetField("Wagons_zoom").GetValue(null);
            return Activator.CreateInstance(Drag_type, row, 0, new WagonItem(entity), sprite);
        }

        // A wagon dragged with the cursor on the row's second wagon goes in after the first.
        [Fact]
        public void A_wagon_dragged_past_the_first_wagon_of_a_depot_row_goes_in_after_it() {
            var (_, row, sprites) = DepotRow(2);
            IControl second = sprites[1].main_control;
            Main.mouse.mouse_screen = second.Location + second.Size / 2;

            object drag = Drag(row);
            Drag_type.GetMethod("FindPosWithinAParent", Any).Invoke(drag, null);

            Assert.Equal(1, Drag_type.GetProperty("Id").GetValue(drag));
        }

        // The panel's wagon strip scrolls (TrainDepotUI.GetMaxScroll) till a long train's last wagon lies a
        // third of the panel's width into it.
        [Fact]
        public void The_depot_strip_scrolls_till_the_last_wagon_is_a_third_in() {
            var (depot, row, sprites) = DepotRow(6);
            var template = (SelectionUITemplate)RuntimeHelpers.GetUninitializedObject(typeof(SelectionUITemplate));
            template.main_control = new Stack(ContentRectangle.Stretched);
            template.main_control.Layout(new ContentSize(0, 0, 1280, 720, 1));
            typeof(TrainDepotUI).GetField("template", Any).SetValue(depot, template);
            Array stack = Array.CreateInstance(Row_type, 1);
            stack.SetValue(row, 0);
            typeof(TrainDepotUI).GetField("depot_stack", Any).SetValue(depot, stack);

            Assert.Equal(TrainDepotUI.Width / 3f - 5 * sprites[0].main_control.Size.X, depot.GetMaxScroll(), 3);
        }
    }
}
