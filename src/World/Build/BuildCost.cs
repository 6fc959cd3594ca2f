using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.World.Goods;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Build
{
    /// <summary>
    /// Totals what a build or removal will cost. Build-side and remove-side coins and goods are
    /// gathered separately and left unscaled. Update merges them, scaled by the world build-cost
    /// multiplier, into combined values and checks the player can pay. The Add methods return this
    /// so calls can be chained. Call them before Update, and call Update before reading Coins_cost,
    /// Goods_cost or calling ApplyCost.
    /// </summary>
    public class BuildCost
    {
        /// <summary>
        /// Set by Update, copied by Copy and reset to false by Clear; it reflects the costs as they
        /// were at the last Update.
        /// </summary>
        public bool Valid { get; private set; }
        public static WarehouseUser Warehouse { get => Main.World.warehouse; }
        /// <summary>
        /// Holds the combined value from the last Update and is zero before it; a negative value
        /// means a coin refund.
        /// </summary>
        public int Coins_cost { get => combined_coins_cost; }
        public GrowArrayRead<BuildCostItem> Goods_cost { get => combined_cost.GetReadOnly(); }
        /// <summary>
        /// Scaled, rounded sum of build and remove coins, written only by GetCombinedCost and the
        /// clear methods.
        /// </summary>
        private int combined_coins_cost;
        private int remove_coins_cost;
        private int build_coins_cost;
        /// <summary>
        /// Raw per-goods lists holding at most one entry per goods entity; remove-side amounts may
        /// be negative when removal refunds goods.
        /// </summary>
        private GrowArray<BuildCostItem> build_cost;
        private GrowArray<BuildCostItem> remove_cost;
        /// <summary>
        /// One scaled entry per goods entity across both sides, rebuilt from scratch on every
        /// Update.
        /// </summary>
        private GrowArray<BuildCostItem> combined_cost;
        public BuildCost()
        {
            build_cost = new GrowArray<BuildCostItem>(8);
            remove_cost = new GrowArray<BuildCostItem>(8);
            combined_cost = new GrowArray<BuildCostItem>(8);
        }
        public BuildCost Update()
        {
            Valid = CheckIfValid();
            return this;
        }
        /// <summary>
        /// The copy keeps its own arrays, and BuildCostItem is a struct, so editing the copy's
        /// lists leaves this instance's entries unchanged.
        /// </summary>
        public BuildCost Copy()
        {
            BuildCost buildCost = new BuildCost()
            {
                Valid = Valid,
                combined_coins_cost = combined_coins_cost,
                remove_coins_cost = remove_coins_cost,
                build_coins_cost = build_coins_cost,
            };
            buildCost.build_cost.Add(build_cost);
            buildCost.remove_cost.Add(remove_cost);
            buildCost.combined_cost.Add(combined_cost);
            return buildCost;
        }
        /// <summary>
        /// Negates only the raw sides, turning costs into refunds and back; the combined values
        /// stay as they were until the next Update.
        /// </summary>
        public void Invert()
        {
            build_coins_cost = -build_coins_cost;
            remove_coins_cost = -remove_coins_cost;
            for (int i = 0; i < build_cost.Count; i++)
                build_cost.Items[i].Invert();
            for (int i = 0; i < remove_cost.Count; i++)
                remove_cost.Items[i].Invert();
        }
        /// <summary>
        /// Coins get +0.5 before the int cast: 10 × 1.25 = 12.5 becomes 13, but -10 × 1.25 = -12.5
        /// becomes -12 because the cast truncates toward zero. Goods amounts stay fractional.
        /// </summary>
        public BuildCost Multiplty(float amount)
        {
            build_coins_cost = (int)(build_coins_cost * amount + 0.5f);
            remove_coins_cost = (int)(remove_coins_cost * amount + 0.5f);
            for (int i = 0; i < build_cost.Count; i++)
                build_cost.Items[i].Multiply(amount);
            for (int i = 0; i < remove_cost.Count; i++)
                remove_cost.Items[i].Multiply(amount);
            return this;
        }
        /// <summary>
        /// Clears the combined values first, so on the early-true path Coins_cost is 0 and
        /// Goods_cost is empty, and ApplyCost then charges nothing.
        /// </summary>
        private bool CheckIfValid()
        {
            ClearCombinedCost();
            // && binds tighter than ||, so the four emptiness tests form one condition: edit mode,
            // cheats, or a completely empty cost all count as affordable.
            if (Main.World.edit_mode || Main.World.resource_cheats || build_cost.Count == 0 && remove_cost.Count == 0 && remove_coins_cost == 0 && build_coins_cost == 0)
                return true;
            GetCombinedCost();
            // A missing warehouse fails only when some goods are owed; refunds alone need no
            // warehouse. Coins are compared with current wealth.
            if ((Warehouse == null && NeedsWarehouse()) || (combined_coins_cost > Main.World.wealth.Coins))
                return false;
            for (int i = 0; i < combined_cost.Count; i++)
                if (!WarehousesHaveGoods(combined_cost[i]))
                    return false;
            return true;
        }
        /// <summary>
        /// True when any combined amount is positive, meaning goods must be taken from storage.
        /// </summary>
        private bool NeedsWarehouse()
        {
            for (int i = 0; i < combined_cost.Count; i++)
                if (combined_cost[i].Amount > 0f)
                    return true;
            return false;
        }
        private void GetCombinedCost()
        {
            // Rounds half away from zero: with multiplier 1.5, a sum of 5 gives 7.5 + 0.5 = 8 and
            // a sum of -5 gives -7.5 - 0.5 = -8; a sum of 0 gives -0.5, which casts to 0.
            float r = (build_coins_cost + remove_coins_cost) > 0 ? 0.5f : -0.5f;
            combined_coins_cost = (int)((build_coins_cost + remove_coins_cost) * Main.World.Limitations.M_build_cost + r);
            for (int i = 0; i < build_cost.Count; i++)
                AddToCombined(build_cost[i]);
            for (int i = 0; i < remove_cost.Count; i++)
                AddToCombined(remove_cost[i]);
        }
        /// <summary>
        /// The item is a struct parameter, so Multiply scales only this copy and the raw lists stay
        /// unscaled for later Updates. Goods already in the combined list have their amount merged,
        /// so each goods appears once.
        /// </summary>
        private void AddToCombined(BuildCostItem item)
        {
            item.Multiply(Main.World.Limitations.M_build_cost);
            for (int j = 0; j < combined_cost.Count; j++)
                if (combined_cost[j].Goods == item.Goods)
                {
                    combined_cost.Items[j].AddCost(item.Amount);
                    return;
                }
            combined_cost.Add(item);
        }
        private bool WarehousesHaveGoods(BuildCostItem cost)
        {
            // Refunds and zero amounts never block. Reaching past here implies a positive amount,
            // so NeedsWarehouse was true and Warehouse is non-null.
            if (cost.Amount <= 0f)
                return true;
            Container container = Warehouse.GetGoodsContainer(cost.Goods);
            return container != null && container.Amount >= cost.Amount;
        }
        /// <summary>
        /// Uses the combined values from the last Update. If the player cannot pay the coins it
        /// does nothing at all, and goods stock is not rechecked here.
        /// </summary>
        public void ApplyCost()
        {
            if (Main.World == null || !Main.World.loaded || Main.World.edit_mode || combined_coins_cost > Main.World.wealth.Coins)
                return;
            if (combined_coins_cost > 0)
                Main.World.wealth.Remove(combined_coins_cost);
            else if (combined_coins_cost <= 0)
                Main.World.wealth.Add(-combined_coins_cost);
            // An infinite warehouse is never drawn from or refunded into.
            if (Main.World.warehouse == null || Main.World.warehouse.Infinite)
                return;
            for (int i = 0; i < combined_cost.Count; i++)
                WarehousesRemoveGoods(combined_cost[i]);
        }
        public void WarehousesRemoveGoods(BuildCostItem cost)
        {
            // Negative amounts become positive fills, returning refunded goods. The int cast
            // truncates, so 2.7 owed removes 2.
            Warehouse.GetGoodsContainer(cost.Goods)?.Fill(-(int)cost.Amount);
        }
        /// <summary>
        /// Merges by goods entity, so repeated costs for the same goods add onto one entry.
        /// </summary>
        private static void AddCost(GrowArray<BuildCostItem> target, GoodsCost cost)
        {
            for (int i = 0; i < target.Count; i++)
                if (target[i].Goods == cost.Goods.Entity)
                {
                    target.Items[i].AddCost(cost.Amount);
                    return;
                }
            target.Add(new BuildCostItem(cost.Goods.Entity, cost.Amount));
        }
        private void AddCost(GrowArray<BuildCostItem> target, GoodsCost[] cost)
        {
            for (int i = 0; i < cost.Length; i++)
                AddCost(target, cost[i]);
        }
        /// <summary>
        /// Null or free entities add nothing.
        /// </summary>
        public BuildCost AddBuildCost(EntityWithCost entity)
        {
            if (entity == null || entity.IsFree())
                return this;
            build_coins_cost += entity.Build_coins_cost;
            AddCost(build_cost, entity.Build_cost);
            return this;
        }
        /// <summary>
        /// Upkeep is counted on the build side and is not skipped for free entities; entity must be
        /// non-null.
        /// </summary>
        public BuildCost AddUpkeepCost(EntityWithCost entity)
        {
            build_coins_cost += entity.Upkeep_coins_cost;
            AddCost(build_cost, entity.Upkeep);
            return this;
        }
        /// <summary>
        /// Entity must be non-null, because IsFreeRemove is called on it first.
        /// </summary>
        public BuildCost AddRemoveCost(EntityWithCost entity)
        {
            if (entity.IsFreeRemove())
                return this;
            remove_coins_cost += entity.Remove_coins_cost;
            AddCost(remove_cost, entity.Remove_cost);
            return this;
        }
        /// <summary>
        /// Only items that can be built count. An item whose buffer is the string "ramp" is charged
        /// three times its entity's build cost.
        /// </summary>
        public void AddBuildCost(DynamicArray<BuildItemSettings> items)
        {
            for (int i = 0; i < items.Count; i++)
                if (items[i].Can_build)
                    if (items[i].buffer is string && (string)items[i].buffer == "ramp")
                    {
                        for (int j = 0; j < 3; j++)
                            AddBuildCost(items[i].entity);
                    }
                    else
                        AddBuildCost(items[i].entity);
        }
        /// <summary>
        /// When exactly one destroyable item is selected and it is one of the composite types
        /// below, its parts are charged and the generic loop is skipped. Any other selection falls
        /// through to the per-item loop.
        /// </summary>
        public void AddRemoveCost(DynamicArray<BuildItemSettings> remove_items)
        {
            if (remove_items.Count == 1 && remove_items[0].Can_build && remove_items[0].world_user != null && remove_items[0].world_user.CanDestroy())
            {
                if (remove_items[0].world_user is Train)
                {
                    Train train = (Train)remove_items[0].world_user;
                    // A train is charged only through its wagons' cost entities.
                    for (int i = 0; i < train.wagons.Length; i++)
                        AddRemoveCost(train.wagons[i].Cost_entity);
                    return;
                }
                else if (remove_items[0].world_user is FactoryUser)
                {
                    FactoryUser factory = (FactoryUser)remove_items[0].world_user;
                    AddRemoveCost(factory.Cost_entity);
                    for (int i = 0; i < factory.Settings.Expansion.Count; i++)
                        AddRemoveCost(factory.Settings.Expansion[i].Cost_entity);
                    for (int i = 0; i < factory.Settings.Bridges.Count; i++)
                        AddRemoveCost(factory.Settings.Bridges[i].ramp_start.Cost_entity);
                    factory.Settings.Roads.Invoke((_road) =>
                    {
                        AddRemoveCost(_road.Cost_entity);
                    });
                    return;
                }
                else if (remove_items[0].world_user is StationUser)
                {
                    StationUser station = (StationUser)remove_items[0].world_user;
                    AddRemoveCost(station.Cost_entity);
                    for (int i = 0; i < station.platforms.Count; i++)
                        AddRemoveCost(station.platforms[i].Cost_entity);
                    for (int i = 0; i < station.bridges.Count; i++)
                        AddRemoveCost(station.bridges[i].ramp_start.Cost_entity);
                    return;
                }
                else if (remove_items[0].world_user is CityHallUser)
                {
                    CityHallUser city_hall = (CityHallUser)remove_items[0].world_user;
                    AddRemoveCost(city_hall.Cost_entity);
                    // Slots may be null: i walks the slots and j counts non-null ones, stopping
                    // once count entries are found.
                    for (int i = 0, j = 0; j < city_hall.buildings.count; i++)
                        if (city_hall.buildings[i] != null)
                        {
                            j++;
                            AddRemoveCost(city_hall.buildings[i].Cost_entity);
                        }
                    for (int i = 0; i < city_hall.bridges.Count; i++)
                        AddRemoveCost(city_hall.bridges[i].ramp_start.Cost_entity);
                    for (int i = 0, j = 0; j < city_hall.Roads.count; i++)
                        if (city_hall.Roads[i] != null)
                        {
                            j++;
                            AddRemoveCost(city_hall.Roads[i].Cost_entity);
                        }
                    return;
                }
                else if (remove_items[0].world_user is WarehouseUser)
                {
                    WarehouseUser warehouse = (WarehouseUser)remove_items[0].world_user;
                    for (int i = 0; i < warehouse.Expansions.Count; i++)
                        AddRemoveCost(warehouse.Expansions[i].Cost_entity);
                    for (int i = 0; i < warehouse.Bridges.Count; i++)
                        AddRemoveCost(warehouse.Bridges[i].ramp_start.Cost_entity);
                    warehouse.Roads.Invoke((_road) =>
                    {
                        AddRemoveCost(_road.Cost_entity);
                    });
                    return;
                }
                else if (remove_items[0].world_user is TrainDepotUser)
                {
                    TrainDepotUser depot = (TrainDepotUser)remove_items[0].world_user;
                    // Charges the depot entity once for each of Data.Items, unless the depot is
                    // already destroyed.
                    if (depot.Data != null && !depot.destroyed)
                        for (int i = 0; i < depot.Data.Items; i++)
                            AddRemoveCost(depot.Entity);
                    return;
                }
                else if (remove_items[0].world_user is DistributionCenterUser)
                {
                    DistributionCenterUser distribution_center = (DistributionCenterUser)remove_items[0].world_user;
                    AddRemoveCost(distribution_center.Cost_entity);
                    for (int i = 0; i < distribution_center.Expansions.Count; i++)
                        AddRemoveCost(distribution_center.Expansions[i].Cost_entity);
                    for (int i = 0; i < distribution_center.Bridges.Count; i++)
                        AddRemoveCost(distribution_center.Bridges[i].ramp_start.Cost_entity);
                    distribution_center.Roads.Invoke((_road) =>
                    {
                        AddRemoveCost(_road.Cost_entity);
                    });
                    return;
                }
            }
            // Each destroyable item is charged its own cost entity once.
            for (int i = 0; i < remove_items.Count; i++)
                if (remove_items[i].Can_build && remove_items[i].world_user != null && remove_items[i].world_user.CanDestroy())
                {
                    // Together with the charge just below, a rail bridge ramp is charged three
                    // times, matching the threefold "ramp" build cost.
                    if (remove_items[i].world_user is RailBridgeRampUser)
                    {
                        AddRemoveCost(remove_items[i].world_user.Cost_entity);
                        AddRemoveCost(remove_items[i].world_user.Cost_entity);
                    }
                    if (remove_items[i].world_user.Cost_entity != null)
                        AddRemoveCost(remove_items[i].world_user.Cost_entity);
                }
        }
        /// <summary>
        /// Resets everything; Valid stays false until the next Update.
        /// </summary>
        public void Clear()
        {
            Valid = false;
            build_cost.Clear();
            build_coins_cost = 0;
            remove_cost.Clear();
            remove_coins_cost = 0;
            combined_cost.Clear();
            combined_coins_cost = 0;
        }
        /// <summary>
        /// Leaves the raw sides intact so the next Update can rebuild the combined values from
        /// them.
        /// </summary>
        public void ClearCombinedCost()
        {
            combined_cost.Clear();
            combined_coins_cost = 0;
        }
        /// <summary>
        /// Keeps build-side costs, so a new removal set can be added before calling Update again.
        /// </summary>
        public void ClearRemoveCost()
        {
            remove_cost.Clear();
            remove_coins_cost = 0;
        }
    }
    /// <summary>
    /// Value type: every copy handed out is independent, so changing one does not touch list
    /// entries.
    /// </summary>
    public struct BuildCostItem
    {
        public GoodsEntity Goods { get; private set; }
        public float Amount { get; private set; }
        public BuildCostItem(GoodsEntity goods, float amount)
        {
            Goods = goods;
            Amount = amount;
        }
        public void AddCost(float amount)
        {
            Amount += amount;
        }
        public void Multiply(float amount)
        {
            Amount *= amount;
        }
        public void Invert()
        {
            Amount = -Amount;
        }
        /// <summary>
        /// Matches on goods identity only; amounts are ignored.
        /// </summary>
        public static bool Compare(BuildCostItem a, BuildCostItem b)
        {
            return a.Goods == b.Goods;
        }
    }
}
