/*
 * Replays recorded arrays of build or remove items by choosing a build mode from the first item,
 * giving it the items and applying it. Build and Remove follow the same order. StartHistoryBuild
 * saves the UI entity, blocks cost tips and enables destruction. A buffer-based mode is tried
 * first, then one chosen by entity type. The items go into Items or Remove_items, and the mode is
 * flipped when asked. EndHistoryBuild validates and applies the mode, then restores the entity.
 * The limitation array is read before the replay and written back by a task queued on
 * remove_tasks, after which the active tutorial reapplies its limitations.
 */
using Microsoft.Xna.Framework;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.World.Tutorial;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Build
{
    public static class BuildByHistory
    {
        public static void Build(BuildItemSettings[] items, bool flipped)
        {
            // An empty array returns before any build data is touched, so block_tips and the
            // destruction setting keep their current values.
            if (items.Length == 0) return;
            // The entity currently held by build_data is kept so EndHistoryBuild can restore it
            // once the replayed mode has run.
            EntityWithIcon entity_old = StartHistoryBuild();
            // The limitation array is read before the mode runs; the task queued at the end of
            // this method writes this same array back through AfterAllRemove.
            GrowArray<BuildItemSettings> _limitations = Main.World.build_data.limitation;

            // The first item decides the mode for the whole array. A terrain, upgrade or
            // signal-change buffer takes precedence, and only otherwise is the first item's entity
            // type used.
            IBuildMode mode = IsOtherMode(items) ?? GetBuildByEntity(items[0].entity, items[0].tile);
            // With no matching mode, tips are unblocked again and no items are added or applied.
            if (mode == null)
            {
                Main.World.build_data.build_cost_ui.block_tips = false;
                return;
            }

            // The items are added before flipping and applying, so ValidateItems and Apply in
            // EndHistoryBuild see them.
            Main.World.build_data.Items.Add(items);
            if (flipped) FlipBM(mode);
            EndHistoryBuild(mode, items[0].entity, entity_old);

            // The delegate closes over the array captured at the start, not over whatever
            // build_data.limitation holds when the task runs.
            Main.World.remove_tasks.Add(delegate { AfterAllRemove(_limitations); }, true);
        }

        public static void Remove(BuildItemSettings[] items, bool flipped)
        {
            if (items.Length == 0) return;
            EntityWithIcon entity_old = StartHistoryBuild();
            GrowArray<BuildItemSettings> _limitations = Main.World.build_data.limitation;

            // Removal uses the same buffer check first; entity-based removers receive the whole
            // item array so some of them can run RemoveAction on it.
            IBuildMode mode = IsOtherMode(items) ?? GetRemoveByEntity(items[0].entity, items);
            if (mode == null)
            {
                Main.World.build_data.build_cost_ui.block_tips = false;
                return;
            }

            // Removed items go into Remove_items rather than Items, which the entity removers
            // chosen by GetRemoveByEntity then work from.
            Main.World.build_data.Remove_items.Add(items);
            if (flipped) FlipBM(mode);
            EndHistoryBuild(mode, items[0].entity, entity_old);

            Main.World.remove_tasks.Add(delegate { AfterAllRemove(_limitations); }, true);
        }

        /// <summary>
        /// Blocks cost tips, invalidates the current build id and turns destruction on in
        /// Limitations. It returns the entity held before the replay so the caller can restore it.
        /// </summary>
        private static EntityWithIcon StartHistoryBuild()
        {
            Main.World.build_data.build_cost_ui.block_tips = true;
            Main.World.build_data.Invalidate(Main.World.build_data.Build_id, false);
            Main.World.Limitations.SetDestruction(true);
            return Main.World.build_data.entity;
        }

        /// <summary>
        /// The replayed entity is set only for the duration of ValidateItems and Apply. The second
        /// Invalidate runs before entity_old is put back.
        /// </summary>
        private static void EndHistoryBuild(IBuildMode mode, EntityWithIcon entity_current, EntityWithIcon entity_old)
        {
            Main.World.build_data.entity = entity_current;
            mode.ValidateItems();
            mode.Apply();
            Main.World.build_data.build_cost_ui.block_tips = false;
            Main.World.build_data.Invalidate(Main.World.build_data.Build_id, false);
            Main.World.build_data.entity = entity_old;

            // In a scenario, destruction is switched off again and the three D_ flags are set to
            // true after every replay.
            if (Main.World.Tutorial is ScenarioSystem)
            {
                Main.World.Limitations.SetDestruction(false);
                Main.World.Limitations.D_trains = true;
                Main.World.Limitations.D_rails = true;
                Main.World.Limitations.D_stations = true;
            }
        }

        /// <summary>
        /// Runs from remove_tasks. It restores the captured limitation array and then lets the
        /// active tutorial (basics, village, expansion or signals) set its limitations again. Other
        /// tutorial types only get the array back.
        /// </summary>
        private static void AfterAllRemove(GrowArray<BuildItemSettings> limitations)
        {
            Main.World.build_data.limitation = limitations;
            if (Main.World.Tutorial is BasicsTutorialSystem basics) basics.SetLimitations();
            else if (Main.World.Tutorial is VillageTutorialSystem village) village.SetLimitations();
            else if (Main.World.Tutorial is ExpansionTutorialSystem expansion) expansion.SetLimitations();
            else if (Main.World.Tutorial is SignalsTutorialSystem signals) signals.SetLimitations();
        }

        /// <summary>
        /// Maps an entity type to a new build mode over the shared build_data, and returns null for
        /// types not listed. A rails entity on a tile at the map edge becomes a train spawner
        /// instead of plain rails. Residential and commercial buildings both use BuildCityBuilding.
        /// </summary>
        public static IBuildMode GetBuildByEntity(EntityBase entity, TileUser tile)
        {
            if (entity is RailsEntity rails)
            {
                if (tile.Is_at_the_edge)
                    return new BuildTrainSpawner(Main.World.build_data, rails);
                return new BuildRails(Main.World.build_data, rails);
            }
            if (entity is RailBridgeEntity bridge) return new BuildRailBridge(Main.World.build_data, bridge);
            else if (entity is TrainDepotEntity depot) return new BuildTrainDepot(Main.World.build_data, depot);
            else if (entity is RailSignalEntity signal) return new BuildRailSignal(Main.World.build_data, signal);
            else if (entity is StationEntity station) return new BuildStation(Main.World.build_data, station);
            else if (entity is StationPlatformEntity platforms) return new BuildStationPlatform(Main.World.build_data, platforms);
            else if (entity is BridgeEntity road_bridge) return new BuildBridge(Main.World.build_data, road_bridge);
            else if (entity is DepositEntity deposit) return new BuildDeposit(Main.World.build_data, deposit);
            else if (entity is TreeEntity tree) return new BuildTree(Main.World.build_data, tree);
            else if (entity is DecoEntity deco) return new BuildDeco(Main.World.build_data, deco);
            else if (entity is FactoryEntity factory) return new BuildFactory(Main.World.build_data, factory);
            else if (entity is PlantationEntity plantation) return new BuildPlantation(Main.World.build_data, plantation);
            else if (entity is FactoryExpansionEntity factory_expansion) return new BuildFactoryExpansion(Main.World.build_data, factory_expansion);
            else if (entity is DistributionCenterEntity distribution) return new BuildDistributionCenter(Main.World.build_data, distribution);
            else if (entity is WarehouseEntity warehouse) return new BuildWarehouse(Main.World.build_data, warehouse);
            else if (entity is WarehouseExpansionEntity warehouse_expansion) return new BuildWarehouseExpansion(Main.World.build_data, warehouse_expansion);
            else if (entity is RoadEntity road) return new BuildRoad(Main.World.build_data, road);
            else if (entity is CityHallEntity city_hall) return new BuildCityHall(Main.World.build_data, city_hall);
            else if (entity is ResidentialBuildingEntity res_building) return new BuildCityBuilding(Main.World.build_data, res_building);
            else if (entity is CommercialBuildingEntity comm_building) return new BuildCityBuilding(Main.World.build_data, comm_building);
            else if (entity is ServiceBuildingEntity serv_building) return new BuildServiceBuilding(Main.World.build_data, serv_building);
            else if (entity is CityStorageEntity city_storage) return new BuildCityStorage(Main.World.build_data, city_storage);
            else if (entity is CityDecorationEntity city_deco) return new BuildCityDecoration(Main.World.build_data, city_deco);
            else if (entity is ManMadeDecorEntity madeFor) return new BuildManMadeDecor(Main.World.build_data, madeFor);
            return null;
        }

        /// <summary>
        /// Only the first item's entity is examined. Five of the city structure types, plus
        /// warehouse expansions, get a RemoveStructure whose callback runs RemoveAction on the same
        /// items. A null return makes Remove stop without adding the items.
        /// </summary>
        public static IBuildMode GetRemoveByEntity(EntityBase entity, BuildItemSettings[] items)
        {
            // Replays skip the confirmation (the popup's Destroy and undo both come here): rails,
            // rail bridges and depots share one remover, and each remover is made without validation.
            if (entity is RailsEntity || entity is RailBridgeEntity || entity is TrainDepotEntity) return new RemoveRails(Main.World.build_data) { override_validation = true };
            else if (entity is RailSignalEntity) return new RemoveRailSignal(Main.World.build_data);
            else if (entity is StationEntity) return new RemoveStation(Main.World.build_data, false);
            else if (entity is StationPlatformEntity) return new RemoveStationPlatform(Main.World.build_data);
            else if (entity is BridgeEntity) return new RemoveBridge(Main.World.build_data);
            else if (entity is DepositEntity) return new RemoveStructure(Main.World.build_data, typeof(DepositUser), false);
            else if (entity is TreeEntity tree) return new RemoveTree(Main.World.build_data, tree);
            else if (entity is DecoEntity deco) return new RemoveDeco(Main.World.build_data, deco);
            else if (entity is FactoryEntity) return new RemoveFactory(Main.World.build_data, false);
            else if (entity is PlantationEntity || entity is FactoryExpansionEntity) return new RemoveFactoryExpansionUser(Main.World.build_data, true);
            else if (entity is DistributionCenterEntity) return new RemoveDistributionCenter(Main.World.build_data);
            else if (entity is WarehouseEntity) return new RemoveWarehouse(Main.World.build_data, false);
            else if (entity is WarehouseExpansionEntity) return new RemoveStructure(Main.World.build_data, typeof(WarehouseExpansionUser), false, () => RemoveAction(items));
            else if (entity is RoadEntity) return new RemoveRoad(Main.World.build_data);
            else if (entity is CityHallEntity) return new RemoveCity(Main.World.build_data, false);
            else if (entity is ResidentialBuildingEntity) return new RemoveStructure(Main.World.build_data, typeof(ResidentialBuildingUser), true, () => RemoveAction(items));
            else if (entity is CommercialBuildingEntity) return new RemoveStructure(Main.World.build_data, typeof(CommercialBuildingUser), false, () => RemoveAction(items));
            else if (entity is ServiceBuildingEntity) return new RemoveStructure(Main.World.build_data, typeof(ServiceBuildingUser), false, () => RemoveAction(items));
            else if (entity is CityStorageEntity) return new RemoveStructure(Main.World.build_data, typeof(CityStorageUser), false, () => RemoveAction(items));
            else if (entity is CityDecorationEntity) return new RemoveStructure(Main.World.build_data, typeof(CityDecorationUser), false, () => RemoveAction(items));
            else if (entity is ManMadeDecorEntity) return new RemoveManMadeDecor(Main.World.build_data);
            return null;
        }

        /// <summary>
        /// Uses the Vector3 that BuildCityBuilding.OnAddStructure stores in an item's buffer (its
        /// city hall's position). It finds the locked user at that position and lets a city hall or
        /// warehouse-expansion holder update its connections. Any other buffer, or any other user
        /// type, does nothing.
        /// </summary>
        private static void RemoveAction(BuildItemSettings[] items)
        {
            if (items.Length == 0) return;

            if (items[0].buffer is not Vector3 position) return;
            WorldUser user = WorldChunkHandler.GetUser(position).objects.Locked;
            if (user is CityHallUser city_hall) city_hall.ConnectionsOnRemove();
            else if (user is IWarehouseExpansionHolder withCon) withCon.ConnectionsOnRemove();
        }

        /// <summary>
        /// Detects replays that are not plain entity builds from the type of the first item's
        /// buffer. It returns null for any other buffer, including an empty array.
        /// </summary>
        private static IBuildMode IsOtherMode(BuildItemSettings[] items)
        {
            if (items.Length == 0) return null;

            // A terrain replay builds the recorded New_entity, while a signal change rebuilds from
            // its Old_entity.
            if (items[0].buffer is BuildTileHistory terrainHistory) return new BuildTile(Main.World.build_data, terrainHistory.New_entity);
            else if (items[0].buffer is UpgradeModeHistory) return new UpgradeMode(Main.World.build_data);
            else if (items[0].buffer is SignalChangeHistory signalHistory) return new BuildRailSignal(Main.World.build_data, signalHistory.Old_entity);
            return null;
        }

        /// <summary>
        /// The flipped flag only affects these three history-based modes; entity-based modes ignore
        /// it.
        /// </summary>
        private static void FlipBM(IBuildMode mode)
        {
            if (mode is BuildTile terrain) terrain.FlipHistory();
            else if (mode is UpgradeMode upgrade) upgrade.FlipHistory();
            else if (mode is BuildRailSignal signal) signal.FlipHistory();
        }
    }
}
