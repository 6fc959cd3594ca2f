/*
 * Runs the bridge-removal build mode. Each update reads the tile under the clamped cursor and
 * finds a bridge ramp or bridge span on it. It then queues every piece of that bridge into
 * build_data.Remove_items for the cost UI. Apply takes the bridge from the first queued item,
 * stops if the bridge refuses destruction, and detaches ramp-attached users for some parent kinds.
 * It then runs the base removal and queues follow-up tasks on Main.World.remove_tasks to reattach
 * those users and refresh the parent's connections and road graphics. The static AddBridge is also
 * used by the city, factory and distribution-center removal modes to queue their bridges.
 */
namespace Sweet_Transit.World.Build;
using System.Runtime.CompilerServices;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;
using Microsoft.Xna.Framework;


public class RemoveBridge : BuildMode
{
    /// <summary>
    /// The control hints are registered once, when the mode is constructed.
    /// </summary>
    public RemoveBridge(BuildData build_data) : base(build_data)
    {
        build_data.build_cost_ui.AddLMBToRemove();
        build_data.build_cost_ui.AddRMBToCancel();
    }

    /// <summary>
    /// Returns null, so this mode has no entity of its own to show.
    /// </summary>
    public override Entity.EntityWithIcon Entity
    {
        get
        {
            return null;
        }
    }

    /// <summary>
    /// Queues the bridge under the cursor and passes the queued items to the cost UI, so the player
    /// sees what a click would remove.
    /// </summary>
    public override void Update()
    {
        last_position = Main.mouse.mouse_world_clamped;
        AddBridge();
        build_data.build_cost_ui.AddRemoveItems(build_data.Remove_items);
    }

    public override void Apply()
    {
        // An empty list means the cursor was not over a bridge, so there is nothing to remove.
        if (build_data.Remove_items.Count == 0)
        {
            return;
        }
        var _services = new GrowArray<ServiceBuildingUser>(2);
        var _storage = new GrowArray<IStorage>(2);
        var _stations = new GrowArray<StationUser>(2);
        BridgeData _bridge;
        // When the list was empty before AddBridge ran, item 0 is the start ramp, which takes this
        // branch. The else branch treats any other user as a BridgeUser.
        if (build_data.Remove_items[0].world_user is BridgeRampUser)
        {
            var ramp = (BridgeRampUser)build_data.Remove_items[0].world_user;
            _bridge = ramp.data;
        }
        else
        {
            var bridge = (BridgeUser)build_data.Remove_items[0].world_user;
            _bridge = bridge.data;
        }
        // CanDestroy can veto the whole removal. In that case no particles, detachments or tasks
        // are produced.
        if (_bridge == null || !_bridge.CanDestroy())
        {
            return;
        }
        GenerateParticles(_bridge);
        // For these three parent kinds, every service, storage and station user on either ramp is
        // remembered and taken off the roads. Each loop keeps reading index 0, so it ends only
        // because RemoveFromRoads takes that user out of the ramp's list.
        if (_bridge.Parent is CityHallUser || _bridge.Parent is FactoryUser || _bridge.Parent is DistributionCenterUser)
        {
            while (_bridge.ramp_start.Services.Count > 0)
            {
                _services.AddSingle(_bridge.ramp_start.Services[0].User);
                _bridge.ramp_start.Services[0].User.RemoveFromRoads();
            }
            while (_bridge.ramp_end.Services.Count > 0)
            {
                _services.AddSingle(_bridge.ramp_end.Services[0].User);
                _bridge.ramp_end.Services[0].User.RemoveFromRoads();
            }
            while (_bridge.ramp_start.Storage.Count > 0)
            {
                _storage.AddSingle(_bridge.ramp_start.Storage[0].User);
                _bridge.ramp_start.Storage[0].User.RemoveFromRoads();
            }
            while (_bridge.ramp_end.Storage.Count > 0)
            {
                _storage.AddSingle(_bridge.ramp_end.Storage[0].User);
                _bridge.ramp_end.Storage[0].User.RemoveFromRoads();
            }
            while (_bridge.ramp_start.Stations.Count > 0)
            {
                _stations.AddSingle(_bridge.ramp_start.Stations[0].User);
                _bridge.ramp_start.Stations[0].User.RemoveFromRoads();
            }
            while (_bridge.ramp_end.Stations.Count > 0)
            {
                _stations.AddSingle(_bridge.ramp_end.Stations[0].User);
                _bridge.ramp_end.Stations[0].User.RemoveFromRoads();
            }
        }
        else if (_bridge.Parent is StationUser)
        {
            // A station parent is detached from the roads as a whole instead of user by user.
            var station = (StationUser)_bridge.Parent;
            station.RemoveFromRoads();
        }
        // base.Apply removes the queued items. The follow-up work below is placed on remove_tasks
        // rather than run here.
        base.Apply();
        // Hands the collected users to RemoveRoad.AddServicesToRoads so they can be attached to
        // the remaining roads. For parents outside the first branch, the three arrays stay empty.
        Main.World.remove_tasks.Add(() => RemoveRoad.AddServicesToRoads(_services, _storage, _stations), true);
        // Factories, distribution centers and city halls gather the tiles of all removed pieces
        // for a road graphics refresh, then refresh their connections. Warehouses and stations
        // only refresh connections.
        if (_bridge.Parent is FactoryUser)
        {
            GrowArray<IRoadUser> _graphics_update = new GrowArray<IRoadUser>(8);
            for (int i = 0; i < build_data.Remove_items.Count; i++)
            {
                BuildRoad.AppendGraphicsUpdate(build_data.Remove_items[i].world_user.tile, _graphics_update);
            }
            Main.World.remove_tasks.Add(() => BuildRoad.RoadGraphicsUpdate(_graphics_update), true);
            Main.World.remove_tasks.Add(() => ((FactoryUser)_bridge.Parent).Settings.ConnectionsOnRemove(), true);
        }
        else if (_bridge.Parent is DistributionCenterUser)
        {
            GrowArray<IRoadUser> _graphics_update = new GrowArray<IRoadUser>(8);
            for (int i = 0; i < build_data.Remove_items.Count; i++)
            {
                BuildRoad.AppendGraphicsUpdate(build_data.Remove_items[i].world_user.tile, _graphics_update);
            }
            Main.World.remove_tasks.Add(() => BuildRoad.RoadGraphicsUpdate(_graphics_update), true);
            Main.World.remove_tasks.Add(() => ((DistributionCenterUser)_bridge.Parent).ConnectionsOnRemove(), true);
        }
        else if (_bridge.Parent is WarehouseUser)
        {
            // This calls the world's single warehouse object rather than going through the
            // bridge's parent.
            Main.World.remove_tasks.Add(Main.World.warehouse.ConnectionsOnRemove, true);
        }
        else if (_bridge.Parent is StationUser)
        {
            Main.World.remove_tasks.Add(() => ((StationUser)_bridge.Parent).ConnectionsOnRemove(), true);
        }
        else if (_bridge.Parent is CityHallUser)
        {
            GrowArray<IRoadUser> _graphics_update = new GrowArray<IRoadUser>(8);
            for (int i = 0; i < build_data.Remove_items.Count; i++)
            {
                if (build_data.Remove_items[i].world_user != null)
                {
                    BuildRoad.AppendGraphicsUpdate(build_data.Remove_items[i].world_user.tile, _graphics_update);
                }
            }
            Main.World.remove_tasks.Add(() => BuildRoad.RoadGraphicsUpdate(_graphics_update), true);
            Main.World.remove_tasks.Add(() => ((CityHallUser)_bridge.Parent).ConnectionsOnRemove(), true);
        }
    }

    /// <summary>
    /// A locked BridgeRampUser on the tile yields its bridge directly. Otherwise a tile flagged
    /// Has_bridge is scanned for its first BridgeUser. A tile with neither queues nothing.
    /// </summary>
    private void AddBridge()
    {
        TileUser tile = WorldChunkHandler.GetUser(last_position);
        BridgeData bridge = null;
        if (tile.objects.Locked is BridgeRampUser)
        {
            bridge = ((BridgeRampUser)tile.objects.Locked).data;
        }
        else if (tile.objects.Has_bridge)
        {
            for (int i = 0; i < tile.objects.Count; i++)
            {
                if (tile.objects[i] is BridgeUser)
                {
                    bridge = ((BridgeUser)tile.objects[i]).data;
                    break;
                }
            }
        }
        if (bridge != null)
        {
            AddBridge(build_data, bridge);
        }
    }

    /// <summary>
    /// Queues the pieces in a fixed order: start ramp, each span in array order, then end ramp. A
    /// bridge whose bridges array is null (ramps only) queues two items.
    /// </summary>
    internal static void AddBridge(BuildData build_data, BridgeData bridge_data)
    {
        AddBridgeSettings(build_data, bridge_data.ramp_start, bridge_data.ramp_start.Direction, false);
        if (bridge_data.bridges != null)
        {
            for (int i = 0; i < bridge_data.bridges.Length; i++)
            {
                AddBridgeSettings(build_data, bridge_data.bridges[i], bridge_data.bridges[i].Direction);
            }
        }
        AddBridgeSettings(build_data, bridge_data.ramp_end, bridge_data.ramp_end.Direction);
    }

    /// <summary>
    /// Builds one removal entry that copies the user's cost entity, position and tile, plus the
    /// given direction. For an ISelectable user, buffer holds its select user's position, which
    /// other modes read back as a Vector3 to find the parent.
    /// </summary>
    private static void AddBridgeSettings(BuildData build_data, WorldUser user, int direction, bool dummy = true)
    {
        BuildItemSettings settings = new BuildItemSettings();
        settings.world_user = user;
        settings.entity = user.Cost_entity;
        settings.position = user.position;
        settings.direction = direction;
        settings.tile = user.tile;
        if (user is ISelectable)
        {
            settings.buffer = ((ISelectable)user).Get_select_user.position;
        }
        build_data.Remove_items.Add(settings);
    }

    /// <summary>
    /// Spawns removal particles on every span tile first, then on both ramp tiles.
    /// </summary>
    public static void GenerateParticles(BridgeData bridge)
    {
        if (bridge.bridges != null)
        {
            for (int i = 0; i < bridge.bridges.Length; i++)
            {
                BuildStructure.GenerateRemoveParticles(bridge.bridges[i].tile);
            }
        }
        BuildStructure.GenerateRemoveParticles(bridge.ramp_start.tile);
        BuildStructure.GenerateRemoveParticles(bridge.ramp_end.tile);
    }

}
