/*
 * Builds the tooltip for a factory expansion. It flattens the upgrades of every upgrade entity the
 * expansion references into one list and hands that list to a series of section builders. Each
 * builder filters for its own upgrade type and adds nothing when none is present. Speed and rest
 * speed become text lines that sum flat and percentage parts. Capacity and goods amounts are drawn
 * by WarehouseExpansionTooltip.GetStorage, while workforce and requirement get their own paper
 * panels. The static builders take any IUIList, so other tooltips can reuse them with a scale
 * factor or colour.
 */
using System;
using Microsoft.Xna.Framework;
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Upgrades;
using Upgrades = Sweet_Transit.Entity.Upgrades;

namespace Sweet_Transit.UIPresets.Tooltips;

public class FactoryExpansionTooltip : StructureTooltip
{
    /// <summary>
    /// Sections follow the header and description from the base constructors in this order; Get
    /// appends upkeep last.
    /// </summary>
    protected FactoryExpansionTooltip(FactoryExpansionEntity entity) : base(entity)
    {
        GrowArray<IUpgrade> upgrades = new GrowArray<IUpgrade>(8);

        // There are two levels: each referenced upgrade entity contributes all of its own
        // upgrades, so two entities with three upgrades each give six entries.
        for (int i = 0; i < entity.Upgrades.Length; i++)
        for (int j = 0; j < entity.Upgrades[i].Entity.Upgrades.Length; j++)
            upgrades.Add(entity.Upgrades[i].Entity.Upgrades[j]);

        GetSpeed(this, upgrades);
        GetCapacity(this, upgrades, LabelPresets.Color_silver);
        GetAmount(this, upgrades, LabelPresets.Color_silver);
        GetWorkforce(this, upgrades, LabelPresets.Color_silver);
        GetRestSpeed(this, upgrades);
        GetRequires(this, entity);
        TryAddLimit(entity.Limit);
    }

    public static TooltipPreset Get(FactoryExpansionEntity entity)
    {
        FactoryExpansionTooltip preset = new FactoryExpansionTooltip(entity);
        preset.TryAttachUpkeep(entity);
        return preset;
    }

    public static void GetSpeed(IUIList preset, GrowArray<IUpgrade> upgrades)
    {
        GrowArray<Upgrades.Speed> speed_array = new GrowArray<Upgrades.Speed>(8);

        // The exact type comparison means subclasses of Speed are not picked up here, unlike the
        // is checks in GetAmount and GetWorkforce.
        for (int i = 0; i < upgrades.Count; i++)
            if (upgrades[i].GetType() == typeof(Upgrades.Speed))
                speed_array.Add((Upgrades.Speed) upgrades[i]);

        if (speed_array.Count == 0)
            return;

        // flat sums the upgrades marked Flat, and mult sums the rest.
        float flat = 0, mult = 0;

        for (int i = 0; i < speed_array.Count; i++)
        {
            if (speed_array[i].Flat)
                flat += speed_array[i].Amount;
            else
                mult += speed_array[i].Amount;
        }

        string label = Main.data.Localization.GetBuildMode("batch_time_change");

        // A positive flat total is shown as the whole number 1 / (flat * 60), truncated; for
        // example, flat 0.005 gives 1 / 0.3 = 3.33, shown as 3. The percentage is appended only
        // when mult is also positive. A flat total of zero or below shows only the percentage,
        // even when mult is 0.
        if (flat > 0)
        {
            if (mult > 0)
                preset.AddLine(label.Replace("{amount}",
                    ((int) (1f / (flat * 60))).CleanNumberWithPlus() + mult.PercentChange()), 50f);
            else
                preset.AddLine(label.Replace("{amount}", ((int) (1f / (flat * 60))).CleanNumberWithPlus()), 50f);
        }
        else
            preset.AddLine(label.Replace("{amount}", mult.PercentChange()), 50f);
    }

    public static void GetCapacity(IUIList preset, GrowArray<IUpgrade> upgrades, Color text_color)
    {
        GrowArray<Upgrades.Capacity> change_array = new GrowArray<Upgrades.Capacity>(8);

        for (int i = 0; i < upgrades.Count; i++)
            if (upgrades[i].GetType() == typeof(Upgrades.Capacity))
                change_array.Add((Upgrades.Capacity) upgrades[i]);

        if (change_array.Count == 0)
            return;

        // Items and Count are passed together, with ST_storage_production as the limit value and
        // no section title.
        WarehouseExpansionTooltip.GetStorage(preset, change_array.Items, text_color,
            Main.World.Limitations.ST_storage_production, change_array.Count, null);
    }

    /// <summary>
    /// multiply scales every amount before display, so an output of 2 with multiply 3 is shown as
    /// 6.
    /// </summary>
    public static void GetAmount(IUIList preset, GrowArray<IUpgrade> upgrades, Color text_color, int multiply = 1)
    {
        GrowArray<Upgrades.Amount> output_array = new GrowArray<Upgrades.Amount>(8);

        // Unlike the exact type checks elsewhere, is also matches subclasses of Amount; only
        // outputs go into the production section.
        for (int i = 0; i < upgrades.Count; i++)
            if (upgrades[i] is Upgrades.Amount amount && amount.Output)
                output_array.Add(new Upgrades.Amount(amount.Amount * multiply, amount.Output, amount.Goods.Entity));

        if (output_array.Count > 0)
            WarehouseExpansionTooltip.GetStorage(preset, output_array.Items, text_color,
                1 - Main.World.Limitations.M_storage, output_array.Count,
                Main.data.Localization.GetBuildMode("production_change"));

        // The same array is cleared and reused for the consumption section.
        output_array.Clear();

        // Inputs are negated so they read as consumption; for example, an input of 2 with multiply
        // 3 is shown as -6.
        for (int i = 0; i < upgrades.Count; i++)
            if (upgrades[i] is Upgrades.Amount amount && !amount.Output)
                output_array.Add(new Upgrades.Amount(-amount.Amount * multiply, amount.Output, amount.Goods.Entity));

        if (output_array.Count > 0)
            WarehouseExpansionTooltip.GetStorage(preset, output_array.Items, text_color,
                1 - Main.World.Limitations.M_storage, output_array.Count,
                Main.data.Localization.GetBuildMode("consumption_change"));
    }

    /// <summary>
    /// Follows the same flat and percentage rules as GetSpeed, applied to RestSpeed upgrades with
    /// the rest speed label.
    /// </summary>
    public static void GetRestSpeed(IUIList preset, GrowArray<IUpgrade> upgrades)
    {
        GrowArray<Upgrades.RestSpeed> speed_array = new GrowArray<Upgrades.RestSpeed>(8);

        for (int i = 0; i < upgrades.Count; i++)
            if (upgrades[i].GetType() == typeof(Upgrades.RestSpeed))
                speed_array.Add((Upgrades.RestSpeed) upgrades[i]);

        if (speed_array.Count == 0)
            return;

        float flat = 0, mult = 0;

        for (int i = 0; i < speed_array.Count; i++)
        {
            if (speed_array[i].Flat)
                flat += speed_array[i].Amount;
            else
                mult += speed_array[i].Amount;
        }

        string label = Main.data.Localization.GetBuildMode("rest_speed_change");

        if (flat > 0)
        {
            if (mult > 0)
                preset.AddLine(label.Replace("{amount}",
                    ((int) (1f / (flat * 60))).CleanNumberWithPlus() + mult.PercentChange()), 50f);
            else
                preset.AddLine(label.Replace("{amount}", ((int) (1f / (flat * 60))).CleanNumberWithPlus()), 50f);
        }
        else
            preset.AddLine(label.Replace("{amount}", mult.PercentChange()), 50f);
    }

    public static void GetWorkforce(IUIList preset, GrowArray<IUpgrade> upgrades, Color text_color, int multiply = 1)
    {
        GrowArray<Upgrades.Workforce> change_array = new GrowArray<Upgrades.Workforce>(8);

        for (int i = 0; i < upgrades.Count; i++)
            if (upgrades[i] is Upgrades.Workforce workforce)
                change_array.Add(new Upgrades.Workforce(workforce.Workers.Entity, workforce.Amount * multiply));

        if (change_array.Count == 0)
            return;

        Panel panel = new Panel(GraphicsCollection.Panel_paper);
        panel.use_multi_texture = true;
        // Entries sit two to a row below a 40-pixel header. For 3 entries, (3 + 1) / 2 = 2 rows,
        // so the grid has 3 rows and the panel is 2 * 60 + 40 = 160 pixels high.
        panel.Size_local = new Vector2(400, (change_array.Count + 1) / 2 * 60 + 40);
        Grid grid = new Grid(ContentRectangle.Stretched, 2, (change_array.Count + 1) / 2 + 1, SizeType.Relative);
        grid.SetRow(0, SizeType.Pixel, 40);
        panel.TransferContent(grid);

        Label changeLabel = LabelPresets.GetDefaultCenter(Main.data.Localization.GetBuildMode("workforce_change"));
        changeLabel.Color = text_color;
        grid.Transfer(changeLabel, 0, 0, 2, 1);

        // An odd last entry sits alone in column 0 and spans both columns; for example, the third
        // of three entries goes to row 2 with a span of 2.
        for (int i = 0; i < change_array.Count; i++)
            if (i == change_array.Count - 1 && i % 2 == 0)
                grid.Transfer(WarehouseExpansionTooltip.GetWorkforceCount(change_array[i], text_color), i % 2, i / 2 + 1,
                    2, 1);
            else
                grid.Transfer(WarehouseExpansionTooltip.GetWorkforceCount(change_array[i], text_color), i % 2, i / 2 + 1,
                    1, 1);

        preset.AddControl(panel);
    }

    /// <summary>
    /// With tooltip set, the text is silver and the hover tooltip opens to the left; otherwise the
    /// text is gold and it opens to the right.
    /// </summary>
    public static void GetRequires(IUIList preset, FactoryExpansionEntity entity, bool tooltip = true)
    {
        // Nothing is added when the expansion has no requirement.
        if (entity.Requires.Entity == null) return;

        Panel panel = new Panel(GraphicsCollection.Panel_paper);
        panel.use_multi_texture = true;
        panel.Size_local = new Vector2(400, 200);
        Grid grid = new Grid(ContentRectangle.Stretched, 1, 2, SizeType.Relative);
        grid.SetRow(0, SizeType.Pixel, 80);
        panel.TransferContent(grid);

        LongText strText =
            LabelPresets.GetDefaultText(
                Main.data.Localization.GetFactoryUI("requires").Replace("{name}", entity.Requires.Entity.Translated_name));
        strText.horizontal_alignment = HorizontalAlignment.Centre;
        strText.vertical_alignment = VerticalAlignment.Centre;
        strText.Desired_width = (int) panel.Size_local.X;
        strText.Color = tooltip ? LabelPresets.Color_silver : LabelPresets.Color_gold;
        grid.Transfer(strText, 0, 0, 1, 1);

        // The icon, at three-quarter zoom, and the trim image share row 1 and are both centred.
        Image icon = new Image(entity.Requires.Entity.Icon);
        icon.horizontal_alignment = HorizontalAlignment.Centre;
        icon.vertical_alignment = VerticalAlignment.Centre;
        icon.Zoom_local = 0.75f;
        grid.Transfer(icon, 0, 1, 1, 1);

        Image trim = new Image(GraphicsCollection.Warehouse_info_trim);
        trim.horizontal_alignment = HorizontalAlignment.Centre;
        trim.vertical_alignment = VerticalAlignment.Centre;
        grid.Transfer(trim, 0, 1, 1, 1);

        // The requirement's tooltip is built anew on every hover pause rather than kept.
        if (tooltip)
            panel.OnMouseStillTime += () => Get(entity.Requires.Entity).AddToControlLeft(panel);
        else
            panel.OnMouseStillTime += () => Get(entity.Requires.Entity).AddToControlRight(panel);

        preset.AddControl(panel);
        // The multiply note follows the panel and appears only for expansions flagged
        // Multiply_by_requirement.
        if (entity.Multiply_by_requirement) preset.AddDescription(Main.data.Localization.GetFactoryUI("requires_multiply"));
    }
}
