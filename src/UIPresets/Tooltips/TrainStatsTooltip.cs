/*
 * Builds hover tooltips describing a whole train, a single placed wagon, or a wagon type, and
 * attaches them to the right of a parent control. Each GetInfo overload creates a TooltipPreset
 * and fills it with groups of stat rows. A single reusable GrowArray collects each group, which is
 * handed to AddStats and then cleared. Capacity and fuel panels built by GetCapacity and GetFuel
 * are appended after the stats. The AddCapacity overloads merge per-wagon capacities by entity, so
 * goods that repeat across wagons or slots appear once with a summed amount.
 */
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets.TrainDepot;
using Sweet_Transit.World.User;
using Microsoft.Xna.Framework;
using System.Diagnostics.CodeAnalysis;

namespace Sweet_Transit.UIPresets.Tooltips;

/// <summary>
/// Suppresses the naming-style analyzer for this class, whose members use underscore-separated
/// names such as Offset_people_icon.
/// </summary>
[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
public static class TrainStatsTooltip
{
    /// <summary>
    /// Passed as offset_icon to GetCapacity for passenger panels, where it becomes each icon's
    /// local Y location; cargo panels use the default of 0.
    /// </summary>
    public const int Offset_people_icon = -32;

    /// <summary>Display all relevant informations about provided train</summary>
    /// <param name="user">Train to display</param>
    public static void GetInfo(IControl parent, Train user)
    {
        // The title is the general "info" string, unlike the entity overload, which uses the
        // entity's own translated name.
        TooltipPreset tooltip = TooltipPreset.GetAdvanced(Main.data.Localization.GetGeneral("info"));

        // Starting capacity 4 matches the largest group below; the same list is reused for every
        // group.
        var stats = new GrowArray<TooltipListItem>(4);
        {
            // The wagon count is passed as a fixed value with an 'x' character, while the other
            // rows pass lambdas that read the train.
            stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("wagons"), 'x', user.wagons.Length));
            stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("length"), () => user.Length.GetLength()));
            stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("length_tiles"), () => user.Length.GetRounded()));
        }
        // AddStats receives Count together with the backing Items array, so only the first Count
        // slots are used even if the array is larger.
        tooltip.AddStats(stats.Count, stats.Items);
        // Clearing here keeps this group's rows out of the next AddStats call.
        stats.Clear();

        stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("speed"), () => user.Max_speed.GetSpeed()));
        stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("corner_speed"), () => user.Corner_speed.GetSpeed()));
        stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("ramp_speed"), () => user.Ramp_speed.GetSpeed()));
        stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("bridge_speed"), () => user.Bridge_speed.GetSpeed()));
        tooltip.AddStats(stats.Count, stats.Items);
        stats.Clear();

        // Front and back power rows appear only when positive, so a train without power at one end
        // omits that row; braking power and mass are always listed.
        if (user.Front_power > 0) stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("front_power"), () => user.Front_power.GetPower()));
        if (user.Back_power > 0) stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("back_power"), () => user.Back_power.GetPower()));
        stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("braking_power"), () => user.Braking_power.GetPower()));
		stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("mass"), () => user.Mass.GetMass(), true));
        tooltip.AddStats(stats.Count, stats.Items);
        stats.Clear();

        // Drive direction text comes from GetTrainDriveDirection, looked up through the depot
        // localization table rather than the train one.
        stats.Add(new TooltipListItem(Main.data.Localization.GetDepotUI("drive_direction"), () => GetTrainDriveDirection(user), true));
		stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("travelled"), () => GetDistance(user), true));
        tooltip.AddStats(stats.Count, stats.Items);
        stats.Clear();

        // Each helper adds its panel only if it finds something to show, in the order cargo,
        // passengers, fuel.
        TryAddCargo(tooltip, user);
        TryAddPassengers(tooltip, user);
        TryAddFuel(tooltip, user);

        tooltip.AddToControlRight(parent);
    }

    /// <summary>Try to display users cargo if any</summary>
    /// <param name="user">Train to display</param>
    static void TryAddCargo(TooltipPreset tooltip, Train user)
    {
        // Every cargo slot of a wagon adds that wagon's full Cargo_capacity for its goods. For
        // example, two wagons of capacity 20 that both list coal give coal 40.
        var goods = new GrowArray<GoodsCapacity<EntityWithIcon>>(8);
        for (int w = 0; w < user.wagons.Length; w++)
            for (int g = 0; g < user.wagons[w].entity.Cargo.Length; g++)
                AddCapacity(goods, user.wagons[w].entity.Cargo[g].Goods, user.wagons[w].entity.Cargo_capacity);

        // No cargo panel when no wagon lists goods with a nonzero capacity, because AddCapacity
        // drops zero capacities.
        if (goods.Count == 0) return;

        tooltip.AddControl(GetCapacity(goods, 4, Main.data.Localization.GetTrainUI("cargo")));
    }
    
    /// <summary>Add capacity for desired entity</summary>
    /// <param name="goods">Goods & capacity collection</param>
    /// <param name="capacity">Capacity to add</param>
    public static void AddCapacity(GrowArray<GoodsCapacity<EntityWithIcon>> goods, EntityWithIcon entity, int capacity)
    {
        // Zero capacity is ignored, so an entity is never added with 0 and callers can treat an
        // empty list as "nothing to show".
        if (capacity == 0) return;

        for (int i = 0; i < goods.Count; i++)
        {
            // Linear search over the few distinct entities, matched with ==; the first match
            // absorbs the capacity.
            if (goods[i].entity == entity)
            {
                // The sum is written through the Items array so that it updates the element held
                // in the collection.
                goods.Items[i].capacity += capacity;
                return;
            }
        }

        goods.Add(new GoodsCapacity<EntityWithIcon>(entity, capacity));
    }

    /// <summary>Try to display users passengers if any</summary>
    /// <param name="user">Train to display</param>
    static void TryAddPassengers(TooltipPreset tooltip, Train user)
    {
        // Same accumulation as cargo, but keyed by each passenger slot's People.Entity and using
        // Passengers_capacity.
        var goods = new GrowArray<GoodsCapacity<PeopleEntity>>(8);
        for (int w = 0; w < user.wagons.Length; w++)
            for (int g = 0; g < user.wagons[w].entity.Passengers.Length; g++)
                AddCapacity(goods, user.wagons[w].entity.Passengers[g].People.Entity, user.wagons[w].entity.Passengers_capacity);

        if (goods.Count == 0) return;

        // Passenger icons get Offset_people_icon as their Y offset.
        tooltip.AddControl(GetCapacity(goods, 4, Main.data.Localization.GetTrainUI("passengers"), Offset_people_icon));
    }
    
    /// <summary>Add capacity for desired entity</summary>
    /// <param name="goods">Goods & capacity collection</param>
    /// <param name="capacity">Capacity to add</param>
    public static void AddCapacity(GrowArray<GoodsCapacity<PeopleEntity>> goods, PeopleEntity entity, int capacity)
    {
        // Same rules as the EntityWithIcon overload: zero is skipped and a repeated entity has its
        // capacity summed.
        if (capacity == 0) return;

        for (int i = 0; i < goods.Count; i++)
        {
            if (goods[i].entity == entity)
            {
                goods.Items[i].capacity += capacity;
                return;
            }
        }

        goods.Add(new GoodsCapacity<PeopleEntity>(entity, capacity));
    }

    /// <summary>Try to display users fuel if any</summary>
    /// <param name="train">Train to display</param>
    static void TryAddFuel(TooltipPreset tooltip, Train train)
    {
        // A train with no fuel containers gets no fuel panel.
        if (train.fuel.Containers.Length == 0) return;
        
        for (int i = 0; i < train.fuel.Containers.Length; i++)
        {
            // Consumption is summed again for each container. A wagon counts only if it has a fuel
            // entity, consumes more than 0, and has an inverted flag equal to the train's. The
            // total does not depend on the container, so every container's panel shows the same
            // figure.
            int consumption = 0;
            for (int w = 0; w < train.wagons.Length; w++)
            {
                Sweet_Transit.Entity.WagonEntity e = train.wagons[w].entity;
                if (e.Fuel.Entity != null && e.Fuel_consumption > 0 && train.Inverted == train.wagons[w].inverted) consumption += e.Fuel_consumption;
            }

            // Each container gets its own panel, showing its goods and capacity.
            tooltip.AddControl(GetFuel(train.fuel.Containers[i].Goods, train.fuel.Containers[i].Capacity, consumption));
        }
    }

    /// <summary>Display all relevant informations about provided user wagon</summary>
    /// <param name="user">Wagon to display</param>
    public static void GetInfo(IControl parent, WagonUser user)
    {
        // Wagon-instance variant: the stats come from the wagon's entity, except mass, which comes
        // from the wagon itself.
        TooltipPreset tooltip = TooltipPreset.GetAdvanced(Main.data.Localization.GetGeneral("info"));

        // Captured by the lambdas below, so they read this entity rather than re-reading
        // user.entity.
        Sweet_Transit.Entity.WagonEntity _entity = user.entity;
        var stats = new GrowArray<TooltipListItem>(4);
        {
            stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("length"), () => _entity.Length.GetLength()));
            stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("length_tiles"), () => _entity.Length.GetRounded()));
        }
        tooltip.AddStats(stats.Count, stats.Items);
        stats.Clear();

        stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("speed"), () => _entity.Max_speed.GetSpeed()));
        stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("corner_speed"), () => _entity.Corner_speed.GetSpeed()));
        stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("ramp_speed"), () => _entity.Ramp_speed.GetSpeed()));
        stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("bridge_speed"), () => _entity.Bridge_speed.GetSpeed()));
        tooltip.AddStats(stats.Count, stats.Items);
        stats.Clear();

        if (_entity.Front_power > 0) stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("front_power"), () => _entity.Front_power.GetPower()));
        if (_entity.Back_power > 0) stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("back_power"), () => _entity.Back_power.GetPower()));
        stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("braking_power"), () => _entity.Braking_power.GetPower()));
		// Mass uses user.GetMass() instead of the entity's fixed Mass.
		stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("mass"), () => user.GetMass().GetMass(), true));
        tooltip.AddStats(stats.Count, stats.Items);
        stats.Clear();

        // Both checks are needed: an empty cargo list or zero capacity gives no panel, which keeps
        // GetCapacity from receiving an empty list.
        if (user.entity.Cargo.Length != 0 && user.entity.Cargo_capacity > 0)
        {
            var cargo_wagon = new GrowArray<GoodsCapacity<EntityWithIcon>>(8);
            for (int i = 0; i < user.entity.Cargo.Length; i++) AddCapacity(cargo_wagon, user.entity.Cargo[i].Goods, user.entity.Cargo_capacity);

            tooltip.AddControl(GetCapacity(cargo_wagon, 4, Main.data.Localization.GetTrainUI("cargo")));
        }

        if (user.entity.Passengers.Length != 0 && user.entity.Passengers_capacity > 0)
        {
            // The list is typed as EntityWithIcon, so the EntityWithIcon AddCapacity overload is
            // chosen and the passenger entities are stored as EntityWithIcon.
            var people_wagon = new GrowArray<GoodsCapacity<EntityWithIcon>>(8);
            for (int i = 0; i < user.entity.Passengers.Length; i++) AddCapacity(people_wagon, user.entity.Passengers[i].People.Entity, user.entity.Passengers_capacity);

            tooltip.AddControl(GetCapacity(people_wagon, 4, Main.data.Localization.GetTrainUI("passengers"), Offset_people_icon));
        }

        // The fuel panel needs a fuel entity plus either some capacity or some consumption; a
        // wagon that only consumes fuel still shows a panel with capacity 0.
        if (user.entity.Fuel.Entity != null)
            if (user.entity.Fuel_capacity > 0 || user.entity.Fuel_consumption > 0)
                tooltip.AddControl(GetFuel(user.entity.Fuel.Entity, user.entity.Fuel_capacity, user.entity.Fuel_consumption));

        tooltip.AddToControlRight(parent);
    }

    /// <summary>Display all relevant informations about provided entity</summary>
    /// <param name="entity">Wagon entity to display</param>
    public static void GetInfo(IControl parent, Sweet_Transit.Entity.WagonEntity entity)
    {
        // Entity variant: the tooltip is titled with the entity's translated name, and the shared
        // FillTrainInfo does the filling.
        TooltipPreset tooltip = TooltipPreset.GetAdvanced(entity.Translated_name);
        FillTrainInfo(tooltip, entity);
        tooltip.AddToControlRight(parent);
    }

    /// <summary>Display all relevant informations about provided entity</summary>
    /// <param name="entity">Wagon entity to display</param>
    public static void FillTrainInfo(TooltipPreset tooltip, Sweet_Transit.Entity.WagonEntity entity)
    {
        // Public so other callers can fill a tooltip they created themselves. It matches the
        // wagon-instance rows, but reads everything from the entity and adds a cargo mass row.
        var stats = new GrowArray<TooltipListItem>(4);
        {
            stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("length"), () => entity.Length.GetLength()));
            stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("length_tiles"), () => entity.Length.GetRounded()));
        }
        tooltip.AddStats(stats.Count, stats.Items);
        stats.Clear();

        stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("speed"), () => entity.Max_speed.GetSpeed()));
        stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("corner_speed"), () => entity.Corner_speed.GetSpeed()));
        stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("ramp_speed"), () => entity.Ramp_speed.GetSpeed()));
        stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("bridge_speed"), () => entity.Bridge_speed.GetSpeed()));
        tooltip.AddStats(stats.Count, stats.Items);
        stats.Clear();

        if (entity.Front_power > 0) stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("front_power"), () => entity.Front_power.GetPower()));
        if (entity.Back_power > 0) stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("back_power"), () => entity.Back_power.GetPower()));
        stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("braking_power"), () => entity.Braking_power.GetPower()));
        stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("mass"), () => entity.Mass.GetMass(), true));
        // Cargo mass is an extra row that the train and wagon-instance tooltips do not show.
        stats.Add(new TooltipListItem(Main.data.Localization.GetTrainUI("mass_cargo"), () => entity.Mass_cargo.GetMass(), true));
        tooltip.AddStats(stats.Count, stats.Items);
        stats.Clear();

        if (entity.Cargo.Length != 0 && entity.Cargo_capacity > 0)
        {
            var cargo_wagon = new GrowArray<GoodsCapacity<EntityWithIcon>>(8);
            for (int i = 0; i < entity.Cargo.Length; i++) AddCapacity(cargo_wagon, entity.Cargo[i].Goods, entity.Cargo_capacity);

            tooltip.AddControl(GetCapacity(cargo_wagon, 4, Main.data.Localization.GetTrainUI("cargo")));
        }

        if (entity.Passengers.Length != 0 && entity.Passengers_capacity > 0)
        {
            var people_wagon = new GrowArray<GoodsCapacity<EntityWithIcon>>(8);
            for (int i = 0; i < entity.Passengers.Length; i++) AddCapacity(people_wagon, entity.Passengers[i].People.Entity, entity.Passengers_capacity);

            tooltip.AddControl(GetCapacity(people_wagon, 4, Main.data.Localization.GetTrainUI("passengers"), Offset_people_icon));
        }

        if (entity.Fuel.Entity != null)
            if (entity.Fuel_capacity > 0 || entity.Fuel_consumption > 0)
                tooltip.AddControl(GetFuel(entity.Fuel.Entity, entity.Fuel_capacity, entity.Fuel_consumption));
    }
	
    /// <summary>Get grid with items as small images, and their capacity below. <br></br> <b>If all capacity is same, only one will be displayed below all images.</b></summary>
    /// <param name="entities">Collection of pairs: Goods entity & capacity for it</param>
    /// <param name="line_length">How many items can be placed in 1 row</param>
    /// <param name="header">Text displayed above collection</param>
    /// <param name="offset_icon">Y offset for icon</param>
    /// <returns>Grid in panel</returns>
	public static Panel GetCapacity<T>(GrowArray<GoodsCapacity<T>> entities, int line_length, string header, float offset_icon = 0f) where T : EntityWithIcon
	{
        // Builds the panel first, then a grid inside it. Its size is set at the end, from the
        // final column and row counts.
        var panel = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_paper) { use_multi_texture = true };

        // Columns are limited to the item count; 2 items with line_length 4 give 2 columns.
        // Callers reach this only with at least one entry.
        if (line_length > entities.Count) line_length = entities.Count;

        // Rows are one header row plus the number of item rows, rounded up. For example, 6 items
        // in 4 columns give (6+3)/4 = 2 item rows, so 3 rows in total.
        var grid = new Grid(ContentRectangle.Stretched, line_length, 1 + ((entities.Count + line_length - 1) / line_length));
        // The header row is set to 0.75 parts, shorter than the item rows.
        grid.SetRow(0, SizeType.Part, 0.75f);
        grid.Margin_local = new(16, 0);

        panel.TransferContent(grid);
        
        // Comparing neighbours is enough: if each pair is equal, all are. A single item counts as
        // all-same.
        bool same_all = true;
        for (int i = 1; i < entities.Count; i++)
            if (entities[i - 1].capacity != entities[i].capacity)
            {
                same_all = false;
                break;
            }
        
        var title = LabelPresets.GetDefaultCenter(header, 16);
        title.Color = LabelPresets.Color_silver;
        // The title spans every column of row 0.
        grid.Transfer(title, 0, 0, grid.Columns_count, 1);
        for (int i = 0; i < entities.Count; i++)
        {
            var image = new Image(entities[i].entity.Icon);
            image.Location_local = new(0, offset_icon);
            image.horizontal_alignment = HorizontalAlignment.Middle;
            image.vertical_alignment = VerticalAlignment.Top;

            image.ZoomFitWidth(80);
            // Item i goes to column i % line_length and row i / line_length + 1; for example, i =
            // 5 with 4 columns lands at column 1, row 2.
            grid.Transfer(image, i % line_length, (i / line_length) + 1);

            image.Mouse_visible = true;
            // A copy of i is needed because a lambda capturing the for-loop variable would see its
            // final value.
            int _i = i;
            // Hovering still over an icon opens that entity's own tooltip beside the icon.
            image.OnMouseStillTime += () => EntityTooltip.AddToControlRight(image, entities[_i].entity);

            // When capacities differ, each item gets its own "x" badge anchored to the bottom of
            // its cell.
            if (!same_all)
            {
                // The badge starts at 6 by 6 and ignores the mouse, so hover events reach the icon
                // beneath it.
                var back = new Panel(new ContentRectangle(0, 0, 6, 6, 1), GraphicsCollection.Panel_menu_shadow) { Mouse_visible = false };
                back.horizontal_alignment = HorizontalAlignment.Middle;
                back.vertical_alignment = VerticalAlignment.Bottom;
                grid.Transfer(back, i % line_length, (i / line_length) + 1);

                var text = LabelPresets.GetDefaultCenter($"x{entities[i].capacity}", 15);
                text.Margin_local = new(6);
                text.Color = LabelPresets.Color_silver;
                back.TransferContent(text);

                // Grows the badge by the text size so it wraps the label plus its starting size.
                back.Size_local += text.GetSizeText;
                // Hovering the icon raises its badge above the image that shares the cell.
                image.OnMouseEnter += () => grid.MoveToTop(back);
            }
        }

        // With equal capacities, one badge spans the full width of the last row instead of one per
        // item.
        if (same_all)
        {
            var back = new Panel(new ContentRectangle(0, 0, 6, 6, 1), GraphicsCollection.Panel_menu_shadow) { Mouse_visible = false };
            back.horizontal_alignment = HorizontalAlignment.Middle;
            back.vertical_alignment = VerticalAlignment.Bottom;
            grid.Transfer(back, 0, grid.Rows_count - 1, grid.Columns_count);

            // Entry 0's capacity stands for every entry, which the same_all check guarantees.
            var text = LabelPresets.GetDefaultCenter($"x{entities[0].capacity}", 15);
            text.Margin_local = new(6);
            text.Color = LabelPresets.Color_silver;
            back.TransferContent(text);

            back.Size_local += text.GetSizeText;
        }

        // Each column is 75 wide plus 32, matching the grid's 16 horizontal margin on each side;
        // each row is 50 tall. For example, 4 columns and 3 rows give 332 by 150.
        panel.Size_local = new(line_length * 75 + 32, grid.Rows_count * 50);
        return panel;
	}
	
    /// <summary>Get panel with fuel image, its amount and its consumption per minute.</summary>
    /// <param name="goods">Fuel goods entity</param>
    /// <param name="capacity">Fuel capacity</param>
    /// <param name="consumption">Fuel consumption</param>
    /// <returns>Grid in panel</returns>
	public static Panel GetFuel(GoodsEntity goods, int capacity, int consumption)
	{
        // Fixed height for the title row plus the icon row.
        const float height = 115;
        
        var panel = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_paper) { use_multi_texture = true };

        // A 2 by 2 layout: the title spans row 0; in row 1 the icon is on the left and both amount
        // labels share the right cell.
        var grid = new Grid(ContentRectangle.Stretched, 2, 2);
        // The extra 15 bottom margin keeps the bottom-aligned consumption label off the panel
        // edge.
        grid.Margin_local = new(16, 0, 16, 15);

        panel.TransferContent(grid);
        
        var title = LabelPresets.GetDefaultCenter($"{Main.data.Localization.GetTrainUI("fuel")}", 16);
        title.Color = LabelPresets.Color_silver;
        grid.Transfer(title, 0, 0, grid.Columns_count, 1);

        var image = new Image(goods.Icon);
        image.horizontal_alignment = HorizontalAlignment.Middle;
        image.vertical_alignment = VerticalAlignment.Middle;
        image.ZoomFitWidth(80);

        image.Mouse_visible = true;
        // Like the capacity icons, this opens the fuel goods' own tooltip on hover.
        image.OnMouseStillTime += () => EntityTooltip.AddToControlRight(image, goods);
        grid.Transfer(image, 0, 1);

        // The amount is shown in units of the fuel goods, as capacity divided by Fuel_amount; for
        // example, capacity 200 with Fuel_amount 50 shows x4.
        var amount = LabelPresets.GetDefaultCenter($"x{(capacity / goods.Fuel_amount).CleanNumber()}", 15);
        amount.Color = LabelPresets.Color_silver;
        amount.vertical_alignment = VerticalAlignment.Top;
        grid.Transfer(amount, 1, 1);

        // Consumption is multiplied by 60 for the per-minute label and divided by Fuel_amount; for
        // example, consumption 5 with Fuel_amount 50 shows -6 per minute.
        var consumptionText = LabelPresets.GetDefaultCenter($"-{(consumption * 60f / goods.Fuel_amount).CleanNumber()}/{Main.data.Localization.GetGeneral("unit_minute")}", 15);
        consumptionText.Color = LabelPresets.Color_silver;
        consumptionText.vertical_alignment = VerticalAlignment.Bottom;
        // Placed in the same cell as the amount, with top and bottom alignment keeping the two
        // labels apart.
        grid.Transfer(consumptionText, 1, 1);

        // The width uses the same 75-per-column plus 32 formula as GetCapacity, for two columns.
        panel.Size_local = new(75 * 2 + 32, height);
        return panel;
	}

    /// <returns> Label to drive direction </returns>
	public static string GetTrainDriveDirection(Train user) => user.Drive_direction == Train.Direction.Forward ? Main.data.Localization.GetTrainUI("drive_forward") : (user.Drive_direction == Train.Direction.Multi ? Main.data.Localization.GetTrainUI("drive_multi") : Main.data.Localization.GetTrainUI("drive_backward"));
    /// <summary> Returns label to distance traveled based on user </summary>
	public static string GetDistance(Train train) => ((int)(train.Navigation.Distance_traveled_in_km * 10) / 10f).CleanNumber() + StrConversions.GetKm();
}
