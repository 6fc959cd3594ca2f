/*
 * Implements the rail-removal build mode. Each Update finds the rail nearest the cursor and fills
 * build_data.Remove_items with the rails to remove, using one of several selections: a whole
 * depot, a dragged rectangle, an unbranched line in precise mode, a path between the press point
 * and the cursor, or a single rail with its bridge span. Apply either opens a validation dialog or
 * spawns particles, queues the rails' signals and collects the affected signal segments and
 * trains. It then appends train invalidation and segment handling to Main.World.remove_tasks
 * around base.Apply. Update does nothing while those tasks are pending.
 */
using Microsoft.Xna.Framework;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using System;

namespace Sweet_Transit.World.Build
{
    public class RemoveRails : BuildMode
    {
        /// <summary>
        /// Guards Update against re-entry. It is set under lock(this) and cleared on each path out
        /// of Update after that point, so an overlapping call returns at once.
        /// </summary>
        private bool thread_lock;
        /// <summary>
        /// When true, Needs_validation is false, so Apply never opens the validation dialog.
        /// </summary>
        public bool override_validation;

        public override EntityWithIcon Entity => null;
        /// <summary>
        /// Validation is requested only for more than 20 items, or when the queued items are a
        /// depot's parts (AddTrainDepotItem queues them all, so never one item alone).
        /// override_validation suppresses it entirely.
        /// </summary>
        public override bool Needs_validation => !override_validation && (build_data.Remove_items.Count > 20 || (build_data.Remove_items.Count > 0 && build_data.Remove_items[0].world_user is TrainDepotUser));
        /// <summary>
        /// This is the inverse of Needs_validation, so a selection large enough to need
        /// confirmation reports that it records no history.
        /// </summary>
        public override bool Record_history => !Needs_validation;

        /// <summary>
        /// Starts as a fresh RailsUser instance, which is never the reference GetClosestRail
        /// returns, so the first NeedsUpdate call reports true.
        /// </summary>
        private IRailsUser last_rail = new RailsUser();

        /// <summary>
        /// The ?. calls skip the cost-UI hints when build_data is null.
        /// </summary>
        public RemoveRails(BuildData build_data) : base(build_data)
        {
            build_data?.build_cost_ui.AddLMBToDrag();
            build_data?.build_cost_ui.AddRMBToCancel();
            build_data?.build_cost_ui.AddCtrlSelectChunk();
        }

        /// <summary>
        /// True when the hovered rail changed or when nothing was hovered, so empty areas keep
        /// refreshing, for example during a rectangle drag.
        /// </summary>
        public override bool NeedsUpdate() => last_rail != GetClosestRail(Main.mouse.mouse_world) || last_rail == null;

        public override void Update()
        {
            // Earlier removal tasks still change rails and signals, so selection waits until the
            // queue is empty.
            if (!Main.World.remove_tasks.Empty) return;
            lock (this) { if (thread_lock) return; thread_lock = true; }

            last_position = Main.mouse.mouse_world;
            last_rail = GetClosestRail(Main.mouse.mouse_world);
            build_data.debug = true;

            // In precise mode while the button is held, the anchor becomes the rail under the
            // press point, so AddByLine traces the line the drag began on.
            if (build_data.last_precise && Main.mouse.left == KeyState.Hold) last_rail = GetClosestRail(Main.mouse.mouse_world_left);

            // Depots take priority: a depot under the press point while holding, or a hovered
            // depot, queues all its parts.
            if (Main.mouse.left == KeyState.Hold && GetClosestRail(Main.mouse.mouse_world_left) is TrainDepotUser turn_table) AddTrainDepotItem(turn_table);
            else if (last_rail is TrainDepotUser turn_table2) AddTrainDepotItem(turn_table2);
            else
            {
                // With a rail missing at the press point or at the cursor, a rectangle drag is
                // used. Otherwise a held button with rails at both ends goes to FindPath below.
                if (Main.mouse.left == KeyState.Hold && (GetClosestRail(Main.mouse.mouse_world_left) == null || last_rail == null)) UpdateDrag();
                else
                {
                    if (last_rail == null)
                    {
                        thread_lock = false;
                        build_data.build_cost_ui.SetDescription(Main.data.Localization.GetBuildMode("tip_no_rail_remove"));
                        return;
                    }

                    // Precise mode removes the whole unbranched line, a held button removes the
                    // path between two rails, and a plain hover removes one rail plus any bridge
                    // span it belongs to.
                    if (build_data.last_precise) AddByLine(last_rail);
                    else if (Main.mouse.left == KeyState.Hold) FindPath();
                    else AddBridgeCheck(last_rail);
                }
            }

            build_data.build_cost_ui.AddRemoveItems(build_data.Remove_items);
            build_data.debug = false;
            thread_lock = false;
        }

        public override void Apply()
        {
            if (Needs_validation)
            {
                // Large or depot selections only open the dialog here; nothing is removed on this
                // call.
                RemovealValidationUI.Create();
                return;
            }

            // Snapshot taken because Remove_items is cleared and reused below to collect signals.
            BuildItemSettings[] removed_items = build_data.Remove_items.ToArray();

            // Past the early return Needs_validation is false, so Record_history is true and
            // history is recorded here only when Record is set.
            if ((!override_validation && !Record_history) || Record)
            {
                build_data.history.Record(build_data, -1);
            }

            build_data.Remove_items.Clear();

            GrowArray<SignalSegment> _segments = new(8);
            GrowArray<Train> _trains = new(8);

            for (int i = 0; i < removed_items.Length; i++)
            {
                // Null, indestructible or dummy items get no particles, segments or signal
                // handling.
                if (removed_items[i].world_user == null || !removed_items[i].world_user.CanDestroy() || removed_items[i].dummy) continue;

                if (removed_items[i].world_user is IRailsUser r)
                {
                    // AddSingle with SignalSegment.Compare keeps each segment once even when
                    // neighbouring rails share it; the segments are used later to find trains.
                    _segments.AddSingle(r.Connection_start.signal_segment.Segment, SignalSegment.Compare);
                    _segments.AddSingle(r.Connection_end.signal_segment.Segment, SignalSegment.Compare);

                    if (removed_items[i].world_user is RailBridgeRampUser rampUser) GenerateBridgeParticles(rampUser);
                    else if (removed_items[i].world_user is TrainDepotUser turn_table) turn_table.Data.GenerateRemoveParticles();
                    else BuildStructure.GenerateRemoveParticles(r.User.tile);

                    // Rails with signals queue both direction signals into the now-empty
                    // Remove_items through TryAddSignal.
                    if (r.Signals > 0)
                    {
                        RemoveRailSignal.TryAddSignal(build_data, r.GetSignal(SignalDirection.Forward));
                        RemoveRailSignal.TryAddSignal(build_data, r.GetSignal(SignalDirection.Backward));
                    }
                }
            }

            // Any collected signals are handed to history.RecordAfter and cleared before the rails
            // are restored, so the two lists stay apart.
            if (build_data.Remove_items.Count > 0)
            {
                build_data.history.RecordAfter(build_data);
                build_data.Remove_items.Clear();
            }

            // The rail snapshot is restored so base.Apply works on it. The Separate calls then
            // split history by rail entity, depot entity and TrainSpawnerUser.
            build_data.Remove_items.Add(removed_items);
            build_data.history.SeparateRemoveItems(typeof(RailsEntity));
            build_data.history.SeparateRemoveItems(typeof(TrainDepotEntity));
            build_data.history.SeparateRemoveItemsByUser(typeof(TrainSpawnerUser));

            // Trains are gathered from the segments before anything is removed, while the segments
            // still hold them.
            for (int i = 0; i < _segments.Count; i++) _segments[i].GetTrains(_trains);

            // The queue order matters: trains are invalidated before base.Apply runs, and segment
            // handling and IncrementNoPath are queued after it.
            Main.World.remove_tasks.Add(() => RemoveRailSignal.InvalidateTrains(_trains), true);

            base.Apply();

            Main.World.remove_tasks.Add(() => RemoveRailSignal.RemoveTask(_segments, _trains), true);
            Main.World.remove_tasks.Add(() => BuildRails.IncrementNoPath(), true);
        }

        public override void Invalidate()
        {
            base.Invalidate();
            // Clearing last_rail makes NeedsUpdate report true on the next check.
            last_rail = null;
        }

        /// <summary>
        /// A single rail on the tile is returned directly. Only when the tile has none are its
        /// eight neighbours (tile[0..7]) searched. Among several candidates the lowest
        /// GetRailDistance wins, for example a sum of 3 over a sum of 4.
        /// </summary>
        public static IRailsUser GetClosestRail(Vector3 position, TileUser tile)
        {
            GrowArray<IRailsUser> Connections = new(8);
            AddRailsFromTile(Connections, tile);

            if (Connections.Count == 1) return Connections[0];
            if (Connections.Count == 0) 
                for (int i = 0; i < 8; i++) 
                    AddRailsFromTile(Connections, tile[i]);

            if (Connections.Count == 0) return null;

            IRailsUser closest = Connections[0];
            float dist = GetRailDistance(Connections[0], position);

            for (int i = 1; i < Connections.Count; i++)
            {
                float _dist = GetRailDistance(Connections[i], position);
                if (_dist < dist) { dist = _dist; closest = Connections[i]; }
            }

            return closest;
        }

        /// <summary>
        /// Particles go on the ramp tile and its two neighbours along one axis: an even Direction
        /// uses top and bottom, an odd one left and right.
        /// </summary>
        internal static void GenerateBridgeParticles(RailBridgeRampUser user)
        {
            BuildStructure.GenerateRemoveParticles(user.tile);

            if (user.Direction % 2 == 0)
            {
                BuildStructure.GenerateRemoveParticles(user.tile.ConnectionTop);
                BuildStructure.GenerateRemoveParticles(user.tile.ConnectionBottom);
            }
            else
            {
                BuildStructure.GenerateRemoveParticles(user.tile.ConnectionLeft);
                BuildStructure.GenerateRemoveParticles(user.tile.ConnectionRight);
            }
        }

        /// <summary>
        /// Queues rails on every tile of the inclusive rectangle between last_position and the
        /// clamped press point. For example, with last (5,2) and press (3,6), x=2 and z=4, the
        /// origin is (3,2), and 3×5=15 tiles are visited. The int casts truncate the differences.
        /// </summary>
        private void UpdateDrag()
        {
            build_data.draw_selection_rectangle = true;

            Vector3 world = WorldChunkHandler.ClampToTile(Main.mouse.mouse_world_left);
            int x = (int)(last_position.X - world.X);
            x = x < 0 ? -x : x;
            int z = (int)(last_position.Z - world.Z);
            z = z < 0 ? -z : z;

            world.X = last_position.X < world.X ? last_position.X : world.X;
            world.Z = last_position.Z < world.Z ? last_position.Z : world.Z;

            for (int i = 0; i <= x; i++)
                for (int j = 0; j <= z; j++)
                    AddAllRails(new Vector3(world.X + i, 0, world.Z + j));
        }

        private void AddAllRails(Vector3 position)
        {
            TileUser tile = WorldChunkHandler.GetUser(position);

            for (int i = 0; i < tile.objects.Count; i++)
            {
                WorldUser user_comp = tile.objects[i];
                // Rails already queued are skipped so repeated drag updates add no duplicates.
                if (user_comp is IRailsUser rail && !build_data.Remove_items.Contains(_settings => _settings.world_user == rail)) AddBridgeCheck(rail);
            }
        }

        /// <summary>
        /// Collects the rail plus the chain in both directions. rails_count is read once, and
        /// Remove_items is changed under update_lock, the same lock Construct uses.
        /// </summary>
        private void AddByLine(IRailsUser rail)
        {
            GrowArray<IRailsUser> RailsToDelete = new GrowArray<IRailsUser>(8);
            RailsToDelete.Add(rail);

            AddRailsDirection(RailsToDelete, rail.Connection_start);
            AddRailsDirection(RailsToDelete, rail.Connection_end);

            int rails_count = RailsToDelete.Count;

            lock (build_data.update_lock)
                for (int i = 0; i < rails_count; i++)
                    if (!build_data.Remove_items.Contains(_settings => _settings.world_user == RailsToDelete[i])) 
                        AddBridgeCheck(RailsToDelete[i]);
        }

        /// <summary>
        /// Stops at an open end, at a branch on this joint or on the neighbour's joint, or at a
        /// rail already listed, which ends loops. From the neighbour it continues out of the joint
        /// opposite the one reached.
        /// </summary>
        private void AddRailsDirection(GrowArray<IRailsUser> list, RailsConnection connection)
        {
            if (connection.Connections == null) return;
            if (connection.Connections.Length > 1) return;
            connection = connection.Connections[0];
            if (connection.Connections.Length > 1) return;

            for (int i = list.Count, j = 0; j < i; j++) if (list[j] == connection.Parent) return;
            list.Add(connection.Parent);

            AddRailsDirection(list, connection.Start ? connection.Parent.Connection_end : connection.Parent.Connection_start);
        }

        private IRailsUser GetClosestRail(Vector3 position)
        {
            TileUser tile = WorldChunkHandler.GetUser(position);
            return GetClosestRail(position, tile);
        }

        private static void AddRailsFromTile(GrowArray<IRailsUser> Connections, TileUser tile)
        {
            if (tile == null) return;

            if (tile.objects.Locked is IRailsUser rail) Connections.Add(rail);
            if (tile.objects.Has_rails) 
                for (int i = 0; i < tile.objects.Count; i++) 
                    if (tile.objects[i] is IRailsUser rails) 
                        Connections.Add(rails);
        }

        /// <summary>
        /// Sums the distances to both end points, so a rail with both ends near the cursor wins. A
        /// cursor at the midpoint of a unit-length rail scores 1.
        /// </summary>
        private static float GetRailDistance(IRailsUser rail, Vector3 position) => Vector3.Distance(position, rail.Connection_start.Position) + Vector3.Distance(position, rail.Connection_end.Position);

        /// <summary>
        /// Pieces with Variation below 4 are queued alone. Otherwise the walk follows start-side
        /// neighbours to the piece with Variation exactly 4, queues it and extends both ways. The
        /// last queued item then gets buffer_bool set.
        /// </summary>
        private void AddBridgeCheck(IRailsUser rails)
        {
            if (rails.Variation < 4)
            {
                AddItem(rails);
                return;
            }

            RailsConnection connection = rails.Connection_start;
            while (rails.Variation != 4)
            {
                connection = connection.Connections[0].GetOposite();
                rails = connection.Parent;
            }

            AddItem(rails);

            AddUntilNotBridge(rails.Connection_end);
            AddUntilNotBridge(rails.Connection_start);

            build_data.Remove_items.Items[build_data.Remove_items.Count - 1].buffer_bool = true;
        }

        /// <summary>
        /// Crosses to the neighbour's opposite joint and stops at an open end, at a neighbour with
        /// Variation below 4, or when that joint is higher than the starting one. For example, a
        /// height of 2 then 2 continues, while 2 then 3 stops.
        /// </summary>
        private void AddUntilNotBridge(RailsConnection connection)
        {
            if (connection.Connections == null) return;
            float start = connection.Position.Y;
            connection = connection.Connections[0].GetOposite();
            if (connection.Parent.Variation < 4 || connection.Position.Y > start) return;

            AddItem(connection.Parent);
            AddUntilNotBridge(connection);
        }

        private void AddItem(IRailsUser rails)
        {
            // The exact type check skips depot parts here; AddTrainDepotItem queues them instead.
            if (rails.GetType() == typeof(TrainDepotUser)) return;

            // Bridge pieces use Local_variation as the frame and other rails use Variation.
            BuildItemSettings _settings = new BuildItemSettings()
            {
                sprite = Defaults.rails_ui.GetFromVariation(rails.Variation),
                world_user = rails.User,
                entity = rails.User.Cost_entity,
                frame = rails is RailBridgeUser railBridge ? railBridge.Local_variation : rails.Variation,
                direction = rails.Direction,
                position = rails.User.position
            };

            build_data.Remove_items.Add(_settings);
        }

        private void AddTrainDepotItem(TrainDepotUser depot)
        {
            BuildItemSettings _settings = new BuildItemSettings()
            {
                world_user = depot.Data.Front,
                position = depot.Data.Front.position,
                sort_offset = 2,
                entity = depot.Data.Front.Entity,
                direction = depot.Data.Front.Direction,
                tile = depot.Data.Front.tile
            };

            // The front part is keyed by world_user, so a depot already queued returns here and
            // repeated Updates add nothing. The remaining parts, indices 1 to Items-1, follow
            // without checks.
            if (!build_data.Remove_items.AddSingle(_settings, (a, b) => a.world_user == b.world_user)) return;

            for (int i = 1; i < depot.Data.Items; i++)
            {
                _settings = new BuildItemSettings()
                {
                    world_user = depot.Data[i],
                    position = depot.Data[i].position,
                    sort_offset = 2,
                    entity = depot.Data[i].Entity,
                    direction = depot.Data[i].Direction,
                    tile = depot.Data[i].tile
                };

                build_data.Remove_items.Add(_settings);
            }
        }

        private void FindPath()
        {
            IRailsUser start = GetClosestRail(Main.mouse.mouse_world_left);
            IRailsUser end = last_rail;
            if (start == null || end == null) return;

            Node node = PathFind(start, end);
            // Construct runs under update_lock because it changes Remove_items.
            lock (build_data.update_lock) Construct(node);
        }

        /// <summary>
        /// Runs a cost-ordered search where each node is a rail plus a travel direction. It is
        /// seeded with both directions of start, each step costs 1, and the estimate is the X/Z
        /// Manhattan distance to end. It returns null when the queue empties or grows to 500
        /// entries.
        /// </summary>
        private static Node PathFind(IRailsUser start, IRailsUser end)
        {
            float distance(IRailsUser rail) => Math.Abs(end.User.position.X - rail.User.position.X) + Math.Abs(end.User.position.Z - rail.User.position.Z);

            NodeHash<Node> checkedNodes = new NodeHash<Node>(16);
            SortedNodeHash<Node> queue = new SortedNodeHash<Node>(16);

            Node node = new Node() { end_cost = (int)distance(start), rail = start };
            queue.Add(node);
            node = new Node() { end_cost = (int)distance(start), rail = start, inverted = true };
            queue.Add(node);

            while (queue.Count > 0 && queue.Count < 500)
            {
                node = queue.PopLast();

                if (node.rail == end) return node;

                checkedNodes.Add(node);

                // Inverted nodes leave through the start joint and the others through the end
                // joint.
                RailsConnection[] connections = node.inverted ? node.rail.Connection_start.Connections : node.rail.Connection_end.Connections;
                if (connections == null) continue;

                for (int i = 0; i < connections.Length; i++)
                {
                    Node _node = node.GetNext(connections[i], end);
                    if (!checkedNodes.Contains(_node)) queue.Add(_node);
                }
            }

            return null;
        }

        /// <summary>
        /// Walks from the goal back through the parent links, queuing each rail. The Contains
        /// checks stop a rail, such as the goal, from being queued twice.
        /// </summary>
        private void Construct(Node node)
        {
            if (node == null) return;

            if (!build_data.Remove_items.Contains(_settings => _settings.world_user == node.rail)) AddBridgeCheck(node.rail);
            while (node.parent != null)
            {
                if (!build_data.Remove_items.Contains(_settings => _settings.world_user == node.rail)) AddBridgeCheck(node.rail);
                node = node.parent;
            }
            if (!build_data.Remove_items.Contains(_settings => _settings.world_user == node.rail)) AddBridgeCheck(node.rail);
        }

        /// <summary>
        /// A search node: start_cost counts steps from the start, end_cost is the Manhattan
        /// estimate, and inverted marks the direction of travel.
        /// </summary>
        private class Node : INode
        {
            public int start_cost;
            public int end_cost;
            public bool inverted;
            public IRailsUser rail;
            public Node parent;

            public float Start_cost => start_cost;
            public float End_cost => end_cost;
            public float Total_cost => start_cost + end_cost;

            /// <summary>
            /// Entering the neighbour through its end joint sets inverted, so the next hop leaves
            /// through its start. For example, from cost 3 to a neighbour 2 X and 1 Z from the goal
            /// gives start 4, end 3 and total 7.
            /// </summary>
            public Node GetNext(RailsConnection rail, IRailsUser end) => new Node()
            {
                rail = rail.Parent,
                parent = this,
                start_cost = start_cost + 1,
                end_cost = (int)(Math.Abs(end.User.position.X - rail.Parent.User.position.X) + Math.Abs(end.User.position.Z - rail.Parent.User.position.Z)),
                inverted = rail.End
            };

            /// <summary>
            /// Nodes match on the same rail and the same direction, so both directions of one rail
            /// can be explored.
            /// </summary>
            public bool Compare(INode node)
            {
                Node _node = (Node)node;
                if (_node.rail == rail && _node.inverted == inverted) return true;
                return false;
            }

            /// <summary>
            /// The hash uses only the rail, so both directions of a rail share a bucket, and
            /// Compare tells them apart.
            /// </summary>
            public override int GetHashCode() => rail.GetHashCode();
        }
    }
}
