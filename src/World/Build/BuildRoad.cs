/*
 * Runs the road placement mode for a selected city hall, factory, distribution center or
 * warehouse. Each Update derives a build radius from that parent and collects candidate tiles: the
 * tile under the cursor, or a searched path while the left button is held. It then reshapes nearby
 * roads of the same entity and owner and picks each candidate's sprite and direction from its
 * eight neighbours. Invalidate restores those neighbouring roads to their saved shapes. Apply
 * turns buildable items into road users tagged with a parent id, refreshes neighbouring road
 * graphics and tells the parent its connections changed.
 */
using Microsoft.Xna.Framework;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Build;

public class BuildRoad : BuildMode
{
    /// <summary>
    /// Search node for the drag path; Same matches on tile only and Smaller compares Total_cost.
    /// </summary>
    private class TileNode
    {
        public int path_cost;
        public int goal_cost;
        public TileUser tile;
        public TileNode parent;
        public int Total_cost => path_cost + goal_cost;

        public TileNode() { }
        public TileNode(TileUser tile, TileUser goal)
        {
            this.tile = tile;
            path_cost = 0;
            goal_cost = BuildRails.GetTargetDistance(tile.Position, goal.Position);
            parent = null;
        }
        public static bool Same(TileNode a, TileNode b)
        {
            return a.tile == b.tile;
        }
        public static bool Smaller(TileNode a, TileNode b)
        {
            return a.Total_cost < b.Total_cost;
        }
    }

    /// <summary>
    /// Snapshot of an existing road's variation and direction, taken when it is listed, so Reset
    /// can undo the preview reshaping.
    /// </summary>
    private readonly struct RoadLink
    {
        public IRoadUser User { get; private init; }
        public RoadUser.RoadVariation Variation { get; private init; }
        public byte Direction { get; private init; }

        public RoadLink(IRoadUser user)
        {
            User = user;
            Variation = user.Variation;
            Direction = user.Direction;
        }
        public void GetVariationAndDirection(IRoadUser[] connecting)
        {
            var direction = Direction;
            // Starts from the saved Direction, which the shape helper may replace through ref,
            // then writes both results onto the live road.
            var variation = RoadUser.GetVariationAndDirection(connecting, ref direction);
            User.ForceChangeDirection(direction);
            User.ForceChangeRoadVariation(variation);
        }
        public void Reset()
        {
            User.ForceChangeDirection(Direction);
            User.ForceChangeRoadVariation(Variation);
        }
        public static bool Compare(RoadLink a, RoadLink b) => a.User == b.User;
    }

    /// <summary>
    /// Caps the drag search loop; Apply also adds this value to a factory's Global_id.
    /// </summary>
    public const int Max_iterations = 1000;

    private RoadEntity entity;
    private BuildConnectionChecking connection_checking;
    /// <summary>
    /// Existing roads reshaped for the preview. Entries persist across frames, deduplicated by
    /// user, until Invalidate or Apply clears them.
    /// </summary>
    private GrowArray<RoadLink> road_links;
    public override EntityWithIcon Entity => entity;

    public BuildRoad(BuildData build_data, RoadEntity entity) : base(build_data)
    {
        this.entity = entity;
        connection_checking = new();
        road_links = new(8);
        build_data.build_cost_ui.AddLMBToDrag();
        build_data.build_cost_ui.AddRMBToCancel();
    }
    public override void Invalidate()
    {
        base.Invalidate();
        for (int i = 0; i < road_links.Count; i++)
            road_links[i].Reset();
        road_links.Clear();
    }
    public override void Update()
    {
        // Worked radius: a warehouse with Chunk_radius 2 and ST_range_warehouse 1 gets 2 *
        // chunk_size * 2, and with range 0 just 2 * chunk_size. Any other parent returns before
        // anything is rebuilt, so last frame's candidates stay in place.
        if (Main.World.selected.User_parent is CityHallUser isCityHall)
            build_data.distance = isCityHall.GetBuildDistance();
        else if (Main.World.selected.User_parent is FactoryUser isFactory)
            build_data.distance = ((FactoryEntity)isFactory.entity).Chunk_radius * Chunk.chunk_size * (Main.World.Limitations.ST_range_production + 1f);
        else if (Main.World.selected.User_parent is DistributionCenterUser isDistribution)
            build_data.distance = isDistribution.Entity.Chunk_radius * Chunk.chunk_size;
        else if (Main.World.selected.User_parent is WarehouseUser isWarehouse)
            build_data.distance = isWarehouse.Entity.Chunk_radius * Chunk.chunk_size * (Main.World.Limitations.ST_range_warehouse + 1f);
        else
            return;
        last_position = Main.mouse.mouse_world_clamped;
        // Candidates are rebuilt from scratch every frame.
        connection_checking.Clear();
        if (Main.mouse.left == KeyState.Hold)
            UpdateDrag();
        else
            UpdatePan();
        // Order matters here. Links are gathered from this frame's candidates, then links and
        // candidates are shaped, and only then are candidates transferred, with AddDummies passed
        // as the callback.
        GatherRoadLinks();
        GetVariationsAndDirections();
        connection_checking.Transfer(build_data, AddDummies);
        build_data.build_cost_ui.AddItems(build_data.Items);
        build_data.build_cost_ui.AddRemoveItems(build_data.Remove_items);
    }
    public override void Apply()
    {
        var parent_b = GetParent();
        if (parent_b == null)
            return;
        // Parent id by type: a city hall's Global_id as is; a factory's plus 1000, so Global_id 7
        // gives 1007; a distribution center's plus 1,000,000; and int.MaxValue for any warehouse.
        int parent;
        if (parent_b is CityHallUser isCityHall)
            parent = isCityHall.Global_id;
        else if (parent_b is FactoryUser isFactory)
        {
            parent = isFactory.Global_id + Max_iterations;
            isFactory.MarkForCityUpdate();
        }
        else if (parent_b is DistributionCenterUser isDistribution)
            parent = isDistribution.Global_id + 1_000_000;
        else if (parent_b is WarehouseUser)
            parent = int.MaxValue;
        else
            return;
        base.Apply();
        var items = build_data.Items;
        var graphics_update = new GrowArray<IRoadUser>(8);
        var finder = new RoadInfoFinder();
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].Can_build)
            {
                // Each new road goes to the finder, the tile, the particle effect and the graphics
                // list, along with every road already around its tile.
                var user = new RoadUser(items[i].tile, items[i], parent);
                finder.Add(user, false);
                items[i].tile.AddUser(user);
                BuildStructure.GenerateBuildParticles(user.tile);
                graphics_update.Add(user);
                AppendGraphicsUpdate(items[i].tile, graphics_update);
                // With a limitation list, each built tile consumes its matching entry.
                if (build_data.limitation != null)
                    RemoveLimitation(items[i]);
            }
        }
        // The finder is processed only after all roads are added. Neighbouring graphics are
        // refreshed after the parent has updated its connections.
        finder.GatherData();
        finder.Populate();
        if (parent_b is CityHallUser cityHall)
            cityHall.ConnectionsOnBuild();
        else if (parent_b is FactoryUser factory)
            factory.Settings.ConnectionsOnBuild();
        else if (parent_b is DistributionCenterUser distribution)
            distribution.ConnectionsOnBuild();
        else if (parent_b is WarehouseUser warehouse)
            warehouse.ConnectionsOnBuild();
        RoadGraphicsUpdate(graphics_update);
        // Cleared without Reset, so a later Invalidate does not roll the now-connected neighbours
        // back to their old shapes.
        road_links.Clear();
    }
    public override void ValidateItems()
    {
        base.ValidateItems();
        if (build_data.Items.Count == 0) return;
        var parent = GetParent();
        if (parent == null) return;
        var items = build_data.Items;
        for (int i = 0; i < items.Count; i++)
        {
            // Every item gets the resolved parent; only items still marked buildable are
            // rechecked, through the backing Items array.
            items.Items[i].world_user = parent;
            if (items[i].Can_build)
                items.Items[i].invalid = !CanBuild(items[i].tile);
        }
    }
    private WorldUser GetParent()
    {
        // Add stores the selected parent's position as buffer, so the parent is found again from
        // the tile at that position; otherwise the current selection is used.
        switch (build_data.Items[0].buffer)
        {
            case Vector3 position:
                return WorldChunkHandler.GetUser(position).objects.Locked;
            default:
                return Main.World.selected.User_parent;
        }
    }
    private void GatherRoadLinks()
    {
        // Only buildable candidates pull in their eight neighbours' roads.
        for (int i = 0; i < connection_checking.Count; i++)
        {
            if (connection_checking[i].Can_build)
            {
                AppendRoadLink(connection_checking[i].tile.ConnectionTopLeft);
                AppendRoadLink(connection_checking[i].tile.ConnectionTop);
                AppendRoadLink(connection_checking[i].tile.ConnectionTopRight);
                AppendRoadLink(connection_checking[i].tile.ConnectionLeft);
                AppendRoadLink(connection_checking[i].tile.ConnectionRight);
                AppendRoadLink(connection_checking[i].tile.ConnectionBottomLeft);
                AppendRoadLink(connection_checking[i].tile.ConnectionBottom);
                AppendRoadLink(connection_checking[i].tile.ConnectionBottomRight);
            }
        }
    }
    private void AppendRoadLink(TileUser tile)
    {
        var road = tile.GetRoadUser();
        // Only roads of this mode's entity that belong to the selected parent are reshaped for the
        // preview.
        if (road is not null && road.Get_select_user == Main.World.selected.User_parent && road.Entity == entity)
            road_links.AddSingle(new(road), RoadLink.Compare);
    }
    private void GetVariationsAndDirections()
    {
        // One eight-slot array is reused for every call. Slots run top-left, top, top-right, left,
        // right, bottom-left, bottom, bottom-right.
        var connecting = new IRoadUser[8];
        for (int i = 0; i < road_links.Count; i++)
        {
            GetConnecting(road_links[i].User, connecting);
            road_links[i].GetVariationAndDirection(connecting);
        }
        for (int i = 0; i < connection_checking.Count; i++)
        {
            // Edge tiles keep the single ground sprite set in Add.
            if (connection_checking[i].tile.Is_at_the_edge)
                continue;
            GetConnecting(connection_checking[i].tile, connecting);
            byte direction = 0;
            var variation = RoadUser.GetVariationAndDirection(connecting, ref direction);
            connection_checking[i].direction = direction;
            var sprite = RoadUser.GetSprite(entity, variation);
            connection_checking[i].sprite = sprite.Ground;
        }
    }
    private void GetConnecting(IRoadUser user, IRoadUser[] connecting)
    {
        // This overload matches neighbours against the road's own entity; the tile overload uses
        // this mode's entity.
        connecting[0] = GetConnecting(user.Entity, ((WorldUser)user).tile.ConnectionTopLeft);
        connecting[1] = GetConnecting(user.Entity, ((WorldUser)user).tile.ConnectionTop);
        connecting[2] = GetConnecting(user.Entity, ((WorldUser)user).tile.ConnectionTopRight);
        connecting[3] = GetConnecting(user.Entity, ((WorldUser)user).tile.ConnectionLeft);
        connecting[4] = GetConnecting(user.Entity, ((WorldUser)user).tile.ConnectionRight);
        connecting[5] = GetConnecting(user.Entity, ((WorldUser)user).tile.ConnectionBottomLeft);
        connecting[6] = GetConnecting(user.Entity, ((WorldUser)user).tile.ConnectionBottom);
        connecting[7] = GetConnecting(user.Entity, ((WorldUser)user).tile.ConnectionBottomRight);
    }
    private void GetConnecting(TileUser tile, IRoadUser[] connecting)
    {
        connecting[0] = GetConnecting(entity, tile.ConnectionTopLeft);
        connecting[1] = GetConnecting(entity, tile.ConnectionTop);
        connecting[2] = GetConnecting(entity, tile.ConnectionTopRight);
        connecting[3] = GetConnecting(entity, tile.ConnectionLeft);
        connecting[4] = GetConnecting(entity, tile.ConnectionRight);
        connecting[5] = GetConnecting(entity, tile.ConnectionBottomLeft);
        connecting[6] = GetConnecting(entity, tile.ConnectionBottom);
        connecting[7] = GetConnecting(entity, tile.ConnectionBottomRight);
    }
    private IRoadUser GetConnecting(RoadEntity entity, TileUser tile)
    {
        if (tile == null)
            return null;
        var road = tile.GetRoadUser();
        if (road is not null && road.Get_select_user == Main.World.selected.User_parent && road.Entity == entity)
            return road;
        // A buildable candidate on the tile counts as a connection through an empty RoadUser
        // placeholder, so preview shapes join planned roads to each other.
        for (int i = 0; i < connection_checking.Count; i++)
            if (connection_checking[i].Can_build && connection_checking[i].tile == tile)
                return new RoadUser();
        return null;
    }
    internal static void AppendGraphicsUpdate(TileUser tile, GrowArray<IRoadUser> graphics_update)
    {
        // Lists every road around the tile, whatever its owner. Duplicates are not filtered, so a
        // road next to several new tiles is reshaped once per listing.
        AppendGraphicsUpdate(tile.ConnectionTopLeft.GetRoadUser(), graphics_update);
        AppendGraphicsUpdate(tile.ConnectionTop.GetRoadUser(), graphics_update);
        AppendGraphicsUpdate(tile.ConnectionTopRight.GetRoadUser(), graphics_update);
        AppendGraphicsUpdate(tile.ConnectionLeft.GetRoadUser(), graphics_update);
        AppendGraphicsUpdate(tile.ConnectionRight.GetRoadUser(), graphics_update);
        AppendGraphicsUpdate(tile.ConnectionBottomLeft.GetRoadUser(), graphics_update);
        AppendGraphicsUpdate(tile.ConnectionBottom.GetRoadUser(), graphics_update);
        AppendGraphicsUpdate(tile.ConnectionBottomRight.GetRoadUser(), graphics_update);
    }
    internal static void AppendGraphicsUpdate(IRoadUser user, GrowArray<IRoadUser> graphics_update)
    {
        if (user != null)
            graphics_update.Add(user);
    }
    internal static void RoadGraphicsUpdate(GrowArray<IRoadUser> graphics_update)
    {
        for (int i = 0; i < graphics_update.Count; i++)
            graphics_update[i].GetVariationAndDirection();
    }
    private void UpdateDrag()
    {
        var left = WorldChunkHandler.GetUser(Main.mouse.mouse_world_left);
        var right = WorldChunkHandler.GetUser(Main.mouse.mouse_world_clamped);
        // Both ends must be usable or nothing is added this frame; a drag that stays on one tile
        // just adds that tile.
        if (!CanBeUsed(left) || !CanBeUsed(right))
            return;
        if (left == right)
        {
            Add(left);
            return;
        }
        // Best-first search over tiles: open holds discovered nodes, closed holds expanded ones,
        // and the node GetLast returns from open is expanded next.
        var open = new Hash<TileNode>(TileNode.Same, TileNode.Smaller);
        var closed = new Hash<TileNode>(TileNode.Same, TileNode.Smaller);
        open.Add(new(left, right), false);
        for (int x = 0; x < Max_iterations; x++)
        {
            if (open.Count == 0)
                break;
            var active = open.GetLast();
            if (active.tile == right)
            {
                Construct(active);
                return;
            }
            else
            {
                // Only the four orthogonal neighbours are tried, so paths move in straight steps.
                TryAdd(active, active.tile.ConnectionTop, open, closed, right);
                TryAdd(active, active.tile.ConnectionRight, open, closed, right);
                TryAdd(active, active.tile.ConnectionLeft, open, closed, right);
                TryAdd(active, active.tile.ConnectionBottom, open, closed, right);
                closed.Add(active, false);
            }
        }
        // Reached when open runs dry or the iteration cap is hit; both ends are then shown as
        // invalid instead of a path.
        Add(left, true);
        Add(right, true);
    }
    private void TryAdd(TileNode current, TileUser target, Hash<TileNode> open, Hash<TileNode> closed, TileUser goal)
    {
        if (!CanBeUsed(target))
            return;
        // Each step costs 1, plus 2 when the tile already has a locked object or a road. From
        // path_cost 4, an empty tile gives 5 and a road tile gives 7.
        var node = new TileNode()
        {
            tile = target,
            parent = current,
            path_cost = current.path_cost + 1 + ((target.objects.Locked == null && target.GetUser<RoadUser>() == null) ? 0 : 2),
            goal_cost = BuildRails.GetTargetDistance(target.Position, goal.Position),
        };
        // Tiles already in open or closed are skipped, so a tile keeps the cost of the route that
        // found it first.
        if (open.Contains(node) || closed.Contains(node))
            return;
        open.Add(node, true);
    }
    private void Construct(TileNode node)
    {
        // Walks parents from the goal back to the start, adding every tile, including the start,
        // whose parent is null.
        while (node.parent != null)
        {
            Add(node.tile);
            node = node.parent;
        }
        Add(node.tile);
    }
    private void UpdatePan()
    {
        Add(WorldChunkHandler.GetUser(last_position));
    }
    private void Add(TileUser tile, bool invalid = false)
    {
        // Bridge ramps are never added as items.
        if (tile.objects.Locked is BridgeRampUser)
            return;
        var settings = new BuildItemSettings()
        {
            entity = entity,
            sprite = entity.Single.Ground,
            position = tile.Position,
            tile = tile,
            frame = tile.Variation,
            world_user = Main.World.selected.User_parent,
            buffer = Main.World.selected.User_parent.position,
        };
        // Unbuildable tiles are still added but flagged invalid, so the preview shows where the
        // path fails; water and mountain tiles also get a tip.
        if (!CanBuild(tile) || invalid)
        {
            settings.invalid = true;
            if (tile.Is_water)
                build_data.build_cost_ui.TrySetDescription(Main.data.Localization.GetBuildMode("tip_water"));
            else if (tile.Is_mountain)
                build_data.build_cost_ui.TrySetDescription(Main.data.Localization.GetBuildMode("tip_mountain"));
        }
        connection_checking.AddItem(new(settings, 1, 1));
    }
    private bool CanBuild(TileUser tile)
    {
        if (build_data.limitation != null)
        {
            // With a limitation list, only tiles holding a matching non-dummy entry for this
            // entity can be built on.
            bool it_is_ok = false;
            for (int i = 0; i < build_data.limitation.Count; i++)
            {
                if (build_data.limitation[i].dummy)
                    continue;
                if (build_data.limitation[i].entity != entity || build_data.limitation[i].tile != tile)
                    continue;
                it_is_ok = true;
                break;
            }
            if (!it_is_ok)
                return false;
        }
        // A distance of 0 or less turns off the range and chunk checks.
        if (build_data.distance > 0)
        {
            if (Vector3Utility.BlockDistance(tile.Position, Main.World.selected.User_parent.position) > build_data.distance)
                return false;
            if (!tile.CanChunkBuild())
                return false;
        }
        // A tile that passed the checks above is buildable without the base tests when its only
        // object is an unlocked road bridge, or a rail bridge that is not a trestle.
        if (tile.objects.Count == 1 && tile.objects.Locked == null)
        {
            if (tile.objects.Has_bridge || tile.objects.Has_rail_bridge && !tile.objects.Has_trestle_bridge)
                return true;
        }
        if (!BuildTest.Base(tile, true) || StationPlatformEntity.Collision.Collides(Main.World.collisions[1], tile.Position))
            return false;
        return true;
    }
    private void RemoveLimitation(BuildItemSettings settings)
    {
        // Removes only the first match, so one entry allows one road.
        for (int i = 0; i < build_data.limitation.Count; i++)
        {
            if (build_data.limitation[i].entity == settings.entity && build_data.limitation[i].tile == settings.tile)
            {
                build_data.limitation.RemoveAt(i);
                break;
            }
        }
    }
    private bool CanBeUsed(TileUser tile)
    {
        // The search may also cross unbuildable tiles that hold this parent's road or bridge ramp,
        // or a bare bridge; Add then judges each tile again.
        if (CanBuild(tile))
            return true;
        var user = tile.GetUser<RoadUser>();
        if (user != null)
            return user.Get_select_user == Main.World.selected.User_parent;
        if (tile.objects.Locked is BridgeRampUser existing_user)
            return existing_user.Get_select_user == Main.World.selected.User_parent;
        return tile.objects.Count == 1 && tile.objects.Locked == null && (tile.objects.Has_bridge || (tile.objects.Has_rail_bridge && !tile.objects.Has_trestle_bridge));
    }
    private void AddDummies(BuildData data, BuildItemSettings settings)
    {
        AddTopDummy(data, settings);
    }
    private void AddTopDummy(BuildData data, BuildItemSettings settings)
    {
        // For each transferred item, a dummy copy with the top sprite is added when the computed
        // shape has one, using the same neighbour rules as the preview.
        var connecting = new IRoadUser[8];
        GetConnecting(settings.tile, connecting);
        byte direction = 0;
        var variation = RoadUser.GetVariationAndDirection(connecting, ref direction);
        var sprite = RoadUser.GetSprite(entity, variation);
        if (sprite.Top == null)
            return;
        var copy = settings;
        copy.sprite = sprite.Top;
        copy.dummy = true;
        data.Items.Add(copy);
    }
}
