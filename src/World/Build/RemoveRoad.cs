/*
 * Lets the player pick road tiles for removal and removes them, keeping every picked tile under
 * one owner: the select user of the first road chosen. Update picks by one of four modes. With the
 * precise key held, a drag takes a tile rectangle and a click follows unbranched road runs;
 * otherwise, a drag routes between the pressed and cursor tiles and a hover takes the single tile.
 * Apply detaches services, storage and stations from each removable road and lets base.Apply run.
 * It then queues the owner's connection update, the reattachment of the detached buildings and a
 * graphics refresh on Main.World.remove_tasks.
 */
using Microsoft.Xna.Framework;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;
using System.Linq;

namespace Sweet_Transit.World.Build
{
    public class RemoveRoad : BuildMode
    {
        /// <summary>
        /// Select user shared by every picked road. ParentMatches fixes it from the first road
        /// tested, and Invalidate clears it so a new selection can start.
        /// </summary>
        private WorldUser parent;
        public override EntityWithIcon Entity => null;
        public RemoveRoad(BuildData build_data) : base(build_data)
        {
            build_data.build_cost_ui.AddLMBToDrag();
            build_data.build_cost_ui.AddRMBToCancel();
            build_data.build_cost_ui.AddCtrlSelectChunk();
        }
        public override void Invalidate()
        {
            base.Invalidate();
            parent = null;
        }

        public override void Update()
        {
            last_position = Main.mouse.mouse_world_clamped;
            if (Main.keys.BuildPrecise(KeyState.Hold))
            {
                if (Main.mouse.left == KeyState.Hold) { UpdatePreciseDrag(); }
                else { UpdatePrecise(); }
            }
            else if (Main.mouse.left == KeyState.Hold) { UpdateDrag(); }
            else { UpdatePan(); }
            build_data.build_cost_ui.AddRemoveItems(build_data.Remove_items);
        }
        public override void Apply()
        {
            // Nothing happens without picked items or a fixed owner.
            if (build_data.Remove_items.Count == 0 || parent == null) { return; }
            GrowArray<ServiceBuildingUser> _services = new GrowArray<ServiceBuildingUser>(2);
            GrowArray<IStorage> _storage = new GrowArray<IStorage>(2);
            GrowArray<StationUser> _stations = new GrowArray<StationUser>(2);
            GrowArray<IRoadUser> _graphics_update = new GrowArray<IRoadUser>(8);

            for (int i = 0; i < build_data.Remove_items.Count; i++)
            {
                RoadUser road = (RoadUser)build_data.Remove_items[i].world_user;
                // Roads that fail CanDestroy or were flagged invalid, such as the ends of a failed
                // drag route, keep their buildings attached.
                if (!road.CanDestroy() || build_data.Remove_items[i].invalid) { continue; }


                road.InvalidateBuildings();
                BuildStructure.GenerateRemoveParticles(road.tile);

                // Each loop runs until the road's list is empty, so RemoveFromRoads has to take
                // the building out of that list or the loop repeats on the same entry. Stations
                // use AddSingle, so a station met on several picked roads is kept once; services
                // and storage are added every time they are met.
                while (road.Services.Count > 0)
                {
                    _services.Add(road.Services[0].User);
                    road.Services[0].User.RemoveFromRoads();
                }
                while (road.Storage.Count > 0)
                {
                    _storage.Add(road.Storage[0].User);
                    road.Storage[0].User.RemoveFromRoads();
                }
                while (road.Stations.Count > 0)
                {
                    _stations.AddSingle(road.Stations[0].User);
                    road.Stations[0].User.RemoveFromRoads();
                }
            }
            base.Apply();
            // Neighbouring tiles whose road graphics need refreshing are collected for each picked
            // tile after base.Apply.
            for (int i = 0; i < build_data.Remove_items.Count; i++) { BuildRoad.AppendGraphicsUpdate(build_data.Remove_items[i].world_user.tile, _graphics_update); }

            // The owner's kind alone decides which ConnectionsOnRemove is queued. A factory is
            // also marked for a city update straight away.
            if (parent is CityHallUser city) { Main.World.remove_tasks.Add(city.ConnectionsOnRemove, true); }
            else if (parent is FactoryUser factory) { Main.World.remove_tasks.Add(factory.Settings.ConnectionsOnRemove, true); factory.MarkForCityUpdate(); }
            else if (parent is DistributionCenterUser distribution) { Main.World.remove_tasks.Add(distribution.ConnectionsOnRemove, true); }
            else if (parent is WarehouseUser warehouse) { Main.World.remove_tasks.Add(warehouse.ConnectionsOnRemove, true); }
            // Detached buildings are reattached after the owner's connection task, and the road
            // graphics update runs last.
            Main.World.remove_tasks.Add(() => AddServicesToRoads(_services, _storage, _stations), true);
            Main.World.remove_tasks.Add(() => BuildRoad.RoadGraphicsUpdate(_graphics_update), true);
        }
        public override void ValidateItems()
        {
            base.ValidateItems();
            if (build_data.Remove_items.Count > 0)
            {
                // The first item's buffer holds the owner's position, as stored by AddRoad. The
                // owner is re-read as the Locked object of that tile.
                if (build_data.Remove_items[0].buffer is Vector3 v)
                {
                    parent = WorldChunkHandler.GetUser(v).objects.Locked;
                }
            }
        }
        #region Precise
        private void UpdatePreciseDrag()
        {
            // The pressed tile's road, when present, fixes the owner before the rectangle is
            // scanned.
            RoadUser closest = WorldChunkHandler.GetUser(Main.mouse.mouse_world_left).GetUser<RoadUser>();
            if (closest != null) { ParentMatches(closest); }

            build_data.draw_selection_rectangle = true;
            Vector3 start, end;
            BuildData.GetRectangle(out start, out end);
            // x and z are the tile spans between the corners from GetRectangle, with both ends
            // included; only roads with the same owner are added.
            int x = (int)(end.X - start.X);
            int z = (int)(end.Z - start.Z);

            for (int i = 0; i <= x; i++)
            {
                for (int j = 0; j <= z; j++)
                {
                    RoadUser road = WorldChunkHandler.GetUser(new Vector3(start.X + i, 0, start.Z + j)).GetUser<RoadUser>();
                    if (road != null && ParentMatches(road)) { Add(road); }
                }
            }
        }
        private void UpdatePrecise()
        {
            // Clicking a road adds it, then follows each of its four neighbours as a line until
            // that line meets a junction, a dead end, another owner or the starting road.
            RoadUser current = WorldChunkHandler.GetUser(last_position).GetUser<RoadUser>();
            if (!ParentMatches(current)) { return; }
            Add(current);
            AddLine(current, current.tile.ConnectionLeft.GetUser<RoadUser>(), current);
            AddLine(current, current.tile.ConnectionTop.GetUser<RoadUser>(), current);
            AddLine(current, current.tile.ConnectionRight.GetUser<RoadUser>(), current);
            AddLine(current, current.tile.ConnectionBottom.GetUser<RoadUser>(), current);
        }
        /// <summary>
        /// Recursive walk of one unbranched run, where last is the tile the walk came from. At a
        /// tile with two or more ways on, the walk stops without adding that tile. When the way on
        /// is the start road, as on a loop, it also stops without adding. At a dead end, current is
        /// added and the next call returns on null.
        /// </summary>
        private void AddLine(RoadUser start, RoadUser current, RoadUser last)
        {
            if (!ParentMatches(current)) { return; }
            RoadUser next = null;
            if (!AddLineCheck(current.tile.ConnectionLeft, ref next, last)) { return; }
            if (!AddLineCheck(current.tile.ConnectionTop, ref next, last)) { return; }
            if (!AddLineCheck(current.tile.ConnectionRight, ref next, last)) { return; }
            if (!AddLineCheck(current.tile.ConnectionBottom, ref next, last)) { return; }
            if (next == start) { return; }
            Add(current);
            AddLine(start, next, current);
        }
        /// <summary>
        /// Returns false on a second matching neighbour, which marks current as a branch. Otherwise
        /// next holds the single way on.
        /// </summary>
        private bool AddLineCheck(TileUser tile, ref RoadUser next, RoadUser last)
        {
            RoadUser cast;
            cast = tile.GetUser<RoadUser>();
            if (cast != null && cast != last && ParentMatches(cast))
            {
                if (next != null) { return false; }
                next = cast;
            }
            return true;
        }
        #endregion
        #region Drag
        /// <summary>
        /// Finds a route over matching road tiles from the pressed tile to the cursor using an
        /// A*-style search: each step costs 1, and BuildRails.GetTargetDistance estimates the
        /// remaining distance.
        /// </summary>
        private void UpdateDrag()
        {
            RoadUser start = WorldChunkHandler.GetUser(Main.mouse.mouse_world_left).GetUser<RoadUser>();
            RoadUser end = WorldChunkHandler.GetUser(Main.mouse.mouse_world_clamped).GetUser<RoadUser>();
            if (!ParentMatches(start) || !ParentMatches(end)) { return; }
            if (start == end) { Add(start); return; }

            // Both sets identify a node by its road through Same, and both are given Smaller,
            // which compares Total_cost.
            Hash<TileNode> open = new Hash<TileNode>(TileNode.Same, TileNode.Smaller);
            Hash<TileNode> closed = new Hash<TileNode>(TileNode.Same, TileNode.Smaller);

            open.Add(new TileNode(start, end));
            while (open.Count > 0)
            {
                TileNode current = open.GetLast();
                // Reaching the cursor's road adds the whole chain back to the start through
                // Construct.
                if (current.road == end) { Construct(current); return; }
                TryAdd(current, current.road.tile.ConnectionTop.GetUser<RoadUser>(), open, closed, end);
                TryAdd(current, current.road.tile.ConnectionRight.GetUser<RoadUser>(), open, closed, end);
                TryAdd(current, current.road.tile.ConnectionLeft.GetUser<RoadUser>(), open, closed, end);
                TryAdd(current, current.road.tile.ConnectionBottom.GetUser<RoadUser>(), open, closed, end);
                closed.Add(current);
            }
            // When no route is found, only the two end roads are added, flagged invalid, so Apply
            // skips them.
            Add(start, true);
            Add(end, true);
        }
        private void TryAdd(TileNode current, RoadUser target, Hash<TileNode> open, Hash<TileNode> closed, RoadUser goal)
        {
            if (target == null || !ParentMatches(target)) { return; }
            TileNode node = new TileNode()
            {
                road = target,
                parent = current,
                path_cost = current.path_cost + 1,
                goal_cost = BuildRails.GetTargetDistance(target.position, goal.position),
            };
            // A road already open or closed is not queued again, so the first node found for a
            // road keeps its cost and parent even if a cheaper one turns up later.
            if (open.Contains(node) || closed.Contains(node)) { return; }
            open.Add(node, true);
        }
        /// <summary>
        /// Follows parent links from the goal back to the start node, adding every road on the way,
        /// start included.
        /// </summary>
        private void Construct(TileNode node)
        {
            while (node.parent != null)
            {
                Add(node.road);
                node = node.parent;
            }
            Add(node.road);
        }
        /// <summary>
        /// Search node for UpdateDrag. Total_cost sums the steps taken and the estimated distance
        /// left; 3 steps in with an estimate of 4 gives 7.
        /// </summary>
        private class TileNode
        {
            public int path_cost;
            public int goal_cost;
            public int Total_cost { get { return path_cost + goal_cost; } }
            public RoadUser road;
            public TileNode parent;
            public TileNode() { }
            public TileNode(RoadUser tile, RoadUser goal)
            {
                road = tile;
                path_cost = 0;
                goal_cost = BuildRails.GetTargetDistance(tile.position, goal.position);
                parent = null;
            }
            public static bool Same(TileNode a, TileNode b) { return a.road == b.road; }
            public static bool Smaller(TileNode a, TileNode b) { return a.Total_cost < b.Total_cost; }
        }
        #endregion
        #region Pan
        private void UpdatePan()
        {
            // Hovering adds just the road under the cursor, provided it has the same owner.
            RoadUser current = WorldChunkHandler.GetUser(last_position).GetUser<RoadUser>();
            if (current == null || !ParentMatches(current)) { return; }
            Add(current);
        }
        #endregion
        private void Add(RoadUser road, bool invalid = false)
        {
            AddRoad(build_data, road, invalid);
        }
        /// <summary>
        /// buffer stores the position of the road's select user, which ValidateItems later uses to
        /// look up the owner.
        /// </summary>
        internal static void AddRoad(BuildData build_data, RoadUser road, bool invalid = false)
        {
            BuildItemSettings item = new BuildItemSettings();
            item.world_user = road;
            item.tile = road.tile;
            item.invalid = invalid;
            item.buffer = road.Get_select_user.position;
            build_data.Remove_items.Add(item);
        }
        /// <summary>
        /// Reattaches the buildings detached in Apply, in the order services, storage, stations.
        /// Factories among each storage's users are marked for a city update.
        /// </summary>
        internal static void AddServicesToRoads(GrowArray<ServiceBuildingUser> services, GrowArray<IStorage> storage, GrowArray<StationUser> stations)
        {
            for (int i = 0; i < services.Count; i++)
            {
                services[i].AddToRoads();
            }
            for (int i = 0; i < storage.Count; i++)
            {
                storage[i].AddToRoads();
                IStorageUser[] users = storage[i].GetArray();
                if (users == null) { continue; }
                for (int j = 0; j < users.Length; j++)
                {
                    if (users[j] is FactoryUser factory) { factory.MarkForCityUpdate(); }
                }
            }
            for (int i = 0; i < stations.Count; i++)
            {
                stations[i].AddToRoads();
            }
        }
        /// <summary>
        /// Null never matches. The first non-null road tested fixes parent to its select user, and
        /// every later road must match it until Invalidate clears it.
        /// </summary>
        private bool ParentMatches(RoadUser user)
        {
            if (user == null) { return false; }
            if (parent != null) { return user.Get_select_user == parent; }
            parent = user.Get_select_user;
            return true;
        }
    }
}
