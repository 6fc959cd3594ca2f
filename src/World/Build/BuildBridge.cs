/*
 * Lets the player drag out a bridge from a building that implements IBridgeHolder, then builds it.
 * While the left button is held, Update calls UpdateDrag, which walks tiles from the press point
 * toward the cursor and queues a ramp at each end with spans between. If any tile fails its test
 * or lies beyond the holder's build distance, every item is flagged invalid. ValidateItems
 * recounts the buildable items into parts, and Apply turns them into ramp and span users joined by
 * one BridgeData. Before building, Apply detaches buildings from replaced roads and reattaches
 * them afterwards.
 */
using System;
using Microsoft.Xna.Framework;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Build;

public class BuildBridge : BuildMode
{
    /// <summary>
    /// Button state as of the last Update; NeedsUpdate compares it with the live state.
    /// </summary>
    bool holding;
    /// <summary>
    /// Combined with &amp;= across every check of a drag, so one failing tile makes it false; Apply
    /// does nothing while it is false.
    /// </summary>
    bool valid;
    /// <summary>
    /// Number of tiles along the drag after clamping, later recounted by ValidateItems; Apply
    /// assigns roles by this count.
    /// </summary>
    int parts;

    BridgeEntity entity;
    public override EntityWithIcon Entity => null;

    /// <summary>
    /// Recomputed on every access, so the result changes once the first item's buffer holds a
    /// position.
    /// </summary>
    WorldUser User
    {
        get
        {
            return GetUser();
        }
    }

    /// <summary>
    /// In edit mode the entity's limit is lifted, so the clamp and the forward helper in UpdateDrag
    /// are unbounded.
    /// </summary>
    int Max_length
    {
        get
        {
            if (!Main.World.edit_mode)
            {
                return entity.Max_length;
            }
            return int.MaxValue;
        }
    }

    public BuildBridge(BuildData build_data, BridgeEntity entity)
        : base(build_data)
    {
        this.entity = entity;

        build_data.build_cost_ui.AddLMBToDrag();
        build_data.build_cost_ui.AddRMBToCancel();
    }

    /// <summary>
    /// Forces a refresh on press or release even when the base reports nothing to do, so the switch
    /// between preview and drag is immediate.
    /// </summary>
    public override bool NeedsUpdate()
    {
        return base.NeedsUpdate() || holding != (Main.mouse.left == STMG.Utility.KeyState.Holding);
    }

    public override void Update()
    {
        last_position = Main.mouse.mouse_world_clamped;
        holding = Main.mouse.left == STMG.Utility.KeyState.Holding;

        // Reset each frame; only checks that turn it false follow.
        valid = User != null && User is IBridgeHolder;
        parts = 0;
        if (User is CityHallUser cityHallUser)
        {
            build_data.distance = cityHallUser.GetBuildDistance();
        }
        else if (User is FactoryUser factoryUser)
        {
            // Example: Chunk_radius 2 and ST_range_production 0.5 give 2 × chunk_size × 1.5, that
            // is three chunk widths.
            build_data.distance = ((FactoryEntity)factoryUser.entity).Chunk_radius * Chunk.chunk_size * (Main.World.Limitations.ST_range_production + 1f);
        }
        else if (User is WarehouseUser)
        {
            build_data.distance = Main.World.warehouse.Entity.Chunk_radius * Chunk.chunk_size * (Main.World.Limitations.ST_range_warehouse + 1f);
        }
        else if (User is StationUser stationUser)
        {
            // Stations and distribution centers use their chunk radius alone, with no range bonus.
            build_data.distance = stationUser.entity.Chunk_radius * Chunk.chunk_size;
        }
        else if (User is DistributionCenterUser distributionCenterUser)
        {
            build_data.distance = distributionCenterUser.Entity.Chunk_radius * Chunk.chunk_size;
        }

        // While dragging, the queue is built from the drag; otherwise only the helper at the
        // cursor tile is shown.
        if (holding)
        {
            UpdateDrag();
            return;
        }
        build_data.build_cost_ui.SetDescription(Main.data.Localization.GetBuildMode("tip_drag_to_build"));
        BuildRailBridge.AddHelperAnyDirection(build_data, last_position);
    }

    public override void Apply()
    {
        if (!valid || build_data.Items.Count == 0)
        {
            return;
        }
        GrowArray<ServiceBuildingUser> services = new GrowArray<ServiceBuildingUser>(2);
        GrowArray<IStorage> storage_to_reassign = new GrowArray<IStorage>(2);
        GrowArray<StationUser> stations = new GrowArray<StationUser>(2);
        build_data.history.SeparateRemoveItems(typeof(RoadEntity));
        build_data.history.SeparateRemoveItems(typeof(StationPlatformEntity));
        // Roads being replaced have their services, storage and stations detached before
        // base.Apply. Each loop takes entry 0 until the list is empty, so it ends only as
        // RemoveFromRoads shrinks that list.
        for (int i = 0; i < build_data.Remove_items.Count; i++)
        {
            if (build_data.Remove_items[i].world_user is RoadUser roadUser && roadUser.CanDestroy() && !build_data.Remove_items[i].invalid)
            {
                roadUser.InvalidateBuildings();
                BuildStructure.GenerateRemoveParticles(roadUser.tile);
                while (roadUser.Services.Count > 0)
                {
                    services.Add(roadUser.Services[0].User);
                    roadUser.Services[0].User.RemoveFromRoads();
                }
                while (roadUser.Storage.Count > 0)
                {
                    storage_to_reassign.Add(roadUser.Storage[0].User);
                    roadUser.Storage[0].User.RemoveFromRoads();
                }
                while (roadUser.Stations.Count > 0)
                {
                    stations.AddSingle(roadUser.Stations[0].User);
                    roadUser.Stations[0].User.RemoveFromRoads();
                }
            }
        }
        base.Apply();
        DynamicArray<BuildItemSettings> items = build_data.Items;
        RoadInfoFinder roadInfo = new RoadInfoFinder();
        BridgeData bridgeData = new BridgeData((IBridgeHolder)User);
        // The two ramps are kept outside the array; for example parts 5 gives three spans with
        // bridge_id 0 to 2.
        if (parts > 2)
        {
            bridgeData.bridges = new BridgeUser[parts - 2];
        }
        // j walks all items but k counts only buildable ones, so skipped items do not shift the
        // ramp and span roles. The loop relies on there being at least parts buildable items, as
        // counted by ValidateItems.
        for (int j = 0, k = 0; k < parts; j++)
        {
            if (items[j].Can_build)
            {
                if (k == 0)
                {
                    BridgeRampUser rampStart = new BridgeRampUser(items[j], bridgeData);
                    roadInfo.Add(rampStart, false);
                    bridgeData.ramp_start = rampStart;
                    items[j].tile.SetUser(rampStart);
                }
                else if (k == parts - 1)
                {
                    BridgeRampUser rampEnd = new BridgeRampUser(items[j], bridgeData);
                    roadInfo.Add(rampEnd, false);
                    bridgeData.ramp_end = rampEnd;
                    items[j].tile.SetUser(rampEnd);
                }
                else
                {
                    BridgeUser span = new BridgeUser(items[j], bridgeData);
                    bridgeData.bridges[k - 1] = span;
                    span.bridge_id = k - 1;
                    // A span over rails or road is added alongside the existing user; on a bare
                    // tile it becomes the tile's user.
                    if (items[j].tile.objects.Has_rails || items[j].tile.objects.Has_road)
                    {
                        items[j].tile.AddUser(span);
                    }
                    else
                    {
                        items[j].tile.SetUser(span);
                    }
                }
                BuildStructure.GenerateBuildParticles(items[j].tile);
                k++;
            }
        }
        // The bridge is registered with its holder before Create.
        bridgeData.Parent.AddBridge(bridgeData);
        bridgeData.Create();
        // Road-linked holders fill road info, refresh their connections and redraw the roads
        // around both ramps before the bridge picks its variation. Warehouse and station holders
        // skip these road steps.
        if (User is CityHallUser cityHallUser)
        {
            roadInfo.GatherData();
            roadInfo.Populate();
            cityHallUser.ConnectionsOnBuild();
            GrowArray<IRoadUser> roadUsers = new GrowArray<IRoadUser>(8);
            BuildRoad.AppendGraphicsUpdate(bridgeData.ramp_start.tile, roadUsers);
            BuildRoad.AppendGraphicsUpdate(bridgeData.ramp_end.tile, roadUsers);
            BuildRoad.RoadGraphicsUpdate(roadUsers);
            bridgeData.GetVariationAndDirection();
        }
        else if (User is FactoryUser factoryUser)
        {
            roadInfo.GatherData();
            roadInfo.Populate();
            factoryUser.Settings.ConnectionsOnBuild();
            GrowArray<IRoadUser> roadUsers = new GrowArray<IRoadUser>(8);
            BuildRoad.AppendGraphicsUpdate(bridgeData.ramp_start.tile, roadUsers);
            BuildRoad.AppendGraphicsUpdate(bridgeData.ramp_end.tile, roadUsers);
            BuildRoad.RoadGraphicsUpdate(roadUsers);
            bridgeData.GetVariationAndDirection();
        }
        else if (User is WarehouseUser)
        {
            Main.World.warehouse.ConnectionsOnBuild();
        }
        else if (User is DistributionCenterUser distributionCenterUser)
        {
            roadInfo.GatherData();
            roadInfo.Populate();
            distributionCenterUser.ConnectionsOnBuild();
            GrowArray<IRoadUser> roadUsers = new GrowArray<IRoadUser>(8);
            BuildRoad.AppendGraphicsUpdate(bridgeData.ramp_start.tile, roadUsers);
            BuildRoad.AppendGraphicsUpdate(bridgeData.ramp_end.tile, roadUsers);
            BuildRoad.RoadGraphicsUpdate(roadUsers);
            bridgeData.GetVariationAndDirection();
        }
        else if (User is StationUser stationUser)
        {
            stationUser.ConnectionsOnBuild();
            BuildRails.IncrementNoPath();
        }
        // Buildings detached from replaced roads are reattached to the new road network.
        RemoveRoad.AddServicesToRoads(services, storage_to_reassign, stations);
    }

    /// <summary>
    /// Parts is recounted here from the buildable items, replacing the tile count set by the drag.
    /// </summary>
    public override void ValidateItems()
    {
        base.ValidateItems();
        valid = User is IBridgeHolder;
        parts = 0;
        for (int i = 0; i < build_data.Items.Count; i++)
        {
            if (build_data.Items[i].Can_build)
            {
                parts++;
            }
        }
        // End tiles get the same test as in AddRamp but without its exception for replaced roads
        // or platforms.
        for (int j = 0, k = 0; j < build_data.Items.Count; j++)
        {
            if (build_data.Items[j].Can_build)
            {
                if (k == 0 || k == parts - 1)
                {
                    valid &= BuildTest.Base(build_data.Items[j].tile, true) && !BridgeEntity.Collision.Collides(Main.World.collisions[1], build_data.Items[j].tile.Position);
                }
                else
                {
                    valid &= BuildTest.RailBridge(build_data.Items[j].tile, 5, build_data.Items[j].direction, 0);
                }
                k++;
            }
        }
    }

    /// <summary>
    /// The first item's buffer position leads to the holder locked on that tile; the result is null
    /// if that object is not an IBridgeHolder. Without a position, the selection dummy or the
    /// selected building is used.
    /// </summary>
    WorldUser GetUser()
    {
        if (build_data.Items.Count > 0 && build_data.Items[0].buffer is Vector3 position)
        {
            return (WorldChunkHandler.GetUser(position).objects.Locked as IBridgeHolder) as WorldUser;
        }
        return build_data.selection_dummy ?? Main.World.selected.User_parent;
    }

    void UpdateDrag()
    {
        // Tile where the left button was pressed, the fixed end of the drag.
        Vector3 start = WorldChunkHandler.ClampToTile(Main.mouse.mouse_world_left);
        // Press and cursor on one tile means no drag yet, so only the helper is shown.
        if (start == this.last_position)
        {
            build_data.build_cost_ui.SetDescription(Main.data.Localization.GetBuildMode("tip_drag_to_build"));
            BuildRailBridge.AddHelperAnyDirection(build_data, this.last_position);
            return;
        }
        // A local copy, so GetDirection's ref adjustment leaves the field at the cursor tile.
        Vector3 last_position = this.last_position;
        BuildRailBridge.Direction direction = BuildRailBridge.GetDirection(start, ref last_position, out parts);
        TileUser tileUser = WorldChunkHandler.GetUser(start);
        // Example: Min_length 3 and a one-tile drag give 3 parts, so a bridge never falls below
        // its minimum.
        parts = Math.Clamp(parts, entity.Min_length, Max_length);
        for (int i = 0; i < parts; i++)
        {
            // Running out of tiles ends the walk and invalidates the drag.
            if (tileUser == null)
            {
                valid = false;
                break;
            }
            valid &= tileUser.CanChunkBuild();
            if (i == 0)
            {
                AddRamp(tileUser, (int)direction);
            }
            else if (i == parts - 1)
            {
                // The far ramp uses the direction shifted by two.
                AddRamp(tileUser, (int)direction + 2);
            }
            else
            {
                // The last span before the far ramp also uses the shifted direction.
                if (i == parts - 2)
                {
                    AddBridge(tileUser, (int)direction + 2);
                }
                else
                {
                    AddBridge(tileUser, (int)direction);
                }
                // Each span's frame comes from the bridge layout by its index among the parts - 2
                // spans.
                build_data.Items.Items[build_data.Items.Count - 1].frame = BridgeUser.GetVariation(tileUser, entity.Bridge_layout, i - 1, parts - 2);
            }
            tileUser = BuildRailBridge.GetNext(tileUser, direction);
        }
        if (parts < Max_length)
        {
            BuildRailBridge.AddHelperForward(build_data, start, tileUser);
        }
        // On failure every item is marked invalid, and no removals or cost are added.
        if (!valid)
        {
            for (int j = 0; j < build_data.Items.Count; j++)
            {
                build_data.Items[j].invalid = true;
            }
            return;
        }
        // Objects to remove are gathered around the bridge's center over its full length.
        BuildRailBridge.AddRemoveObjects(BuildRailBridge.GetCenter(start, parts, direction), parts, direction, build_data);
        build_data.build_cost_ui.AddItem(entity.Translated_name, parts);
        build_data.build_cost_ui.AddRemoveItems(build_data.Remove_items);
    }

    /// <summary>
    /// Queues a ramp on a tile. A road or station platform there that belongs to the selected
    /// building is queued for removal, and the ramp may replace it.
    /// </summary>
    void AddRamp(TileUser tile, int direction)
    {
        if (tile != null)
        {
            WorldUser worldUser = null;
            if (tile.objects.Locked is StationPlatformUser stationPlatformUser && stationPlatformUser.Get_select_user == Main.World.selected.User_parent)
            {
                worldUser = stationPlatformUser;
            }
            else
            {
                RoadUser roadUser = tile.GetUser<RoadUser>();
                if (roadUser != null && roadUser.Get_select_user == Main.World.selected.User_parent)
                {
                    worldUser = roadUser;
                }
            }
            if (worldUser != null)
            {
                BuildItemSettings item = default(BuildItemSettings);
                item.world_user = worldUser;
                item.position = item.world_user.position;
                item.entity = worldUser.Cost_entity;
                if (worldUser is StationPlatformUser stationPlatformUser2)
                {
                    item.buffer = stationPlatformUser2.parent.position;
                }
                else if (worldUser is RoadUser roadUser2)
                {
                    item.buffer = roadUser2.Get_select_user.position;
                }
                build_data.Remove_items.Add(item);
            }
            // A ramp tile passes if it clears the base test without a collision, or if it replaces
            // that road or platform.
            valid &= (BuildTest.Base(tile, true) && !BridgeEntity.Collision.Collides(Main.World.collisions[1], tile.Position)) || worldUser != null;
            if (valid)
            {
                // Distance is measured from the selected building, and only while still valid.
                valid &= Vector3Utility.BlockDistance(tile.Position, Main.World.selected.User_parent.position) <= build_data.distance;
            }
            int count = 0;
            if (entity.Ramp_bottom != null)
            {
                BuildRailBridge.AddItem(tile, direction, entity.Ramp_bottom, entity, build_data.Items, ref count, 0);
            }
            // The top is added when present or when no bottom was added, so each ramp always
            // queues at least one item.
            if (entity.Ramp_top != null || count == 0)
            {
                BuildRailBridge.AddItem(tile, direction, entity.Ramp_top, entity, build_data.Items, ref count, 0);
            }
            // Stores the holder's position in the first item, which GetUser reads back to resolve
            // the holder.
            build_data.Items.Items[0].buffer = this.User.position;
        }
    }

    /// <summary>
    /// Queues one span; the tile must pass the rail bridge test and lie within build distance.
    /// </summary>
    void AddBridge(TileUser tile, int direction)
    {
        if (tile != null)
        {
            valid &= BuildTest.RailBridge(tile, 5, direction, 0);
            if (valid)
            {
                valid &= Vector3Utility.BlockDistance(tile.Position, Main.World.selected.User_parent.position) <= build_data.distance;
            }
            else if (tile.objects.Has_rails && tile.objects[0] is RailsUser railsUser && railsUser.Signals > 0)
            {
                build_data.build_cost_ui.SetDescription(Main.data.Localization.GetBuildMode("tip_bridge_over_signal"));
            }
            BuildRailBridge.AddItem(tile, tile.Position, direction, entity.Bridge_top, entity, build_data.Items);
        }
    }
}
