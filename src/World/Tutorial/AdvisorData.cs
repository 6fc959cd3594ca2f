/*
 * Tracks which advisor tips a player has already seen and decides which tip to show next.
 * AdvisorData holds one flag per tip, which is saved and restored in a fixed order, plus unsaved
 * milestone flags and an idle timer. AdvisorFactories and AdvisorLogistics each expose a Get
 * method that tests their tip conditions in a fixed priority order against the live world and
 * build state. The first match comes back as an AdvisorBasics wrapping a builder that fills a
 * TutorialBoxUI. Dismissing the box sets the matching flag on system.data, and the Can methods may
 * also set flags themselves so a tip never appears.
 */
using Sweet_Transit;
using Sweet_Transit.GameData;
using static Sweet_Transit.Helper.Connection;
using Sweet_Transit.UIPresets;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.Entity;
using Sweet_Transit.World.People;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using STVisual.Utility;
using Sweet_Transit.UIPresets.Tooltips;
using STMG.Utility;
using Sweet_Transit.UIPresets.Tutorial;
using Sweet_Transit.UIPresets.BuildMode;

namespace Sweet_Transit.World.Tutorial;
/// <summary>
/// Per-save advisor progress: each public flag means the matching tip is finished or retired, and
/// the private has_ flags remember which progress milestones were already reported.
/// </summary>
internal class AdvisorData
{
    /* General */
    public bool bm, day_night, unlocks, unlocks_remove, warehouse, upkeep, wealth, hall, residence, road, services, city_prod, storage, attractiveness;

    /* Factories */
    public bool coal_mine, sawmill, potatoes, expansion, rest, workers, swap_people, load, travelers, travelers_func, fuel;

    /* Logistics */
    public bool train_depot, signals, station, station_city, station_platform, distribution_center;

    /* Shops */
    public bool upgrading, craftsmen;

    /* Times */
    public bool bricks, colony;
    /// <summary>
    /// Seconds-like count of idle time without expanding, fed by UpdateLastExpansion. It is not
    /// written by GetData, so it restarts from zero after loading.
    /// </summary>
    public float last_expansion;
    /// <summary>
    /// Not serialized, so PrepareTimings must rebuild them after a load, or every milestone would
    /// be reported again.
    /// </summary>
    private bool has_train, has_stone, has_wheat, has_town, has_meat, has_diesel, has_books;

    /* Versions */
    public bool station_multi_connect;

    /// <summary>
    /// The idle timer stops advancing once the unlocks tip is done.
    /// </summary>
    public void Update()
    {
        if (!unlocks) UpdateLastExpansion();
    }

    /// <summary>
    /// Reports each milestone at most once: a flag flips to true the first time its condition
    /// holds, and the time code is sent only on that transition. The null-conditional skips sending
    /// when there is no connection, but the flag is still set.
    /// </summary>
    public void UpdateTimings()
    {
        // Cheated or edit-mode worlds only resync the flags to the current state and report
        // nothing. Any milestone already reached there is then marked as seen and will not be sent
        // later either.
        if (Main.World.cheated || Main.World.edit_mode) { PrepareTimings(); return; }
        if (!has_train && Main.World.trains.count > 0) { has_train = true; Main.connection?.SendTime(ClientDataCode.TimeTrain); }
        if (!has_stone && UserIsBuilt("quarry")) { has_stone = true; Main.connection?.SendTime(ClientDataCode.TimeStone); }
        if (!has_wheat && UserIsBuilt("wheat_farm")) { has_wheat = true; Main.connection?.SendTime(ClientDataCode.TimeWheat); }
        if (!has_town && UserIsBuilt("town_hall")) { has_town = true; Main.connection?.SendTime(ClientDataCode.TimeTown); }
        if (!has_meat && UserIsBuilt("cattle_farm")) { has_meat = true; Main.connection?.SendTime(ClientDataCode.TimeMeat); }
        if (!has_diesel && UserIsBuilt("oil_refinery")) { has_diesel = true; Main.connection?.SendTime(ClientDataCode.TimeDiesel); }
        if (!has_books && UserIsBuilt("bookstore")) { has_books = true; Main.connection?.SendTime(ClientDataCode.TimeBooks); }
    }

    /// <summary>
    /// Sets every milestone flag from the current world without sending anything. This is what
    /// keeps already-built buildings from being reported as fresh milestones.
    /// </summary>
    public void PrepareTimings()
    {
        has_train = Main.World.trains.count > 0;
        has_stone = UserIsBuilt("quarry");
        has_wheat = UserIsBuilt("wheat_farm");
        has_town = UserIsBuilt("town_hall");
        has_meat = UserIsBuilt("cattle_farm");
        has_diesel = UserIsBuilt("oil_refinery");
        has_books = UserIsBuilt("bookstore");
    }

    /// <summary>
    /// True when the threshold entry for this name exists and counts at least one built instance.
    /// An unknown name yields false instead of throwing.
    /// </summary>
    private bool UserIsBuilt(string name)
    {
        ThresholdUnlock u = Main.World.threshold.GetUnlock(name);
        if (u == null) return false;
        return u.Built > 0;
    }

    /// <summary>
    /// Accumulates tick_speed / 60 on each call. At tick_speed 2 and 60 calls this adds 2.0. The
    /// timer is zeroed while build mode is open or while any depot has queued work.
    /// </summary>
    private void UpdateLastExpansion()
    {
        last_expansion += Main.World.time.tick_speed / 60.0f;
        // Build mode resets after the increment, so the value is always 0 when leaving here in
        // build mode.
        if (Main.World.Build_mode) { last_expansion = 0; return; }
        // depots is a sparse collection: i walks the slots and m counts non-null entries until it
        // reaches count. Null gaps are stepped over without ending the scan early, and a count of
        // 0 skips the loop.
        int i = 0, m = 0;
        while (m < Main.World.depots.count)
        {
            if (Main.World.depots[i] != null)
            {
                m++;
                if (Main.World.depots[i].queue.Count != 0) { last_expansion = 0; return; }
            }
            i++;
        }
    }

    /* Data */

    public void GetData(SavingStream stream)
    {
        // The write order here is the save format. SetData must read the flags in exactly this
        // order, and new flags can only be appended at the end.
        stream += bm;
        stream += day_night;
        stream += unlocks;
        stream += unlocks_remove;
        stream += warehouse;
        stream += upkeep;
        stream += wealth;
        stream += hall;
        stream += residence;
        stream += road;
        stream += services;
        stream += city_prod;
        stream += storage;
        stream += attractiveness;
        stream += coal_mine;
        stream += sawmill;
        stream += potatoes;
        stream += expansion;
        stream += rest;
        stream += workers;
        stream += swap_people;
        stream += load;
        stream += travelers;
        stream += travelers_func;
        stream += fuel;
        stream += train_depot;
        stream += signals;
        stream += station;
        stream += station_city;
        stream += station_platform;
        stream += upgrading;
        stream += craftsmen;
        stream += bricks;
        stream += colony;
        stream += distribution_center;
    }

    /// <summary>
    /// Reads the flags in the same order GetData writes them. The last two are version-gated
    /// because older saves end earlier.
    /// </summary>
    public void SetData(SavingHeader header, ReadingStream stream)
    {
        bm = (bool)stream;
        day_night = (bool)stream;
        unlocks = (bool)stream;
        unlocks_remove = (bool)stream;
        warehouse = (bool)stream;
        upkeep = (bool)stream;
        wealth = (bool)stream;
        hall = (bool)stream;
        residence = (bool)stream;
        road = (bool)stream;
        services = (bool)stream;
        city_prod = (bool)stream;
        storage = (bool)stream;
        attractiveness = (bool)stream;
        coal_mine = (bool)stream;
        sawmill = (bool)stream;
        potatoes = (bool)stream;
        expansion = (bool)stream;
        rest = (bool)stream;
        workers = (bool)stream;
        swap_people = (bool)stream;
        load = (bool)stream;
        travelers = (bool)stream;
        travelers_func = (bool)stream;
        fuel = (bool)stream;
        train_depot = (bool)stream;
        signals = (bool)stream;
        station = (bool)stream;
        station_city = (bool)stream;
        station_platform = (bool)stream;
        upgrading = (bool)stream;
        craftsmen = (bool)stream;
        bricks = (bool)stream;
        // colony is read only for saves newer than 0.1.70. Older saves keep the field's current
        // value.
        if (header.version > new STVisual.Utility.Version(0, 1, 70)) colony = (bool)stream;
        // Saves older than 0.2.0 stop here, so distribution_center is left as it was.
        if (header.version < new STVisual.Utility.Version(0, 2, 0)) return;
        distribution_center = (bool)stream;
    }
}

/// <summary>
/// Picks the first factory-related tip whose condition holds, in the order listed. Returns null
/// when none applies.
/// </summary>
internal static class AdvisorFactories
{
    public static ILinearTutorial Get(AdvisorTutorialSystem system)
    {
        if (CanGetCoalMine(system)) return new AdvisorBasics(system, GetCoalMine);
        if (CanGetSawmill(system)) return new AdvisorBasics(system, GetSawmill);
        if (CanGetPotatoes(system)) return new AdvisorBasics(system, GetPotatoes);
        if (CanGetExpansion(system)) return new AdvisorBasics(system, GetExpansion);

        // These two checks return the factory to point at instead of a bool. The lambda captures
        // that user so the box's arrow can target it.
        WorldUser? _rest = CanGetRest(system);
        if (_rest != null) return new AdvisorBasics(system, adv => GetRest(adv, _rest));
        WorldUser? _work = CanGetWorkers(system);
        if (_work != null) return new AdvisorBasics(system, adv => GetWorkers(adv, _work));
        return null;
    }

    /// <summary>
    /// Applies only while placing a factory in build mode, not removing. A coal mine that is
    /// already built marks both coal_mine and expansion as done, which also suppresses the
    /// expansion tip.
    /// </summary>
    private static bool CanGetCoalMine(AdvisorTutorialSystem system)
    {
        if (system.data.coal_mine || !Main.World.Build_mode || Main.World.build_data.Remove_mode || Main.World.build_data.Build_id != BuildID.Factory) return false;
        FactoryEntity h = Main.data.Factories["coal_mine"];
        if (Main.World.threshold.Factories[h.Threshold_id].Built > 0)
        {
            system.data.coal_mine = true;
            system.data.expansion = true;
        }
        // True only when the entity being placed is the coal mine and none has been built yet.
        return h != null && Main.World.build_data.Entity_id == h.Threshold_id && Main.World.threshold.Factories[h.Threshold_id].Built == 0;
    }

    /// <summary>
    /// The OK-dismiss callback marks the tip done. The box then lists one chain panel per
    /// production chain of coal, with none when the goods entry or its chains are missing.
    /// </summary>
    private static void GetCoalMine(AdvisorBasics advisor)
    {
        advisor.Tooltip = new TutorialBoxUI(() => advisor.system.data.coal_mine = true, 200);
        advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
        advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_coal"));
        GoodsEntity? g = Main.data.Goods["coal"];
        if (g != null && g.Chains != null)
        {
            for (int i = 0; i < g.Chains.Length; i++) advisor.Tooltip.AddControl(GoodsTooltip.GetChainPanel(g.Chains[i]));
        }
        advisor.Tooltip.AddOkButton();
        advisor.Tooltip.MoveToScreenCenter();
    }

    /// <summary>
    /// Same pattern as the coal mine check for sawmills. Here only the sawmill flag is retired when
    /// one already exists.
    /// </summary>
    private static bool CanGetSawmill(AdvisorTutorialSystem system)
    {
        if (system.data.sawmill || !Main.World.Build_mode || Main.World.build_data.Remove_mode || Main.World.build_data.Build_id != BuildID.Factory) return false;
        FactoryEntity h = Main.data.Factories["sawmill"];
        if (Main.World.threshold.Factories[h.Threshold_id].Built > 0) system.data.sawmill = true;
        return h != null && Main.World.build_data.Entity_id == h.Threshold_id && Main.World.threshold.Factories[h.Threshold_id].Built == 0;
    }

    private static void GetSawmill(AdvisorBasics advisor)
    {
        advisor.Tooltip = new TutorialBoxUI(() => advisor.system.data.sawmill = true, 200);
        advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
        advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_sawmill"));
        GoodsEntity? g = Main.data.Goods["wood"];
        if (g != null && g.Chains != null)
        {
            for (int i = 0; i < g.Chains.Length; i++) advisor.Tooltip.AddControl(GoodsTooltip.GetChainPanel(g.Chains[i]));
        }
        advisor.Tooltip.AddOkButton();
        advisor.Tooltip.MoveToScreenCenter();
    }

    /// <summary>
    /// Same pattern again for potato farms.
    /// </summary>
    private static bool CanGetPotatoes(AdvisorTutorialSystem system)
    {
        if (system.data.potatoes || !Main.World.Build_mode || Main.World.build_data.Remove_mode || Main.World.build_data.Build_id != BuildID.Factory) return false;
        FactoryEntity h = Main.data.Factories["potato_farm"];
        if (Main.World.threshold.Factories[h.Threshold_id].Built > 0) system.data.potatoes = true;
        return h != null && Main.World.build_data.Entity_id == h.Threshold_id && Main.World.threshold.Factories[h.Threshold_id].Built == 0;
    }

    private static void GetPotatoes(AdvisorBasics advisor)
    {
        advisor.Tooltip = new TutorialBoxUI(() => advisor.system.data.potatoes = true, 200);
        advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
        advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_potatoes"));
        GoodsEntity? g = Main.data.Goods["potatoes"];
        if (g != null && g.Chains != null)
        {
            for (int i = 0; i < g.Chains.Length; i++) advisor.Tooltip.AddControl(GoodsTooltip.GetChainPanel(g.Chains[i]));
        }
        advisor.Tooltip.AddOkButton();
        advisor.Tooltip.MoveToScreenCenter();
    }

    /// <summary>
    /// Requires the coal mine tip to be done first and a factory to be selected. Coal-mine
    /// retirement also sets expansion, so this fires only after the coal tip was actually
    /// dismissed.
    /// </summary>
    private static bool CanGetExpansion(AdvisorTutorialSystem system) => system.data.coal_mine && !system.data.expansion && Main.World.selected.User is FactoryUser;

    /// <summary>
    /// Switches the build HUD to the selection list and finishes its animation before the box
    /// opens, so the curated expansion entry is already laid out.
    /// </summary>
    private static void GetExpansion(AdvisorBasics advisor)
    {
        BuildHud.List_type = BuildHud.ListType.Selection;
        BuildHud.Reopen();
        BuildListUI.FinishAnimation();
        advisor.Tooltip = new TutorialBoxUI(() => advisor.system.data.expansion = true, 200);
        advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
        advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_expansion"));
        advisor.Tooltip.AddOkButton();
        advisor.Tooltip.MoveToScreenCenter();
        FactoryUser? u = Main.World.selected.User as FactoryUser;
        // Curation help targets the first expansion of the selected factory. Factories without
        // expansions just get the text.
        if (u != null && ((FactoryEntity)u.entity).Expansions.Length > 0)
        {
            advisor.Tooltip.AddCurationHelp(BuildID.FactoryExpansion, (FactoryExpansionEntity)((FactoryEntity)u.entity).Expansions[0]);
        }
    }

    /// <summary>
    /// Returns the first factory whose worker slots are full and whose first worker container has
    /// an efficiency below 1. Once more than three factories exist, the tip is retired permanently
    /// instead.
    /// </summary>
    private static WorldUser? CanGetRest(AdvisorTutorialSystem system)
    {
        if (system.data.rest || Main.World.factories.count == 0) return null;
        if (Main.World.factories.count > 3) { system.data.rest = true; return null; }
        int i = 0, m = 0;
        while (m < Main.World.factories.count)
        {
            if (Main.World.factories[i] != null)
            {
                m++;
                // Full() is checked together with Containers.Length > 0 so that Containers[0] is
                // only read when it exists.
                if (Main.World.factories[i].Settings.Workers.Full() && Main.World.factories[i].Settings.Workers.Containers.Length > 0 && FactorySettings.GetEfficiency(Main.World.factories[i].Settings.Workers.Containers[0]) < 1) return Main.World.factories[i];
            }
            i++;
        }
        return null;
    }

    private static void GetRest(AdvisorBasics advisor, WorldUser user)
    {
        advisor.Tooltip = new TutorialBoxUI(() => advisor.system.data.rest = true, 200);
        advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
        advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_rest"));
        advisor.Tooltip.AddOkButton();
        advisor.Tooltip.MoveToScreenCenter();
        advisor.Tooltip.AttachArrow(user);
    }

    /// <summary>
    /// Needs at least one factory and one train. More than three factories retires the tip.
    /// </summary>
    private static WorldUser? CanGetWorkers(AdvisorTutorialSystem system)
    {
        if (system.data.workers || Main.World.factories.count == 0 || Main.World.trains.count == 0) return null;
        if (Main.World.factories.count > 3) { system.data.workers = true; return null; }

        FactoryUser? full = null;
        int ti = 0, tm = 0;
        while (tm < Main.World.trains.count)
        {
            if (Main.World.trains[ti] != null)
            {
                tm++;
                // Any passenger train whose route swaps at a factory station means the lesson is
                // already applied, so the tip is retired at once.
                if (PassengersTrain(Main.World.trains[ti]) && SwapsAtFactory(Main.World.trains[ti].Navigation.Route)) { system.data.workers = true; return null; }
                // full is overwritten for each train that reaches a factory, so the last such
                // train wins. If trains A and B serve F1 and F2, F2 is returned, unless a later
                // train triggers the swap retirement first.
                FactoryUser? f = HasAFactory(Main.World.trains[ti].Navigation.Route);
                if (f != null) full = f;
            }
            ti++;
        }
        return full;
    }

    private static void GetWorkers(AdvisorBasics advisor, WorldUser user)
    {
        advisor.Tooltip = new TutorialBoxUI(() => advisor.system.data.workers = true, 200);
        advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
        advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_workers"));
        advisor.Tooltip.AddOkButton();
        advisor.Tooltip.MoveToScreenCenter();
        advisor.Tooltip.AttachArrow(user);
    }

    /* Static */

    public static bool PassengersTrain(Train train)
    {
        // True when any wagon has passenger capacity above zero, even if freight wagons are mixed
        // in.
        for (int i = 0; i < train.wagons.Length; i++) if (train.wagons[i].Passengers.Capacity > 0) return true;
        return false;
    }

    /// <summary>
    /// Looks for a route stop whose station is attached to a factory and whose destination action
    /// is Swap. A null route counts as no.
    /// </summary>
    public static bool SwapsAtFactory(TrainRoute route)
    {
        if (route == null) return false;
        for (int i = 0; i < route.Count; i++)
        {
            if (route[i].Station != null && route[i].Station.GetAttached() is FactoryUser && route[i].Destination_action == TrainRouteNode.Action.Swap) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the factory attached to the first route stop whose station belongs to one. A null
    /// route or a route without one yields null.
    /// </summary>
    public static FactoryUser? HasAFactory(TrainRoute route)
    {
        if (route == null) return null;
        for (int i = 0; i < route.Count; i++)
        {
            if (route[i].Station != null)
            {
                FactoryUser? f = route[i].Station.GetAttached() as FactoryUser;
                if (f != null) return f;
            }
        }
        return null;
    }
}

/// <summary>
/// Logistics counterpart of AdvisorFactories.Get: the first matching tip in the listed order wins,
/// otherwise null.
/// </summary>
internal class AdvisorLogistics
{
    public static ILinearTutorial Get(AdvisorTutorialSystem system)
    {
        if (CanGetTrainDepot(system)) return new AdvisorBasics(system, GetTrainDepot);
        if (CanGetSignals(system)) return new AdvisorBasics(system, GetSignals);
        if (CanGetStation(system)) return new AdvisorBasics(system, GetStation);
        if (CanGetStationCity(system)) return new AdvisorBasics(system, GetStationCity);
        if (CanGetStationPlatform(system)) return new AdvisorBasics(system, GetStationPlatform);
        if (CanGetDistributionCenter(system)) return new AdvisorBasics(system, GetDistributionCenter);
        return null;
    }

    private static bool CanGetTrainDepot(AdvisorTutorialSystem system)
    {
        return !system.data.train_depot && Main.World.Build_mode && Main.World.build_data.Build_id == BuildID.TrainDepot && !Main.World.build_data.Remove_mode;
    }

    private static void GetTrainDepot(AdvisorBasics advisor)
    {
        advisor.Tooltip = new TutorialBoxUI(() => advisor.system.data.train_depot = true, 200);
        advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
        advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_depot"));
        advisor.Tooltip.AddOkButton();
        advisor.Tooltip.MoveToScreenCenter();
    }

    /// <summary>
    /// Applies while placing a rail signal type. Once more than ten of that type are built, for
    /// example 11, the tip is retired and false is returned.
    /// </summary>
    private static bool CanGetSignals(AdvisorTutorialSystem system)
    {
        if (system.data.signals || !Main.World.Build_mode || Main.World.build_data.Build_id != BuildID.RailSignal || Main.World.build_data.Remove_mode) return false;
        if (Main.World.threshold.Rail_signals[Main.World.build_data.Entity_id].Built > 10) { system.data.signals = true; return false; }
        return true;
    }

    private static void GetSignals(AdvisorBasics advisor)
    {
        // The flag is set as soon as the box is built, so this tip shows only once even if it is
        // never dismissed with OK.
        advisor.system.data.signals = true;
        advisor.Tooltip = new TutorialBoxUI(() => advisor.system.data.signals = true, 200);
        advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
        advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_signal"));
        // Four tutorial frames shown in sequence as an animation.
        advisor.Tooltip.AddFakeGif(1, 0.2f, Loading.GetTutorialImage("signals_block_01.png"), Loading.GetTutorialImage("signals_block_02.png"),
            Loading.GetTutorialImage("signals_block_03.png"), Loading.GetTutorialImage("signals_block_04.png"));
        advisor.Tooltip.AddOkButton();
        // The extra button opens the dedicated signals tutorial through OpenSignalsTutorial.
        advisor.Tooltip.AddSkipButton(Main.data.Localization.GetTutorial("learn"), OpenSignalsTutorial);
        advisor.Tooltip.MoveToScreenCenter();
    }

    /// <summary>
    /// Snapshots the current world as save bytes and hands them to the signals tutorial start. When
    /// no save can be produced, nothing happens.
    /// </summary>
    private static void OpenSignalsTutorial()
    {
        byte[]? save = WorldMaker.GetSave(Main.World);
        if (save == null) return;
        UIPresets.MainMenu.MainMenu.StartSignalsTutorial(new(save));
    }

    /// <summary>
    /// Applies outside build mode once a factory exists. Only the first unlocked station type is
    /// checked: if none of it is built the tip fires, otherwise the tip is retired.
    /// </summary>
    private static bool CanGetStation(AdvisorTutorialSystem system)
    {
        if (system.data.station || Main.World.Build_mode || Main.World.factories.count == 0) return false;
        for (int i = 0; i < Main.World.threshold.Stations.Length; i++)
        {
            if (Main.World.threshold.Stations[i].Unlocked)
            {
                if (Main.World.threshold.Stations[i].Built == 0) return true;
                else { system.data.station = true; return false; }
            }
        }
        return false;
    }

    private static void GetStation(AdvisorBasics advisor)
    {
        BuildHud.List_type = BuildHud.ListType.Logistics;
        BuildHud.Reopen();
        BuildListUI.FinishAnimation();
        advisor.Tooltip = new TutorialBoxUI(() => advisor.system.data.station = true, 200);
        advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
        advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_station"));
        advisor.Tooltip.AddOkButton();
        advisor.Tooltip.MoveToScreenCenter();
        advisor.Tooltip.AddCurationHelp(BuildID.Station, Main.data.Stations["small_station"]);
    }

    /// <summary>
    /// Fires when the selected object's parent is a station serving a city with fewer than five
    /// buildings, and only outside build mode. Nothing retires it here except dismissal.
    /// </summary>
    private static bool CanGetStationCity(AdvisorTutorialSystem system)
    {
        if (!system.data.station_city)
        {
            StationUser? u = Main.World.selected.User_parent as StationUser;
            if (u != null && u.People_transfer is PeopleTransferCity t && t.buildings.count < 5) return !Main.World.Build_mode;
        }
        return false;
    }

    private static void GetStationCity(AdvisorBasics advisor)
    {
        advisor.Tooltip = new TutorialBoxUI(() => advisor.system.data.station_city = true, 200);
        advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
        advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_station_city"));
        advisor.Tooltip.AddFakeGif(1, 0.2f, Loading.GetTutorialImage("station_village_01.png"), Loading.GetTutorialImage("station_village_02.png"));
        advisor.Tooltip.AddOkButton();
        advisor.Tooltip.MoveToScreenCenter();
    }

    /// <summary>
    /// Requires the station tip to be done, a station to be selected as parent, and platform
    /// placement to be active.
    /// </summary>
    private static bool CanGetStationPlatform(AdvisorTutorialSystem system) => system.data.station && !system.data.station_platform && Main.World.selected.User_parent is StationUser && Main.World.Build_mode && Main.World.build_data.Build_id == BuildID.StationPlatform;

    /// <summary>
    /// Switches the HUD to the selection list before showing the box, as the expansion tip does, so
    /// the curated platform entry is visible.
    /// </summary>
    private static void GetStationPlatform(AdvisorBasics advisor)
    {
        BuildHud.List_type = BuildHud.ListType.Selection;
        BuildHud.Reopen();
        BuildListUI.FinishAnimation();
        advisor.Tooltip = new TutorialBoxUI(() => advisor.system.data.station_platform = true, 200);
        advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
        advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_station_platform"));
        advisor.Tooltip.AddFakeGif(1, 0.2f, Loading.GetTutorialImage("station_load_01.png"), Loading.GetTutorialImage("station_load_02.png"));
        advisor.Tooltip.AddOkButton();
        advisor.Tooltip.MoveToScreenCenter();
        // Curation help uses the station's first platform entity, and is skipped when the station
        // has no platforms.
        StationUser? u = Main.World.selected.User as StationUser;
        if (u != null && u.entity.Platforms.Length > 0)
        {
            advisor.Tooltip.AddCurationHelp(BuildID.StationPlatform, (StationPlatformEntity)u.entity.Platforms[0]);
        }
    }

    /// <summary>
    /// Requires the station tip to be done and some distribution center type to be unlocked. If a
    /// distributor already exists the tip is retired. Otherwise it fires only once the session flag
    /// station_multi_connect has been set.
    /// </summary>
    private static bool CanGetDistributionCenter(AdvisorTutorialSystem system)
    {
        if (!system.data.station || system.data.distribution_center || GetDistributionCenter() == null) return false;
        if (Main.World.distributors.count > 0) { system.data.distribution_center = true; return false; }
        return system.data.station_multi_connect;
    }

    private static void GetDistributionCenter(AdvisorBasics advisor)
    {
        BuildHud.List_type = BuildHud.ListType.Logistics;
        BuildHud.Reopen();
        BuildListUI.FinishAnimation();
        advisor.Tooltip = new TutorialBoxUI(() => advisor.system.data.distribution_center = true, 200);
        advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
        advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_distribution_center"));
        advisor.Tooltip.AddOkButton();
        advisor.Tooltip.MoveToScreenCenter();
        DistributionCenterEntity? c = GetDistributionCenter();
        if (c != null)
        {
            advisor.Tooltip.AddCurationHelp(BuildID.DistributionCenter, c);
        }
    }

    /// <summary>
    /// Returns the first unlocked distribution center type. Main.data.DistributionCenters and
    /// threshold.Distribution_centers are indexed in parallel, so entry i in both refers to the
    /// same type.
    /// </summary>
    private static DistributionCenterEntity? GetDistributionCenter()
    {
        for (int i = 0; i < Main.data.DistributionCenters.Length; i++)
        {
            if (Main.World.threshold.Distribution_centers[i].Unlocked) return Main.data.DistributionCenters[i];
        }
        return null;
    }
}
