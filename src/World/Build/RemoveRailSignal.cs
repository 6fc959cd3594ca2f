/*
 * Lets the player pick rail signals for removal and removes them, then repairs the signal blocks
 * and train reservations around them. Update fills build_data.Remove_items each frame by one of
 * four pickers: Ctrl selects a signal run between junctions, a left-button drag follows the track
 * from the pressed tile to the cursor, a drag that cannot follow track falls back to a tile box,
 * and otherwise the signal nearest the cursor is taken. Apply gathers the signal segments at both
 * ends of each picked signal's rail and the trains in them. It then queues work on
 * Main.World.remove_tasks around base.Apply, so trains drop their reservations first and reserve
 * again once the segments are rebuilt.
 */
using Microsoft.Xna.Framework;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.TrainAndRoute;
using Sweet_Transit.World.User;
using System;

namespace Sweet_Transit.World.Build
{
    public class RemoveRailSignal : BuildMode
    {
        public override Entity.EntityWithIcon Entity => null;
        public RemoveRailSignal(BuildData build_data) : base(build_data)
        {
            build_data.build_cost_ui.AddLMBToDrag();
            build_data.build_cost_ui.AddRMBToCancel();
            build_data.build_cost_ui.AddCtrlSelectChunk();
        }
        /// <summary>
        /// Update only needs to run again once the cursor has moved off the world point stored in
        /// last_position.
        /// </summary>
        public override bool NeedsUpdate()
        {
            return last_position != Main.mouse.mouse_world;
        }
        public override void Apply()
        {
            // The queued lambdas capture these two arrays, so the later tasks work on exactly the
            // segments and trains gathered here.
            DynamicArray<BuildItemSettings> data = build_data.Remove_items;
            GrowArray<SignalSegment> _segments = new GrowArray<SignalSegment>(8);
            GrowArray<Train> _trains = new GrowArray<Train>(8);

            for (int i = 0; i < data.Count; i++)
            {
                // The hard cast relies on every item added in this class coming from AddSignal,
                // which always stores a RailSignalUser.
                RailSignalUser signal = (RailSignalUser)data[i].world_user;
                if (!Main.World.Limitations.D_rails) { continue; }

                // The segments at the two ends of the rail can differ. AddSingle with
                // SignalSegment.Compare keeps each segment only once when several picked signals
                // share it.
                _segments.AddSingle(signal.Rail.Connection_start.signal_segment.Segment, SignalSegment.Compare);
                _segments.AddSingle(signal.Rail.Connection_end.signal_segment.Segment, SignalSegment.Compare);
                ParticleCollectionItem particle = new ParticleCollectionItem(Defaults.particle_remove_small);

                // For a signal on a bridge rail, the removal dust is raised by the entity's
                // Bridge_height above the signal position.
                if (signal.Rail is RailBridgeUser)
                {
                    ParticleCollectionUser.Create(signal.position + new Vector3(0, signal.entity.Bridge_height, 0), signal.tile, particle, 0, 1);
                }
                else
                {
                    ParticleCollectionUser.Create(signal.position, signal.tile, particle, 0);
                }

            }
            // Trains are read from the segments now, while the signals still exist. GetTrains
            // appends into the shared _trains array.
            for (int i = 0; i < _segments.Count; i++) { _segments[i].GetTrains(_trains); }
            // InvalidateTrains is queued before base.Apply is called and RemoveTask after it, so
            // train reservations are released before the segments are rebuilt. IncrementNoPath is
            // queued last.
            Main.World.remove_tasks.Add(() => InvalidateTrains(_trains), true);
            base.Apply();
            Main.World.remove_tasks.Add(() => RemoveTask(_segments, _trains), true);
            Main.World.remove_tasks.Add(() => BuildRails.IncrementNoPath(), true);
        }
        /// <summary>
        /// Releases both the block reservation and the navigation path reservation of each gathered
        /// train.
        /// </summary>
        internal static void InvalidateTrains(GrowArray<Train> trains)
        {
            for (int i = 0; i < trains.Count; i++)
            {
                trains[i].Unreserve();
                trains[i].Navigation.UnreservePath();
            }
        }

        /// <summary>
        /// Runs from the remove queue after base.Apply. It rebuilds the gathered segments, then
        /// restores train reservations.
        /// </summary>
        internal static void RemoveTask(GrowArray<SignalSegment> segments, GrowArray<Train> trains)
        {
            // The bound c is fixed at the starting count. Entries appended to segments during
            // Invalidate, which receives the array, are not invalidated here, but the next loop
            // reads segments.Count on each pass and does cover them.
            for (int c = segments.Count, i = 0; i < c; i++)
            {
                segments[i].Invalidate(segments);
            }

            for (int i = 0; i < segments.Count; i++)
            {
                segments[i].GetColor();
                segments[i].CalculateSections();
            }
            // Every train re-reserves its blocks before any train re-reserves its path. Trains
            // destroyed since they were gathered are skipped in both passes.
            for (int i = 0; i < trains.Count; i++)
            {
                if (trains[i].destroyed) { continue; }
                trains[i].Rereserve();
            }
            for (int i = 0; i < trains.Count; i++)
            {
                if (trains[i].destroyed) { continue; }
                trains[i].Navigation.RereservePath();
            }
            RoutesUI.InvalidateTracer();
        }
        public override void Update()
        {
            // While removals are still queued, the selection is frozen: the picked items and
            // last_position stay unchanged until the queue is empty.
            if (!Main.World.remove_tasks.Empty) { return; }
            last_position = Main.mouse.mouse_world;

            // Picker priority: Ctrl selects a run. Otherwise a held left button first tries the
            // track-following drag and falls back to the box drag when UpdateDrag returns false.
            // With no button held, the nearest signal is taken.
            if (Main.keys.Ctrl)
            {
                UpdateSegment();
            }
            else if (Main.mouse.left != KeyState.Hold || !UpdateDrag())
            {
                if (Main.mouse.left == KeyState.Hold) { UpdateBoxDrag(); }
                else { UpdatePlace(); }
            }
            // With nothing picked, the cost panel shows a hint instead of a removal list.
            if (build_data.Remove_items.Count == 0) { build_data.build_cost_ui.SetDescription(Main.data.Localization.GetBuildMode("tip_no_signal")); return; }
            build_data.build_cost_ui.AddRemoveItems(build_data.Remove_items);
        }
        public override void ValidateItems()
        {
            // Refreshes each signal item's buffer with its rail's current Variation, the same
            // value AddSignal stored at pick time. Entries that are not signals are left alone.
            base.ValidateItems();
            for (int i = 0; i < build_data.Remove_items.Count; i++)
            {
                RailSignalUser rail = build_data.Remove_items[i].world_user as RailSignalUser;
                if (rail == null) { continue; }
                build_data.Remove_items.Items[i].buffer = rail.Rail.Variation;
            }
        }
        #region Place
        private void UpdatePlace()
        {
            RailSignalUser user = GetClosestSignal(last_position);
            if (user != null)
            {
                AddSignal(user);
            }
        }
        /// <summary>
        /// The tile searched comes from mouse_world_clamped, not from position; position only ranks
        /// the signals found there. The comparison is strict, so on equal distances the earlier
        /// signal wins, and GetSignals adds Backward before Forward.
        /// </summary>
        public static RailSignalUser GetClosestSignal(Vector3 position)
        {
            Vector3 mouse = Main.mouse.mouse_world_clamped;
            DynamicArray<RailSignalUser> signals = new DynamicArray<RailSignalUser>(1);
            GetSignals(WorldChunkHandler.GetUser(mouse), signals);
            if (signals.Count == 0) { return null; }
            if (signals.Count == 1) { return signals[0]; }

            int closest = 0;
            float distance = Vector3.Distance(position, signals[0].position);
            for (int i = 1; i < signals.Count; i++)
            {
                float new_distance = Vector3.Distance(position, signals[i].position);
                if (new_distance < distance)
                {
                    distance = new_distance;
                    closest = i;
                }
            }
            return signals[closest];
        }
        public static void GetSignals(TileUser tile, DynamicArray<RailSignalUser> signals)
        {
            // Gives up on a null tile, a tile without rails, or a tile holding more than one
            // object unless a rail bridge is among them.
            if (tile == null || (!tile.objects.Has_rails || (tile.objects.Count > 1 && !tile.objects.Has_rail_bridge))) { return; }

            IRailsUser rails = tile.objects[0] as IRailsUser;
            RailSignalUser signal;

            // The later objects are scanned when the first object is not rail, or when a bridge is
            // present and its Variation is below 4. The scan stops at the first object with
            // Variation above 4; if none has one, rails ends as the last object scanned. A tile
            // with a single object skips the scan and keeps the result of the cast.
            if (rails == null || (tile.objects.Has_rail_bridge && rails.Variation < 4))
            {
                for (int i = 1; i < tile.objects.Count; i++)
                {
                    rails = (IRailsUser)tile.objects[i];
                    if (rails.Variation > 4) { break; }
                }
            }
            // Backward is added before Forward, so a tile yields zero, one or two signals in that
            // order.
            if (rails == null || rails.Signals == 0) { return; }

            signal = rails.GetSignal(SignalDirection.Backward); if (signal != null) { signals.Add(signal); }
            signal = rails.GetSignal(SignalDirection.Forward); if (signal != null) { signals.Add(signal); }
        }
        private void TryAddSignal(RailSignalUser signal)
        {
            TryAddSignal(build_data, signal);
        }
        /// <summary>
        /// Null-tolerant entry point used by the walkers, since a rail direction may have no
        /// signal.
        /// </summary>
        public static void TryAddSignal(BuildData build_data, RailSignalUser signal)
        {
            if (signal == null) { return; }
            AddSignal(build_data, signal);
        }
        #endregion
        private void AddSignal(RailSignalUser signal)
        {
            AddSignal(build_data, signal);
        }
        private static void AddSignal(BuildData build_data, RailSignalUser signal)
        {
            BuildItemSettings item = new BuildItemSettings();
            item.position = signal.position;
            item.entity = signal.entity;
            item.direction = signal.Direction;
            item.world_user = signal;
            item.buffer = signal.Rail.Variation;
            item.tile = signal.Rail.User.tile;
            // A signal that fails CanDestroy is still listed, but flagged invalid.
            item.invalid = !signal.CanDestroy();
            build_data.Remove_items.Add(item);
        }
        #region Segment
        private void UpdateSegment()
        {
            TileUser tile = WorldChunkHandler.GetUser(Main.mouse.mouse_world_clamped);
            if (tile == null) { return; }
            // Ctrl selection only starts on a tile holding exactly one object, and only when the
            // tile has rails or a rail bridge.
            if ((!tile.objects.Has_rails && !tile.objects.Has_rail_bridge) || tile.objects.Count > 1) { return; }

            IRailsUser rails = tile.GetRailsUser();
            // GetDirection also adds the clicked rail's chosen signal. A null result means the
            // rail has no signal or a count other than one or two; in that case both directions
            // are collected along the run.
            SignalDirection? direction = GetDirection(rails, Main.mouse.mouse_world);

            // The run is walked from both ends of the clicked rail, so it extends each way until
            // it meets a junction.
            SelectSegment(rails.Connection_start, direction);
            SelectSegment(rails.Connection_end, direction);
        }
        private void SelectSegment(RailsConnection start, SignalDirection? direction)
        {
            // Only an end joined to exactly one neighbour is followed; any other count leaves that
            // side unwalked.
            if (start.Connections_safe != 1) { return; }
            IRailsUser parent = start.Parent;
            start = start.Connections[0].GetOposite();
            // The walk continues while there are further connections, the link ahead is a single
            // one-to-one join, and the walk has not looped back to the starting rail.
            while (start.Connections != null && (start.Connections[0].Connections.Length == 1 && start.Parent != parent))
            {
                if (direction != null)
                {
                    // The chosen direction is carried from rail to rail through GetNextDirection,
                    // and only the signal in that direction is taken.
                    direction = GetNextDirection(start, direction.Value);
                    TryAddSignal(start.Parent.GetSignal(direction.Value));
                }
                else
                {
                    TryAddSignal(start.Parent.GetSignal(SignalDirection.Forward));
                    TryAddSignal(start.Parent.GetSignal(SignalDirection.Backward));
                }
                // A branch ends the walk only after this rail's signals are added, so the rail at
                // the junction is included.
                if (start.Connections.Length > 1) { return; }
                start = start.Connections[0].GetOposite();
            }
        }
        #endregion
        #region Boxdrag
        /// <summary>
        /// Selects every signal on every tile in the rectangle between the pressed tile and the
        /// cursor, both corners included. For example, with the press at X 3 and the cursor at X 1,
        /// x is 2, start.X becomes 1, and tiles 1, 2 and 3 are visited.
        /// </summary>
        private void UpdateBoxDrag()
        {
            build_data.draw_selection_rectangle = true;
            Vector3 start = WorldChunkHandler.ClampToTile(Main.mouse.mouse_world_left);

            int x = (int)(last_position.X - start.X);
            x = x < 0 ? -x : x;
            int z = (int)(last_position.Z - start.Z);
            z = z < 0 ? -z : z;

            start.X = last_position.X < start.X ? last_position.X : start.X;
            start.Z = last_position.Z < start.Z ? last_position.Z : start.Z;
            for (int i = 0; i <= x; i++)
            {
                for (int j = 0; j <= z; j++)
                {
                    AddAllSignals(new Vector3(start.X + i, 0, start.Z + j));
                }
            }
        }
        private void AddAllSignals(Vector3 position)
        {
            TileUser tile = WorldChunkHandler.GetUser(position);
            // Unlike GetSignals, this reads every rail object on the tile, so stacked bridge and
            // ground rails all give up their signals.
            for (int i = 0; i < tile.objects.Count; i++)
            {
                IRailsUser rails = tile.objects[i] as IRailsUser;
                if (rails == null || rails.Signals == 0) { continue; }
                TryAddSignal(rails.GetSignal(SignalDirection.Backward));
                TryAddSignal(rails.GetSignal(SignalDirection.Forward));
            }
        }
        #endregion
        #region Drag
        /// <summary>
        /// Returns false, so that Update falls back to the box drag, in these cases: the cursor is
        /// still on the pressed tile, either end lacks rails or a bridge, both ends are the same
        /// tile, or no unbranched run links them.
        /// </summary>
        private bool UpdateDrag()
        {
            Vector3 end = Main.mouse.mouse_world_clamped;
            Vector3 start = WorldChunkHandler.ClampToTile(Main.mouse.mouse_world_left);

            // The variable names are crossed here: start_tile is the cursor tile and end_tile is
            // the pressed tile. As a result, start_rail below is the rail under the press and
            // end_rail is the one under the cursor.
            TileUser start_tile = WorldChunkHandler.GetUser(end);
            TileUser end_tile = WorldChunkHandler.GetUser(start);

            if (start == Main.mouse.mouse_world_clamped || ((!start_tile.objects.Has_rails && !start_tile.objects.Has_rail_bridge) || ((!end_tile.objects.Has_rails && !end_tile.objects.Has_rail_bridge) || start_tile == end_tile))) { return false; }

            IRailsUser start_rail = end_tile.GetRailsUser();
            IRailsUser end_rail = start_tile.GetRailsUser();

            // The pressed rail's signal nearest the press point is added here and sets which
            // direction is followed. With no such signal, both directions are taken on each rail.
            SignalDirection? direction = GetDirection(start_rail, Main.mouse.mouse_world_left);

            RailsConnection connection = FindConnection(start_rail, end_rail);
            if (connection == null) { return false; }

            // Steps rail by rail from the chosen end of the pressed rail until the cursor rail is
            // reached, repeating the Connections[0] steps FindRail already checked for branches.
            while (connection.Parent != end_rail)
            {
                connection = connection.Connections[0].GetOposite();
                if (direction == null)
                {
                    TryAddSignal(connection.Parent.GetSignal(SignalDirection.Backward));
                    TryAddSignal(connection.Parent.GetSignal(SignalDirection.Forward));
                }
                else
                {
                    direction = GetNextDirection(connection, direction.Value);
                    TryAddSignal(connection.Parent.GetSignal(direction.Value));
                }
            }
            return true;
        }
        /// <summary>
        /// Searches outward from both ends of start and returns the end of start that leads to
        /// target. When both ends reach it, the shorter walk wins: 5 steps via Connection_start
        /// against 3 via Connection_end returns Connection_end. A tie returns Connection_start. The
        /// value returned is start's own connection, not the one FindRail advanced.
        /// </summary>
        private RailsConnection FindConnection(IRailsUser start, IRailsUser target)
        {
            RailsConnection connection_start = start.Connection_start;
            RailsConnection connection_end = start.Connection_end;

            if (!FindRail(target, ref connection_start, out int start_distance))
            {
                if (!FindRail(target, ref connection_end, out int end_distance)) { return null; }
                return start.Connection_end;
            }

            if (FindRail(target, ref connection_end, out int distance) && distance < start_distance)
            {
                return start.Connection_end;
            }
            return start.Connection_start;
        }
        /// <summary>
        /// Counts steps along single links from the given end. It fails at a dead end (Connections
        /// null), at a branch, or when the walk loops back to the rail it began on.
        /// </summary>
        private bool FindRail(IRailsUser target, ref RailsConnection connection, out int distance)
        {
            IRailsUser parent = connection.Parent;
            distance = 0;

            while (connection.Connections != null)
            {
                if (connection.Parent == target)
                {
                    connection = connection.GetOposite();
                    return true;
                }
                if (connection.Connections.Length > 1) { return false; }
                connection = connection.Connections[0].GetOposite();
                distance++;
                if (connection.Parent == parent) { return false; }

            }
            return false;
        }
        /// <summary>
        /// Picks and adds one signal on the rail. With one signal, the direction is enum value 0
        /// when the Backward signal is missing and 1 otherwise. With two signals, the one nearer
        /// position is taken, and Backward wins on a tie.
        /// </summary>
        private SignalDirection? GetDirection(IRailsUser rail, Vector3 position)
        {
            SignalDirection? direction = null;
            if (rail.Signals == 1)
            {
                direction = (SignalDirection)(rail.GetSignal(SignalDirection.Backward) == null ? 0 : 1);
                AddSignal(rail.GetSignal(direction.Value));
            }
            else if (rail.Signals == 2)
            {
                Vector3 position_forward = rail.GetSignal(SignalDirection.Forward).position;
                Vector3 position_backward = rail.GetSignal(SignalDirection.Backward).position;

                if (Vector3.Distance(position_forward, position) < Vector3.Distance(position_backward, position))
                {
                    direction = SignalDirection.Forward;
                }
                else
                {
                    direction = SignalDirection.Backward;
                }
                AddSignal(rail.GetSignal(direction.Value));
            }
            return direction;
        }
        /// <summary>
        /// Keeps the direction when this connection's End equals the End of the first link on the
        /// opposite side, and toggles it otherwise; (d + 1) % 2 swaps the enum values 0 and 1.
        /// </summary>
        private SignalDirection GetNextDirection(RailsConnection connection, SignalDirection direction)
        {
            return connection.End == connection.GetOposite().Connections[0].End ? direction : (SignalDirection)(((int)direction + 1) % 2);
        }
        #endregion
    }
}
