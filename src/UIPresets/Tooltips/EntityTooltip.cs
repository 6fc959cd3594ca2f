/*
 * Builds hover tooltips for game entities. GetAuto picks a specialised tooltip from the entity's
 * runtime type and falls back to a generic one with a header and description. The cost helpers
 * append a dark panel listing coin and goods amounts. In build-cost mode each amount is coloured
 * gold or red by comparing it with the world's coins and warehouse stock. Callers normally go
 * through the AddToControl methods, which resolve the tooltip and place it beside a parent
 * control.
 */
using System;
using Microsoft.Xna.Framework;
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Goods;

namespace Sweet_Transit.UIPresets.Tooltips;

public class EntityTooltip : TooltipPreset
{
    /// <summary>
    /// Every tooltip built here starts with the entity's translated name as its header; the
    /// description line is added only when the entity has one.
    /// </summary>
    protected EntityTooltip(EntityWithIcon entity) : base(0)
    {
        AddHeader(entity.Translated_name);
        if (entity.Description != null) AddDescription(entity.Description);
    }

    /// <summary>
    /// The three AddToControl methods differ only in where the resolved tooltip is placed relative
    /// to parent.
    /// </summary>
    public static void AddToControlRight(IControl parent, EntityWithIcon entity)
    {
        GetAuto(entity).AddToControlRight(parent);
    }

    public static void AddToControlLeft(IControl parent, EntityWithIcon entity)
    {
        GetAuto(entity).AddToControlLeft(parent);
    }

    public static void AddToControlLeftAbove(IControl parent, EntityWithIcon entity)
    {
        GetAuto(entity).AddToControlLeftAbove(parent);
    }

    /// <summary>
    /// The tests run top to bottom and the first match returns. A type listed below one of its own
    /// base types would never be reached, so keep derived types above their bases when adding
    /// cases. Entities that match none get the cost-aware Get when they carry costs, and the plain
    /// header and description otherwise.
    /// </summary>
    public static TooltipPreset GetAuto(EntityWithIcon entity)
    {
        if (typeof(GoodsEntity).IsAssignableFrom(entity.GetType())) return GoodsTooltip.Get((GoodsEntity) entity);
        if (typeof(PeopleEntity).IsAssignableFrom(entity.GetType())) return PeopleTooltip.Get((PeopleEntity) entity);

        if (typeof(FactoryEntity).IsAssignableFrom(entity.GetType()))
            return FactoryTooltip.Get((FactoryEntity) entity);
        if (typeof(CityHallEntity).IsAssignableFrom(entity.GetType()))
            return CityHallTooltip.Get((CityHallEntity) entity);

        if (typeof(CommercialBuildingEntity).IsAssignableFrom(entity.GetType()))
            return CommercialBuildingTooltip.Get((CommercialBuildingEntity) entity);
        if (typeof(ResidentialBuildingEntity).IsAssignableFrom(entity.GetType()))
            return ResidentialBuildingTooltip.Get((ResidentialBuildingEntity) entity);
        if (typeof(ServiceBuildingEntity).IsAssignableFrom(entity.GetType()))
            return ServiceBuildingTooltip.Get((ServiceBuildingEntity) entity);
        if (typeof(CityStorageEntity).IsAssignableFrom(entity.GetType()))
            return CityStorageTooltip.Get((CityStorageEntity) entity);
        if (typeof(CityDecorationEntity).IsAssignableFrom(entity.GetType()))
            return CityDecorationTooltip.Get((CityDecorationEntity) entity);

        if (typeof(StationEntity).IsAssignableFrom(entity.GetType())) return StationTooltip.Get((StationEntity) entity);
        if (typeof(StationPlatformEntity).IsAssignableFrom(entity.GetType()))
            return StationPlatformTooltip.Get((StationPlatformEntity) entity);

        if (typeof(FactoryExpansionEntity).IsAssignableFrom(entity.GetType()))
            return FactoryExpansionTooltip.Get((FactoryExpansionEntity) entity);
        if (typeof(WarehouseExpansionEntity).IsAssignableFrom(entity.GetType()))
            return WarehouseExpansionTooltip.Get((WarehouseExpansionEntity) entity);
        if (typeof(WarehouseEntity).IsAssignableFrom(entity.GetType()))
            return WarehouseTooltip.Get((WarehouseEntity) entity);
        if (typeof(DistributionCenterEntity).IsAssignableFrom(entity.GetType()))
            return DistributionCenterTooltip.Get((DistributionCenterEntity) entity);
        if (typeof(StructureEntity).IsAssignableFrom(entity.GetType())) return StructureTooltip.Get((StructureEntity) entity);

        // Both bridge kinds share BridgeTooltip, but the rail check comes first so the
        // RailBridgeEntity overload is chosen for rail bridges.
        if (typeof(RailBridgeEntity).IsAssignableFrom(entity.GetType())) return BridgeTooltip.Get((RailBridgeEntity) entity);
        if (typeof(BridgeEntity).IsAssignableFrom(entity.GetType())) return BridgeTooltip.Get((BridgeEntity) entity);
        if (typeof(RoadEntity).IsAssignableFrom(entity.GetType())) return RoadTooltip.Get((RoadEntity) entity);
        if (typeof(WagonEntity).IsAssignableFrom(entity.GetType())) return WagonTooltip.Get((WagonEntity) entity);

        if (typeof(EntityWithCost).IsAssignableFrom(entity.GetType())) return Get((EntityWithCost) entity);
        return Get(entity);
    }

    public static TooltipPreset Get(EntityWithIcon entity)
    {
        return new EntityTooltip(entity);
    }

    /// <summary>
    /// Same as the plain Get, with the upkeep panel appended after the description.
    /// </summary>
    public static TooltipPreset Get(EntityWithCost entity)
    {
        EntityTooltip preset = new EntityTooltip(entity);
        preset.TryAttachUpkeep(entity);
        return preset;
    }

    /// <summary>
    /// Build-cost panel for placing a new entity; check mode colours each amount by what the player
    /// can currently afford.
    /// </summary>
    public static void TryAttachCost(TooltipPreset tooltip, EntityWithCost entity)
    {
        // Nothing is shown for an entity that costs neither goods nor coins.
        if (entity.Build_cost.Length == 0 && entity.Build_coins_cost == 0) return;
        GetCost(Main.data.Localization.GetDepotUI("cost_buy"), entity.Build_cost, entity.Build_coins_cost, tooltip, true);
    }

    /// <summary>
    /// Net cost of replacing from with to: from's removal cost and to's build cost are merged into
    /// one list keyed by goods entity.
    /// </summary>
    public static void TryAttachCost(TooltipPreset tooltip, EntityWithCost from, EntityWithCost to)
    {
        // For example, a removal coin cost of 10 and a build coin cost of 40 are shown as one
        // amount of 50.
        int coins = from.Remove_coins_cost + to.Build_coins_cost;
        GrowArray<GoodsCost> cost = new GrowArray<GoodsCost>(8);
        // Fresh GoodsCost objects are created so the later Add calls change this list rather than
        // entries in from's arrays.
        for (int i = 0; i < from.Remove_cost.Length; i++)
            cost.Add(new GoodsCost(from.Remove_cost[i].Goods, from.Remove_cost[i].Amount));

        for (int i = 0; i < to.Build_cost.Length; i++)
        {
            bool last = false;

            // Matching is by goods entity, so goods already in the list have the amount added to
            // their entry instead of getting a second one.
            for (int j = 0; j < cost.Count; j++)
                if (cost[j].Goods.Entity == to.Build_cost[i].Goods.Entity)
                {
                    cost[j].Add(to.Build_cost[i].Amount);

                    // An entry whose amounts cancel, such as 3 and -3, is dropped; the break right
                    // after stops the scan, so the shifted indices are never visited.
                    if (cost[j].Amount == 0) cost.RemoveAt(j);

                    last = true;
                    break;
                }

            // Goods that appear only in to's build cost are appended as new entries.
            if (!last) cost.Add(new GoodsCost(to.Build_cost[i].Goods, to.Build_cost[i].Amount));
        }

        // The panel is skipped only when no goods remain and the coin total is zero, so a negative
        // coin total is still shown.
        if (cost.Count > 0 || coins != 0) GetCost(Main.data.Localization.GetDepotUI("cost_buy"), cost.ToArray(), coins, tooltip, true);
    }

    protected void TryAddLimit(int limit)
    {
        // A limit of zero or less means no cap, so no line is added.
        if (limit <= 0) return;
        AddLine(Main.data.Localization.GetBuildMode("max_build").Replace("{amount}", limit + ""), 40f);
    }

    /// <summary>
    /// Upkeep is built with check off, so its amounts are not coloured by stock or coins.
    /// </summary>
    protected void TryAttachUpkeep(EntityWithCost entity)
    {
        if (entity.Upkeep.Length == 0 && entity.Upkeep_coins_cost == 0) return;
        GetCost(Main.data.Localization.GetBuildMode("cost_upkeep"), entity.Upkeep, entity.Upkeep_coins_cost, this, false);
    }

    /// <summary>
    /// Lays out a header row and an item grid inside one panel and adds it to tooltip. check
    /// switches between build-cost behaviour (goods tooltips, gold or red colouring) and upkeep
    /// behaviour (ContextTemplate tooltips). ContextTemplate sets the grid's column and row counts,
    /// and the panel size follows from them.
    /// </summary>
    protected static void GetCost(string header, GoodsCost[] cost, int coins, TooltipPreset tooltip, bool check = false)
    {
        Panel panel = new Panel(GraphicsCollection.Panel_dark_grey);
        panel.use_multi_texture = true;

        // One column and two rows: a fixed 45-pixel header row and a relative row holding the item
        // grid.
        Grid grid1 = new Grid(ContentRectangle.Stretched, 1, 2, SizeType.Relative);
        grid1.SetRow(0, SizeType.Pixel, 45);
        panel.TransferContent(grid1);

        Label costLabel = LabelPresets.GetDefaultCenter(header);
        costLabel.Color = LabelPresets.Color_gold;
        grid1.Transfer(costLabel, 0, 0, 1, 1);

        Grid grid = new Grid(ContentRectangle.Stretched,
            ContextTemplate.GetUpkeepColumns(cost, coins),
            ContextTemplate.GetUpkeepRows(cost, coins), SizeType.Relative);
        grid1.Transfer(grid, 0, 1, 1, 1);

        // When coins are present a coin item is added first and the goods are placed using i / 3
        // and i % 3; without coins they use i / 4 and i % 4.
        if (coins != 0)
        {
            Action<IControl> tooltip_l = ContextTemplate.GetUpkeepCostTooltip;

            // In build-cost mode the coin item's tooltip explains coin costs instead of using the
            // shared upkeep tooltip.
            if (check)
                tooltip_l = control =>
                {
                    TooltipPreset preset =
                        GetAdvanced(Main.data.Localization.GetGeneral("coins_cost"));
                    preset.AddDescription(Main.data.Localization.GetGeneral("coins_cost_info"));
                    preset.AddToControlRight(control);
                };

            Label label = ContextTemplate.GetUpkeepCostItem(grid, coins, tooltip_l, !check);
            if (check) AddCostCheck(label, coins);

            for (int i = 0; i < cost.Length; i++)
            {
                // goods_l is declared inside the loop, so each lambda captures its own goods
                // rather than the last one.
                GoodsEntity goods_l = cost[i].Goods.Entity;

                Action<IControl> tooltip_r;
                
                if (check)
                    tooltip_r = control => { GoodsTooltip.Get(control, goods_l); };
                else
                    tooltip_r = control => { ContextTemplate.GetUpkeepGoodsTooltip(control, goods_l); };
                    
                // For example, i = 4 maps to 1 and 1 here, while the coin-free branch below maps
                // it to 1 and 0.
                label = ContextTemplate.GetUpkeepGoodsItem(grid, i / 3, i % 3, cost[i], 1, tooltip_r, !check);

                if (check) AddGoodsCostCheck(label, (int) cost[i].Amount, (GoodsEntity) cost[i].Goods);
            }
        }
        else
            for (int i = 0; i < cost.Length; i++)
            {
                GoodsEntity goods_l = cost[i].Goods.Entity;
                
                Action<IControl> tooltip_r;
                
                if (check)
                    tooltip_r = control => { GoodsTooltip.Get(control, goods_l); };
                else
                    tooltip_r = control => { ContextTemplate.GetUpkeepGoodsTooltip(control, goods_l); };
                
                Label label = ContextTemplate.GetUpkeepGoodsItem(grid, i / 4, i % 4, cost[i], 1, tooltip_r, !check);

                if (check) AddGoodsCostCheck(label, (int) cost[i].Amount, (GoodsEntity) cost[i].Goods);
            }

        // Four columns get a 500-pixel width and anything else gets 375. Height is 40 per grid row
        // plus 40 for the header, so 2 rows give 120.
        if (grid.Columns_count == 4)
            panel.Size_local = new Vector2(500, 40 * grid.Rows_count + 40);
        else
            panel.Size_local = new Vector2(375, 40 * grid.Rows_count + 40);

        tooltip.AddControl(panel);
    }

    /// <summary>
    /// Red when the world's coins fall short of amount, except in edit mode, where the cost always
    /// shows gold.
    /// </summary>
    private static void AddCostCheck(Label label, int amount)
    {
        if (Main.World.wealth.Coins < amount && !Main.World.edit_mode)
            label.Color = LabelPresets.Color_red;
        else
            label.Color = LabelPresets.Color_gold;
    }

    private static void AddGoodsCostCheck(Label label, int amount, GoodsEntity goods)
    {
        // Without a warehouse no stock can be checked, so goods read red unless edit mode is on.
        if (Main.World.warehouse == null)
        {
            if (Main.World.edit_mode)
                label.Color = LabelPresets.Color_gold;
            else
                label.Color = LabelPresets.Color_red;

            return;
        }

        // Goods that have no container in the warehouse count as unavailable; edit mode is not
        // consulted on this path.
        World.Goods.Container container = Main.World.warehouse.GetGoodsContainer(goods);

        if (container == null || container.Available < amount)
            label.Color = LabelPresets.Color_red;
        else
            label.Color = LabelPresets.Color_gold;
    }
}
