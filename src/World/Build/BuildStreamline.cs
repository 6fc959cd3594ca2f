/*
 * Switches the build mode to the entity the player picked from the selected structure's build
 * list, after committing the current cost. GetNext dispatches on the selected parent's type: city
 * hall, factory or station. Each overload first checks that the parent's entity accepts the picked
 * entity, then maps the entity type to a build id and sets that mode only when the matching
 * threshold slot is unlocked, or when the world is in edit mode. If the build id changed, the
 * build HUD list switches to selection and reopens.
 */
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;

using static Sweet_Transit.Main;
using static Sweet_Transit.UIPresets.BuildMode.BuildHud;

namespace Sweet_Transit.World.Build
{
    public static class BuildStreamline
    {
        public static void GetNext(EntityWithCost entity)
        {
            // The cost gathered so far is applied and then cleared, so the next mode starts with
            // an empty cost.
            Main.World.build_data.Cost.ApplyCost();
            Main.World.build_data.Cost.Clear();

            // The previous build id is kept so that a change can be detected after dispatch.
            BuildID op = Main.World.build_data.Build_id;

            // -

            if (Main.World.selected.User_parent is CityHallUser city)
            {
                // City:
                GetNext(city, entity);
            }
            else if (Main.World.selected.User_parent is FactoryUser factory)
            {
                // Factory:
                GetNext(factory, entity);
            }
            else if (Main.World.selected.User_parent is StationUser station)
            {
                // Station:
                GetNext(station, entity);
            }

            // -

            if (op != Main.World.build_data.Build_id)
            {
                // The HUD is reset only when a new mode was actually set. Locked entities and
                // other parent types leave it alone.
                List_type = ListType.Selection;
                Reopen();
            }
        }
        // -

        public static void GetNext(CityHallUser user, EntityWithCost entity)
        {
            // Not valid?
            if (!((CityHallEntity)user.entity).Valid(entity)) return;

            // - -

            if (entity is ResidentialBuildingEntity)
            {
                // A city needs both the world threshold and its own threshold unlocked. Because &&
                // binds tighter than ||, edit mode alone is enough. For example, world unlocked
                // but city locked means no change outside edit mode.
                if (Main.World.threshold.Residential_buildings[entity.Threshold_id].Unlocked && user.Threshold.Residential_buildings[entity.Threshold_id].Unlocked || Main.World.edit_mode)
                {
                    Main.World.build_data.SetBuildMode(BuildID.ResidentialBuilding, entity.Threshold_id);
                    return;
                }
            }

            // -

            if (entity is CommercialBuildingEntity)
            {
                if (Main.World.threshold.Commercial_buildings[entity.Threshold_id].Unlocked && user.Threshold.Commercial_buildings[entity.Threshold_id].Unlocked || Main.World.edit_mode)
                {
                    Main.World.build_data.SetBuildMode(BuildID.CommercialBuilding, entity.Threshold_id);
                    return;
                }
            }

            // -

            if (entity is CityDecorationEntity)
            {
                if (Main.World.threshold.City_decorations[entity.Threshold_id].Unlocked && user.Threshold.City_decorations[entity.Threshold_id].Unlocked || Main.World.edit_mode)
                {
                    Main.World.build_data.SetBuildMode(BuildID.CityDecoration, entity.Threshold_id);
                    return;
                }
            }

            // -

            if (entity is CityStorageEntity)
            {
                if (Main.World.threshold.City_storage[entity.Threshold_id].Unlocked && user.Threshold.City_storage[entity.Threshold_id].Unlocked || Main.World.edit_mode)
                {
                    Main.World.build_data.SetBuildMode(BuildID.CityStorage, entity.Threshold_id);
                    return;
                }
            }

            // -

            if (entity is ServiceBuildingEntity)
            {
                if (Main.World.threshold.Service_buildings[entity.Threshold_id].Unlocked && user.Threshold.Service_buildings[entity.Threshold_id].Unlocked || Main.World.edit_mode)
                {
                    Main.World.build_data.SetBuildMode(BuildID.ServiceBuilding, entity.Threshold_id);
                    return;
                }
            }

            // -

            if (entity is RoadEntity)
            {
                if (Main.World.threshold.Roads[entity.Threshold_id].Unlocked && user.Threshold.Roads[entity.Threshold_id].Unlocked || Main.World.edit_mode)
                {
                    Main.World.build_data.SetBuildMode(BuildID.Road, entity.Threshold_id);
                    return;
                }
            }

            // -

            if (entity is BridgeEntity)
            {
                if (Main.World.threshold.Bridges[entity.Threshold_id].Unlocked && user.Threshold.Bridges[entity.Threshold_id].Unlocked || Main.World.edit_mode)
                {
                    // Bridge is the last check, so no return is needed after it.
                    Main.World.build_data.SetBuildMode(BuildID.Bridge, entity.Threshold_id);
                }
            }
        }
        public static void GetNext(FactoryUser user, EntityWithCost entity)
        {
            // Not valid?
            if (!((FactoryEntity)user.entity).Valid(entity)) return;

            // - -

            if (entity is PlantationEntity)
            {
                // Factory entries depend only on the world threshold, not on a per-factory one.
                if (Main.World.threshold.Plantations[entity.Threshold_id].Unlocked || Main.World.edit_mode)
                {
                    Main.World.build_data.SetBuildMode(BuildID.Plantation, entity.Threshold_id);
                    return;
                }
            }

            // -

            if (entity is FactoryExpansionEntity)
            {
                if (Main.World.threshold.Factory_expansions[entity.Threshold_id].Unlocked || Main.World.edit_mode)
                {
                    Main.World.build_data.SetBuildMode(BuildID.FactoryExpansion, entity.Threshold_id);
                    return;
                }
            }

            // -

            if (entity is BridgeEntity)
            {
                if (Main.World.threshold.Bridges[entity.Threshold_id].Unlocked || Main.World.edit_mode)
                {
                    Main.World.build_data.SetBuildMode(BuildID.Bridge, entity.Threshold_id);
                }
            }
        }
        public static void GetNext(StationUser user, EntityWithCost entity)
        {
            // The station's entity decides which entities may be built from it before any
            // threshold is checked.
            if (!user.entity.Valid(entity)) return;

            // - -

            if (entity is StationPlatformEntity)
            {
                // Platforms use the world threshold slot given by the entity's Threshold_id, or
                // edit mode.
                if (Main.World.threshold.Station_platforms[entity.Threshold_id].Unlocked || Main.World.edit_mode)
                {
                    Main.World.build_data.SetBuildMode(BuildID.StationPlatform, entity.Threshold_id);
                    return;
                }
            }

            // -

            if (entity is BridgeEntity)
            {
                if (Main.World.threshold.Bridges[entity.Threshold_id].Unlocked || Main.World.edit_mode)
                {
                    Main.World.build_data.SetBuildMode(BuildID.Bridge, entity.Threshold_id);
                }
            }
        }
    }
}
