/*
 * Holds the per-world switches and modifiers for what the player may see and do, the economy
 * multipliers and the accumulated stamp bonuses. The HUD and panel switches change only through
 * their setters, which open or close the matching UI when the value actually changes, and Set
 * flips every switch at once. CanSelect maps a selectable object to the selection flag of its
 * group. Storage and stamp changes push recalculations out to the warehouse, factories, cities and
 * distributors of Main.World. GetData and SetData write and read the multipliers and stamp values
 * in one fixed order, with version checks for older saves.
 */
using STMG.Utility;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.UIPresets.HudInfo;
using Sweet_Transit.UIPresets.HudNotifications;
using Sweet_Transit.UIPresets.HudTime;
using Sweet_Transit.UIPresets.TrainAndRoute;
using Sweet_Transit.UIPresets.TrainDepot;
using Sweet_Transit.World.Tutorial;
using Sweet_Transit.World.User;
using System;

namespace Sweet_Transit.World;

public class WorldLimitations
{
    #region Hud (game)

    /// <summary>
    /// Private setters keep these flags in step with the UI: they change only through the Set
    /// methods below, which show or hide the matching HUD.
    /// </summary>
    public bool Hud_time { get; private set; }
    public bool Hud_info { get; private set; }
    public bool Hud_notifications { get; private set; }
    public bool Hud_bm { get; private set; }
    public bool Routes { get; private set; }
    public bool Train_presets { get; private set; }

    #endregion

    #region Problems (tutorial)

    /// <summary>
    /// Player can cause city problems
    /// </summary>
    public bool Problem_city;

    /// <summary>
    /// Player can cause factory problems
    /// </summary>
    public bool Problem_factory;

    #endregion

    #region Selection (tutorial)

    /// <summary>
    /// Player can select trains
    /// Applies to: Trains, locomotives, depots and signals
    /// </summary>
    public bool S_trains;
    /// <summary>
    /// Player can select cities
    /// Applies to: City hall, public services, roads, pathways and bridges
    /// </summary>
    public bool S_city;
    /// <summary>
    /// Player can select warehouses
    /// Applies to: Warehouses and bridges
    /// </summary>
    public bool S_warehouse;
    /// <summary>
    /// Player can select factories
    /// Applies to: Resource spots, factories and bridges
    /// </summary>
    public bool S_factories;
    /// <summary>
    /// Player can select stations
    /// Applies to: Stations, station platforms, distribution centers and bridges
    /// </summary>
    public bool S_stations;

    #endregion

    #region Destruction (tutorial)

    /// <summary>
    /// Player can destruct trains
    /// </summary>
    public bool D_trains;
    /// <summary>
    /// Player can destruct cities
    /// </summary>
    public bool D_city;
    /// <summary>
    /// Player can destruct warehouses
    /// </summary>
    public bool D_warehouse;
    /// <summary>
    /// Player can destruct factories
    /// </summary>
    public bool D_factories;
    /// <summary>
    /// Player can destruct stations
    /// </summary>
    public bool D_stations;
    /// <summary>
    /// Player can destruct rails
    /// </summary>
    public bool D_rails;

    #endregion

    #region Multipliers (tutorial, game)

    /// <summary>
    /// Has no storage of its own; it reads and writes Main.World.upkeep.modifier, so Main.World
    /// must exist whenever it is used, including during SetData.
    /// </summary>
    public float M_upkeep
    {
        get => Main.World.upkeep.modifier;
        set => Main.World.upkeep.modifier = value;
    }
    public float M_build_cost;
    /// <summary>
    /// Changed through SetStorage, which also triggers a recalculation, or through
    /// SetStorageWithoutUpdate, which does not.
    /// </summary>
    public float M_storage { get; private set; }
    public float M_taxes;

    #endregion

    #region Stamps info

    /// <summary>
    /// Stamp bonuses start at zero, since the constructor does not set them, and grow only by the
    /// Defaults steps in the Increase methods or by loading.
    /// </summary>
    public float ST_range_warehouse { get; private set; }
    public float ST_range_settlement { get; private set; }
    public float ST_range_production { get; private set; }
    public float ST_storage_warehouse { get; private set; }
    public float ST_storage_settlement { get; private set; }
    public float ST_storage_production { get; private set; }
    public float ST_depot { get; private set; }
    public float ST_population { get; private set; }
    public float ST_attractiveness { get; private set; }

    #endregion

    /// <summary>
    /// Starts with every HUD, selection, destruction and problem switch enabled and the build cost,
    /// storage and tax multipliers at 1; M_upkeep is left untouched because it belongs to
    /// Main.World.
    /// </summary>
    public WorldLimitations(float storage = 1.0f)
    {
        Hud_time = true;
        Hud_info = true;
        Hud_notifications = true;
        Hud_bm = true;
        Routes = true;
        Train_presets = true;
        Problem_city = true;
        Problem_factory = true;
        S_trains = true;
        S_city = true;
        S_warehouse = true;
        S_factories = true;
        S_stations = true;
        D_trains = true;
        D_city = true;
        D_warehouse = true;
        D_factories = true;
        D_stations = true;
        D_rails = true;
        M_build_cost = 1;
        M_storage = 1;
        M_taxes = 1;
    }

    public void SetHudTime(bool enable)
    {
        // Returning early when nothing changes keeps a repeated call from showing or hiding the UI
        // again.
        if (Hud_time == enable)
        {
            return;
        }
        Hud_time = enable;

        if (enable)
        {
            HudTimeUI.Show();
            HudTimeUI.UI.GetButton();
            return;
        }
        HudTimeUI.Hide();
    }

    public void SetHudInfo(bool enable)
    {
        if (Hud_info == enable)
        {
            return;
        }
        Hud_info = enable;

        if (enable)
        {
            HudInfoUI.Show();
            return;
        }
        HudInfoUI.Hide();
    }

    public void SetHudNotifications(bool enable)
    {
        if (Hud_notifications == enable)
        {
            return;
        }
        Hud_notifications = enable;

        if (enable)
        {
            HudNotificationsUI.Show();
            return;
        }
        HudNotificationsUI.Hide();
    }

    public void SetHudBM(bool enable)
    {
        if (Hud_bm == enable)
        {
            return;
        }
        Hud_bm = enable;

        if (enable)
        {
            BuildHud.Show();
            return;
        }
        BuildHud.Hide();
    }

    public void SetRoutes(bool enable)
    {
        if (Routes == enable)
        {
            return;
        }
        Routes = enable;

        // Only disabling has a UI effect: an open routes window is closed, while enabling opens
        // nothing.
        if (!enable)
        {
            RoutesUI.Close();
        }
    }

    public void SetTrainPresets(bool enable)
    {
        if (Train_presets == enable)
        {
            return;
        }
        Train_presets = enable;

        if (!enable)
        {
            TrainPresetUI.Close();
        }
    }

    /// <summary>
    /// Groups are tested in order and the first match decides, so a bridge whose parent is a city
    /// hall uses S_city. Any object outside these groups can always be selected.
    /// </summary>
    public bool CanSelect(ISelectable user)
    {
        if (user is Train || user is WagonUser || user is TrainDepotUser)
        {
            return S_trains;
        }

        if (user is RailSignalUser)
        {
            // Rail signals stay selectable in a ScenarioSystem tutorial even when train selection
            // is off.
            return S_trains || Main.World.Tutorial is ScenarioSystem;
        }

        if (user is CityHallUser || user is CityBuildingUser || user is RoadUser || IsBridge(user, typeof(CityHallUser)))
        {
            return S_city;
        }

        if (user is FactoryUser || user is FactoryExpansionUser || user is DepositUser || IsBridge(user, typeof(FactoryUser)))
        {
            return S_factories;
        }

        if (user is StationUser || user is StationPlatformUser || user is DistributionCenterUser || IsBridge(user, typeof(StationUser)))
        {
            return S_stations;
        }

        return user is WarehouseUser || user is WarehouseExpansionUser || IsBridge(user, typeof(WarehouseUser)) ? S_warehouse : true;
    }

    private bool IsBridge(ISelectable user, Type parent)
    {
        // Compares the exact runtime type of the bridge's parent, so a parent of a subclass of the
        // given type does not count.
        return user switch
        {
            BridgeUser bridge => bridge.data.Parent.GetType() == parent,
            BridgeRampUser ramp => ramp.data.Parent.GetType() == parent,
            _ => false,
        };
    }

    /// <summary>
    /// Turns every switch on or off, the HUD ones through their setters so the UI follows;
    /// multipliers and stamp values are not touched.
    /// </summary>
    public void Set(bool value)
    {
        SetHudTime(value);
        SetHudBM(value);
        SetHudInfo(value);
        SetHudNotifications(value);
        SetRoutes(value);
        SetTrainPresets(value);
        SetSelection(value);
        SetDestruction(value);
        Problem_city = value;
        Problem_factory = value;
    }

    public void SetSelection(bool value)
    {
        S_trains = value;
        S_stations = value;
        S_factories = value;
        S_city = value;
        S_warehouse = value;
    }

    public void SetDestruction(bool value)
    {
        D_trains = value;
        D_stations = value;
        D_factories = value;
        D_city = value;
        D_warehouse = value;
        D_rails = value;
    }

    /// <summary>
    /// True only when all six destruction flags are set; one disabled group makes it false.
    /// </summary>
    public bool GetTotalDestruction()
    {
        return D_trains && D_stations && D_factories && D_city && D_warehouse && D_rails;
    }

    public void SetStorage(float amount)
    {
        M_storage = amount;
        RecalculateStorage();
    }

    public void SetStorageWithoutUpdate(float amount)
    {
        M_storage = amount;
    }

    /// <summary>
    /// Skipped while the world is not loaded, so storage can be set during setup; the warehouse may
    /// be absent, and factories only get a request instead of an immediate recalculation.
    /// </summary>
    private void RecalculateStorage()
    {
        if (!Main.World.loaded)
        {
            return;
        }

        Main.World.warehouse?.RecalculateStorage();
        Main.World.factories.Invoke(_factory => _factory.RequestRecalculation());
        Main.World.cities.Invoke(_city => _city.RecalculateStorage());
        Main.World.distributors.Invoke(_distributor => _distributor.RecalculateStorage());
    }

    public void IncreaseWarehouseRange()
    {
        // Each call adds one step, so after two calls the range bonus is twice
        // Defaults.stamps_range_warehouse; range increases trigger no recalculation.
        ST_range_warehouse += Defaults.stamps_range_warehouse;
    }

    public void IncreaseSettlementRange()
    {
        ST_range_settlement += Defaults.stamps_range_settlement;
    }

    public void IncreaseProductionRange()
    {
        ST_range_production += Defaults.stamps_range_production;
    }

    /// <summary>
    /// Storage stamps refresh only the group they affect, and unlike RecalculateStorage these
    /// methods do not check whether the world is loaded.
    /// </summary>
    public void IncreaseWarehouseStorage()
    {
        ST_storage_warehouse += Defaults.stamps_storage_warehouse;
        Main.World.warehouse?.RecalculateStorage();
    }

    public void IncreaseSettlementStorage()
    {
        ST_storage_settlement += Defaults.stamps_storage_settlement;
        Main.World.cities.Invoke(_city => _city.RecalculateStorage());
    }

    public void IncreaseProductionStorage()
    {
        ST_storage_production += Defaults.stamps_storage_production;
        Main.World.factories.Invoke(_factory => _factory.RequestRecalculation());
        Main.World.distributors.Invoke(_distributor => _distributor.RecalculateStorage());
    }

    public void IncreaseDepotLimit()
    {
        ST_depot += Defaults.stamps_depot;
        // The depot stamp is also passed to the depot UI, which keeps its own modifier.
        TrainDepotUI.IncreaseDepotModifier();
    }

    public void IncreasePopulationLimit()
    {
        ST_population += Defaults.stamps_population;
    }

    public void IncreaseAttractiveness()
    {
        // Each city first removes its attractiveness with the old stamp value and then applies it
        // again with the new one, so the value must change between the two passes.
        Main.World.cities.Invoke(_city => _city.UnsetAttractiveness());
        ST_attractiveness += Defaults.stamps_attractiveness;
        Main.World.cities.Invoke(_city => _city.SetAttractiveness());
    }

    public void GetData(SavingStream stream)
    {
        // Writes 13 floats, four multipliers then nine stamp values; SetData must read them back
        // in exactly this order.
        stream += M_upkeep;
        stream += M_build_cost;
        stream += M_storage;
        stream += M_taxes;
        stream += ST_range_warehouse;
        stream += ST_range_settlement;
        stream += ST_range_production;
        stream += ST_storage_warehouse;
        stream += ST_storage_settlement;
        stream += ST_storage_production;
        stream += ST_depot;
        stream += ST_population;
        stream += ST_attractiveness;
    }

    public void SetData(SavingHeader header, ReadingStream stream)
    {
        // Saves up to version 0.3.2 hold none of this data, so every value keeps what it had
        // before loading.
        if (header.version <= new STVisual.Utility.Version(0, 3, 2))
        {
            return;
        }

        M_upkeep = stream;
        M_build_cost = stream;
        // Assigned directly, so loading storage causes no recalculation here.
        M_storage = stream;

        if (header.version < new STVisual.Utility.Version(0, 3, 6))
        {
            // Saves older than 0.3.6 carry one more float between storage and taxes, which is read
            // and thrown away to keep the stream aligned; a 0.3.4 save thus reads five floats and
            // keeps four.
            _ = (float)stream;
        }

        M_taxes = stream;

        if (header.version < new STVisual.Utility.Version(0, 3, 6))
        {
            // Those older saves end after the taxes, so the stamp values keep their current ones.
            return;
        }

        ST_range_warehouse = stream;
        ST_range_settlement = stream;
        ST_range_production = stream;
        ST_storage_warehouse = stream;
        ST_storage_settlement = stream;
        ST_storage_production = stream;
        ST_depot = stream;
        ST_population = stream;
        ST_attractiveness = stream;
    }
}
