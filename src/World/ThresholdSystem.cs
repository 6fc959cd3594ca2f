using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.UIPresets.TrainDepot;
using STMG.Utility;
using STVisual.Utility;
using Version = STVisual.Utility.Version;

namespace Sweet_Transit.World
{
    /// <summary>
    /// Unlock state for one threshold: per category unlock arrays indexed by each entity's
    /// Threshold_id, the progression tree, and counters that goals are checked against.
    /// </summary>
    public class ThresholdSystem
    {
        // Every unlockable entity has to be stored inside their own array
        // This will increase the resource load for certain functions
        // BUT it completely removes the need for initialization of entities
        // Which should greatly improve the loading times of different maps

        // The reason that Entities don't call these themselves, is that first
        // the bundle of entities have to be loaded, second is that entity may
        // be able to have many instances that are visually different BUT play the same role.
        // e.g. Having many building that are statistically exact as yet, have many different resources as recipes

        public ThresholdEntity Entity { get; private set; }

        // List of all unlockable entities of the game
        public ThresholdUnlock[] Rails { get; private set; }
        public ThresholdUnlock[] Rail_bridges { get; private set; }
        public ThresholdUnlock[] Rail_signals { get; private set; }
        public ThresholdUnlock[] Stations { get; private set; }
        public ThresholdUnlock[] Station_platforms { get; private set; }
        public ThresholdUnlock[] Man_made_decor { get; private set; }
        public ThresholdUnlock[] Residential_buildings { get; private set; }
        public ThresholdUnlock[] Commercial_buildings { get; private set; }
        public ThresholdUnlock[] Service_buildings { get; private set; }
        public ThresholdUnlock[] City_decorations { get; private set; }
        public ThresholdUnlock[] City_storage { get; private set; }
        public ThresholdUnlock[] Roads { get; private set; }
        public ThresholdUnlock[] City_halls { get; private set; }
        public ThresholdUnlock[] Bridges { get; private set; }
        public ThresholdUnlock[] Deposits { get; private set; }
        public ThresholdUnlock[] Factories { get; private set; }
        public ThresholdUnlock[] Factory_expansions { get; private set; }
        public ThresholdUnlock[] Plantations { get; private set; }
        public ThresholdUnlock[] Trees { get; private set; }
        public ThresholdUnlock[] Deco { get; private set; }
        public ThresholdUnlock[] Wagons { get; private set; }
        public ThresholdUnlock[] Train_depots { get; private set; }
        public ThresholdUnlock[] Warehouses { get; private set; }
        public ThresholdUnlock[] Warehouse_expansions { get; private set; }
        public ThresholdUnlock[] Distribution_centers { get; private set; }
        public ThresholdUnlock[] Blueprints { get; private set; }
        /// <summary>
        /// Indexed like Main.data.Goods; only filled when the threshold starts fully unlocked.
        /// </summary>
        public bool[] Goods;
        public bool[] People;

        // Array to GrowingArray, becase C# should be able to handle this on it's own (ez codes) (xD)
        public GrowArray<ThresholdCondition> Open_conditions { get; private set; }
        /// <summary>
        /// Most recent non empty unlocks, oldest first, capped at 6 by Unlock(int).
        /// </summary>
        public GrowArray<ThresholdCondition> Completed_conditions { get; private set; }

        // Entire Threshold, for loading and stuff to restore the initial state of the entity
        public ThresholdCondition[] All_conditions { get; private set; }

        public PopulationCounter Population { get; private set; }
        public GoodsGraph Goods_made { get; private set; }
        public GoodsGraph Goods_consumed { get; private set; }

        public bool can_upgrade;

        public ThresholdSystem(ThresholdEntity entity)
        {
            // If entity is null, use the first threshold to load fresh map
            if (entity == null)
                entity = Main.data.Thresholds[0];

            Entity = entity;

            // Initialize the states
            Rails = ThresholdUnlock.GetArray(Main.data.Rails, entity.Unlocked);
            Rail_bridges = ThresholdUnlock.GetArray(Main.data.RailBridges, entity.Unlocked);
            Rail_signals = ThresholdUnlock.GetArray(Main.data.RailSignals, entity.Unlocked);
            Stations = ThresholdUnlock.GetArray(Main.data.Stations, entity.Unlocked);
            Station_platforms = ThresholdUnlock.GetArray(Main.data.StationPlatforms, entity.Unlocked);
            Man_made_decor = ThresholdUnlock.GetArray(Main.data.ManMadeDecor, entity.Unlocked);
            Residential_buildings = ThresholdUnlock.GetArray(Main.data.ResidentialBuildings, entity.Unlocked);
            Commercial_buildings = ThresholdUnlock.GetArray(Main.data.CommercialBuildings, entity.Unlocked);
            Service_buildings = ThresholdUnlock.GetArray(Main.data.ServiceBuildings, entity.Unlocked);
            City_decorations = ThresholdUnlock.GetArray(Main.data.CityDecorations, entity.Unlocked);
            City_storage = ThresholdUnlock.GetArray(Main.data.CityStorage, entity.Unlocked);
            Roads = ThresholdUnlock.GetArray(Main.data.Roads, entity.Unlocked);
            City_halls = ThresholdUnlock.GetArray(Main.data.CityHalls, entity.Unlocked);
            Bridges = ThresholdUnlock.GetArray(Main.data.Bridges, entity.Unlocked);
            Deposits = ThresholdUnlock.GetArray(Main.data.Deposits, entity.Unlocked);
            Factories = ThresholdUnlock.GetArray(Main.data.Factories, entity.Unlocked);
            Factory_expansions = ThresholdUnlock.GetArray(Main.data.FactoryExpansion, entity.Unlocked);
            Plantations = ThresholdUnlock.GetArray(Main.data.Plantations, entity.Unlocked);
            Trees = ThresholdUnlock.GetArray(Main.data.Trees, entity.Unlocked);
            Deco = ThresholdUnlock.GetArray(Main.data.Deco, entity.Unlocked);
            Wagons = ThresholdUnlock.GetArray(Main.data.Wagons, entity.Unlocked);
            Train_depots = ThresholdUnlock.GetArray(Main.data.TrainDepots, entity.Unlocked);
            Warehouses = ThresholdUnlock.GetArray(Main.data.Warehouses, entity.Unlocked);
            Warehouse_expansions = ThresholdUnlock.GetArray(Main.data.WarehouseExpansions, entity.Unlocked);
            Distribution_centers = ThresholdUnlock.GetArray(Main.data.DistributionCenters, entity.Unlocked);
            Blueprints = ThresholdUnlock.GetArray(Main.data.Blueprints, entity.Unlocked);
            Goods = new bool[Main.data.Goods.Length];
            People = new bool[Main.data.People.Length];

            // A fully unlocked threshold shows all visible goods and people, turns upkeep on and
            // marks the world as cheated.
            if (entity.Unlocked)
            {
                // Set goods
                for (int i = 0; i < Goods.Length; i++)
                {
                    if (Main.data.Goods[i].Visible)
                        Goods[i] = true;
                }

                for (int i = 0; i < People.Length; i++)
                {
                    if (Main.data.People[i].Visible)
                        People[i] = true;
                }

                Main.World.upkeep.enabled = true;
                Main.World.cheated = true;
            }

            // Must run after the unlock arrays exist, since it unlocks start entities through
            // GetUnlock. Their goods and people unlocks write through Main.World.threshold, which
            // must already be this system.
            Main.World.threshold = this;
            GenerateConditions();

            Population = new PopulationCounter();
            Goods_made = new GoodsGraph();
            Goods_consumed = new GoodsGraph();

            // Upgrading is only allowed from the start on a fully unlocked threshold; LockUp
            // clears it on change.
            can_upgrade = entity.Unlocked;
        }

        /// <summary>
        /// Check if next branches can be unlocked
        /// </summary>
        public void Update()
        {
            // Calculate population
            Population.Recalculate();

            // Update open branches
            // Go reverse it allows more recently added items to be checked first
            bool unlocks = false;
            // Reverse order keeps indexes valid: Unlock(i) removes slot i and appends newly opened
            // steps at the end, beyond where the loop still reads.
            for (int i = Open_conditions.Count - 1; i >= 0; i--)
            {
                if (Open_conditions[i].ConditionMet(this))
                {
                    unlocks = true;
                    Unlock(i);
                }
            }

            if (unlocks)
            {
                BuildHud.OnUnlock();
                TrainPresetUI.main?.ValidateEditModeChange();
            }
        }

        /// <summary>
        /// Gm only call. Function is used to remotely unlock branch
        /// </summary>
        public bool Unlock(ThresholdCondition condition)
        {
            // Check if id can be even referenced againts the system
            if (condition.id >= All_conditions.Length || All_conditions[condition.id] != condition)
                return false;

            // Check if is possible to unlock branch to start
            for (int i = 0; i < Open_conditions.Count; i++)
            {
                if (Open_conditions[i] == condition)
                {
                    Unlock(i);
                    BuildHud.OnUnlock();
                    TrainPresetUI.main?.ValidateEditModeChange();
                    return true;
                }
            }

            // Each pass unlocks one open step lying on a path to the target; the loop never ends
            // if no open step leads there.
            while (!condition.Unlocked)
            {
                TryUnlock(condition);
            }

            BuildHud.OnUnlock();
            TrainPresetUI.main?.ValidateEditModeChange();
            return true;
        }

        /// <summary>
        /// Tries to unlock branch by golfing itself to start, and if can be achieved then unlocks it.
        /// </summary>
        private void TryUnlock(ThresholdCondition condition)
        {
            for (int i = 0; i < Open_conditions.Count; i++)
            {
                // Check is this on the way to target
                if (CanUnlock(Open_conditions[i], condition))
                {
                    // Proceed to unlock the condition
                    Unlock(i);
                    return;
                }
            }

            // Target cannot be reached yet
            return;
        }

        /// <summary>
        /// Check if the target condition is inside this branch layer in any part.
        /// </summary>
        public static bool CanUnlock(ThresholdCondition condition, ThresholdCondition target)
        {
            // Found target
            if (condition == target)
                return true;

            // Check if any part of this branch is the target
            for (int i = 0; i < condition.Opens.Length; i++)
            {
                if (CanUnlock(condition.Opens[i], target))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Move all unlocked entities, to reserved.
        /// Remove the content from unlocked
        /// </summary>
        public void Unlock(int i)
        {
            // Must run first: it decrements children's Requires, which the opening loop below
            // tests.
            Open_conditions[i].Unlock();

            ApplyGifts(Open_conditions[i].Item.Gifts);
            // Raises the wealth cap before the coin gift, so the gift can use the new cap.
            Main.World.wealth.AddCap(Open_conditions[i].Item.Wealth_capacity);
            Main.World.wealth.Gift(Open_conditions[i].Item.Coins_gift);

            // Add the following branches
            for (int j = 0; j < Open_conditions[i].Opens.Length; j++)
            {
                if (Open_conditions[i].Opens[j].Requires == 0 && !Open_conditions[i].Opens[j].Unlocked)
                    Open_conditions.Add(Open_conditions[i].Opens[j]);
            }

            // Record unlocks
            if (!Open_conditions[i].Empty())
            {
                Completed_conditions.Add(Open_conditions[i]);

                // Keeps only the six most recent entries by dropping from the front.
                while (Completed_conditions.Count > 6)
                {
                    Completed_conditions.RemoveAt(0);
                }
            }

            // Remove the branch
            Open_conditions.RemoveAt(i);
        }

        public void ApplyGifts(Sweet_Transit.Entity.Goods.GoodsCost[] gifts)
        {
            for (int i = 0; i < gifts.Length; i++)
            {
                // Build cost factors above 1 scale gifts up; factors of 1 or less never shrink
                // them; e.g. 100 at factor 1.5 gives 150, cast down to int.
                if (Main.World.Limitations.M_build_cost > 1)
                    Main.World.Goods_gift.AddGoods(gifts[i].Goods, (int)(gifts[i].Amount * Main.World.Limitations.M_build_cost));
                else
                    Main.World.Goods_gift.AddGoods(gifts[i].Goods, (int)(gifts[i].Amount));
            }
        }

        /// <summary>
        /// Get an unlockable threshold condition
        /// </summary>
        public ThresholdCondition GetCondition(string name)
        {
            for (int i = 0; i < All_conditions.Length; i++)
            {
                if (All_conditions[i].Item.Name == name)
                    return All_conditions[i];
            }
            return null;
        }

        /// <summary>
        /// Get latest open unlockable threshold condition by a source entity
        /// </summary>
        public ThresholdCondition GetCondition(EntityWithCost entity)
        {
            for (int i = 0; i < Open_conditions.Count; i++)
            {
                if (Open_conditions[i].Item.Entities.Length > 0)
                {
                    foreach (EntityReference<EntityWithCost> unlock in Open_conditions[i].Item.Entities)
                    {
                        if (unlock.Entity == entity)
                            return Open_conditions[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Get an unlockable by a source name
        /// </summary>
        public ThresholdUnlock GetUnlock(string name)
        {
            // Names that resolve to a non EntityWithIcon throw on the cast.
            EntityBase entity = Main.data.GetByName(name);
            if (entity != null)
                return GetUnlock((EntityWithIcon)entity);
            return null;
        }

        /// <summary>
        /// Get the state of unlocked entity
        /// </summary>
        public ThresholdUnlock GetUnlock(EntityWithIcon entity)
        {
            if (entity is RailsEntity)
                return GetUnlock(Rails, entity);
            if (entity is RailBridgeEntity)
                return GetUnlock(Rail_bridges, entity);
            if (entity is RailSignalEntity)
                return GetUnlock(Rail_signals, entity);
            if (entity is StationEntity)
                return GetUnlock(Stations, entity);
            if (entity is StationPlatformEntity)
                return GetUnlock(Station_platforms, entity);
            if (entity is ManMadeDecorEntity)
                return GetUnlock(Man_made_decor, entity);
            if (entity is ResidentialBuildingEntity)
                return GetUnlock(Residential_buildings, entity);
            if (entity is CommercialBuildingEntity)
                return GetUnlock(Commercial_buildings, entity);
            if (entity is ServiceBuildingEntity)
                return GetUnlock(Service_buildings, entity);
            if (entity is CityDecorationEntity)
                return GetUnlock(City_decorations, entity);
            if (entity is CityStorageEntity)
                return GetUnlock(City_storage, entity);
            if (entity is RoadEntity)
                return GetUnlock(Roads, entity);
            if (entity is CityHallEntity)
                return GetUnlock(City_halls, entity);
            if (entity is BridgeEntity)
                return GetUnlock(Bridges, entity);
            if (entity is DepositEntity)
                return GetUnlock(Deposits, entity);
            if (entity is FactoryEntity)
                return GetUnlock(Factories, entity);
            if (entity is PlantationEntity)
                return GetUnlock(Plantations, entity);
            if (entity is TreeEntity)
                return GetUnlock(Trees, entity);
            if (entity is DecoEntity)
                return GetUnlock(Deco, entity);
            if (entity is FactoryExpansionEntity)
                return GetUnlock(Factory_expansions, entity);
            if (entity is WagonEntity)
                return GetUnlock(Wagons, entity);
            if (entity is TrainDepotEntity)
                return GetUnlock(Train_depots, entity);
            if (entity is WarehouseEntity)
                return GetUnlock(Warehouses, entity);
            if (entity is WarehouseExpansionEntity)
                return GetUnlock(Warehouse_expansions, entity);
            if (entity is DistributionCenterEntity)
                return GetUnlock(Distribution_centers, entity);
            if (entity is BlueprintEntity)
                return GetUnlock(Blueprints, entity);
            // Entity types not listed, including service entities, have no state here and give
            // null.
            return null;
        }

        /// <summary>
        /// Threshold changes, call to relink everything to known entity version.
        /// This will also Lockdown all entities to initial state
        /// </summary>
        public void Change(ThresholdEntity entity)
        {
            if (entity == this.Entity)
                return;

            this.Entity = entity;
            LockUp();
            GenerateConditions();
        }

        /// <summary>
        /// Lock all entities to initial state
        /// </summary>
        private void LockUp()
        {
            can_upgrade = false;
            LockUp(Rails);
            LockUp(Rail_bridges);
            LockUp(Rail_signals);
            LockUp(Stations);
            LockUp(Station_platforms);
            LockUp(Man_made_decor);
            LockUp(Residential_buildings);
            LockUp(Commercial_buildings);
            LockUp(Service_buildings);
            LockUp(City_decorations);
            LockUp(City_storage);
            LockUp(Roads);
            LockUp(City_halls);
            LockUp(Bridges);
            LockUp(Deposits);
            LockUp(Factories);
            LockUp(Factory_expansions);
            LockUp(Plantations);
            LockUp(Trees);
            LockUp(Deco);
            LockUp(Wagons);
            LockUp(Train_depots);
            LockUp(Warehouses);
            LockUp(Warehouse_expansions);
            LockUp(Distribution_centers);
            LockUp(Blueprints);
            LockUp(Goods);
            LockUp(People);
        }
        private void LockUp(ThresholdUnlock[] items)
        {
            for (int i = 0; i < items.Length; i++)
            {
                items[i].Lock();
            }
        }
        private void LockUp(bool[] items)
        {
            for (int i = 0; i < items.Length; i++)
            {
                items[i] = false;
            }
        }

        /// <summary>
        /// Generate all the conditions, link them to eachother, and generate branches
        /// </summary>
        private void GenerateConditions()
        {
            // Generate all conditions
            All_conditions = new ThresholdCondition[Entity.Unlockables.Length];
            for (int i = 0; i < All_conditions.Length; i++)
            {
                All_conditions[i] = new ThresholdCondition(Entity.Unlockables[i], this);
            }
            // Link the conditions together
            All_conditions.GetRequirements();
            // Get distance for the sorting
            All_conditions.GetDistance();
            // Sort the conditions
            All_conditions.Sort();

            // Generate open conditions
            Open_conditions = new GrowArray<ThresholdCondition>(8);
            for (int i = 0; i < All_conditions.Length; i++)
            {
                // Add all open conditions
                if (All_conditions[i].Requires == 0)
                    Open_conditions.Add(All_conditions[i]);
            }

            // Initialize the entities that are unlocked in the start
            Completed_conditions = new GrowArray<ThresholdCondition>(8);

            // Unlock entities in the start
            for (int i = 0; i < Entity.Start.Entities.Length; i++)
            {
                // Start entities must be EntityWithIcon; their unlock bypasses any condition.
                GetUnlock(Entity.Start.Entities[i].Entity).Unlock();
            }
        }
        private ThresholdUnlock GetUnlock(ThresholdUnlock[] array, EntityWithIcon entity)
        {
            return array[entity.Threshold_id];
        }

        /// <summary>
        /// Writes unlocked names, the goods and population counters, then recent unlocks; SetData
        /// must read in the same order.
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            // Save Unlocks
            int save_count = 0;
            for (int i = 0; i < All_conditions.Length; i++)
            {
                if (All_conditions[i].Unlocked)
                    save_count++;
            }
            stream += save_count;
            for (int i = 0; i < All_conditions.Length; i++)
            {
                if (All_conditions[i].Unlocked)
                    stream += All_conditions[i].Item.Name;
            }

            Goods_made.GetData(header, stream);
            Goods_consumed.GetData(header, stream);
            Population.GetData(header, stream);

            stream += Completed_conditions.Count;
            for (int i = 0; i < Completed_conditions.Count; i++)
            {
                stream += Completed_conditions[i].Item.Name;
            }
        }
        public void SetData(SavingHeader header, ReadingStream stream)
        {
            int count = stream;
            for (int i = 0; i < count; i++)
            {
                string name = stream;

                for (int j = 0; j < All_conditions.Length; j++)
                {
                    // Names missing from the current tree are skipped silently.
                    if (All_conditions[j].Item.Name == name)
                    {
                        // Restored unlocks grant the wealth cap again but no gifts or coins, and
                        // Unlock does not add children to the open list, so the open list is
                        // rebuilt below from Requires.
                        All_conditions[j].Unlock();
                        Main.World.wealth.AddCap(All_conditions[j].Item.Wealth_capacity);
                        break;
                    }
                }
            }

            // Set open conditions
            Open_conditions.Clear();
            for (int i = 0; i < All_conditions.Length; i++)
            {
                // Add all open conditions
                if (All_conditions[i].Requires == 0 && !All_conditions[i].Unlocked)
                    Open_conditions.Add(All_conditions[i]);
            }

            // Deal with old architected saves which don't contain goods made or consumed
            Goods_made.SetData(header, stream);
            // Saves before version 0.3.1 lack consumed goods and population, and those before
            // 0.1.15 lack the recent unlocks list.
            if (header.version >= new Version(0, 3, 1))
            {
                Goods_consumed.SetData(header, stream);
                Population.SetData(header, stream);
            }

            if (header.version < new Version(0, 1, 15)) return;

            count = stream;
            for (int i = 0; i < count; i++)
            {
                string name = stream;

                for (int j = 0; j < All_conditions.Length; j++)
                {
                    if (All_conditions[j].Item.Name == name)
                    {
                        // Added on top of the list already present, without the cap of six applied
                        // in Unlock(int).
                        Completed_conditions.Add(All_conditions[j]);
                        break;
                    }
                }
            }
        }
    }
}
