/*
 * Holds a train's current route as a list of rail connections, with the destination at index 0 and
 * the train's own rails at the end. It also keeps signal-segment reservations and wheel indices in
 * step with that list. TrainPathFinding fills the list through Add and then calls ApplyPath, which
 * orients the train, measures the distance and extends the list backward under every wheel. Each
 * wheel's path_target records the index one step toward the destination from that wheel's rail.
 * ValidateReservation and RecalculateReservation use those indices to reserve the segments between
 * two indices and release the rest. The FindPath overloads pick the starting connection from drive
 * direction and power before handing the search to TrainPathFinding.
 */
using System;
using System.Linq;
using Sweet_Transit.World.User;
using Steamworks;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics.Drawing;

namespace Sweet_Transit.World.TrainData
{
    /// <summary>
    /// Train path data class containing path items
    /// </summary>
    public class TrainPath
    {
        // Variables

        /// <summary>
        /// Train reference
        /// </summary>
        public readonly Train Train;
        /// <summary>
        /// The goal rail comes first, because Construct copies the goal node's parent chain. The
        /// front wheel's rail and then the rails under the wagons follow, ending one rail past the
        /// back wheel.
        /// </summary>
        private DynamicArray<RailPathItem> rails;
        /// <summary>
        /// total_distance is set by CalculatePathDistance, and distance_left starts equal to it.
        /// Clear zeroes both, and GetData/SetData save and restore both.
        /// </summary>
        public float total_distance, distance_left;

        // Properties

        /// <summary>
        /// Destination of this path
        /// </summary>
        public IRailsUser Destination
        {
            get
            {
                // Index 0 is the goal rail, so its parent is the destination. An empty path gives
                // null.
                if (rails.Count > 0)
                    return rails[0].Connection.Parent;
                return null;
            }
        }

        // Constructors

        /// <summary>
        /// Main constructor
        /// </summary>
        public TrainPath() { }

        /// <summary>
        /// Proper constructor
        /// </summary>
        public TrainPath(Train train)
        {
            this.rails = new DynamicArray<RailPathItem>(8);
            this.Train = train;
        }

        // Methods

        /// <summary>
        /// Clears path of all data
        /// </summary>
        public void Clear()
        {
            // Wheel indices point into rails, so they are reset to -1 before the list is emptied.
            // Otherwise a wheel would keep an index into a path that no longer exists. The reset
            // is skipped when no train is set.
            if (Train != null)
                for (int i = 0; i < Train.wagons.Length; i++)
                {
                    Train.wagons[i].Real_front_point.path_target = -1;
                    Train.wagons[i].Real_back_point.path_target = -1;
                }
            rails.Clear();
            distance_left = total_distance = 0;
        }

        /// <summary>
        /// Must be called after setting path, revalidates rails
        /// </summary>
        public void ValidateReservation(int start, int end)
        {
            // end is clamped to the last index, so end 10 on a 6-item path becomes 5. A path with
            // one item or none leaves end at 0 or -1, and nothing is checked.
            if (end >= rails.Count)
                end = rails.Count - 1;
            if (end <= 0)
                return;

            // The whole path is scanned, not just start..end. The first usable rail whose
            // reservation is out of date triggers a full recalculation; if none is, nothing
            // changes.
            for (int i = 0; i < rails.Count; i++)
                if (CanUseRail(i))
                {
                    if (i >= start && i <= end)
                    {
                        // Inside the range, a rail needs work if its segment is unreserved, or if
                        // this train holds it with an Amount above 1.
                        if (!rails[i].Connection.signal_segment.Reserved || rails[i].Connection.signal_segment.Train == Train && rails[i].Connection.signal_segment.Amount > 1)
                        {
                            // The start rail is the exception. When it carries signals the front
                            // has not passed, RecalculateReservation leaves it unreserved too, so
                            // an unreserved segment there is expected.
                            if (i != start || !(rails[i].Signals > 0 && !FrontRailPastSignal(i)))
                            {
                                RecalculateReservation(start, end);
                                return;
                            }
                        }
                        else if (rails[i].Connection.signal_segment.Reserved && rails[i].Connection.signal_segment.Train != Train && i > Train.Real_front.path_target + 1 && i < Train.Real_back.path_target)
                        {
                            // Another train holding a segment on a rail between the front wheel's
                            // rail and the back wheel's path_target also forces a recalculation.
                            RecalculateReservation(start, end);
                            return;
                        }
                    }
                    else if (rails[i].Connection.signal_segment.Reserved && rails[i].Connection.signal_segment.Train == Train && CanUseRail(start) && CanUseRail(end) && rails[i].Connection.signal_segment != rails[start].Connection.signal_segment && rails[i].Connection.signal_segment != rails[end].Connection.signal_segment)
                    {
                        // Outside the range, a segment still held by this train is stale unless it
                        // is the segment of the start or end rail, which can reach beyond the
                        // range.
                        RecalculateReservation(start, end);
                        return;
                    }
                }
        }

        /// <summary>
        /// Recalculate signal reservation
        /// </summary>
        public void RecalculateReservation(int start, int end)
        {
            // The first pass releases. Segments of rails between the front and back wheels are
            // cleared with no argument, and every other usable rail's segment through
            // Clear(Train).
            for (int i = 0; i < rails.Count; i++)
                if (CanUseRail(i))
                    if (i > Train.Real_front.path_target + 1 && i < Train.Real_back.path_target)
                        rails[i].Connection.signal_segment.Clear();
                    else
                        rails[i].Connection.signal_segment.Clear(Train);

            // last holds the most recently reserved segment. A rail is skipped only when both its
            // segment and that segment's ID match last, so a run of rails in one segment calls
            // Reserve once.
            TrainReservationWrap last = new TrainReservationWrap();
            // Reserves from start to end inclusive. The start rail is left out when it has signals
            // and FrontRailPastSignal reports the front has not passed them.
            for (int i = start; i <= end; i++)
                if (CanUseRail(i) && (last != rails[i].Connection.signal_segment || last.ID != rails[i].Connection.signal_segment.ID))
                    if (i != start || !(rails[i].Signals > 0 && !FrontRailPastSignal(i)))
                    {
                        rails[i].Connection.signal_segment.Reserve(Train);
                        last = rails[i].Connection.signal_segment;
                    }
        }

        /// <summary>
        /// Checks if the train front is past signal at provided id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private bool FrontRailPastSignal(int id)
        {
            // Only the rail the front wheel stands on (path_target + 1) can hold an unpassed
            // signal; any other index counts as passed.
            if (Train.Real_front.path_target + 1 != id)
                return true;
            // The rail's midpoint decides. A front targeting End with point at or below half the
            // length, or targeting Start with point at or above half, has not passed. For example,
            // length 20, End, point 8: 8 <= 10, so false.
            if ((Train.Real_front.target.End && Train.Real_front.point <= Train.Real_front.target.Parent.Total_distance / 2) ||
                (Train.Real_front.target.Start && Train.Real_front.point >= Train.Real_front.target.Parent.Total_distance / 2))
                return false;
            return true;
        }

        /// <summary>
        /// Can this rail index be used for signal purposes
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        private bool CanUseRail(int i)
        {
            // A rail counts only if it has a connection, its owning user is not destroyed and its
            // signal segment is Valid. Every reservation loop checks this before touching
            // signal_segment.
            return rails[i].Connection != null && !rails[i].Connection.Parent.User.destroyed && rails[i].Connection.signal_segment.Valid;
        }

        /// <summary>
        /// Applies path items to wheels
        /// </summary>
        public void ApplyPath()
        {
            if (Train == null)
                return;

            // rails.Last is the connection the search started from. If that is not the front
            // wheel's target, as after a search from the back, the train is inverted so its front
            // matches the path.
            if (Train.Real_front.target != rails.Last.Connection)
                Train.InvertDirection(!Train.Inverted);

            // The distance is measured before the wheels' rails are appended, so only the rails
            // from the destination to the front wheel count.
            CalculatePathDistance();
            AddAllWagonsToPath();
        }

        /// <summary>
        /// Calculates total distance
        /// </summary>
        private void CalculatePathDistance()
        {
            total_distance = 0;
            // A path of a single item leaves total_distance at 0.
            if (rails.Count > 1)
            {
                // The destination adds half its length, each middle rail its full length, and the
                // front rail only the part still ahead of the wheel. For example, rails of 40, 30
                // and 30, with the front at point 12 targeting End: 20 + 30 + (30 - 12) = 68.
                total_distance += rails[0].Connection.Parent.Total_distance / 2;
                for (int i = 1; i < rails.Count - 1; i++)
                    total_distance += rails[i].Connection.Parent.Total_distance;
                if (Train.Real_front.target.End)
                    total_distance += Train.Real_front.target.Parent.Total_distance - Train.Real_front.point;
                else
                    total_distance += Train.Real_front.point;
            }
            distance_left = total_distance;
        }

        /// <summary>
        /// Adds all wagons to path in proper direction, ending with back bogie
        /// </summary>
        private void AddAllWagonsToPath()
        {
            // Wagons are walked from the end facing the destination. An inverted train goes in
            // reversed array order, with each wagon's back wheel first.
            if (Train.Inverted)
            {
                for (int i = Train.wagons.Length - 1; i >= 0; i--)
                    AddWagonToPathInv(Train.wagons[i]);
            }
            else
            {
                for (int i = 0; i < Train.wagons.Length; i++)
                    AddWagonToPath(Train.wagons[i]);
            }
            // Appends the first connection beyond the back wheel's rail, so the path reaches one
            // rail past the train's tail.
            AddLast(Train.Real_back.target.GetOposite().Connections);
        }

        private void AddLast(RailsConnection[] connections)
        {
            // A null connection list, meaning a dead end behind the train, adds nothing.
            if (connections != null)
                rails.Add(new RailPathItem(connections[0]));
        }

        /// <summary>
        /// Adds wagon to path
        /// </summary>
        private void AddWagonToPath(WagonUser wagon)
        {
            AddWagonWheelToPath(wagon.Real_front_point);
            AddWagonWheelToPath(wagon.Real_back_point);
        }

        /// <summary>
        /// Adds wagon to path inversed
        /// </summary>
        private void AddWagonToPathInv(WagonUser wagon)
        {
            AddWagonWheelToPath(wagon.Real_back_point);
            AddWagonWheelToPath(wagon.Real_front_point);
        }

        /// <summary>
        /// Adds single wheel to the path
        /// </summary>
        private void AddWagonWheelToPath(WagonWheel wheel)
        {
            // A wheel whose rail is already the last item, such as a second wheel on the same
            // rail, reuses that item instead of adding it again.
            if (wheel.target == rails.Last.Connection)
            {
                wheel.path_target = rails.Count - 2;
                return;
            }

            // An adjacent rail is added directly. Otherwise a search from the wheel's rail to the
            // current last item fills the gap, and it throws if no route exists.
            if (!AddRailsUpToConnection(wheel.target))
                TrainPathFinding.SearchForRailsConnection(wheel.target, rails.Last.Connection, this);

            // After either branch rails.Last is the wheel's rail, so Count - 2 is the item one
            // step toward the destination.
            wheel.path_target = rails.Count - 2;
        }

        /// <summary>
        /// Tries to add rails until its found, true if it works, else false
        /// </summary>
        private bool AddRailsUpToConnection(RailsConnection connection)
        {
            // Neighbors are read from the far side of the last connection, and only a direct
            // neighbor is added.
            RailsConnection rail_connection = rails.Last.Connection.GetOposite();
            for (int i = 0; i < rail_connection.Connections.Length; i++)
                if (rail_connection.Connections[i] == connection)
                {
                    rails.Add(new RailPathItem(connection));
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Destroyed targets are dropped first. If both end up null, the references are equal, no
        /// search runs and the path is left as it is.
        /// </summary>
        internal void FindPath(TrainRouteNode node, int append)
        {
            IRailsUser rail = node.Rails;
            StationUser station = node.Station;
            if (rail != null && rail.User.destroyed)
                rail = null;
            if (station != null && station.destroyed)
                station = null;
            if (rail != station)
                FindPath(rail, station, append);
        }

        internal void FindPathBothWays(TrainRouteNode node)
        {
            IRailsUser rail = node.Rails;
            StationUser station = node.Station;
            RailsConnection fronty = Train.Real_front.target;
            RailsConnection backy = Train.Real_back.target.GetOposite();
            // Searches from both ends at once: the front wheel's target and the far side of the
            // back wheel's rail. Append -1 always replaces the path, and ApplyPath then inverts
            // the train if the back start won.
            TrainPathFinding.FindPath(this, new RailsConnection[] {fronty, backy }, rail, station, -1);
        }

        internal void FindPath(IRailsUser rail, StationUser station, int append)
        {
            // With an append index, the new route starts from that item's connection and keeps the
            // items up to the front wheel. The search is skipped on a path with no measured
            // distance.
            if (append != -1)
            {
                if (total_distance > 0)
                    TrainPathFinding.FindPath(this, this[append].Connection, rail, station, append);
            }
            else if (Train.Drive_direction == Train.Direction.Forward && Train.Front_power > 0)
            {
                // Power on the end matching the drive direction fixes the orientation first: false
                // for forward, true for backwards. The search then starts at the front wheel's
                // target.
                Train.InvertDirection(false);
                TrainPathFinding.FindPath(this, Train.Real_front.target, rail, station, append);
            }
            else if (Train.Drive_direction == Train.Direction.Backwards && Train.Back_power > 0)
            {
                Train.InvertDirection(true);
                TrainPathFinding.FindPath(this, Train.Real_front.target, rail, station, append);
            }
            else
            {
                // Otherwise the current front is tried when it has power. The train turns around
                // only if that left the path empty, the train is stopped and it has power the
                // other way.
                if (Train.Power > 0)
                    TrainPathFinding.FindPath(this, Train.Real_front.target, rail, station, append);
                if (this.Count == 0 && Train.Power_inverted > 0 && Train.Navigation.Speed == 0)
                {
                    Train.InvertDirection(!Train.Inverted);
                    TrainPathFinding.FindPath(this, Train.Real_front.target, rail, station, append);
                }
            }
        }

        /// <summary>
        /// Draws ghost rails
        /// </summary>
        /// <param name="camera"></param>
        /// <param name="color"></param>
        public void DrawGhost(Camera camera, DrawSpriteCollectionLayers layers, Microsoft.Xna.Framework.Color color)
        {
            // A single-item path draws nothing, and null connections are skipped.
            if (rails.Count > 1)
                for (int i = 0; i < rails.Count; i++)
                    rails[i].Connection?.Parent.User.DrawGhost(camera, layers, color);
        }

        /// <summary>
        /// Saves to header and stream
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            // The order must match SetData: the two distances, the count, then one connection link
            // per item.
            stream += total_distance;
            stream += distance_left;
            stream += rails.Count;
            for (int i = 0; i < rails.Count; i++)
                RailsUser.GetConnectionDataLink(rails[i].Connection, stream);
        }

        /// <summary>
        /// Sets from stream and header
        /// </summary>
        public void SetData(SavingHeader header, ReadingStream stream)
        {
            total_distance = stream;
            distance_left = stream;
            // Count comes from the stream before any items exist. Each slot is filled later by an
            // end task, once links can be resolved.
            rails.Count = stream;
            rails.EnsureCapacity(rails.Count);
            for (int i = 0; i < rails.Count; i++)
            {
                // The link is read now to keep the stream position in step, but it is resolved
                // only when the task runs.
                Func<RailsConnection> _link = RailsUser.SetConnectionDataLink(stream);
                // _i copies the loop variable so each deferred task writes its own slot rather
                // than the final index.
                int _i = i;
                header.end_tasks.Add(() => rails[_i] = new RailPathItem(_link()), true);
            }
        }

        /// <summary>
        /// Adds item to the back of the path, should not be used anywhere else then TrainPathFinding
        /// </summary>
        public void Add(RailPathItem item)
        {
            // Appends after the current last item, so callers must add in destination-first order.
            rails.Add(item);
        }

        // Indexers

        /// <summary>
        /// Returns item by provided index if path is not empty
        /// </summary>
        public RailPathItem this[int i]
        {
            // On an empty path, any index returns RailPathItem.Empty without reading the array.
            // The setter has no such check.
            get { return this.Count > 0 ? rails[i] : RailPathItem.Empty; }
            set { rails[i] = value; }
        }

        // Read-only

        /// <summary>
        /// Returns last path item in the list
        /// </summary>
        public RailPathItem Last { get { return rails.Last; } }
        /// <summary>
        /// Returns last index
        /// </summary>
        public int Last_int { get { return rails.Last_int; } }
        /// <summary>
        /// Returns count
        /// </summary>
        public int Count { get { return rails.Count; } }
    }
}
