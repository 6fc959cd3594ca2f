/*
 * Builds and refreshes the selection panel for one city hall: a header row of live figures with
 * hover tooltips, a storage grid of goods containers and a list of inhabitant groups. The private
 * constructor lays out the header and both item areas, then hooks Update to the main control's
 * OnUpdate, so each update refreshes the header text and checks storage and inhabitants against
 * the city. When the set of containers or inhabitant types is unchanged, the existing widgets are
 * only updated. When it changes, the area is rebuilt, with a scrolling layout once there are more
 * than three inhabitant groups or more than six containers. The `inhabitants`, `storage` and
 * `last_storage_count` fields carry this state between updates.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets.HudInfo;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.UIPresets.Warehouse;
using Sweet_Transit.World;
using Sweet_Transit.World.User;
using Goods = Sweet_Transit.World.Goods;

namespace Sweet_Transit.UIPresets.City;

public class CityUI {

    private const int Width = 1000;

    SelectionUITemplate template;

    private CityHallUser user;

    private Label info_buildings;
    private Label info_inhabitants;
    private Label info_income;
    private Label info_attractiveness;

    private Grid items_grid;

    private ControlContainer storage_container;
    private GrowArray<StorageUI> storage;
    /// <summary>
    /// Starts at -1 so the first StorageMatches call fails and the first PopulateStorage call
    /// builds the layout, even for zero containers, where PopulateEmptyStorage's guard compares
    /// against 0.
    /// </summary>
    private int last_storage_count = -1;

    private ControlContainer inhabitants_container;
    /// <summary>
    /// Indexed by inhabitant type byte; a null slot means the city has no inhabitants of that type
    /// at the last check.
    /// </summary>
    private InhabitantsUI[] inhabitants;

    private Stack Main_control => template.main_control;

    /// <summary>
    /// GetInfo must run before anything reads the info labels, because the labels are only assigned
    /// through its out parameters. The Update subscription keeps this instance reachable through
    /// the returned control.
    /// </summary>
    private CityUI(CityHallUser user) {
        this.user = user;

        template = new(user.name, Width, true, 300);
        template.OnNameChange += ChangeName;
        template.OnValidateName = ValidateName;
        template.button_locate.OnButtonPress += () => { Main.World.camera.look_at_position = user.position; };

        Main_control.OnUpdate += Update;

        GetInfo();
        GetItems();

    }

    /// <summary>
    /// Callers only get the main control; the CityUI object lives on through the handlers it
    /// attached to that control and its children.
    /// </summary>
    public static IControl Get(UIInstance instance, CityHallUser user) {
        CityUI city_ui = new(user);
        return city_ui.Main_control;
    }

    public void Update() {
        UpdateInfo();
        PopulateStorage();
        PopulateInhabitants();
    }

    /// <summary>
    /// The old name is unmarked before it is overwritten, so the world's name registry drops the
    /// old entry and records the new one.
    /// </summary>
    private void ChangeName(string name) {
        Main.World.city_names.UnmarkName(user.name);
        user.name = name;
        Main.World.city_names.MarkName(user.name);
    }

    /// <summary>
    /// The cities collection can hold null slots: `i` walks every slot while `j` counts only filled
    /// ones, so the loop stops after `count` real cities. Another city with the same name fails
    /// validation, while the city's own current name passes.
    /// </summary>
    private bool ValidateName(string name) {
        int i = 0;
        for (int j = 0; j < Main.World.cities.count; i++) {
            if (Main.World.cities[i] != null) {
                j++;
                if (Main.World.cities[i] != user && Main.World.cities[i].name == name) {
                    return false;
                }
            }
        }
        return true;
    }

    private void GetInfo() {
        // Nine columns: odd columns are 3-unit separators, and the five info cells sit at columns
        // 0, 2, 4, 6 and 8.
        Grid grid = new(ContentRectangle.Zero, 9, 1, SizeType.Relative) {
            horizontal_alignment = HorizontalAlignment.Center,
            vertical_alignment = VerticalAlignment.Center,
        };
        grid.SetColumn(0, SizeType.Relative, 0.5f);
        grid.SetColumn(1, SizeType.Static, 3);
        grid.SetColumn(3, SizeType.Static, 3);
        grid.SetColumn(4, SizeType.Relative, 0.5f);
        grid.SetColumn(5, SizeType.Static, 3);
        grid.SetColumn(7, SizeType.Static, 3);
        grid.SetColumn(8, SizeType.Relative, 0.5f);

        grid.Transfer(GetBuildingsInfo(), 0, 0, 1, 1);
        grid.Transfer(SelectionUITemplate.GetInfoSeparator(), 1, 0, 1, 1);
        grid.Transfer(GetInhabitantsInfo(), 2, 0, 1, 1);
        grid.Transfer(SelectionUITemplate.GetInfoSeparator(), 3, 0, 1, 1);
        grid.Transfer(GetAttractivenessInfo(), 4, 0, 1, 1);
        grid.Transfer(SelectionUITemplate.GetInfoSeparator(), 5, 0, 1, 1);
        grid.Transfer(GetIncomeInfo(), 6, 0, 1, 1);
        grid.Transfer(SelectionUITemplate.GetInfoSeparator(), 7, 0, 1, 1);
        grid.Transfer(GetRadiusInfo(), 8, 0, 1, 1);

        // Fills the labels just created, so the header shows values before the first frame update.
        UpdateInfo();

        template.info.TransferContent(grid);
    }

    /// <summary>
    /// Runs on every update through Update, so these labels follow the city's live figures.
    /// </summary>
    private void UpdateInfo() {
        info_buildings.Text = StrConversions.CleanNumber(user.Buildings + 1 + user.Bridges);
        info_inhabitants.Text = StrConversions.CleanNumber(user.Inhabitants) + "/" + StrConversions.CleanNumber(user.Inhabitants_capacity);
        // The stored attractiveness is scaled down by 100 for display, so 250 is shown as 2.5.
        info_attractiveness.Text = StrConversions.CleanNumber(user.attractiveness / 100f);
        if (user.attractiveness >= 0) {
            info_attractiveness.Color = LabelPresets.Color_gold;
        }
        else {
            // Negative attractiveness is drawn in red with an opacity taken from
            // WorldProblemIcons, which is re-read on each update.
            info_attractiveness.Opacity = WorldProblemIcons.GetOpacity();
            info_attractiveness.Color = LabelPresets.Color_red;
        }

        int income = user.Income();
        // A negative income already carries its minus sign, while zero and positive values get an
        // explicit plus, so 0 shows as "+0".
        if (income < 0) {
            info_income.Text = StrConversions.CleanNumber(income);
        }
        else {
            info_income.Text = "+" + StrConversions.CleanNumber(income);
        }
    }

    private IControl GetBuildingsInfo() {
        IControl control = SelectionUITemplate.GetInfoLabel(GraphicsCollection.Icon_building, out info_buildings);
        control.OnMouseStillTime += () => { BuildingsTooltip.Get(control, user); };
        return control;
    }

    private IControl GetInhabitantsInfo() {
        IControl control = SelectionUITemplate.GetInfoLabel(GraphicsCollection.Icon_inhabitants, out info_inhabitants);
        control.OnMouseStillTime += () => { GetInhabitantsTooltip(control); };
        return control;
    }

    private IControl GetIncomeInfo() {
        IControl control = SelectionUITemplate.GetInfoLabel(GraphicsCollection.Icon_income, out info_income);
        control.OnMouseStillTime += () => { GetIncomeTooltip(control); };
        return control;
    }

    private IControl GetAttractivenessInfo() {
        IControl control = SelectionUITemplate.GetInfoLabel(GraphicsCollection.Icon_attractiveness, out info_attractiveness);
        control.OnMouseStillTime += () => { GetAttractivenessTooltip(control); };
        control.SetTag(12);
        return control;
    }

    private IControl GetRadiusInfo() {
        IControl control = SelectionUITemplate.GetInfoLabel(GraphicsCollection.Icon_range, out Label _info_radius);
        _info_radius.Text = StrConversions.CleanNumber(user.GetBuildDistance());
        // The radius label refreshes itself through its own OnUpdate handler instead of through
        // UpdateInfo, which is why no field keeps it.
        _info_radius.OnUpdate += () => { _info_radius.Text = StrConversions.CleanNumber(user.GetBuildDistance()); };
        control.OnMouseStillTime += () => { GetCityRangeTooltip(control); };
        return control;
    }

    private void GetCityRangeTooltip(IControl parent) {

        // The settlement range limitation is applied as a multiplier of one plus its value.
        float range = Main.World.Limitations.ST_range_settlement + 1;
        CityHallEntity _entity = (CityHallEntity)user.entity;
        string desc = Main.data.Localization.GetGeneral("range_info_city");
        // The displayed range is chunk radius × chunk size × multiplier, truncated. For example,
        // radius 2, chunk size 10 and multiplier 1.5 give 30.
        desc = desc.Replace("{range}", StrConversions.CleanNumber((int)(_entity.Chunk_radius * Chunk.chunk_size * range)));
        // {amount} is the inverse of the per-step growth measured in the same units, truncated to
        // an int.
        desc = desc.Replace("{amount}", StrConversions.CleanNumber((int)(1f / (_entity.Chunk_radius_growth * Chunk.chunk_size * range))));

        TooltipPreset preset = TooltipPreset.GetAdvanced(Main.data.Localization.GetGeneral("range"));
        preset.AddDescription(Main.data.Localization.GetGeneral("range_info"));
        preset.AddDescription(desc);
        preset.AddToControlRight(parent);
    }

    private void GetInhabitantsTooltip(IControl parent) {

        TooltipPreset preset = TooltipPreset.GetAdvanced(Main.data.Localization.GetCityUI("inhabitants"));
        // Stat values are passed as lambdas, so the tooltip reads the current population rather
        // than a copy from when it opened.
        preset.AddStats(2,
            new TooltipListItem(Main.data.Localization.GetGeneral("total"), () => StrConversions.CleanNumber(user.Inhabitants)),
            new TooltipListItem(Main.data.Localization.GetGeneral("capacity"), () => StrConversions.CleanNumber(user.Inhabitants_capacity)));

        GrowArray<TooltipListItem> list = new(8);

        CityHallEntity _entity = (CityHallEntity)user.entity;

        // A "base" row appears only when the hall entity itself provides capacity.
        if (_entity.Inhabitants_capacity != 0) {
            list.Add(new TooltipListItem(Main.data.Localization.GetGeneral("base"), () => GetSourcePopulation(_entity.Inhabitants_capacity)));
        }

        for (int i = 0; i < Main.data.ServiceBuildings.Length; i++) {
            // Service buildings are listed only if at least one is built and the type adds
            // capacity. Each row shows the per-building capacity after the population modifier,
            // not a total over all built copies.
            if (user.Threshold.Service_buildings[i].Built > 0 && Main.data.ServiceBuildings[i].Inhabitants_capacity != 0) {
                // The loop variable is copied so each lambda captures its own index; capturing `i`
                // directly would leave every row reading the index after the loop ends.
                int _i = i;
                list.Add(new TooltipListItem(Main.data.ServiceBuildings[_i].Translated_name, () => GetSourcePopulation(Main.data.ServiceBuildings[_i].Inhabitants_capacity)));
            }
        }

        if (list.Count > 0) {
            preset.AddStats(Main.data.Localization.GetGeneral("source"), list.Count, list.Items);
        }

        preset.AddToControlRight(parent);
    }

    /// <summary>
    /// Scales the amount by one plus the population limitation and rounds by adding 0.5 before
    /// truncation. For example, 10 with a 0.25 modifier gives 12.5 + 0.5 = 13.
    /// </summary>
    private static string GetSourcePopulation(int amount) {
        return StrConversions.CleanNumberWithPlus((int)(amount * (1 + Main.World.Limitations.ST_population) + 0.5f));
    }

    private void GetIncomeTooltip(IControl parent) {
        TooltipPreset preset = TooltipPreset.GetAdvanced(Main.data.Localization.GetGeneral("balance"));
        preset.AddStats(0, GetIncomeList());
        preset.AddToControlRight(parent);
    }

    public static void GetAttractivenessTooltip(IControl parent) {
        TooltipPreset preset = TooltipPreset.GetAdvanced(Main.data.Localization.GetCityUI("attractiveness"));
        preset.AddDescription(Main.data.Localization.GetCityUI("attractiveness_body"));
        preset.AddToControlRight(parent);
    }

    private TooltipListItem[] GetIncomeList() {
        GrowArray<TooltipListItem> array = new(8);

        // Upkeep is computed once when the tooltip is built, so unlike the other rows its value is
        // fixed while the tooltip stays open.
        int _upkeep = HudInfoUI.GetUpkeep(user.Total_upkeep);

        // Upkeep is negated so it shows as a deduction next to the revenue rows.
        array.Add(new TooltipListItem(Main.data.Localization.GetGeneral("upkeep"), () => StrConversions.CleanNumberWithPlus(-_upkeep), true));
        array.Add(new TooltipListItem(Main.data.Localization.GetCityUI("services"), () => StrConversions.CleanNumberWithPlus(user.GetServicesRevenue()), true));
        array.Add(new TooltipListItem(Main.data.Localization.GetHUD("expense_commercial"), () => StrConversions.CleanNumberWithPlus(user.GetCommercialRevenue()), true));
        array.Add(new TooltipListItem(Main.data.Localization.GetCityUI("visitors"), () => StrConversions.CleanNumberWithPlus(user.travel_tax), true));
        // The user appends its tax rows after the fixed rows, so the tooltip lists them last.
        user.FillTaxes(array);
        return array.ToArray();
    }

    public static void GetRangeTooltip(IControl parent) {
        TooltipPreset preset = TooltipPreset.GetAdvanced(Main.data.Localization.GetGeneral("range"));
        preset.AddDescription(Main.data.Localization.GetGeneral("range_info"));
        preset.AddToControlRight(parent);
    }

    private void GetItems() {
        // Column 0 takes the remaining width for inhabitants, and column 1 holds storage at a
        // fixed width that the storage layouts switch between 400 and 428.
        items_grid = new(ContentRectangle.Stretched, 2, 1, SizeType.Overflow);
        items_grid.SetRow(SizeType.Relative, 1);
        items_grid.SetColumn(0, SizeType.Relative, 1);
        items_grid.SetColumn(1, SizeType.Static, 400);

        template.items.TransferContent(items_grid);

        GetStorage();
        GetInhabitants();
    }

    private void GetStorage() {
        // A collection layers the clipping storage container under the side-shadow image in the
        // same grid cell.
        ControlCollection content = new(ContentRectangle.Stretched);
        items_grid.Transfer(content, 1, 0, 1, 1);

        // Scissoring clips the storage content to the container bounds, so scrolled items are not
        // drawn outside the panel.
        storage_container = new(ContentRectangle.Stretched) {
            Use_scissors = true
        };
        content.Transfer(storage_container);

        Image side = new(GraphicsCollection.Panel_side_shadow) { vertical_alignment = VerticalAlignment.Center };
        content.Transfer(side);

        storage = new(8);
        PopulateStorage();
    }

    private void GetInhabitants() {
        inhabitants_container = new(ContentRectangle.Stretched) {
            Use_scissors = true
        };
        items_grid.Transfer(inhabitants_container, 0, 0, 1, 1);

        // One slot per inhabitant type defined in the game data.
        inhabitants = new InhabitantsUI[Main.data.People.Length];

        PopulateInhabitants();
    }

    /// <summary>
    /// Called on every update. With zero inhabitants the empty label is rebuilt each time, because
    /// nothing records that it is already shown.
    /// </summary>
    private void PopulateInhabitants() {
        if (user.Inhabitants == 0) {
            PopulateEmptyInhabitants();
            return;
        }

        // InhabitantsMatches also brings the array into line with the city, so the rebuild below
        // already sees the new set of non-null entries.
        if (InhabitantsMatches()) {
            for (int i = 0; i < inhabitants.Length; i++) {
                inhabitants[i]?.Update(user, (byte)i);
            }
        }
        else {
            int count = 0;
            for (int i = 0; i < inhabitants.Length; i++)
                if (inhabitants[i] != null) count++;

            // Up to three groups fit without scrolling; a fourth group switches to the scrolling
            // layout.
            if (count > 3) {
                PopulateInhabitantsWithScroll(count);
            }
            else {
                PopulateInhabitantsWithoutScroll();
            }
        }
    }

    private void PopulateInhabitantsWithScroll(int count) {
        ScrollPresets _scroll = ScrollPresets.GetBasicVertical();
        // Each entry takes 85 units and three are visible, so the scroll range is the overflow.
        // For example, 5 groups give (5 − 3) × 85 = 170.
        _scroll.SetVerticalMaxScroll((count - 3) * 85);
        inhabitants_container.TransferContent(_scroll.Main_control);
        _scroll.wheel_scroll_sensitivity = 85;
        // The thumb size is the visible share of a 255-unit track: for 5 groups, 255 / 5 × 3 =
        // 153.
        _scroll.SetVerticalScrollSize((int)(255f / count * 3));

        Stack content = new(ContentRectangle.Zero) {
            Margin_local = new(8, 4),
            horizontal_alignment = HorizontalAlignment.Center,
        };
        _scroll.SetContent(content);

        // The content must take mouse input itself so the wheel and hold handlers fire on empty
        // space as well as over entries.
        content.mouse_pass = false;

        content.OnMouseWheel += _scroll.ScrollVerticalWithWheel;
        content.OnMouseHold += () => { Scroll(_scroll); };
        // Right-button holds are routed to Scroll, which drags the list only while the right
        // button is pressed.
        content.button = MouseButton.Right;

        for (int i = 0; i < inhabitants.Length; i++) {
            if (inhabitants[i] != null) {

                content.Transfer(inhabitants[i].Main_control);

                // Handlers are attached to each entry as well, so the wheel and dragging work
                // while the pointer is over an entry.
                inhabitants[i].Main_control.OnMouseWheel += _scroll.ScrollVerticalWithWheel;
                inhabitants[i].Main_control.OnMouseHold += () => { Scroll(_scroll); };
                inhabitants[i].Main_control.button = MouseButton.Right;
            }
        }
    }

    private void PopulateInhabitantsWithoutScroll() {
        Stack content = new(ContentRectangle.Zero) {
            Margin_local = new(8, 4),
            horizontal_alignment = HorizontalAlignment.Center
        };

        inhabitants_container.TransferContent(content);

        for (int i = 0; i < inhabitants.Length; i++) {
            if (inhabitants[i] != null) {
                content.Transfer(inhabitants[i].Main_control);
            }
        }
    }

    /// <summary>
    /// Creates widgets for types that gained inhabitants and drops widgets for types that now have
    /// none. It returns false if any slot changed, which makes the caller rebuild the layout.
    /// </summary>
    private bool InhabitantsMatches() {
        bool values_matches = true;

        for (int i = 0; i < inhabitants.Length; i++) {
            if (user.inhabitants.GetCountByType((byte)i) == 0) {
                if (inhabitants[i] != null) {
                    inhabitants[i] = null;
                    values_matches = false;
                }
            }
            else if (inhabitants[i] == null) {
                inhabitants[i] = new(user, (byte)i);
                values_matches = false;
            }
        }

        return values_matches;
    }

    private void PopulateEmptyInhabitants() {
        // All widgets are dropped, so any inhabitant returning later makes InhabitantsMatches
        // report a change and forces a rebuild.
        System.Array.Clear(inhabitants, 0, inhabitants.Length);

        Label no_inhabitants_label = LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetCityUI("no_inhabitants"));
        no_inhabitants_label.Color = Color.White * 0.2f;
        inhabitants_container.TransferContent(no_inhabitants_label);
    }

    private void PopulateStorage() {
        if (user.goods.Containers.Length == 0) {
            PopulateEmptyStorage();
            return;
        }

        // On a match, widget i is paired with container i, and the graph trend for that index is
        // passed alongside.
        if (StorageMatches()) {
            for (int i = 0; i < storage.Count; i++) {
                storage[i].Update(user.goods.Containers[i], user.Goods_graph.Grows(i));
            }
        }
        else {
            // The count is recorded before rebuilding, so the next StorageMatches compares against
            // this layout.
            last_storage_count = user.goods.Containers.Length;
            // Two rows of three fit in the panel, so a seventh container needs scrolling.
            if (user.goods.Containers.Length > 6) {
                PopulateStorageWithScroll();
            }
            else {
                PopulateStorageWithoutScroll();
            }
        }
    }

    private void PopulateStorageWithScroll() {
        // Widens the storage column beyond the unscrolled 400 while this layout is shown.
        items_grid.SetColumn(1, SizeType.Static, 428);

        // Rounds up to whole rows of three: 7 containers give (7 + 2) / 3 = 3 rows.
        int rows = (user.goods.Containers.Length + 2) / 3;
        ScrollPresets _scroll = ScrollPresets.GetBasicVertical();
        // Two rows of 128 are visible, so 3 rows scroll by 128.
        _scroll.SetVerticalMaxScroll((rows - 2) * 128);
        storage_container.TransferContent(_scroll.Main_control);
        _scroll.wheel_scroll_sensitivity = 128;
        // This reduces to 512 / rows, so 3 rows give a thumb of about 170 on a 256-unit track.
        _scroll.SetVerticalScrollSize((int)(256f / (128 * rows) * 128 * 2));

        // The content height is set explicitly to rows × 128 so the scroll area covers every row.
        ControlCollection content = new(new(0, 0, 0, rows * 128, 1)) {
            horizontal_alignment = HorizontalAlignment.Center,
            Margin_local = new(4)
        };

        _scroll.SetContent(content);

        content.mouse_pass = false;

        content.OnMouseWheel += _scroll.ScrollVerticalWithWheel;
        content.OnMouseHold += () => { Scroll(_scroll); };
        content.button = MouseButton.Right;

        storage.Clear();
        for (int i = 0; i < user.goods.Containers.Length; i++) {
            StorageUI _storage = new(user.goods.Containers[i], false);
            _storage.AddTooltip(user.Goods_graph, user.goods, user.Goods_stats);
            // Grid placement by index: container 4 sits at column 1, row 1, which is (128, 128).
            _storage.Control.Location_local = new(i % 3 * 128, i / 3 * 128);
            content.Transfer(_storage.Control);
            storage.Add(_storage);

            _storage.Control.OnMouseWheel += _scroll.ScrollVerticalWithWheel;
            _storage.Control.OnMouseHold += () => { Scroll(_scroll); };
            _storage.Control.button = MouseButton.Middle;
        }
    }

    /// <summary>
    /// Hold events from the lists come here; only a held right button drags the list.
    /// </summary>
    private void Scroll(ScrollPresets scroll) {
        if (Main.ui.Mouse.Button == MouseButton.Right) {
            scroll.ScrollVerticalWithMouseObject();
        }
    }

    private void PopulateStorageWithoutScroll() {
        // Returns the storage column to its unscrolled width in case a scrolling layout widened it
        // earlier.
        items_grid.SetColumn(1, SizeType.Static, 400);

        ControlCollection content = new(ContentRectangle.Stretched) {
            Margin_local = new(4)
        };
        storage_container.TransferContent(content);

        storage.Clear();

        // Three or fewer containers form one row centered on the 384-unit span at height 64. The
        // offset is (1 − (n − 1) × 0.5) × 128, so 1 container sits at 128, 2 sit at 64 and 192,
        // and 3 start at 0.
        if (user.goods.Containers.Length <= 3) {
            float offset = (1 - (user.goods.Containers.Length - 1) * 0.5f) * 128;
            for (int i = 0; i < user.goods.Containers.Length; i++) {
                StorageUI storage = new(user.goods.Containers[i], false);
                storage.AddTooltip(user.Goods_graph, user.goods, user.Goods_stats);
                storage.Control.Location_local = new(offset + i * 128, 64);
                content.Transfer(storage.Control);
                this.storage.Add(storage);
            }
        }
        else {
            // Four to six containers fill a three-column grid of two rows.
            for (int i = 0; i < user.goods.Containers.Length; i++) {
                StorageUI storage = new(user.goods.Containers[i], false);
                storage.AddTooltip(user.Goods_graph, user.goods, user.Goods_stats);
                storage.Control.Location_local = new(i % 3 * 128, i / 3 * 128);
                content.Transfer(storage.Control);
                this.storage.Add(storage);
            }
        }
    }

    /// <summary>
    /// The layout is reused only when the count is the same and every current container is found
    /// among the widgets by reference. A replaced container with the same count still forces a
    /// rebuild.
    /// </summary>
    private bool StorageMatches() {
        if (last_storage_count != user.goods.Containers.Length) {
            return false;
        }

        for (int i = 0; i < user.goods.Containers.Length; i++) {
            Goods.Container _container = user.goods.Containers[i];
            if (storage.Find(item => _container == item.Container) == -1) {
                return false;
            }
        }
        return true;
    }

    private void PopulateEmptyStorage() {
        // The guard stops the empty label from being rebuilt on every update once it is shown; the
        // -1 start value lets the first call through.
        if (last_storage_count == 0) {
            return;
        }

        last_storage_count = 0;

        Label empty_storage_label = LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetCityUI("empty_storage"));
        empty_storage_label.Color = Color.White * 0.2f;
        storage_container.TransferContent(empty_storage_label);
    }
}
