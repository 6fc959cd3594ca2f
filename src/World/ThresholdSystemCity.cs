/*
 * Tracks which buildings, roads, bridges and services one city can build, and which of its
 * threshold conditions are met. The constructor picks the city hall's threshold, or the first one
 * in the data. It builds one ThresholdUnlock array per category, turns the threshold's unlockables
 * into conditions, and applies the starting unlocks, wealth and gifts. Update checks the open
 * conditions. Each one met goes through Unlock(int), which pays its rewards, opens follow-up
 * conditions and records it among the recent completions. Destroy reverses counters and wealth
 * caps, and GetData/SetData save the unlocked and recently completed condition names.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Compiler;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World
{
    public class ThresholdSystemCity
    {
        public CityHallUser City { get; private set; }

        /// <summary>
        /// Each array lines up by index with its Main.data collection, because GetArray sets every
        /// entity's Threshold_id to its index; GetUnlock and the start-services loop index these
        /// arrays directly instead of searching.
        /// </summary>
        public ThresholdUnlock[] Residential_buildings { get; private set; }
        public ThresholdUnlock[] Commercial_buildings { get; private set; }
        public ThresholdUnlock[] Service_buildings { get; private set; }
        public ThresholdUnlock[] City_decorations { get; private set; }
        public ThresholdUnlock[] City_storage { get; private set; }
        public ThresholdUnlock[] Roads { get; private set; }
        public ThresholdUnlock[] Bridges { get; private set; }
        public ThresholdUnlock[] Services { get; private set; }

        /// <summary>
        /// Holds the conditions that Update checks; the constructor, Unlock(int) and SetData add
        /// only conditions whose Requires is zero.
        /// </summary>
        public STVisual.Utility.GrowArray<ThresholdCondition> Open_conditions { get; private set; }
        /// <summary>
        /// Holds at most six of the latest non-empty completed conditions, oldest first; Destroy
        /// and the save data read from it.
        /// </summary>
        public STVisual.Utility.GrowArray<ThresholdCondition> Completed_conditions { get; private set; }
        public ThresholdCondition[] All_conditions { get; private set; }

        public ThresholdSystemCity(CityHallUser city)
        {
            City = city;

            // A city hall without its own threshold entity falls back to the first threshold in
            // the data; Destroy makes the same choice, so it removes the same start wealth
            // capacity added here.
            ThresholdEntity current = ((CityHallEntity)city.entity).Threshold.Entity != null ? ((CityHallEntity)city.entity).Threshold.Entity : Main.data.Thresholds[0];

            Residential_buildings = ThresholdUnlock.GetArray(Main.data.ResidentialBuildings, current.Unlocked);
            Commercial_buildings = ThresholdUnlock.GetArray(Main.data.CommercialBuildings, current.Unlocked);
            Service_buildings = ThresholdUnlock.GetArray(Main.data.ServiceBuildings, current.Unlocked);
            City_decorations = ThresholdUnlock.GetArray(Main.data.CityDecorations, current.Unlocked);
            City_storage = ThresholdUnlock.GetArray(Main.data.CityStorage, current.Unlocked);
            Roads = ThresholdUnlock.GetArray(Main.data.Roads, current.Unlocked);
            Bridges = ThresholdUnlock.GetArray(Main.data.Bridges, current.Unlocked);
            Services = ThresholdUnlock.GetArray(Main.data.Services, current.Unlocked);

            All_conditions = new ThresholdCondition[current.Unlockables.Length];

            for (int i = 0; i < All_conditions.Length; i++)
                All_conditions[i] = new ThresholdCondition(current.Unlockables[i], this);

            // Requirements and distances are computed before sorting, and the open list is filled
            // afterwards in array order, so it follows the sorted order.
            ThresholdConditionUtility.GetRequirements(All_conditions);
            ThresholdConditionUtility.GetDistance(All_conditions);
            ThresholdConditionUtility.Sort(All_conditions);

            Open_conditions = new STVisual.Utility.GrowArray<ThresholdCondition>(8);

            for (int i = 0; i < All_conditions.Length; i++)
                if (All_conditions[i].Requires == 0)
                    Open_conditions.Add(All_conditions[i]);

            Completed_conditions = new STVisual.Utility.GrowArray<ThresholdCondition>(8);

            for (int i = 0; i < current.Start.Entities.Length; i++) 
            {
                for (int j = 0; j < current.Start.Past_unlocks.Count; j++) 
                {
                    // Each past unlock's counter is raised under a lock on that item; Destroy
                    // lowers the counters of completed conditions again.
                    lock(current.Start.Past_unlocks[j])
                        current.Start.Past_unlocks[j].unlocked++;
                }
                GetUnlock(current.Start.Entities[i]).Unlock();
            }

            // Start services are looked up by Threshold_id in the Services array, because
            // GetUnlock has no branch that returns from Services.
            for (int i = 0; i < current.Start.Services.Length; i++)
                Services[current.Start.Services[i].Entity.Threshold_id].Unlock();

            Main.World.wealth.AddCap(current.Start.Wealth_capacity);
            Main.World.wealth.Gift(current.Start.Coins_gift);

            ApplyGifts(current.Start.Gifts);

            // When the world-wide threshold is already unlocked, every condition is completed at
            // once. Unlock(0) removes the front entry and appends the conditions it opens, so the
            // loop ends only when no open condition remains. Clearing Completed_conditions
            // afterwards keeps this bulk unlock out of the recent list.
            if (Main.World.threshold.Entity.Unlocked) 
            {
                while (Open_conditions.Count > 0)
                    Unlock(0);
                
                Completed_conditions.Clear();
            }
        }

        /// <summary>
        /// Builds a fresh system for the city, then adds the previous system's Built counts entry
        /// by entry, so existing counts carry over.
        /// </summary>
        public ThresholdSystemCity(CityHallUser city, ThresholdSystemCity old) : this(city) => AddBuildCount(old);

        public void Update() 
        {
            bool invalidate = false;

            // Walks backwards because Unlock(i) removes index i and appends newly opened
            // conditions at the end. Entries past i are already checked, and the appended ones
            // wait for the next Update.
            for (int i = Open_conditions.Count - 1; i >= 0; i--)
                if (Open_conditions[i].ConditionMet(this)) 
                {
                    invalidate = true;
                    Unlock(i);
                }
            
            // The HUD refresh and the road invalidation run once per Update, however many
            // conditions were met.
            if (invalidate) 
            {
                BuildHud.OnUnlock();
                InvalidateRoads();
            }
        }
        public void InvalidateRoads() => City.buildings.Invoke(InvalidateRoad);

        private void InvalidateRoad(CityBuildingUser user) {
            // Only commercial building users are told to invalidate their road; other buildings
            // are ignored.
            if (user is CommercialBuildingUser)
                ((CommercialBuildingUser)user).InvalidateRoad();
        }

        public void Unlock(ThresholdCondition condition) 
        {
            // Conditions from another system, or with an id outside this system's array, are
            // ignored.
            if (condition.id >= All_conditions.Length || All_conditions[condition.id] != condition)
                return;

            for (int i = 0; i < Open_conditions.Count; i++)
                if (Open_conditions[i] == condition) 
                {
                    Unlock(i);
                    BuildHud.OnUnlock();
                    return;
                }

            // A condition that is not open yet is reached step by step: each pass unlocks an open
            // condition that ThresholdSystem.CanUnlock links to the target, until the target
            // itself reports Unlocked.
            while (!condition.Unlocked)
                TryUnlock(condition);
            
            BuildHud.OnUnlock();
        }
        private void TryUnlock(ThresholdCondition condition) 
        {
            // Unlocks only the first matching open condition, then returns so the caller can check
            // the target again.
            for (int i = 0; i < Open_conditions.Count; i++)
                if (ThresholdSystem.CanUnlock(Open_conditions[i], condition)) 
                {
                    Unlock(i);
                    return;
                }
        }
        public void Unlock(int i) 
        {
            // Every step here reads Open_conditions[i], so RemoveAt comes last. Additions go to
            // the end of the list, which leaves index i on the same condition.
            Open_conditions[i].Unlock(this);
            ApplyGifts(Open_conditions[i].Item.Gifts);
            Main.World.wealth.AddCap(Open_conditions[i].Item.Wealth_capacity);
            Main.World.wealth.Gift(Open_conditions[i].Item.Coins_gift);

            // A follow-up whose Requires is still above zero, or that is already unlocked, is not
            // opened here.
            for (int j = 0; j < Open_conditions[i].Opens.Length; j++)
                if (Open_conditions[i].Opens[j].Requires == 0 && !Open_conditions[i].Opens[j].Unlocked)
                    Open_conditions.Add(Open_conditions[i].Opens[j]);

            if (!Open_conditions[i].Empty()) 
            {
                Completed_conditions.Add(Open_conditions[i]);

                // Keeps the six most recent entries: adding a seventh drops the one at index 0.
                while (Completed_conditions.Count > 6)
                    Completed_conditions.RemoveAt(0);
            }

            Open_conditions.RemoveAt(i);
        }
        public ThresholdUnlock GetUnlock(string name) => GetUnlock((EntityWithIcon)Main.data.GetByName(name));
        public ThresholdUnlock GetUnlock(EntityWithIcon entity)
        {
            // Picks the category array by entity type; any other type returns null.
            if (entity is ResidentialBuildingEntity)
                return GetUnlock(Residential_buildings, entity);
            else if (entity is CommercialBuildingEntity)
                return GetUnlock(Commercial_buildings, entity);
            else if (entity is ServiceBuildingEntity)
                return GetUnlock(Service_buildings, entity);
            else if (entity is CityDecorationEntity)
                return GetUnlock(City_decorations, entity);
            else if (entity is CityStorageEntity)
                return GetUnlock(City_storage, entity);
            else if (entity is RoadEntity)
                return GetUnlock(Roads, entity);
            else if (entity is BridgeEntity)
                return GetUnlock(Bridges, entity);
            return null;
        }
        /// <summary>
        /// Relies on the Threshold_id that GetArray assigned for this category's collection.
        /// </summary>
        private ThresholdUnlock GetUnlock(ThresholdUnlock[] array, EntityWithIcon entity) => array[entity.Threshold_id];

        public void ApplyGifts(Sweet_Transit.Entity.Goods.GoodsCost[] gifts) 
        {
            // Goods the city has no container for are skipped by the null-conditional call, and
            // fractional amounts are truncated, so 2.7 fills 2.
            for (int i = 0; i < gifts.Length; i++)
                City.GetGoodsContainer(gifts[i].Goods.Entity)?.Fill((int)gifts[i].Amount);
        }

        private void AddBuildCount(ThresholdSystemCity threshold) 
        {
            AddBuildCount(threshold.Residential_buildings, Residential_buildings);
            AddBuildCount(threshold.Commercial_buildings, Commercial_buildings);
            AddBuildCount(threshold.Service_buildings, Service_buildings);
            AddBuildCount(threshold.City_decorations, City_decorations);
            AddBuildCount(threshold.City_storage, City_storage);
            AddBuildCount(threshold.Roads, Roads);
            AddBuildCount(threshold.Bridges, Bridges);
            AddBuildCount(threshold.Services, Services);
        }
        private void AddBuildCount(ThresholdUnlock[] source, ThresholdUnlock[] target)
        {
            // Both systems build their arrays from the same Main.data collections, so index i is
            // the same entity in source and target.
            for (int i = 0; i < source.Length; i++)
                target[i].Built += source[i].Built;
        }
        public void Destroy() 
        {
            ThresholdEntity entity = ((CityHallEntity)City.entity).Threshold.Entity ?? Main.data.Thresholds[0];

            Main.World.wealth.RemoveCap(entity.Start.Wealth_capacity);

            // Only conditions still in Completed_conditions have their counters and wealth
            // capacity reversed.
            for (int i = 0; i < Completed_conditions.Count; i++) 
            {
                Completed_conditions[i].Item.unlocked--;

                if (Completed_conditions[i].Item.Wealth_capacity != 0)
                    Main.World.wealth.RemoveCap(Completed_conditions[i].Item.Wealth_capacity);
            }
        }

        public void GetData(SavingHeader header, STMG.Utility.SavingStream stream)
        {
            int count = 0;

            for (int i = 0; i < All_conditions.Length; i++)
                if (All_conditions[i].Unlocked)
                    count++;

            stream += count;

            for (int i = 0; i < All_conditions.Length; i++) 
                if (All_conditions[i].Unlocked)
                    stream += All_conditions[i].Item.Name;

            stream += Completed_conditions.Count;

            for (int i = 0; i < Completed_conditions.Count; i++)
                stream += Completed_conditions[i].Item.Name;
        }
        public void SetData(SavingHeader header, STMG.Utility.ReadingStream stream)
        {
            int count = (int)stream;

            for (int i = 0; i < count; i++) 
            {
                string name = (string)stream;

                for (int j = 0; j < All_conditions.Length; j++)
                    if (All_conditions[j].Item.Name == name) 
                    {
                        // On load, only the unlock and its wealth capacity are restored; gifts and
                        // coins are not paid again, and names with no matching condition are
                        // skipped.
                        All_conditions[j].Unlock(this);
                        Main.World.wealth.AddCap(All_conditions[j].Item.Wealth_capacity);
                        break;
                    }
            }

            // Rebuilt because the list made by the constructor does not account for the unlocks
            // just loaded.
            Open_conditions.Clear();

            for (int i = 0; i < All_conditions.Length; i++)
                if (All_conditions[i].Requires == 0 && !All_conditions[i].Unlocked)
                    Open_conditions.Add(All_conditions[i]);

            // Saves older than version 0.1.15 have no completed list, so reading stops here.
            if (header.version < new STVisual.Utility.Version(0, 1, 15))
                return;

            count = (int)stream;

            for (int i = 0; i < count; i++) 
            {
                string name = (string)stream;

                for (int j = 0; j < All_conditions.Length; j++)
                    if (All_conditions[j].Item.Name == name) 
                    {
                        Completed_conditions.Add(All_conditions[j]);
                        break;
                    }
            }
        }
    }
}
