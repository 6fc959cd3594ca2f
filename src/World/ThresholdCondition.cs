/*
 * ThresholdCondition wraps one ThresholdItem of an unlock tree and, when built, resolves the
 * item's entities into ThresholdUnlock states from either the global or a city system. Condition
 * checks dispatch on the item's condition type and compare a counter (built count, population,
 * goods made) against an amount, caching the looked-up target in condition_reference. Unlock marks
 * the node, unlocks its entities and lowers Requires on every linked successor, so a node becomes
 * openable once all its linked predecessors are unlocked. The static helpers must run in order:
 * GetRequirements links Opens and counts Requires, GetDistance pushes depth along Opens, and Sort
 * orders by Distance and rewrites id. Opens stays null until GetRequirements runs, and both Unlock
 * and AddDistance read it.
 */
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.UIPresets.TrainDepot;
using STMG.UI;
using STVisual.Utility;
using System;
using Sweet_Transit.GameData;

namespace Sweet_Transit.World
{
    public class ThresholdCondition
    {
        /// <summary>
        /// Position in the sorted condition array, rewritten by Sort;
        /// ThresholdSystem.Unlock(condition) checks All_conditions[id] against the object itself.
        /// </summary>
        public int id;
        /// <summary>
        /// Lazily filled lookup target whose type depends on the condition type: ThresholdUnlock
        /// for Build, PeopleEntity for Population, GoodsEntity for the goods types. It is shared by
        /// ConditionString and every check, and nothing in this class clears it, so the first
        /// lookup fixes the target.
        /// </summary>
        public object condition_reference;
        public ISpriteUI icon;

        public ThresholdItem Item { get; private set; }
        public ThresholdUnlock[] Unlocks { get; private set; }
        public ThresholdCondition[] Opens { get; private set; }
        /// <summary>
        /// Each node's AddDistance adds one for every path through Opens reaching this node. For a
        /// chain A→B→C it ends as 0, 1, 2.
        /// </summary>
        public int Distance { get; private set; }
        /// <summary>
        /// Count of linked predecessors still locked: raised once per link in GetRequirements and
        /// lowered by each predecessor's Unlock. Zero means the node may be opened.
        /// </summary>
        public int Requires { get; private set; }

        /// <summary>
        /// If this entities is regular unlockable.
        /// </summary>
        public bool Unlocked { get; private set; }

        /// <summary>
        /// Placeholder for map start.
        /// </summary>
        public ThresholdCondition(ThresholdItem item)
        {
            // Start placeholder: Unlocked is already true, so Unlock returns at once and Opens is
            // never filled here.
            Item = item;
            Unlocks = new ThresholdUnlock[0];
            Unlocked = true;
        }

        /// <summary>
        /// Normal
        /// </summary>
        public ThresholdCondition(ThresholdItem item, ThresholdSystem system)
        {
            Item = item;
            // Unlocks runs parallel to item.Entities, so index i holds the state for Entities[i].
            Unlocks = new ThresholdUnlock[item.Entities.Length];
            for (int i = 0; i < Unlocks.Length; i++)
            {
                Unlocks[i] = system.GetUnlock(item.Entities[i].Entity);
            }
        }

        /// <summary>
        /// Set city specific unlocks
        /// </summary>
        public ThresholdCondition(ThresholdItem item, ThresholdSystemCity system)
        {
            Item = item;
            Unlocks = new ThresholdUnlock[item.Entities.Length];
            for (int i = 0; i < Unlocks.Length; i++)
            {
                Unlocks[i] = system.GetUnlock(item.Entities[i].Entity);
            }
        }

        public string GetHeader(string text)
        {
            // The item's own header is localized as an achievement; otherwise the caller's text is
            // localized as an unlocking message.
            if (Item.Header != null)
                return Main.data.Localization.GetAchievement(Item.Header);
            else
                return Main.data.Localization.GetUnlocking(text);
        }

        // Update methods
        public bool ConditionMet(ThresholdSystem system)
        {
            // Start has no conditions
            if (Item.Condition == null || system.Entity.Unlocked)
                return true;

            // Reached only when the threshold entity is not fully unlocked. Any type not listed
            // here falls through to false.
            switch (Item.Condition.Check)
            {
                case ThresholdConditionEntity.Type.Build:
                    return BuildConditionMet(system);
                case ThresholdConditionEntity.Type.Population:
                    return PopulationConditionMet(system);
                case ThresholdConditionEntity.Type.PopulationTotal:
                    return PopulationTotalConditionMet(system);
                case ThresholdConditionEntity.Type.GoodsMade:
                    return GoodsMadeConditionMet(system, Item.Condition);
                case ThresholdConditionEntity.Type.GoodsMadePerMin:
                    return GoodsMadePerMinuteConditionMet(system, Item.Condition);
                case ThresholdConditionEntity.Type.GoodsMadePerHour:
                    return GoodsMadePerHourConditionMet(system, Item.Condition);
            }
            return false;
        }
        public bool ConditionMet(ThresholdSystemCity system)
        {
            // Start has no conditions
            if (Item.Condition == null)
                return true;

            // When the global threshold entity is fully unlocked, every type except Build counts
            // as met.
            bool psitent = Main.World.threshold.Entity.Unlocked;
            ThresholdConditionEntity condition = Item.Condition;
            // Walks the After chain while the item's shared unlock count has reached the next
            // entry's Unlocks. With After.Unlocks of 1 and then 3 and Item.unlocked = 2, the walk
            // stops on the second entry.
            while (condition.After != null)
            {
                if (Item.unlocked < condition.After.Unlocks)
                    break;

                condition = condition.After;
            }

            // The type comes from the first entry, while name and amount come from the entry the
            // walk selected.
            switch (Item.Condition.Check)
            {
                case ThresholdConditionEntity.Type.Build:
                    return BuildConditionMet(system, condition);
                case ThresholdConditionEntity.Type.Population:
                    return (psitent || PopulationConditionMet(system, condition));
                case ThresholdConditionEntity.Type.PopulationTotal:
                    return (psitent || PopulationTotalConditionMet(system, condition));
                case ThresholdConditionEntity.Type.GoodsMade:
                    // Goods conditions read the global system's goods graph, not any city data.
                    return (psitent || GoodsMadeConditionMet(Main.World.threshold, condition));
                case ThresholdConditionEntity.Type.GoodsMadePerMin:
                    return (psitent || GoodsMadePerMinuteConditionMet(Main.World.threshold, condition));
                case ThresholdConditionEntity.Type.GoodsMadePerHour:
                    return (psitent || GoodsMadePerHourConditionMet(Main.World.threshold, condition));
            }
            return false;
        }
        /// <summary>
        /// Builds a "name current/amount" progress string from Item.Condition, not the After chain.
        /// Only Build, Population and PopulationTotal produce text.
        /// </summary>
        public string ConditionString(ThresholdSystemCity system)
        {
            // Start has no conditions
            if (Item.Condition == null)
                return "";

            switch (Item.Condition.Check)
            {
                case ThresholdConditionEntity.Type.Build:
                    if (condition_reference == null)
                        condition_reference = system.GetUnlock(Item.Condition.Name);
                    // For example, with 2 built and an amount of 5 this reads "<name> 2/5".
                    return ((ThresholdUnlock)condition_reference).Entity.Translated_name + " " + ((ThresholdUnlock)condition_reference).Built.ToString() + "/" + Item.Condition.Amount.ToString();
                case ThresholdConditionEntity.Type.Population:
                    if (condition_reference == null)
                        condition_reference = Main.data.People[Item.Condition.Name];
                    return ((PeopleEntity)condition_reference).Translated_name + " " + system.City.inhabitants.GetCountByType((PeopleEntity)condition_reference) + "/" + Item.Condition.Amount.ToString();
                case ThresholdConditionEntity.Type.PopulationTotal:
                    return Main.data.Localization.GetCityUI("inhabitants") + " " + system.City.Inhabitants.ToString() + "/" + Item.Condition.Amount.ToString();
                default:
                    return "";
            }
        }

        private bool BuildConditionMet(ThresholdSystem system)
        {
            if (condition_reference == null)
                condition_reference = system.GetUnlock(Item.Condition.Name);
            // An amount of 0 is met as soon as this runs.
            return ((ThresholdUnlock)condition_reference).Built >= Item.Condition.Amount;
        }
        private bool BuildConditionMet(ThresholdSystemCity system, ThresholdConditionEntity condition)
        {
            if (condition_reference == null)
                condition_reference = system.GetUnlock(condition.Name);
            // The city system returned no entry, so the name is looked up in the global threshold
            // instead.
            if (condition_reference == null) // This can be normal threshold unlock
                condition_reference = Main.World.threshold.GetUnlock(condition.Name);
            return ((ThresholdUnlock)condition_reference).Built >= condition.Amount;
        }

        private bool PopulationConditionMet(ThresholdSystem system)
        {
            if (condition_reference == null)
                condition_reference = Main.data.People[Item.Condition.Name];
            return (system.Population[(PeopleEntity)condition_reference] >= Item.Condition.Amount);
        }
        private bool PopulationConditionMet(ThresholdSystemCity system, ThresholdConditionEntity condition)
        {
            if (condition_reference == null)
                condition_reference = Main.data.People[condition.Name];
            return (system.City.inhabitants.GetCountByType((PeopleEntity)condition_reference) >= condition.Amount);
        }

        private bool PopulationTotalConditionMet(ThresholdSystem system)
        {
            return (system.Population.Total >= Item.Condition.Amount);
        }
        private bool PopulationTotalConditionMet(ThresholdSystemCity system, ThresholdConditionEntity condition)
        {
            return (system.City.Inhabitants >= condition.Amount);
        }

        /// <summary>
        /// This and the next two methods resolve the goods by name once, then compare the total,
        /// per-minute or per-hour figure with the amount.
        /// </summary>
        private bool GoodsMadeConditionMet(ThresholdSystem system, ThresholdConditionEntity condition)
        {
            if (condition_reference == null)
                condition_reference = Main.data.Goods[condition.Name];
            return (system.Goods_made.GetTotal((GoodsEntity)condition_reference) >= condition.Amount);
        }

        private bool GoodsMadePerMinuteConditionMet(ThresholdSystem system, ThresholdConditionEntity condition)
        {
            if (condition_reference == null)
                condition_reference = Main.data.Goods[condition.Name];
            return (system.Goods_made.GetPerMinute((GoodsEntity)condition_reference) >= condition.Amount);
        }

        private bool GoodsMadePerHourConditionMet(ThresholdSystem system, ThresholdConditionEntity condition)
        {
            if (condition_reference == null)
                condition_reference = Main.data.Goods[condition.Name];
            return (system.Goods_made.GetPerHour((GoodsEntity)condition_reference) >= condition.Amount);
        }

        /// <summary>
        /// Call to by unlockables
        /// </summary>
        public void Unlock()
        {
            // The guard makes repeat calls do nothing, so Item.unlocked and the successors'
            // Requires change only once per condition.
            if (Unlocked)
                return;

            // Item.unlocked lives on the shared item, so it is raised under a lock on that item.
            lock(Item)
                Item.unlocked++;
            Unlocked = true;

            // Upkeep is only switched on here, never off.
            if (Item.Upkeep)
                Main.World.upkeep.enabled = true;

            for (int i = 0; i < Unlocks.Length; i++)
            {
                Unlocks[i].Unlock();
            }

            for (int i = 0; i < Opens.Length; i++)
            {
                // ThresholdSystem.Unlock(int) opens a successor once this reaches zero. A node
                // with two linked predecessors starts at 2 and opens after both unlock.
                Opens[i].Requires--;
            }
        }

        /// <summary>
        /// Call to by special unlockables
        /// </summary>
        public void Unlock(ThresholdSystemCity system)
        {
            if (Unlocked)
                return;

            // Unlock performs the common work first; the guard above keeps the Past_unlocks
            // counters from being raised twice.
            Unlock();

            // Call twin toggle, to allow removing duplicates
            for (int i = 0; i < Item.Past_unlocks.Count; i++)
            {
                lock(Item.Past_unlocks[i])
                    Item.Past_unlocks[i].unlocked++;
            }

            for (int i = 0; i < Item.Services.Length; i++)
            {
                // City service states are indexed by the service entity's Threshold_id.
                system.Services[Item.Services[i].Entity.Threshold_id].Unlock();
            }   
        }

        /// <summary>
        /// Only entries from index id onward are searched, so links always point forward in the
        /// array and cannot form a cycle. A name with no match leaves that Opens slot null.
        /// </summary>
        public void GetRequirements(ThresholdCondition[] all, int id)
        {
            if (Item.Opens == null)
            {
                Opens = new ThresholdCondition[0];
                return;
            }

            Opens = new ThresholdCondition[Item.Opens.Length];

            for (int i = 0; i < Opens.Length; i++)
            {
                for (int j = id; j < all.Length; j++)
                {
                    // Loops through both arrays which is n^2. Thankfully n = 20 :0
                    if (all[j].Item.Name == Item.Opens[i].name)
                    {
                        Opens[i] = all[j];
                        // Each match raises the target's Requires once, so a name repeated in
                        // Item.Opens counts twice.
                        Opens[i].Requires++;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Recurses along every path, so the work grows with the number of paths; the forward-only
        /// links ensure it ends.
        /// </summary>
        public void AddDistance()
        {
            for (int i = 0; i < Opens.Length; i++)
            {
                Opens[i].Distance++;
                Opens[i].AddDistance();
            }
        }

        /// <summary>
        /// Is the entity empty.
        /// </summary>
        public bool Empty()
        {
            // ThresholdSystem.Unlock(int) uses this to keep grants of nothing out of
            // Completed_conditions.
            return (Item.Entities.Length == 0
                 && Item.Coins_gift == 0
                 && Item.Wealth_capacity == 0
                 && Item.Gifts.Length == 0);
        }
    }

    public static class ThresholdConditionUtility
    {
        /// <summary>
        /// Links the entiities for conditions to work.
        /// </summary>
        public static void GetRequirements(this ThresholdCondition[] conditions)
        {
            // Passing i + 1 limits each search to later conditions.
            for (int i = 0; i < conditions.Length; i++)
            {
                // Loops through all conditions
                conditions[i].GetRequirements(conditions, i + 1);
            }
        }

        /// <summary>
        /// Generates the 'layers' so the branches are ordered to their distance.
        /// </summary>
        public static void GetDistance(this ThresholdCondition[] conditions)
        {
            // Needs Opens from GetRequirements, since AddDistance walks it.
            for (int i = 0; i < conditions.Length; i++)
            {
                // Loops through all conditions
                conditions[i].AddDistance();
            }
        }

        /// <summary>
        /// Sort the branches by their distance.
        /// </summary>
        public static void Sort(this ThresholdCondition[] conditions)
        {
            // Sort the array by distance
            QuickSort.Sort(conditions, 0, conditions.Length - 1, Smaller);

            // After sorting, each id is set to the condition's new index so the id check in
            // ThresholdSystem still matches.
            for (int i = 0; i < conditions.Length; i++)
            {
                conditions[i].id = i;
            }
        }
        private static bool Smaller(ThresholdCondition a, ThresholdCondition b)
        {
            return (a.Distance < b.Distance);
        }
    }
}
