/*
 * Lets the player pick buildings or roads and replace each one with the next entity in its upgrade
 * chain. While the left mouse button is held, every tile in the selection rectangle is scanned.
 * Otherwise only the tile under the cursor is checked, and each upgradable user becomes a
 * BuildItemSettings entry in both Items and Remove_items. The first upgrade entity found fixes the
 * mode's target, and later users are accepted only if they upgrade to that same entity. Apply
 * upgrades each buildable item to the new entity stored in its UpgradeModeHistory buffer. For
 * roads, Apply then detaches and re-attaches the services, storages and stations on those roads
 * and refreshes the neighbouring road links.
 */
using Microsoft.Xna.Framework;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Build
{
    public class UpgradeMode : BuildMode
    {
        /// <summary>
        /// The target upgrade entity for this selection. It stays null until the first upgradable
        /// user is found, and Invalidate resets it.
        /// </summary>
        private EntityWithIcon entity = null;
        /// <summary>
        /// Passed to the static GetUpgradeEntity as the owner that a user's city or select user
        /// must match. Invalidate clears it.
        /// </summary>
        private WorldUser parent = null;
        /// <summary>
        /// Neighbouring road users gathered by GetRoadLinks. The list keeps growing across updates
        /// until Invalidate clears it, and Apply refreshes each entry's variation and direction.
        /// </summary>
        GrowArray<IRoadUser> road_links;

        public override EntityWithIcon Entity => entity;

        public UpgradeMode(BuildData build_data) : base(build_data) 
        {
            road_links = new GrowArray<IRoadUser>(8);
            build_data.build_cost_ui.AddLMBToDrag();
            build_data.build_cost_ui.AddRMBToCancel();
        }
        /// <summary>
        /// Resets the target entity, owner and collected road links so the next selection starts
        /// empty.
        /// </summary>
        public override void Invalidate()
        {
            entity = null;
            parent = null;
            road_links.Clear();
        }

        /// <summary>
        /// Holding the left button extends the selection over the drag rectangle. Otherwise the
        /// cursor position is stored in last_position and the hovered tile is checked.
        /// </summary>
        public override void Update()
        {
            if (Main.mouse.left == KeyState.Hold) UpdateDrag();
            else
            {
                last_position = Main.mouse.mouse_world_clamped;
                UpdatePan();
            }

            // Road targets re-collect their neighbour links every frame so that Apply can refresh
            // them.
            if (entity is RoadEntity) GetRoadLinks();
        }

        /// <summary>
        /// An item is upgraded only if it can be built, carries an UpgradeModeHistory buffer and
        /// its user has not been destroyed. It receives the history's New_entity, which after
        /// FlipHistory is the previous entity.
        /// </summary>
        public override void Apply()
        {
            for (int i = 0; i < build_data.Items.Count; i++) if (build_data.Items[i].Can_build)
            {
                if (build_data.Items[i].buffer is UpgradeModeHistory history && !build_data.Items[i].world_user.destroyed)
                {
                    Upgrade(build_data.Items[i].world_user, history.New_entity);
                }
            }

            // After a road upgrade, the buildings attached to each surviving road are collected
            // and removed from the roads. RemoveRoad.AddServicesToRoads then attaches them again,
            // and every gathered neighbour link recomputes its variation and direction.
            if (entity is RoadEntity)
            {
                GrowArray<ServiceBuildingUser> services = new GrowArray<ServiceBuildingUser>(2);
                GrowArray<IStorage> storages = new GrowArray<IStorage>(2);
                GrowArray<StationUser> stations = new GrowArray<StationUser>(2);
                for (int i = 0; i < build_data.Items.Count; i++) if (build_data.Items[i].Can_build)
                {
                    // This block runs only for a road target, so every buildable item is expected
                    // to hold a RoadUser.
                    RoadUser road = (RoadUser)build_data.Items[i].world_user;

                    if (road.destroyed == false)
                    {
                        road.InvalidateBuildings();
                        road.GetVariationAndDirection();

                        for (int j = 0; j < road.Services.Count; j++)
                        {
                            services.Add(road.Services[j].User);
                            road.Services[j].User.RemoveFromRoads();
                        }
                        for (int j = 0; j < road.Storage.Count; j++)
                        {
                            storages.Add(road.Storage[j].User);
                            road.Storage[j].User.RemoveFromRoads();
                        }
                        for (int j = 0; j < road.Stations.Count; j++)
                        {
                            stations.AddSingle(road.Stations[j].User);
                            road.Stations[j].User.RemoveFromRoads();
                        }
                    }
                }
                RemoveRoad.AddServicesToRoads(services, storages, stations);

                for (int i = 0; i < road_links.Count; i++)
                {
                    road_links[i].GetVariationAndDirection();
                }
            }
        }

        public override bool NeedsUpdate() => true;

        /// <summary>
        /// Swaps the old and new entity in every buildable item's history. Running Apply afterwards
        /// reverts those items to their previous entity.
        /// </summary>
        public void FlipHistory()
        {
            for (int i = 0; i < build_data.Items.Count; i++) if (build_data.Items[i].Can_build)
            {
                if (build_data.Items[i].buffer is UpgradeModeHistory history)
                {
                    build_data.Items.Items[i].buffer = history.Flip();
                }
            }
        }

        public override void ValidateItems()
        {
            base.ValidateItems();

            // When the removed items are roads, they are copied into Items before validation.
            if (build_data.Remove_items.Count > 0 && build_data.Remove_items[0].entity is RoadEntity) build_data.Remove_items.CopyTo(build_data.Items);

            // With no items there is nothing to validate; otherwise the first item's entity becomes the mode's target.
            if (build_data.Items.Count == 0) return;
            entity = build_data.Items[0].entity;

            // An item is bound to the tile's locked object if that object's cost entity has the
            // same type as the item's entity. Otherwise it is bound to the tile's road, but only
            // when the target is a road. Any other item is marked invalid.
            for (int i = 0; i < build_data.Items.Count; i++)
            {
                var locked = build_data.Items[i].tile.objects.Locked;
                if (locked != null && locked.Cost_entity.GetType() == build_data.Items[i].entity.GetType())
                {
                    build_data.Items[i].world_user = locked;
                }
                else
                {
                    var road = build_data.Items[i].tile.GetUser<RoadUser>();
                    if (road != null && entity is RoadEntity)
                    {
                        build_data.Items[i].world_user = road;
                    }
                    else
                    {
                        //No building or road, cannot upgrade
                        build_data.Items[i].invalid = true;
                    }
                }
            }

            if (build_data.Items.Count > 0 && build_data.Items[0].entity is RoadEntity)
            {
                GetRoadLinks();
            }
        }

        /// <summary>
        /// The tile's locked object is preferred over its road. If the user can be upgraded, the
        /// target entity is set from it and an entry is added.
        /// </summary>
        private void UpdatePan()
        {
            TileUser tile = WorldChunkHandler.GetUser(last_position);
            WorldUser user = tile.objects.Locked ?? tile.GetUser<RoadUser>();
            if (CanUpgrade(user))
            {
                entity = GetUpgradeEntity(user);
                AddSettings(user);
            }
        }
        private void UpdateDrag()
        {
            UpdatePan();
            build_data.draw_selection_rectangle = true;

            // The loops include both corners, so a second corner below the first on either axis
            // scans nothing. For example, corners (2, 3) and (4, 3) give x = 2 and z = 0, which
            // scans tiles (2,3), (3,3) and (4,3).
            BuildData.GetRectangle(out Vector3 first, out Vector3 second);
            int x = (int)(second.X - first.X);
            int z = (int)(second.Z - first.Z);
            for (int ix = 0; ix <= x; ix++)
            {
                for (int iz = 0; iz <= z; iz++)
                {
                    TryAddSettings(WorldChunkHandler.GetUser(new Vector3(first.X + ix, 0, first.Z + iz)));
                }
            }
        }
        /// <summary>
        /// True when the user has an upgrade, and either no target is chosen yet or the upgrade is
        /// the current target. A user that upgrades to a different entity is rejected.
        /// </summary>
        private bool CanUpgrade(WorldUser user)
        {
            EntityWithCost upgrade = GetUpgradeEntity(user);
            return upgrade != null && (entity == null || upgrade == entity);
        }
        private EntityWithCost GetUpgradeEntity(WorldUser user) => GetUpgradeEntity(parent, user);
        /// <summary>
        /// Matches the user against the six supported types and returns that type's next upgrade
        /// entity. It returns null for any other type, or when a non-null parent differs from the
        /// user's city, or, for roads and city halls, from the select user or the hall itself.
        /// </summary>
        private static EntityWithCost GetUpgradeEntity(WorldUser parent, WorldUser user)
        {
            if (user is CityHallUser cityhall)
            {
                if (parent != null && parent != cityhall) return null;
                parent = cityhall;
                return ((CityHallEntity)cityhall.entity).Upgrade.Entity;
            }
            if (user is ResidentialBuildingUser residential)
            {
                if (parent != null && parent != residential.City) return null;
                parent = residential.City;
                return residential.Entity.Upgrade.Entity;
            }
            if (user is RoadUser road)
            {
                if (parent != null && parent != road.Get_select_user) return null;
                parent = road.Get_select_user;
                return road.Entity.Upgrade.Entity;
            }
            if (user is ServiceBuildingUser service)
            {
                if (parent != null && parent != service.City) return null;
                parent = service.City;
                return service.entity.Upgrade.Entity;
            }
            if (user is CommercialBuildingUser commercial_building)
            {
                if (parent != null && parent != commercial_building.City) return null;
                parent = commercial_building.City;
                return ((CommercialBuildingEntity)commercial_building.entity).Upgrade.Entity;
            }
            if (user is CityStorageUser city_storage)
            {
                if (parent != null && parent != city_storage.City) return null;
                parent = city_storage.City;
                return city_storage.Entity.Upgrade.Entity;
            }

            return null;
        }
        /// <summary>
        /// The first accepted user fixes the target entity. Users already present in Items are
        /// skipped, so dragging over the same tile twice adds one entry.
        /// </summary>
        private void TryAddSettings(TileUser tile)
        {
            var user = tile.objects.Locked ?? tile.GetUser<RoadUser>();
            if (!CanUpgrade(user)) return;

            if (entity == null)
            {
                entity = GetUpgradeEntity(user);
            }
            else if (entity != GetUpgradeEntity(user)) return;

            for (int i = 0; i < build_data.Items.Count; i++)
            {
                if (build_data.Items[i].world_user == user) return;
            }
            AddSettings(user);
        }
        /// <summary>
        /// The same settings object is added to Items and to Remove_items. Its entity is then set
        /// to the user's current cost entity.
        /// </summary>
        private void AddSettings(WorldUser user)
        {
            BuildItemSettings settings = GetSettings(parent, user);
            build_data.Items.Add(settings);
            settings.entity = user.Cost_entity;
            build_data.Remove_items.Add(settings);
        }

        /// <summary>
        /// Copies the user's position and tile, plus the direction and variation for structures.
        /// The entry is marked invalid when UpgradeIsValid fails, and the history records the
        /// current and upgraded entity.
        /// </summary>
        public static BuildItemSettings GetSettings(WorldUser parent, WorldUser user)
        {
            BuildItemSettings settings = new BuildItemSettings();
            settings.world_user = user;
            settings.position = user.position;
            settings.tile = user.tile;
            settings.invalid = !UpgradeIsValid(user);
            settings.entity = GetUpgradeEntity(parent, user);
            settings.buffer = new UpgradeModeHistory(settings);

            if (user is StructureUser structure)
            {
                settings.direction = structure.Direction;
                settings.frame = structure.Variation;
            }

            return settings;
        }
        /// <summary>
        /// In edit mode every upgrade is allowed. Otherwise the target's threshold must be unlocked
        /// both world-wide and in the user's city, and any type not listed is refused.
        /// </summary>
        private static bool UpgradeIsValid(WorldUser user)
        {
            if (Main.World.edit_mode) return true;

            if (user is CityHallUser cityhall)
            {
                CityHallEntity entity = ((CityHallEntity)cityhall.entity).Upgrade.Entity;
                if (!Main.World.threshold.City_halls[entity.Threshold_id].Unlocked)
                {
                    return false;
                }
                // A city hall also needs happiness of at least 1 and as many inhabitants as the
                // current entity's Upgrade_population.
                if (cityhall.GetHappiness() < 1f || cityhall.Inhabitants < ((CityHallEntity)cityhall.entity).Upgrade_population)
                {
                    return false;
                }
                return true;
            }
            if (user is ResidentialBuildingUser residential)
            {
                ResidentialBuildingEntity entity = residential.Entity.Upgrade.Entity;
                return Main.World.threshold.Residential_buildings[entity.Threshold_id].Unlocked
                    && residential.City.Threshold.Residential_buildings[entity.Threshold_id].Unlocked;
            }
            // Roads must also belong to a city, because the city's own road threshold is then
            // checked.
            if (user is RoadUser road)
            {
                if (!Main.World.threshold.Roads[road.Entity.Upgrade.Entity.Threshold_id].Unlocked) return false;
                if (!road.Is_city) return false;
                return road.City.Threshold.Roads[road.Entity.Upgrade.Entity.Threshold_id].Unlocked;
            }
            if (user is CityStorageUser storageUser)
            {
                CityStorageEntity entity = storageUser.Entity.Upgrade.Entity;
                return Main.World.threshold.City_storage[entity.Threshold_id].Unlocked
                    && storageUser.City.Threshold.City_storage[entity.Threshold_id].Unlocked;
            }
            if (user is CommercialBuildingUser comm)
            {
                CommercialBuildingEntity entity = ((CommercialBuildingEntity)comm.entity).Upgrade.Entity;
                return Main.World.threshold.Commercial_buildings[entity.Threshold_id].Unlocked
                    && comm.City.Threshold.Commercial_buildings[entity.Threshold_id].Unlocked;
            }
            if (user is ServiceBuildingUser service)
            {
                ServiceBuildingEntity entity = service.entity.Upgrade.Entity;
                return Main.World.threshold.Service_buildings[entity.Threshold_id].Unlocked
                    && service.City.Threshold.Service_buildings[entity.Threshold_id].Unlocked;
            }

            return false;
        }

        /// <summary>
        /// Calls the upgrade method for the user's concrete type with the entity cast to that type.
        /// Users of other types are left unchanged.
        /// </summary>
        private static void Upgrade(WorldUser user, EntityWithCost entity)
        {
            if (user is CityHallUser cityhall)
            {
                cityhall.Upgrade(entity as CityHallEntity);
                return;
            }
            if (user is ResidentialBuildingUser residential)
            {
                residential.Upgrade(entity as ResidentialBuildingEntity);
                return;
            }
            if (user is RoadUser road)
            {
                road.Upgrade(entity as RoadEntity);
                return;
            }
            if (user is CityStorageUser city_storage)
            {
                city_storage.Upgrade(entity as CityStorageEntity);
                return;
            }
            if (user is CommercialBuildingUser comm)
            {
                comm.Upgrade(entity as CommercialBuildingEntity);
                return;
            }
            if (user is ServiceBuildingUser service)
            {
                service.Upgrade(entity as ServiceBuildingEntity);
                return;
            }
        }

        /// <summary>
        /// Each buildable item is cast to RoadUser, so this may only run while the items are roads.
        /// </summary>
        private void GetRoadLinks()
        {
            for (int i = 0; i < build_data.Items.Count; i++) if (build_data.Items[i].Can_build) AddDummy((RoadUser)build_data.Items[i].world_user);
        }
        /// <summary>
        /// Checks all eight tiles around the road, diagonals included.
        /// </summary>
        private void AddDummy(RoadUser user)
        {
            AddRoadLinkFromTile(user.tile.ConnectionTopLeft);
            AddRoadLinkFromTile(user.tile.ConnectionTop);
            AddRoadLinkFromTile(user.tile.ConnectionTopRight);
            AddRoadLinkFromTile(user.tile.ConnectionLeft);
            AddRoadLinkFromTile(user.tile.ConnectionRight);
            AddRoadLinkFromTile(user.tile.ConnectionBottomLeft);
            AddRoadLinkFromTile(user.tile.ConnectionBottom);
            AddRoadLinkFromTile(user.tile.ConnectionBottomRight);
        }
        private void AddRoadLinkFromTile(TileUser tile)
        {
            IRoadUser road = tile.GetRoadUser();
            // A neighbour counts only if its select user is the world's currently selected parent.
            if (road != null && road.Get_select_user == Main.World.selected.User_parent) road_links.AddSingle(road);
        }
    }
    /// <summary>
    /// Holds an item's entity before and after the upgrade, and is stored as the item's buffer.
    /// </summary>
    public struct UpgradeModeHistory
    {
        public EntityWithCost Old_entity { get; private set; }
        public EntityWithCost New_entity { get; private set; }

        public UpgradeModeHistory(BuildItemSettings settings)
        {
            Old_entity = settings.world_user.Cost_entity;
            New_entity = settings.entity;
        }

        /// <summary>
        /// Returns a copy with the two entities swapped, which turns an upgrade into its reversal.
        /// </summary>
        public UpgradeModeHistory Flip()
        {
            return new UpgradeModeHistory()
            {
                New_entity = Old_entity,
                Old_entity = New_entity,
            };
        }
    }
}
