/*
 * Tracks a fixed list of achievements, checks them while a game runs, and stores which ones are
 * unlocked in d1.dat under the app data path. The constructor builds the list, applies saved
 * unlocks, registers every item with SteamManager and then rewrites the file. That order matters:
 * saving before Load would overwrite stored unlocks with false. Update checks the game state,
 * cheating, the owning user and a disablement level taken from the world's limitation multipliers,
 * then lets each Achievement evaluate its condition delegate. The condition methods read shared
 * world state and the public Flags bits, and several cache an entity lookup in ach.data.
 */
using System;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.GameData;

namespace Sweet_Transit.World
{
    public class AchievementManager
    {
        /// <summary>
        /// Seven bits packed into one byte, bit 0 Crash through bit 6 Town. A setter can only raise
        /// its bit; assigning false leaves it unchanged, so a bit clears only when the whole struct
        /// is replaced, as Reset does.
        /// </summary>
        public struct Flags
        {
            private byte flags;

            public bool Crash { get { return (flags & (1 << 0)) > 0; } set { if (value) flags |= (1 << 0); } }
            public bool Tutorial { get { return (flags & (1 << 1)) > 0; } set { if (value) flags |= (1 << 1); } }
            public bool Over { get { return (flags & (1 << 2)) > 0; } set { if (value) flags |= (1 << 2); } }
            public bool Steam { get { return (flags & (1 << 3)) > 0; } set { if (value) flags |= (1 << 3); } }
            public bool Diesel { get { return (flags & (1 << 4)) > 0; } set { if (value) flags |= (1 << 4); } }
            public bool Village { get { return (flags & (1 << 5)) > 0; } set { if (value) flags |= (1 << 5); } }
            public bool Town { get { return (flags & (1 << 6)) > 0; } set { if (value) flags |= (1 << 6); } }
        }

        /// <summary>
        /// One record of d1.dat: an achievement code and whether it was unlocked, stored as a
        /// string followed by a bool.
        /// </summary>
        struct AchievementSaveData
        {
            public string name;
            public bool unlocked;
        }

        /// <summary>
        /// Rebuilt by InitialiseAchievements on construction, on Reset and after a failed Load; the
        /// fresh instances carry no cached ach.data.
        /// </summary>
        private Achievement[] items;
        /// <summary>
        /// Nothing in this class sets these bits; Reset is the only place they are cleared.
        /// </summary>
        public Flags flags;

        /// <summary>
        /// Update skips all checks unless Compare against Main.World.User succeeds.
        /// </summary>
        private UserID user;

        public AchievementManager()
        {
            user = new UserID();

            InitialiseAchievements();
            Load();
            AttachThirdParty();

            Save();
        }

        public void Update()
        {
            // The level is 0, 1 or 2; level 2 stops all checks, and lower levels filter items in
            // the loop below.
            byte disablement = AchievementsDisabled();
            if (Main.game_state != GameState.InGame || Main.World.cheated || !user.Compare(Main.World.User) || disablement == 2)
                return;

            bool save = false;

            // An item is checked only while its Disablement is at least the current level: at
            // level 1, items with Disablement 0 are skipped, and at level 0 every item runs.
            // Results are ORed rather than returned early, so every eligible item still gets its
            // Update in this pass.
            for (int i = 0; i < items.Length; i++)
                if (items[i].Disablement >= disablement)
                    save |= items[i].Update();

            // The file is rewritten only when at least one Update reported true, not on every
            // call.
            if (save)
            {
                Helper.ColorController.SetAchievement();
                Save();
            }
        }

        /// <summary>
        /// Linear scan by Code that returns the first match, or null when no item has that name;
        /// Load relies on the null to ignore saved codes that are no longer in the list.
        /// </summary>
        public Achievement Get(string name)
        {
            for (int i = 0; i < items.Length; i++)
                if (items[i].Code == name)
                    return items[i];

            return null;
        }

        /// <summary>
        /// Clears unlocks locally and through SteamManager, stores stats and saves before
        /// rebuilding, so d1.dat records every current code as locked. The flags and the items are
        /// then replaced with fresh instances.
        /// </summary>
        public void Reset()
        {
            for (int i = 0; i < items.Length; i++)
            {
                items[i].unlocked = false;
                SteamManager.ResetAchievement(items[i]);
            }

            SteamManager.StoreStats();
            Save();

            flags = new Flags();
            InitialiseAchievements();
        }

        private void InitialiseAchievements()
        {
            // Codes must stay unique because Get and Save match items by Code. The numbers passed
            // to SetCount and SetProduction match the thresholds in the paired condition methods;
            // for example, ach_trains_2 passes 50 and pairs with TrainsB, which needs 50 trains.
            // The Main.data.Goods lookups run here, so game data must be loaded before
            // construction.
            items = new Achievement[]
            {
                new Achievement("ach_demo", Demo, 1),
                new Achievement("ach_tutorial", Tutorial, 2),
                new Achievement("ach_village", Village, 0),
                new Achievement("ach_town", Town, 0),
                new Achievement("ach_the_town", OnlyTown, 0),
                new Achievement("ach_settlement_1", SettlementA, 0).SetCount("ach_settlement", 1, 5000),
                new Achievement("ach_settlement_2", SettlementB, 0).SetCount("ach_settlement", 2, 10000),
                new Achievement("ach_settlement_3", SettlementC, 0).SetCount("ach_settlement", 3, 15000),
                new Achievement("ach_colony_1", ColonyA, 0),
                new Achievement("ach_colony_2", ColonyB, 0),
                new Achievement("ach_workforce", Workforce, 1),
                new Achievement("ach_steam", Steam, 1),
                new Achievement("ach_diesel", Diesel, 1),
                new Achievement("ach_spud", Spud, 1),
                new Achievement("ach_knowledge", Knowledge, 1),
                new Achievement("ach_bones", Bones, 1),
                new Achievement("ach_fancy", Fancy, 1),
                new Achievement("ach_over", Over, 1),
                new Achievement("ach_big", Big, 1),
                new Achievement("ach_trains_1", TrainsA, 1).SetCount("ach_trains", 1, 5),
                new Achievement("ach_trains_2", TrainsB, 1).SetCount("ach_trains", 2, 50),
                new Achievement("ach_trains_3", TrainsC, 1).SetCount("ach_trains", 3, 100),
                new Achievement("ach_crash", Crash, 1),
                new Achievement("ach_tracks", Tracks, 1),
                new Achievement("ach_wood_1", GoodsA, 1).SetProduction("ach_goods", 1, 120, Main.data.Goods["wood"]),
                new Achievement("ach_wood_2", GoodsB, 1).SetProduction("ach_goods", 2, 300, Main.data.Goods["wood"]),
                new Achievement("ach_wood_3", GoodsC, 1).SetProduction("ach_goods", 3, 900, Main.data.Goods["wood"]),
                new Achievement("ach_stone_1", GoodsA, 1).SetProduction("ach_goods", 1, 120, Main.data.Goods["cut_stone"]),
                new Achievement("ach_stone_2", GoodsB, 1).SetProduction("ach_goods", 2, 300, Main.data.Goods["cut_stone"]),
                new Achievement("ach_stone_3", GoodsC, 1).SetProduction("ach_goods", 3, 900, Main.data.Goods["cut_stone"]),
                new Achievement("ach_bricks_1", GoodsA, 1).SetProduction("ach_goods", 1, 120, Main.data.Goods["bricks"]),
                new Achievement("ach_bricks_2", GoodsB, 1).SetProduction("ach_goods", 2, 300, Main.data.Goods["bricks"]),
                new Achievement("ach_bricks_3", GoodsC, 1).SetProduction("ach_goods", 3, 900, Main.data.Goods["bricks"]),
                new Achievement("ach_pop_1", PopA, 0).SetCount("ach_pop_1", 1, 1000),
                new Achievement("ach_pop_2", PopB, 0).SetCount("ach_pop_1", 2, 5000),
                new Achievement("ach_pop_3", PopC, 0).SetCount("ach_pop_1", 3, 15000),
                new Achievement("ach_pop_4", PopD, 0).SetCount("ach_pop_1", 4, 30000),
                new Achievement("ach_scenario_1", Scenario, 0).SetCount("ach_scenario", 1, 20),
                new Achievement("ach_scenario_2", Scenario, 0).SetCount("ach_scenario", 2, 40),
                new Achievement("ach_scenario_3", Scenario, 0).SetCount("ach_scenario", 3, 60),
            };
        }

        /// <summary>
        /// Registers each item with SteamManager, then stores stats once after the loop rather than
        /// once per item.
        /// </summary>
        private void AttachThirdParty()
        {
            for (int i = 0; i < items.Length; i++)
                SteamManager.AttachAchievement(items[i]);

            SteamManager.StoreStats();
        }

        /// <summary>
        /// Merges rather than overwrites. Existing d1.dat records are read first so codes no longer
        /// in items keep their stored state, matching codes are replaced with the current unlocked
        /// value, and new codes are appended. Example: the file holds a:true and x:true, and the
        /// items are a:false and b:true; the result is a:false, x:true, b:true.
        /// </summary>
        public void Save()
        {
            GrowArray<AchievementSaveData> saves = new GrowArray<AchievementSaveData>(8);

            if (System.IO.File.Exists(Data.GetAppDataPath() + "d1.dat"))
            {
                // A read error is swallowed. Any records read before the error stay in saves, and
                // the merge continues with that partial list.
                try
                {
                    ReadingStream read = new ReadingStream(Data.GetAppDataPath() + "d1.dat");

                    // The layout is an int count followed by that many pairs of string name and
                    // bool unlocked, the same layout written below.
                    int count = read;
                    for (int i = 0; i < count; i++)
                        saves.Add(new AchievementSaveData() { name = read, unlocked = read });
                }
                catch
                {

                }
            }

            for (int i = 0; i < items.Length; i++)
            {
                bool contains = false;
                for (int j = 0; j < saves.Count; j++)
                {
                    if (saves[j].name == items[i].Code)
                    {
                        saves[j] = new AchievementSaveData() { name = items[i].Code, unlocked = items[i].unlocked };
                        contains = true;
                        break;
                    }
                }

                if (!contains)
                    saves.Add(new AchievementSaveData() { name = items[i].Code, unlocked = items[i].unlocked });
            }

            // Written as the count, then name and unlocked for each record; Load and the read
            // above depend on this order.
            SavingStream write = new SavingStream(16);
            write += saves.Count;
            for (int i = 0; i < saves.Count; i++)
            {
                write += saves[i].name;
                write += saves[i].unlocked;
            }

            // FileMode.Create truncates an existing file, so the new contents fully replace the
            // old ones.
            using (System.IO.FileStream stream = new System.IO.FileStream(Data.GetAppDataPath() + "d1.dat", System.IO.FileMode.Create))
                write.Write(stream);
        }

        /// <summary>
        /// Only raises unlocks. A saved true unlocks the matching item and calls Invalidate, while
        /// a saved false or an unknown code changes nothing.
        /// </summary>
        private void Load()
        {
            if (!System.IO.File.Exists(Data.GetAppDataPath() + "d1.dat"))
                return;

            try
            {
                ReadingStream read = new ReadingStream(Data.GetAppDataPath() + "d1.dat");

                int count = read;
                for (int i = 0; i < count; i++)
                {
                    AchievementSaveData data = new AchievementSaveData() { name = read, unlocked = read };
                    Achievement ach = Get(data.name);

                    if (ach != null && data.unlocked)
                    {
                        ach.unlocked = true;
                        ach.Invalidate();
                    }
                }
            }
            catch
            {
                // On any read failure the list is rebuilt, which discards unlocks already applied
                // from earlier records in this pass.
                InitialiseAchievements();
            }
        }

        /// <summary>
        /// Looks up the warehouse_storage_small threshold unlock once and caches it in ach.data. If
        /// the lookup finds nothing, Invalidate is called and the check returns false, so the
        /// lookup is tried again on a later call.
        /// </summary>
        private bool Demo(Achievement ach)
        {
            if (ach.data == null)
            {
                ach.data = Main.World.threshold.GetUnlock("warehouse_storage_small");
                if (ach.data == null)
                {
                    ach.Invalidate();
                    return false;
                }
            }

            return ((ThresholdUnlock)ach.data).Unlocked;
        }

        private bool Tutorial(Achievement ach)
        {
            return flags.Tutorial;
        }

        /// <summary>
        /// Needs at least one city in addition to the Village flag.
        /// </summary>
        private bool Village(Achievement ach)
        {
            if (Main.World.cities.count == 0)
                return false;

            return flags.Village;
        }

        private bool Town(Achievement ach)
        {
            if (Main.World.cities.count == 0)
                return false;

            return flags.Town;
        }

        /// <summary>
        /// True only with exactly one city, held in slot 0, whose entity is named town_hall.
        /// </summary>
        private bool OnlyTown(Achievement ach)
        {
            return Main.World.cities.count == 1 && Main.World.cities[0] != null && Main.World.cities[0].entity.name == "town_hall";
        }

        private bool SettlementA(Achievement ach)
        {
            return Settlement(ach, 5000);
        }
        private bool SettlementB(Achievement ach)
        {
            return Settlement(ach, 10000);
        }
        private bool SettlementC(Achievement ach)
        {
            return Settlement(ach, 15000);
        }

        /// <summary>
        /// Checks only on calls where New_second is set, at least one city exists and the total
        /// population reaches pop. With one city, reaching the total is enough; with more cities,
        /// one city's Inhabitants must exceed pop strictly. Example: for pop 5000, cities of 6000
        /// and 3000 pass on the first city, while two cities of 4000 fail despite a total of 8000.
        /// </summary>
        private bool Settlement(Achievement ach, int pop)
        {
            if (Main.World.cities.count == 0 || Main.World.threshold.Population.Total < pop || !Main.World.time.New_second)
                return false;

            if (Main.World.cities.count == 1)
                return true;

            // cities is sparse: i walks the slots up to Capacity, while j counts non-null entries
            // and ends the loop once all count cities have been seen. The other city and factory
            // scans below use the same pattern.
            for (int i = 0, j = 0; j < Main.World.cities.count && i < Main.World.cities.Capacity; i++)
            {
                if (Main.World.cities[i] != null)
                {
                    j++;
                    if (Main.World.cities[i].Inhabitants > pop)
                        return true;
                }
            }

            return false;
        }

        private bool ColonyA(Achievement ach)
        {
            return Main.World.cities.count >= 2;
        }
        private bool ColonyB(Achievement ach)
        {
            // Needs at least three cities, a total of 3000 and a new second before scanning; then
            // three cities must each have more than 1000 inhabitants, so 1200, 1100 and 900 fails.
            if (Main.World.cities.count < 3 || Main.World.threshold.Population.Total < 3000 || !Main.World.time.New_second)
                return false;

            int count = 0;
            for (int i = 0, j = 0; j < Main.World.cities.count && i < Main.World.cities.Capacity; i++)
            {
                if (Main.World.cities[i] != null)
                {
                    j++;
                    if (Main.World.cities[i].Inhabitants > 1000)
                        count++;
                }
            }

            return count >= 3;
        }

        /// <summary>
        /// True once any factory has at least one entry in Settings.Workers; checked once per
        /// second and only when a city exists.
        /// </summary>
        private bool Workforce(Achievement ach)
        {
            if (Main.World.cities.count == 0 || Main.World.factories.count == 0 || !Main.World.time.New_second)
                return false;

            for (int i = 0, j = 0; j < Main.World.factories.count && i < Main.World.factories.Capacity; i++)
            {
                if (Main.World.factories[i] != null)
                {
                    j++;
                    if (Main.World.factories[i].Settings.Workers.Count() > 0)
                        return true;
                }
            }

            return false;
        }

        private bool Steam(Achievement ach)
        {
            return flags.Steam;
        }
        private bool Diesel(Achievement ach)
        {
            return flags.Diesel;
        }

        /// <summary>
        /// Caches the potato_farm entity in ach.data on first use, then reads its Built count from
        /// the world threshold by Threshold_id. Knowledge, Bones and Tracks follow the same
        /// pattern.
        /// </summary>
        private bool Spud(Achievement ach)
        {
            if (ach.data == null)
                ach.data = Main.data.Factories["potato_farm"];
            if (ach.data == null)
                return false;

            return Main.World.threshold.Factories[((Entity.EntityWithIcon)ach.data).Threshold_id].Built > 0;
        }

        private bool Knowledge(Achievement ach)
        {
            if (ach.data == null)
                ach.data = Main.data.CommercialBuildings["bookstore"];
            if (ach.data == null)
                return false;

            return Main.World.threshold.Commercial_buildings[((Entity.EntityWithIcon)ach.data).Threshold_id].Built > 0;
        }

        private bool Bones(Achievement ach)
        {
            if (ach.data == null)
                ach.data = Main.data.Factories["dairy_farm"];
            if (ach.data == null)
                return false;

            return Main.World.threshold.Factories[((Entity.EntityWithIcon)ach.data).Threshold_id].Built > 0;
        }

        /// <summary>
        /// Any single city with attractiveness of 2000 or more qualifies; checked once per second.
        /// </summary>
        private bool Fancy(Achievement ach)
        {
            if (Main.World.cities.count == 0 || !Main.World.time.New_second)
                return false;

            for (int i = 0, j = 0; j < Main.World.cities.count && i < Main.World.cities.Capacity; i++)
            {
                if (Main.World.cities[i] != null)
                {
                    j++;
                    if (Main.World.cities[i].attractiveness >= 2000)
                        return true;
                }
            }

            return false;
        }

        private bool Over(Achievement ach)
        {
            return flags.Over;
        }

        /// <summary>
        /// Both local world dimensions must reach 128.
        /// </summary>
        private bool Big(Achievement ach)
        {
            return Main.World.World_size_local.X >= 128 &&
                Main.World.World_size_local.Y >= 128;
        }

        private bool TrainsA(Achievement ach)
        {
            return Main.World.trains.count >= 5;
        }
        private bool TrainsB(Achievement ach)
        {
            return Main.World.trains.count >= 50;
        }
        private bool TrainsC(Achievement ach)
        {
            return Main.World.trains.count >= 100;
        }

        private bool Crash(Achievement ach)
        {
            return flags.Crash;
        }

        private bool Tracks(Achievement ach)
        {
            if (ach.data == null)
                ach.data = Main.data.Rails["rails"];
            if (ach.data == null)
                return false;

            // Needs strictly more than 5000 built, so exactly 5000 still fails.
            return Main.World.threshold.Rails[((Entity.EntityWithIcon)ach.data).Threshold_id].Built > 5000;
        }

        private bool GoodsA(Achievement ach)
        {
            return Goods(ach, 120);
        }
        private bool GoodsB(Achievement ach)
        {
            return Goods(ach, 300);
        }
        private bool GoodsC(Achievement ach)
        {
            return Goods(ach, 900);
        }

        /// <summary>
        /// ach.data must already hold a GoodsEntity; null or any other type returns false. The
        /// check passes when that good's per-minute production reaches amount, so 300 wood per
        /// minute satisfies both ach_wood_1 and ach_wood_2.
        /// </summary>
        private bool Goods(Achievement ach, int amount)
        {
            Entity.GoodsEntity entity = ach.data as Entity.GoodsEntity;
            if (entity == null)
                return false;

            return Main.World.threshold.Goods_made.GetPerMinute(entity) >= amount;
        }

        private bool PopA(Achievement ach)
        {
            return Population(ach, 1000);
        }
        private bool PopB(Achievement ach)
        {
            return Population(ach, 5000);
        }
        private bool PopC(Achievement ach)
        {
            return Population(ach, 15000);
        }
        private bool PopD(Achievement ach)
        {
            return Population(ach, 30000);
        }

        private bool Population(Achievement ach, int amount)
        {
            return Main.World.threshold.Population.Total >= amount;
        }

        /// <summary>
        /// Rates the world's limitation multipliers. Level 0 needs storage and taxes at or below 1,
        /// build cost and upkeep at or above 1, and the first threshold entry. Any departure gives
        /// level 1, raised to 2 when storage exceeds 2, build cost is below 0.5 or upkeep is below
        /// 1. Because upkeep below 1 appears in both tests, any lowered upkeep gives 2. For
        /// example, storage at 1.5 alone gives 1, and storage at 2.5 gives 2.
        /// </summary>
        private byte AchievementsDisabled()
        {
            if (Main.World.Limitations.M_storage > 1f || Main.World.Limitations.M_taxes > 1f || Main.World.Limitations.M_build_cost < 1f
                || Main.World.Limitations.M_upkeep < 1f || Main.World.threshold.Entity != Main.data.Thresholds[0])
            {
                if (Main.World.Limitations.M_storage > 2f || Main.World.Limitations.M_upkeep < 1f || Main.World.Limitations.M_build_cost < 0.5f)
                    return 2;
                else
                    return 1;
            }

            return 0;
        }

        private bool Scenario(Achievement ach)
        {
            return false;
        }
    }
}
