/*
 * Opens build mode with a mode chosen from context. Open first tries to copy the selected object's
 * mode through CopySelection, which sets the build id and threshold index only when that entry is
 * unlocked. Failing that, it restores the last mode with GetLast, and if the id is then invalid it
 * takes the first unlocked entry from a fixed priority list via GetUnlockedBuildMode. Each path
 * writes Main.World.build_data and BuildHud.List_type, and Open checks build_data.Invalid before
 * playing the toggle sound and entering build mode.
 */
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Build
{
    public static class SmartBuildMode
    {
        /// <summary>
        /// The selection test groups as (not train and not depot) or edit mode, so train and depot
        /// selections are copied only in edit mode. A successful copy returns at once, after
        /// CopySelection has reopened the HUD, with no sound or toggle. Otherwise the end is
        /// reached only if build_data is valid after GetLast and, when needed,
        /// GetUnlockedBuildMode; if not, Open returns with build mode still off.
        /// </summary>
        public static void Open()
        {
            // If already in build mode, do nothing.
            if (Main.World.Build_mode)
            {
                return;
            }

            // Something is selected.
            if (Main.World.selected.User != null)
            {
                // Selection is not train carriage/depot, or edit mode.
                if (!(Main.World.selected.User_parent is Train) &&
                    !(Main.World.selected.User_parent is TrainDepotUser) ||
                    Main.World.edit_mode)
                {
                    // Get copy from selected and exit if successful.
                    if (CopySelection(Main.World.selected.User) ||
                        GetFromParent(Main.World.selected.User_parent)) return;
                }
            }

            // Default to last build mode.
            GetLast();

            // If last build mode is set to invalid id, find unlocked.
            if (Main.World.build_data.Invalid) GetUnlockedBuildMode();

            // Return if after default is still invalid id.
            if (Main.World.build_data.Invalid) return;

            // Play sound and toggle build mode.
            GameData.Defaults.sound_bm_toggle.Play();
            if (!Main.World.Build_mode) Main.World.ToggleBuildMode();
        }

        /// <summary>
        /// Chooses the HUD list for the stored build id. Environment, logistics and infrastructure
        /// ids keep their mode and only set the list. Ids in the long group are replaced by the
        /// first unlocked mode, while the last group and any unlisted id change nothing. For
        /// example, a stored Road id gives way to a Warehouse, CityHall, Factory or Rails mode if
        /// any of those is unlocked.
        /// </summary>
        private static void GetLast()
        {
            switch (Main.World.build_data.Build_id)
            {
                default:
                    break;

                case BuildID.Deposit:
                case BuildID.Tile:
                case BuildID.Tree:
                    BuildHud.List_type = BuildHud.ListType.Environment;
                    break;

                case BuildID.Train:
                case BuildID.RailSignal:
                case BuildID.Rails:
                case BuildID.RailBridge:
                case BuildID.Station:
                case BuildID.TrainDepot:
                case BuildID.DistributionCenter:
                    BuildHud.List_type = BuildHud.ListType.Logistics;
                    break;

                case BuildID.Factory:
                case BuildID.CityHall:
                    BuildHud.List_type = BuildHud.ListType.Infrastructure;
                    break;

                case BuildID.StationPlatform:
                case BuildID.ManMade:
                case BuildID.FactoryExpansion:
                case BuildID.Plantation:
                case BuildID.CityBuilding:
                case BuildID.ResidentialBuilding:
                case BuildID.CommercialBuilding:
                case BuildID.ServiceBuilding:
                case BuildID.Road:
                case BuildID.CityStorage:
                case BuildID.CityDecoration:
                case BuildID.Warehouse:
                case BuildID.WarehouseExpansion:
                case BuildID.Bridge:
                    GetUnlockedBuildMode();
                    break;

                // These fall through to break like the default case, so Open uses them as stored,
                // subject only to its Invalid check.
                case BuildID.TrainSpawner:
                case BuildID.Blueprint:
                case BuildID.Upgrade:
                case BuildID.Pollution:
                    break;
            }
        }

        /// <summary>
        /// Scans four groups in fixed priority and sets the first unlocked index of the first group
        /// that has one. Warehouses are considered only while Main.World.warehouse is null.
        /// Example: with a warehouse placed, City_halls[0] locked and City_halls[1] unlocked, the
        /// mode becomes CityHall with index 1. If nothing is unlocked, build_data is left
        /// unchanged.
        /// </summary>
        private static void GetUnlockedBuildMode()
        {
            // 1. Warehouse
            if (Main.World.warehouse == null)
            {
                for (int i = 0; i < Main.World.threshold.Warehouses.Length; i++)
                {
                    if (Main.World.threshold.Warehouses[i].Unlocked)
                    {
                        // Unlike the other three groups, this leaves BuildHud.List_type as it was.
                        Main.World.build_data.SetBuildMode(BuildID.Warehouse, i);
                        return;
                    }
                }
            }

            // 2. City hall
            for (int i = 0; i < Main.World.threshold.City_halls.Length; i++)
            {
                if (Main.World.threshold.City_halls[i].Unlocked)
                {
                    Main.World.build_data.SetBuildMode(BuildID.CityHall, i);
                    BuildHud.List_type = BuildHud.ListType.Infrastructure;
                    return;
                }
            }

            // 3. Factory
            for (int i = 0; i < Main.World.threshold.Factories.Length; i++)
            {
                if (Main.World.threshold.Factories[i].Unlocked)
                {
                    Main.World.build_data.SetBuildMode(BuildID.Factory, i);
                    BuildHud.List_type = BuildHud.ListType.Infrastructure;
                    return;
                }
            }

            // 4. Rails
            for (int i = 0; i < Main.World.threshold.Rails.Length; i++)
            {
                if (Main.World.threshold.Rails[i].Unlocked)
                {
                    Main.World.build_data.SetBuildMode(BuildID.Rails, i);
                    BuildHud.List_type = BuildHud.ListType.Logistics;
                    return;
                }
            }
        }

        /// <summary>
        /// Maps the selected object to its build id and threshold index, trying the type tests in
        /// sequence so the first match wins. It returns false and leaves build_data unchanged when
        /// the cost entity is hidden, when no type test matches, or when the entry is locked.
        /// </summary>
        private static bool CopySelection(ISelectable user)
        {
            if (!user.Get_user.Cost_entity.Visible) return false;
            if (user is WagonUser wagon)
            {
                // Wagons skip the unlock check and return here with the Logistics list, before the
                // Selection list that every other matched type gets.
                Main.World.build_data.SetBuildMode(BuildID.Train, wagon.entity.Threshold_id);
                BuildHud.List_type = BuildHud.ListType.Logistics;
                BuildHud.Reopen();
                return true;
            }
            else
            if (user is StationPlatformUser platform)
            {
                // Each check indexes a global threshold array with the entity's Threshold_id, so
                // that id has to lie within the array's length.
                if (!Main.World.threshold.Station_platforms[platform.Entity.Threshold_id].Unlocked) return false;
                Main.World.build_data.SetBuildMode(BuildID.StationPlatform, platform.Entity.Threshold_id);
            }
            else
            if (user is ManMadeDecorUser man_made)
            {
                if (!Main.World.threshold.Man_made_decor[man_made.Entity.Threshold_id].Unlocked) return false;
                Main.World.build_data.SetBuildMode(BuildID.ManMade, man_made.Entity.Threshold_id);
            }
            else
            if (user is StationUser station)
            {
                if (!Main.World.threshold.Stations[station.entity.Threshold_id].Unlocked) return false;
                Main.World.build_data.SetBuildMode(BuildID.Station, station.entity.Threshold_id);
            }
            else
            if (user is DistributionCenterUser distribution_center)
            {
                if (!Main.World.threshold.Distribution_centers[distribution_center.entity.Threshold_id].Unlocked) return false;
                Main.World.build_data.SetBuildMode(BuildID.DistributionCenter, distribution_center.entity.Threshold_id);

            } else
            if (user is FactoryUser factory)
            {
                if (!Main.World.threshold.Factories[factory.entity.Threshold_id].Unlocked) return false;
                Main.World.build_data.SetBuildMode(BuildID.Factory, factory.entity.Threshold_id);
            }
            else
            if (user is PlantationUser plantation)
            {
                if (!Main.World.threshold.Plantations[plantation.entity.Threshold_id].Unlocked) return false;
                Main.World.build_data.SetBuildMode(BuildID.Plantation, plantation.entity.Threshold_id);
            }
            else
            if (user is FactoryExpansionUser expansion)
            {
                if (!Main.World.threshold.Factory_expansions[expansion.entity.Threshold_id].Unlocked) return false;
                Main.World.build_data.SetBuildMode(BuildID.FactoryExpansion, expansion.entity.Threshold_id);
            }
            else
            if (user is CityHallUser cityhall)
            {
                if (!Main.World.threshold.City_halls[cityhall.entity.Threshold_id].Unlocked) return false;
                Main.World.build_data.SetBuildMode(BuildID.CityHall, cityhall.entity.Threshold_id);
            }
            else
            if (user is ResidentialBuildingUser residential)
            {
                // City building types need the selected parent to be a city hall, and the entry
                // must be unlocked both globally and in that city's own threshold.
                CityHallUser parent = Main.World.selected.User_parent as CityHallUser;
                if (parent == null) return false;
                if (!Main.World.threshold.Residential_buildings[residential.entity.Threshold_id].Unlocked ||
                    !parent.Threshold.Residential_buildings[residential.entity.Threshold_id].Unlocked) return false;
                Main.World.build_data.SetBuildMode(BuildID.ResidentialBuilding, residential.entity.Threshold_id);
            }
            else
            if (user is CommercialBuildingUser commercial)
            {
                CityHallUser parent = Main.World.selected.User_parent as CityHallUser;
                if (parent == null) return false;
                if (!Main.World.threshold.Commercial_buildings[commercial.entity.Threshold_id].Unlocked ||
                    !parent.Threshold.Commercial_buildings[commercial.entity.Threshold_id].Unlocked) return false;
                Main.World.build_data.SetBuildMode(BuildID.CommercialBuilding, commercial.entity.Threshold_id);
            }
            else
            if (user is CityStorageUser storage)
            {
                CityHallUser parent = Main.World.selected.User_parent as CityHallUser;
                if (parent == null) return false;
                if (!Main.World.threshold.City_storage[storage.entity.Threshold_id].Unlocked ||
                    !parent.Threshold.City_storage[storage.entity.Threshold_id].Unlocked) return false;
                Main.World.build_data.SetBuildMode(BuildID.CityStorage, storage.entity.Threshold_id);
            }
            else
            if (user is ServiceBuildingUser service)
            {
                CityHallUser parent = Main.World.selected.User_parent as CityHallUser;
                if (parent == null) return false;
                if (!Main.World.threshold.Service_buildings[service.entity.Threshold_id].Unlocked ||
                    !parent.Threshold.Service_buildings[service.entity.Threshold_id].Unlocked) return false;
                Main.World.build_data.SetBuildMode(BuildID.ServiceBuilding, service.entity.Threshold_id);
            }
            else
            if (user is RoadUser road)
            {
                // This groups as (city road and locked in its city) or locked globally. A road
                // outside a city needs only the global unlock, while a city road needs both.
                if (road.Is_city && !road.City.Threshold.Roads[road.Entity.Threshold_id].Unlocked ||
                    !Main.World.threshold.Roads[road.Entity.Threshold_id].Unlocked) return false;
                Main.World.build_data.SetBuildMode(BuildID.Road, road.Entity.Threshold_id);
            }
            else
            if (user is CityDecorationUser decoration)
            {
                CityHallUser parent = Main.World.selected.User_parent as CityHallUser;
                if (parent == null) return false;
                if (!Main.World.threshold.City_decorations[decoration.entity.Threshold_id].Unlocked ||
                    !parent.Threshold.City_decorations[decoration.entity.Threshold_id].Unlocked) return false;
                Main.World.build_data.SetBuildMode(BuildID.CityDecoration, decoration.entity.Threshold_id);
            }
            else
            if (user is WarehouseExpansionUser expansion1)
            {
                if (!Main.World.threshold.Warehouse_expansions[expansion1.entity.Threshold_id].Unlocked) return false;
                Main.World.build_data.SetBuildMode(BuildID.WarehouseExpansion, expansion1.entity.Threshold_id);
            }
            else
            if (user.Get_user is BridgeRampUser bridge)
            {
                // This branch tests user.Get_user rather than user and takes the parent from the
                // ramp's Get_select_user. When that parent is a city hall, its threshold must
                // unlock the bridge as well as the global one.
                CityHallUser parent = bridge.Get_select_user as CityHallUser;
                if (parent != null && !parent.Threshold.Bridges[bridge.entity.Threshold_id].Unlocked ||
                    !Main.World.threshold.Bridges[bridge.entity.Threshold_id].Unlocked) return false;
                Main.World.build_data.SetBuildMode(BuildID.Bridge, bridge.entity.Threshold_id);
            }
            else return false;

            // This is reached by every matched type; a type that matched none of the cases
            // returns false above.
            BuildHud.List_type = BuildHud.ListType.Selection;
            BuildHud.Reopen();
            return true;
        }

        /// <summary>
        /// Returns false for every parent, so whenever CopySelection fails, Open always moves on to
        /// GetLast.
        /// </summary>
        private static bool GetFromParent(WorldUser parent)
        {
            return false;
        }
    }
}
