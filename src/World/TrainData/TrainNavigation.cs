/*
 * Drives one train along its route: each Update advances a small state machine that picks the next
 * route node, asks the TrainPath for a path to it, reserves signal segments far enough ahead to
 * stop inside them, and moves the wagons while releasing segments left behind. The path is stored
 * destination-first, so index 0 is the target and indices shrink as the train advances. Three
 * fields carry the reservation state: last_reservation_check, last_segment and
 * distance_to_last_reservation. CalculatePath, TryToReservePath, Move and UnreservePath all read
 * and rewrite them, so they must stay consistent with one another. Loading a save goes through
 * SetData first and then PrepareAfterLoad, which rebuilds that reservation state from the wagons'
 * positions.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.User;
using STMG.Utility;
using STVisual.Utility;
using System;

namespace Sweet_Transit.World.TrainData
{
    public class TrainNavigation
    {
        /// <summary>
        /// Minimum value of last_path_search_timer before CanMove and the depot branch of
        /// GetNextDecision allow a new search. SetRoute presets the timer to this value so a fresh
        /// route is searched straight away.
        /// </summary>
        const float last_path_search_timer_threshold = 0.5f;
        /// <summary>
        /// After a chain reservation fails, TryToReservePath(bool) recomputes the path only once
        /// the search timer has passed this value.
        /// </summary>
        const float chain_path_search_timer_threshold = 1f;
        /// <summary>
        /// NeedsToBreak reroutes near a station whose first path segment cannot be reserved, but
        /// only after the timer exceeds this value.
        /// </summary>
        const float last_transit_path_search_timer_threshold = 3f;

        /// <summary>
        /// NeedsToBreak tries that station reroute only while distance_left lies between this
        /// minimum and the maximum below.
        /// </summary>
        const float min_transit_repath_distance = 10f;
        const float max_transit_repath_distance = 100f;

        /// <summary>
        /// Entries run from index 0 at the destination back to the train. Real_front.path_target
        /// and Real_back.path_target index the entries under the front and back wagons, and both
        /// decrease as the train moves forward.
        /// </summary>
        TrainPath path = null;

        /// <summary>
        /// Index of the next path entry whose segment is not yet counted in the reservation. The
        /// reservation grows by decrementing this index toward 0. A value of -1 means the
        /// reservation covers the path down to index 0, or that no reservation has been set up yet.
        /// </summary>
        int last_reservation_check = -1;
        /// <summary>
        /// Index into Route of the node being travelled to. SetRoute sets it to -1 so that the
        /// increment in GetNextPath lands on node 0.
        /// </summary>
        int current_route = 0;
        /// <summary>
        /// Signal segment most recently reserved. When a path entry's segment differs from it, the
        /// train is entering a new segment that still needs reserving.
        /// </summary>
        TrainReservationWrap last_segment = default;
        /// <summary>
        /// Usually Route[current_route], but a synthetic Visit node pointing at the depot's end
        /// while going to a depot. ConditionsAccepted and AutoAction swap it temporarily and
        /// restore it before returning.
        /// </summary>
        TrainRouteNode current_node;
        /// <summary>
        /// Set once the remaining path fits within the braking distance, or when the train stands
        /// at its station. Combined with Speed 0 it makes Arrived true.
        /// </summary>
        bool braking_to_destination = false;
        /// <summary>
        /// Distance from the train front to the end of the reserved stretch. Move subtracts each
        /// step from it, and TryToReservePath adds the length of each entry it reserves.
        /// </summary>
        float distance_to_last_reservation = 0;
        /// <summary>
        /// Grows by Frame_speed/60 on every Update, and CalculatePath resets it to zero.
        /// </summary>
        float last_path_search_timer = 0;
        /// <summary>
        /// Global id of the depot being driven to, or -1 when not going to a depot.
        /// </summary>
        int depot = -1;

        /// <summary>
        /// Front position recorded at the last counted station stop. Vector3.Zero marks that
        /// nothing has been recorded yet.
        /// </summary>
        Vector3 last_station = Vector3.Zero;
        /// <summary>
        /// Copy of BuildRails.No_path_id taken when a search failed. While the two still match,
        /// GetNextPath does not retry the same node.
        /// </summary>
        byte no_path_id = 0;
        /// <summary>
        /// Game second, taken modulo short.MaxValue, at which the train last departed toward node
        /// 0. CanMove uses it to prevent a second departure toward node 0 within the same second.
        /// </summary>
        short last_route_loop = -1;

        /// <summary>
        /// The order of this enum matters: Update's test State &lt;= NavState.Moving treats only
        /// Idle and Moving as travelling states.
        /// </summary>
        public enum NavState { Idle, Moving, Loading, Unloading, Braking, Swaping, SwapingTravelers }
        public enum Problem { None, NoPath, Collision }

        public Train Parent { get; private set; }

        public NavState State { get; private set; }
        public TrainRoute Route { get; private set; }

        /// <summary>
        /// Distance covered per unit of Frame_speed. Move is called with Speed * Frame_speed.
        /// </summary>
        public float Speed { get; private set; } = 0;
        public float Distance_traveled { get; internal set; } = 0;
        public bool Enabled { get; private set; } = true;
        public bool Accelerating { get; private set; } = false;

        /// <summary>
        /// Distance between the last two counted station stops. It is zero when the last stop was
        /// too close to earn a destination stamp.
        /// </summary>
        internal float Last_station_distance { get; private set; } = 0;

        /// <summary>
        /// These three counters count rail pieces of each kind currently under the train.
        /// GetRailType keeps them up to date, and Accelerate caps the speed from them.
        /// </summary>
        public short Corners { get; private set; } = 0;
        public short Ramps { get; private set; } = 0;
        public short Bridges { get; private set; } = 0;
        /// <summary>
        /// Time_stopped counts only while the train stands still outside a plain travel state or
        /// after arriving. Time_waiting counts whenever Speed is zero.
        /// </summary>
        public float Time_stopped { get; private set; } = 0;
        public float Time_waiting { get; private set; } = 0;

        public bool Use_lights { get; private set; } = true;
        public bool Use_horn { get; private set; } = false;

        public Problem Last_problem { get; private set; } = Problem.None;

        public int Route_count => Route.Count;
        public string Route_name => Route != null ? Route.name : Main.data.Localization.GetTrainUI("no_route");


        public RailPathItem this[int i] => path[i];

        public TrainPath Path => path;

        public bool Has_path => path.Count > 0;
        public int Path_length => path.Count;
        /// <summary>
        /// True only when the train is braking for its destination and has fully stopped.
        /// </summary>
        public bool Arrived => braking_to_destination && Speed == 0;
        public bool Use_braking_horn => Use_horn && braking_to_destination;
        public bool Going_to_the_depot => depot >= 0;

        public int Current_node_id => current_route;
        public TrainRouteNode Current_node => current_node;

        /// <summary>
        /// Divides Speed by the same factor that Accelerate and TrySetMaxSpeed multiply Max_speed
        /// by. The 0.2 added before truncation rounds values just below an integer upward, for
        /// example 59.85 becomes (int)60.05 = 60.
        /// </summary>
        public int Speed_in_kmh => (int)((Speed / 0.0018055555f) + 0.2f);
        public float Distance_traveled_in_km => Distance_traveled * Entity.WagonEntity.Tile_distance_to_km;

        /// <summary>
        /// The getter is true if any wagon reports success. The setter writes the same value to
        /// every wagon.
        /// </summary>
        public bool Last_success
        {
            get
            {
                bool success = false;
                for (int i = 0; i < Parent.wagons.Length; i++)
                    success |= Parent.wagons[i].last_success;

                return success;
            }
            private set
            {
                for (int i = 0; i < Parent.wagons.Length; i++)
                    Parent.wagons[i].last_success = value;
            }
        }

        /// <summary>
        /// The train starts enabled, in the Idle state, with an empty TrainPath bound to the
        /// parent.
        /// </summary>
        public TrainNavigation(Train parent)
        {
            Parent = parent;
            path = new TrainPath(Parent);
            Enabled = true;
        }

        /// <summary>
        /// Draws the planned path as a translucent blue ghost, and only when a path exists.
        /// </summary>
        public void DrawRoute(Camera camera, DrawSpriteCollectionLayers layers)
        {
            if (path.Count > 0)
                path.DrawGhost(camera, layers, Color.Blue * 0.25f);
        }

        /// <summary>
        /// Runs once per tick. It updates the timers, handles disabled trains, and then lets the
        /// current state do its work.
        /// </summary>
        public void Update()
        {
            // If the target depot no longer exists, the trip is dropped so the train returns to
            // its route.
            if (depot >= 0 && Main.World.depots[depot] == null)
                CancelSendToDepot();

            Accelerating = false;
            Use_horn = false;

            // All three timers advance by Frame_speed/60 per Update, so a faster game speed makes
            // them run faster.
            last_path_search_timer += Main.World.time.Frame_speed / 60f;

            // Time_stopped stays at zero while the train moves, or while it is idle or moving and
            // has not yet arrived. It therefore only builds up at a destination or in the braking
            // and station states.
            if (Speed > 0 || (State <= NavState.Moving && !Arrived))
                Time_stopped = 0;
            else
                Time_stopped += Main.World.time.Frame_speed / 60f;

            if (Speed > 0)
                Time_waiting = 0;
            else
                Time_waiting += Main.World.time.Frame_speed / 60f;

            // A disabled train still coasts to a halt using braking and keeps its lights on until
            // Speed reaches zero.
            if (!Enabled)
            {
                if (Speed > 0)
                {
                    Brake(State);
                    Use_lights = true;
                }
                else
                {
                    Use_lights = false;
                }

                return;
            }

            // The station and braking states return directly. Only Idle and Moving fall through to
            // the route-change check below.
            switch (State)
            {
                case NavState.Idle:
                    GetNextDecision();
                    break;

                case NavState.Moving:
                    Move();
                    break;

                case NavState.Loading:
                    Load();
                    return;

                case NavState.Unloading:
                    Unload();
                    return;

                case NavState.Swaping:
                    Swap();
                    return;

                case NavState.SwapingTravelers:
                    SwapTravelers();
                    return;

                case NavState.Braking:
                    Brake(NavState.Idle);
                    return;
            }

            // If the route was edited so that the node at the current index is no longer
            // current_node, a new decision is made. The modulo keeps the index valid after the
            // route shrinks.
            if (depot == -1 && Route != null && current_route >= 0 && !Route.Empty && current_node != Route[current_route % Route.Count])
                GetNextDecision();
        }

        /// <summary>
        /// Asks for a gradual stop. An Idle train is left alone because it is not moving.
        /// </summary>
        public void Stop()
        {
            if (State != NavState.Idle)
                State = NavState.Braking;
        }

        /// <summary>
        /// Drops the speed to zero at once and releases every reservation immediately.
        /// </summary>
        public void ForceStop()
        {
            State = NavState.Braking;
            Speed = 0;
            UnreservePath();
        }

        /// <summary>
        /// Returns early for a train already disabled by a collision, so the crash is not
        /// registered twice.
        /// </summary>
        public void CollisionStop()
        {
            if (!Enabled && Last_problem == Problem.Collision)
                return;

            SetProblem(Problem.Collision);
            Main.World.Achievements.flags.Crash = true;
            ForceStop();
            Enable(false);
        }

        public void TryUpdateState()
        {
            GetNextDecision();
        }

        /// <summary>
        /// Advances current_route to the next node worth visiting and then calls CalculatePath.
        /// After a NoPath failure the index is not advanced, so the same node is retried. No retry
        /// happens at all until BuildRails.No_path_id changes.
        /// </summary>
        public void GetNextPath(bool append = false)
        {
            if (depot >= 0)
            {
                // Going to a depot replaces the route node with a synthetic Visit node aimed at
                // the depot's end rail.
                if (current_node == null || current_node.Rails is not TrainDepotUser)
                {
                    var depot = Main.World.depots[this.depot];
                    current_node = new TrainRouteNode(depot.Data.End, null, TrainRouteNode.Action.Visit);
                }

                if (Last_problem != Problem.NoPath || no_path_id != BuildRails.No_path_id)
                    CalculatePath(append);

                return;
            }

            if (Route == null || Route.Empty)
                return;

            if (Last_problem != Problem.NoPath)
            {
                // A run of Extends nodes is treated as a single stop. For example, with nodes
                // 0(E), 1(E), 2, 3 and current 0, the loop reaches 2, which does not extend, and
                // the final +1 gives 3. The loop bound stops the scan after Count-1 steps if every
                // node extends.
                if (current_route >= 0 && Route[current_route].Extends)
                {
                    for (int i = 0; i < Route.Count - 1; i++)
                    {
                        if (!Route[current_route].Extends)
                            break;

                        current_route = (current_route + 1) % Route.Count;
                    }

                    current_route = (current_route + 1) % Route.Count;
                }
                else
                {
                    current_route = (current_route + 1) % Route.Count;
                }
            }
            else if (no_path_id == BuildRails.No_path_id)
                return;

            // The index can still be -1 here after a NoPath retry that skipped the increment
            // above.
            if (current_route < 0)
                current_route = 0;

            int iterations = 0;

            // An optional node is skipped while its OptionalConditionsAccepted returns true. The
            // first optional node that refuses becomes the target, as does any non-optional node
            // reached.
            while (Route[current_route].optional)
            {
                if (!Route[current_route].OptionalConditionsAccepted(this))
                    break;

                current_route = (current_route + 1) % Route.Count;

                // After Count+1 skips every node is optional and accepted, so the train treats
                // itself as arrived instead of searching.
                if (iterations++ == Route.Count)
                {
                    braking_to_destination = true;
                    Time_stopped = 0;

                    return;
                }
            }
            
            CalculatePath(append);
        }

        /// <summary>
        /// Searches a path to current_node and rebuilds the reservation pointer. With append set,
        /// the existing reservation is kept and relocated in the new path. Otherwise the old
        /// reservations are collected and released only after the new path has been set up.
        /// </summary>
        public void CalculatePath(bool append = false)
        {
            // Nothing happens without a route or depot target, or before the world has finished
            // loading.
            if (((Route == null || Route.Empty) && depot == -1) || (Main.World == null || !Main.World.loaded))
                return;

            if (depot == -1)
            {
                if (current_route < 0)
                    current_route = 0;
                else
                    current_route %= Route.Count;

                // The node is a station without specific rails, the front already touches that
                // station, and the train stands still outside an append. The train is then marked
                // as arrived without any path search.
                if (Route[current_route].Station != null && Route[current_route].Rails == null && Parent.Real_front.Rail.ConnectsToStation(Route[current_route].Station) && Speed == 0 && !append)
                {
                    current_node = Route[current_route];
                    braking_to_destination = true;
                    Use_horn = true;
                    Time_stopped = 0;

                    return;
                }
            }

            GrowArray<TrainReservationWrap> unused_segments = null;

            if (!append)
                unused_segments = UnreservePath(false);

            // Records whether the old reservation had already reached the destination end of the
            // old path.
            bool start = last_reservation_check == -1;

            // The connection at the old reservation point, used below to find the same spot in the
            // new path.
            RailsConnection last_reservation = path[start ? 0 : last_reservation_check].Connection;

            // Number of entries between the front and the old reservation point. For example, a
            // front at index 10 and a reservation at 6 give 3.
            int last_target_distance = Parent.Real_front.path_target - last_reservation_check - 1;
            TrainReservationWrap old_last_segment = last_segment;
            // The old starting piece and total distance let an append detect that the search
            // produced the same path.
            IRailsUser old_start = path.Count > 0 && path[0].Connection != null ? path[0].Connection.Parent : null;
            float old_path_distance = path.total_distance;

            if (depot == -1)
                current_node = Route[current_route];
            else
            {
                var depot = Main.World.depots[this.depot];
                current_node = new TrainRouteNode(depot.Data.End, null, TrainRouteNode.Action.Visit);
            }

            braking_to_destination = false;
            last_path_search_timer = 0;

            // While moving, FindPath receives an index of the old path. That index is the front's
            // target when the reservation index is at or behind the front, otherwise one past the
            // reservation point. A stopped train passes -1, or searches both ways when it can
            // drive either direction with power at both ends.
            if (append && Speed > 0)
            {
                if (last_reservation_check + 1 > Parent.Real_front.path_target && Parent.Real_front.path_target >= 0)
                    path.FindPath(Current_node, Parent.Real_front.path_target);
                else
                    path.FindPath(Current_node, last_reservation_check + 1);
            }
            else if (Parent.Drive_direction == Train.Direction.Multi && Parent.Front_power > 0 && Parent.Back_power > 0)
                path.FindPathBothWays(Current_node);
            else
                path.FindPath(Current_node, -1);

            // An empty result records NoPath together with the current BuildRails.No_path_id,
            // which GetNextPath uses to suppress retries.
            if (path.Count == 0)
            {
                SetProblem(Problem.NoPath);
                no_path_id = BuildRails.No_path_id;
                
                return;
            }
            else
                no_path_id = 0;

            // If an append yields a path with the same starting piece and the same total distance,
            // the current reservation state is kept untouched.
            if (append && (path[0].Connection == null || (path[0].Connection.Parent == old_start && old_path_distance == path.total_distance)))
                return;

            if (!append)
                distance_to_last_reservation = 0;

            if (Speed == 0)
                Use_horn = true;

            // The reservation pointer is rebuilt from the train's own signal-segment position.
            // Entries on destroyed rails are skipped forward past.
            int last_reservation_check_old = Parent.GetLastSignalSegmentPathId();

            if (last_reservation_check_old >= 0)
            {
                while (this[last_reservation_check_old].Connection.Parent.User.destroyed)
                    last_reservation_check_old++;

                last_reservation_check = last_reservation_check_old;

                // last_segment becomes the segment at that entry if it is reserved or if it is the
                // final entry, and otherwise the segment of the next entry.
                if (last_reservation_check_old + 1 == path.Count || this[last_reservation_check_old].Connection.signal_segment.Reserved)
                    last_segment = this[last_reservation_check_old].Connection.signal_segment;
                else
                    last_segment = this[last_reservation_check_old + 1].Connection.signal_segment;

                GetDistanceToLastReservation();
            }

            // When appending, the old last_segment is restored and the pointer is walked toward
            // the destination. The walk continues until it meets the old reservation connection
            // and has passed the old number of entries, adding each entry's length to the reserved
            // distance.
            if (append)
            {
                last_segment = old_last_segment;

                if (last_reservation != Parent.Real_front.target)
                {
                    while (last_reservation_check >= 0 && (last_reservation != path[last_reservation_check].Connection || last_target_distance > 0))
                    {
                        distance_to_last_reservation += this[last_reservation_check].Total_distance;
                        last_reservation_check--;
                        last_target_distance--;
                    }
                }

                // If the old reservation had reached the destination end, the walk advances by one
                // more entry.
                if (start && last_reservation_check >= 0)
                {
                    distance_to_last_reservation += this[last_reservation_check].Total_distance;
                    last_reservation_check--;
                }
            }

            RecalculateRailTypes();

            // Old reservations are released only now, after the new path has taken over its
            // segments.
            if (unused_segments != null)
            {
                for (int i = 0; i < unused_segments.Count; i++)
                    unused_segments[i].Unreserve(Parent);
            }

            SetProblem(Problem.None);
        }

        /// <summary>
        /// Acts only once the parent train is already marked destroyed. It then drops the route,
        /// releases the reservations and clears the path.
        /// </summary>
        public void Destroy()
        {
            if (!Parent.destroyed)
                return;

            SetRoute(null);
            UnreservePath();
            path.Clear();
        }

        /// <summary>
        /// Walks from the reservation pointer up to the front's entry and collects each distinct
        /// signal segment the train holds ahead of its front, including opposite-direction
        /// segments. The pointer is then reset to the train's own position. With instant set, the
        /// segments are released now and null is returned. Otherwise the list is returned for the
        /// caller to release later. It also returns null when there is no path or the front has no
        /// target.
        /// </summary>
        public GrowArray<TrainReservationWrap> UnreservePath(bool instant = true)
        {
            if (path.total_distance == 0 || Parent.Real_front.path_target == -1)
                return null;

            GrowArray<TrainReservationWrap> segments = new GrowArray<TrainReservationWrap>(8);
            last_segment = default;

            if (last_reservation_check == -1)
                last_reservation_check = 0;

            // A first entry that has no connection, or lies on a destroyed rail, is stepped over.
            if (this[last_reservation_check].Connection == null || this[last_reservation_check].Connection.Parent.User.destroyed)
                last_reservation_check++;

            // A reserved segment that holds no trains is cleared outright rather than collected.
            if (this[last_reservation_check].Connection.signal_segment.Reserved && this[last_reservation_check].Connection.signal_segment.Amount == 0)
            {
                this[last_reservation_check].Connection.signal_segment.Clear(Parent);
                last_reservation_check++;
            }

            for (; last_reservation_check <= Parent.Real_front.path_target; last_reservation_check++)
            {
                // The opposite-direction segment is collected when it compares equal to
                // last_segment but carries a different ID.
                if (this[last_reservation_check].Connection != null && last_segment.ID != this[last_reservation_check].Connection.GetOposite().signal_segment.ID && 
                    last_segment == this[last_reservation_check].Connection.GetOposite().signal_segment)
                {
                    if (last_segment.Valid)
                        segments.AddSingleLast(last_segment);

                    last_segment = this[last_reservation_check].Connection.GetOposite().signal_segment;
                }

                if (this[last_reservation_check].Connection != null)
                {
                    // A change in either the segment or its ID marks a new segment. The previous
                    // one is collected if it is valid.
                    if (last_segment != this[last_reservation_check].Connection.signal_segment || last_segment.ID != this[last_reservation_check].Connection.signal_segment.ID)
                    {
                        if (last_segment.Valid)
                            segments.AddSingleLast(last_segment);

                        last_segment = this[last_reservation_check].Connection.signal_segment;
                    }
                }
            }

            last_reservation_check = Parent.GetLastSignalSegmentPathId();

            // The segment at the front's current target is compared too, so the segment the train
            // stands in is not collected.
            if (last_segment != Parent.Real_front.target.signal_segment || last_segment.ID != Parent.Real_front.target.signal_segment.ID)
            {
                if (last_segment.Valid)
                    segments.Add(last_segment);

                last_segment = Parent.Real_front.target.signal_segment;
            }

            distance_to_last_reservation = 0;

            if (instant)
            {
                for (int i = 0; i < segments.Count; i++)
                    segments[i].Unreserve(Parent);

                return null;
            }

            return segments;
        }

        /// <summary>
        /// Validates the reservations from the pointer, clamped to 0, up to two entries beyond the
        /// back wagon's entry.
        /// </summary>
        public void ValidateReservation()
        {
            int min_index = Math.Max(last_reservation_check, 0);
            path.ValidateReservation(min_index, Parent.Real_back.path_target + 2);
        }

        /// <summary>
        /// Reserves again from the train's position. distance_left is set to float.MaxValue for the
        /// duration, so NeedsToBreak does not take its arrival branch, and it is restored
        /// afterwards.
        /// </summary>
        public void RereservePath(bool check_for_prereserve = true)
        {
            if (path.total_distance == 0 || path.distance_left <= 0)
                return;

            float passed_distance = path.distance_left;

            path.distance_left = float.MaxValue;

            GetDistanceToLastReservation();
            // Uses the segment of the entry one beyond the train's last signal-segment index.
            last_segment = this[Parent.GetLastSignalSegmentPathId() + 1].Connection.signal_segment;

            if (distance_to_last_reservation <= 0)
                check_for_prereserve = true;

            NeedsToBreak(check_for_prereserve);

            // While the world is still loading, the speed is cut to what can stop within the
            // reserved distance. The formula v = sqrt(d * b / 0.5) inverts GetBrakeDistance: for
            // example d 2 and b 0.01 give 0.2.
            if (!Main.World.loaded && (distance_to_last_reservation < GetBrakeDistance() && Speed > 0))
            {
                if (distance_to_last_reservation < 0)
                    Speed = 0;
                else
                {
                    Speed = (float)Math.Sqrt(distance_to_last_reservation * Parent.GetBrakingPower() / 0.5f);
                    Speed = MathHelper.Clamp(Speed, 0, Parent.Max_speed);
                }
            }

            path.distance_left = passed_distance;
        }

        /// <summary>
        /// Replaces the route and resets the progress along it. A new route that is null leaves the
        /// train registered as having no route.
        /// </summary>
        public void SetRoute(TrainRoute route)
        {
            if (Route == route)
                return;

            // The tint follows the new route's colour only if the train carried the old route's
            // colour, or had no route and a white tint. Any other tint is kept.
            if ((Route != null && route != null && Parent.tint == Route.color) || 
                (Route == null && route != null && Parent.tint == Color.White))
                Parent.tint = route.color;

            Route?.DirtyStations();
            Route?.Disconnect(this);

            Route = route;
            no_path_id = 0;

            Route?.Connect(this);
            Route?.DirtyStations();

            if (Route == null)
                Main.World.Problems.Trains_no_route.Register(Parent);
            else
                Main.World.Problems.Trains_no_route.Unregister(Parent);

            // An index of -1 makes the next GetNextPath start at node 0. The preset timer lets
            // CanMove allow that search immediately.
            current_route = -1;
            last_path_search_timer = last_path_search_timer_threshold;

            if (Speed > 0)
                State = NavState.Braking;
            else
                GetNextDecision();
        }

        /// <summary>
        /// The first route point creates a new TrainRoute(true) for this train.
        /// </summary>
        public void AddRoutePoint(StationUser station, ITrainRouteCondition condition, TrainRouteNode.Action action = TrainRouteNode.Action.Visit)
        {
            if (Route == null)
                SetRoute(new TrainRoute(true));

            Route.AddRoutePoint(station, condition, action);
        }

        public void AddRoutePoint(IRailsUser rails, ITrainRouteCondition condition, TrainRouteNode.Action action = TrainRouteNode.Action.Visit)
        {
            if (Route == null)
                SetRoute(new TrainRoute(true));

            Route.AddRoutePoint(rails, condition, action);
        }

        /// <summary>
        /// Re-enabling clears a collision problem. Both directions keep the Disabled_trains
        /// registry in step.
        /// </summary>
        public void Enable(bool value)
        {
            if (Enabled == value)
                return;

            if (value && Last_problem == Problem.Collision)
                SetProblem(Problem.None);

            Enabled = value;
            UpdateLightsUsage();

            if (Enabled)
                Main.World.Problems.Disabled_trains.Unregister(Parent);
            else
                Main.World.Problems.Disabled_trains.Register(Parent);
        }

        /// <summary>
        /// Jumps to a given route node, wrapping the id by the route length. It cancels any depot
        /// trip and recalculates the path. Nothing happens when the train is already heading to
        /// that node.
        /// </summary>
        public void SetRouteNode(int id)
        {
            id = id % Route.Count;

            if (current_route == id && Current_node == Route[current_route % Route.Count])
                return;

            CancelSendToDepot();

            current_route = id;

            RecalculatePath();
        }

        public void TempSetCurrentNode(TrainRouteNode node)
        {
            current_node = node;
        }

        /// <summary>
        /// Forces a fresh search by clearing no_path_id, and appends when moving. If the new path
        /// starts on the same piece as before, the train brakes and the route index steps back one,
        /// so the next GetNextPath returns to this node.
        /// </summary>
        public void RecalculatePath()
        {
            no_path_id = 0;

            IRailsUser old_start = path.Count > 0 && path[0].Connection != null ? path[0].Connection.Parent : null;

            CalculatePath(Speed > 0);

            Use_horn = false;

            if (path.Count > 0 && path[0].Connection.Parent == old_start)
            {
                State = NavState.Braking;
                ReduceCurrentRoute();
            }
            else
                State = NavState.Moving;
        }

        /// <summary>
        /// Keeps the Trains_no_path registry in step: the train is unregistered when it leaves
        /// NoPath and registered when it enters NoPath.
        /// </summary>
        public void SetProblem(Problem problem)
        {
            if (Last_problem == problem)
                return;

            if (Last_problem == Problem.NoPath)
                Main.World.Problems.Trains_no_path.Unregister(Parent);

            Last_problem = problem;

            if (Last_problem == Problem.NoPath)
                Main.World.Problems.Trains_no_path.Register(Parent);
        }

        internal void InvalidateRouteOnRemoval()
        {
            SetRouteNode(current_route);
        }

        /// <summary>
        /// Moves the index back by one, cancels any depot trip, and does not recalculate.
        /// </summary>
        internal void DecreaseRouteIdOnRemoval()
        {
            ChangeRouteNodeId(current_route - 1);
        }

        internal void ChangeRouteNodeId(int id)
        {
            CancelSendToDepot();

            current_route = id;
        }

        /// <summary>
        /// Chooses what the train does next: head for the depot, start toward the next route node,
        /// or run the arrival actions. If none of these apply, it brakes when moving and goes idle
        /// when stopped.
        /// </summary>
        void GetNextDecision()
        {
            if (Going_to_the_depot)
            {
                if (last_path_search_timer >= last_path_search_timer_threshold)
                {
                    GetNextPath(Speed > 0);

                    // The train only moves to the depot when the found path ends on the depot's
                    // end piece.
                    if (path.total_distance > 0 && path.Count > 0 && path[0].Connection.Parent == Main.World.depots[depot].Data.End)
                    {
                        State = NavState.Moving;
                        Parent.CalculateMass();
                        Use_lights = true;
                        return;
                    }
                }
            }
            else if (CanMove())
            {
                // Records the game second when leaving for node 0. CanMove then refuses a second
                // departure toward node 0 in that same second.
                if (current_route == 0)
                    last_route_loop = (short)(Main.World.time.Second_gametime % short.MaxValue);

                // The node being left is kept so that fuel can be loaded from its station once the
                // new path exists.
                TrainRouteNode station_last = Current_node;

                GetNextPath(Speed > 0);
                
                if (Current_node != null && Current_node.Valid && path.Count > 0)
                {
                    // A path with zero total distance means the train is already at the target, so
                    // the arrival actions run.
                    if (path.total_distance == 0)
                    {
                        GetStateOnArrived();
                        
                        return;
                    }
                    else
                    {
                        if (station_last != null && station_last.Station != null)
                            Parent.TryLoadFuel(station_last.Station);
                        
                        State = NavState.Moving;
                        Parent.CalculateMass();
                        Use_lights = true;

                        return;
                    }
                }
            }

            if (Speed > 0)
            {
                State = NavState.Braking;
                return;
            }
            
            Use_lights = false;
            State = NavState.Idle;
        }

        /// <summary>
        /// Returns false when the train must not start a search this tick. Along the way it also
        /// clears a path whose destination entry has lost its connection.
        /// </summary>
        bool CanMove()
        {
            if (Route == null || Route.Count == 0)
                return false;

            if (path.Count > 0 && path[0].Connection == null)
            {
                path.Clear();
                Speed = 0;
            }

            // A single-node route on which the train already stands on that node's rails has
            // nowhere to go.
            if (Route.Count == 1 && Current_node != null && Current_node.Rails != null && Current_node.Rails == Parent.Real_front.Rail)
                return false;

            if (last_path_search_timer < last_path_search_timer_threshold)
                return false;

            if (current_route == 0 && last_route_loop == (short)(Main.World.time.Second_gametime % short.MaxValue))
                return false;

            // If every node extends, no real stop exists, so the train does not move.
            if (Route.Count > 0 && Route[0].Extends)
            {
                for (int i = 0; i < Route.Count; i++)
                {
                    if (!Route[i].Extends)
                        return true;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Handles the Moving state: depot handover, arrival, standing at a station, and otherwise
        /// accelerating or braking.
        /// </summary>
        void Move()
        {
            if (Going_to_the_depot)
            {
                var depot = Main.World.depots[this.depot];

                // The handover happens when the back wagon's target shares the signal segment of
                // the depot's start connection and its parent is a depot piece other than this
                // depot.
                if (Parent.Real_back.target.signal_segment == depot.Connection_start.signal_segment && Parent.Real_back.target.Parent is TrainDepotUser && Parent.Real_back.target.Parent != depot)
                {
                    Parent.TransferToDepot(depot);
                    return;
                }
            }

            // An arrived train with more than 0.5 of path left resumes driving. Otherwise it runs
            // the arrival actions, and decides anew when there is no route or no matching action.
            if (Arrived)
            {
                if (path.distance_left > 0.5f)
                    braking_to_destination = false;
                else
                {
                    if (Route == null || !GetStateOnArrived())
                    {
                        GetNextDecision();

                        return;
                    }

                    return;
                }
            }

            // A stopped train whose front touches the node's station counts as arrived only if
            // every wagon touches it. Zeroing distance_left keeps the 0.5 check above from
            // resuming travel.
            if (Speed == 0 && Current_node != null && Current_node.Station != null && Parent.Real_front.wagon.ConnectsToStation(Current_node.Station))
            {
                braking_to_destination = true;

                for (int i = 0; i < Parent.wagons.Length; i++)
                {
                    if (!Parent.wagons[i].ConnectsToStation(Current_node.Station))
                    {
                        braking_to_destination = false;
                        break;
                    }
                }

                if (braking_to_destination)
                {
                    path.distance_left = 0f;
                    return;
                }
            }

            Last_success = true;

            // Brakes when it is already braking for the destination or NeedsToBreak asks for it,
            // and accelerates otherwise.
            if (braking_to_destination || NeedsToBreak())
                Brake(NavState.Moving);
            else
                Accelerate();
        }

        /// <summary>
        /// Runs the arrival action of current_node. A Visit node loads fuel, leaves as soon as its
        /// conditions pass, and stamps the stop. The other actions prepare the wagons and enter
        /// their station state. It returns false when the node is null or its action is none of the
        /// five handled, such as Pass.
        /// </summary>
        bool GetStateOnArrived()
        {
            if (Current_node == null)
                return false;

            if (Current_node.Destination_action == TrainRouteNode.Action.Visit)
            {
                if (Current_node.Station != null)
                    Parent.TryLoadFuel(Current_node.Station);

                if (ConditionsAccepted())
                    GetNextDecision();

                RegisterDestinationStamp();
                return true;
            }

            if (Current_node.Station != null)
                Parent.TryLoadFuel(Current_node.Station);

            for (int i = 0; i < Parent.wagons.Length; i++)
                Parent.wagons[i].PrepareForStation();

            if (Current_node.Destination_action == TrainRouteNode.Action.Load)
            {
                Last_success = true;
                State = NavState.Loading;
                RegisterDestinationStamp();

                return true;
            }

            if (Current_node.Destination_action == TrainRouteNode.Action.Unload)
            {
                Last_success = true;
                State = NavState.Unloading;
                RegisterDestinationStamp();

                return true;
            }

            if (Current_node.Destination_action == TrainRouteNode.Action.Swap)
            {
                Last_success = true;
                State = NavState.Swaping;
                RegisterDestinationStamp();

                return true;
            }

            if (Current_node.Destination_action == TrainRouteNode.Action.SwapTravelers)
            {
                Last_success = true;
                State = NavState.SwapingTravelers;
                RegisterDestinationStamp();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Counts a destination stamp when the distance since the previous counted station is at
        /// least two chunk sizes. The first stop only records the position, and shorter hops reset
        /// Last_station_distance to zero.
        /// </summary>
        void RegisterDestinationStamp()
        {
            Last_station_distance = 0;

            if (Current_node.Station == null)
                return;

            if (last_station == Vector3.Zero)
            {
                last_station = Parent.Real_front.position;
                return;
            }

            Last_station_distance = Vector3.Distance(Parent.Real_front.position, last_station);

            if (Last_station_distance >= Chunk.chunk_size * 2)
                Main.World.stamps_destination.Add(1);
            else
                Last_station_distance = 0;

            // The recorded position becomes the front position when any wagon's transfer rail
            // connects to the station, and Vector3.Zero otherwise.
            last_station = GetConnectingStation(Current_node.Station);
        }

        Vector3 GetConnectingStation(StationUser station)
        {
            for (int i = 0; i < Parent.wagons.Length; i++)
            {
                if (Parent.wagons[i].Transfer_rail.StationConnections(ref station) > 0)
                    return Parent.Real_front.position;
            }

            return Vector3.Zero;
        }

        /// <summary>
        /// Each wagon loads at the station, unless the node extends and AutoAction already ran
        /// another action of the chain for that wagon. The train leaves once the node's conditions
        /// are accepted.
        /// </summary>
        void Load()
        {
            if (Current_node != null && Current_node.Station != null)
            {
                for (int i = 0; i < Parent.wagons.Length; i++)
                {
                    if (!Current_node.Extends || !AutoAction(Parent.wagons[i]))
                        Parent.wagons[i].Load(Current_node.Station);
                }
            }

            if (ConditionsAccepted())
                GetNextDecision();
        }

        void Unload()
        {
            if (Current_node != null && Current_node.Station != null)
            {
                for (int i = 0; i < Parent.wagons.Length; i++)
                {
                    if (!Current_node.Extends || !AutoAction(Parent.wagons[i]))
                        Parent.wagons[i].Unload(Current_node.Station);
                }
            }

            if (ConditionsAccepted())
                GetNextDecision();
        }

        void Swap()
        {
            if (Current_node != null && Current_node.Station != null)
            {
                for (int i = 0; i < Parent.wagons.Length; i++)
                {
                    if (!Current_node.Extends || !AutoAction(Parent.wagons[i]))
                        Parent.wagons[i].SwapPeople(Current_node.Station);
                }
            }

            if (ConditionsAccepted())
                GetNextDecision();
        }

        void SwapTravelers()
        {
            if (Current_node != null && Current_node.Station != null)
            {
                for (int i = 0; i < Parent.wagons.Length; i++)
                {
                    if (!Current_node.Extends || !AutoAction(Parent.wagons[i]))
                        Parent.wagons[i].SwapTravelers(Current_node.Station);
                }
            }

            if (ConditionsAccepted())
                GetNextDecision();
        }

        /// <summary>
        /// For an extending node, every node from the current one up to the first non-extending one
        /// must accept. Each node's check runs with current_node set to that node, which is
        /// restored before returning. The scan covers at most Count-1 nodes.
        /// </summary>
        bool ConditionsAccepted()
        {
            if (!Current_node.Extends)
                return Current_node.ConditionsAccepted(this);

            TrainRouteNode starting_node = current_node;

            for (int i = 0; i < Route.Count - 1; i++)
            {
                current_node = Route[(Current_node_id + i) % Route.Count];

                if (!current_node.ConditionsAccepted(this))
                {
                    current_node = starting_node;
                    return false;
                }

                if (!current_node.Extends)
                    break;
            }

            current_node = starting_node;
            return true;
        }

        /// <summary>
        /// Picks, for one wagon, the action of the extending chain that applies to it. Load takes
        /// the first node where the wagon has room for listed goods or people, and Unload the first
        /// node where it carries listed cargo. A Swap or SwapTravelers node ends the scan and takes
        /// over unless the earlier pick's action is at least Action.Load. The chosen action runs at
        /// its own station, and the result tells the caller whether to skip the node's default
        /// action.
        /// </summary>
        bool AutoAction(WagonUser wagon)
        {
            TrainRouteNode starting_node = current_node;
            TrainRouteNode final_route = null;

            for (int i = 0; i < Route.Count - 1; i++)
            {
                current_node = Route[(Current_node_id + i) % Route.Count];

                if (Current_node.Destination_action == TrainRouteNode.Action.Load)
                {
                    if (((!wagon.Goods.Full && Current_node.Transfer_settings.ContainsGoods(wagon)) ||
                        (!wagon.Passengers.Full && Current_node.Transfer_settings.ContainsPeople(wagon))) && final_route == null)
                        final_route = Current_node;
                }
                else if (Current_node.Destination_action == TrainRouteNode.Action.Unload)
                {
                    if (((wagon.Goods.Amount > 0 && Current_node.Transfer_settings.ContainsGoodsWithAmount(wagon)) ||
                        (wagon.Passengers.Count > 0 && Current_node.Transfer_settings.ContainsPeopleWithAmount(wagon))) && final_route == null)
                        final_route = Current_node;
                }
                else if (Current_node.Destination_action == TrainRouteNode.Action.Swap)
                {
                    if (wagon.Passengers.Capacity > 0 && Current_node.Transfer_settings.ContainsPeople(wagon))
                    {
                        if (final_route != null && final_route.Destination_action >= TrainRouteNode.Action.Load)
                            break;

                        final_route = Current_node;
                        break;
                    }
                }
                else if (Current_node.Destination_action == TrainRouteNode.Action.SwapTravelers)
                {
                    if (wagon.Passengers.Capacity > 0 && Current_node.Transfer_settings.ContainsPeople(wagon))
                    {
                        if (final_route != null && final_route.Destination_action >= TrainRouteNode.Action.Load)
                            break;

                        final_route = Current_node;
                        break;
                    }
                }

                if (!current_node.Extends)
                    break;
            }

            if (final_route != null)
            {
                current_node = final_route;

                switch (Current_node.Destination_action)
                {
                    case TrainRouteNode.Action.Load:
                        wagon.Load(Current_node.Station);
                        break;
                    case TrainRouteNode.Action.Unload:
                        wagon.Unload(Current_node.Station);
                        break;
                    case TrainRouteNode.Action.Swap:
                        wagon.SwapPeople(Current_node.Station);
                        break;
                    case TrainRouteNode.Action.SwapTravelers:
                        wagon.SwapTravelers(Current_node.Station);
                        break;
                }
            }

            current_node = starting_node;
            return final_route != null;
        }

        /// <summary>
        /// At zero speed, a path with destroyed pieces steps the route index back so the same node
        /// is searched again. For example, index 0 wraps to Count-1, and the next GetNextPath
        /// returns to 0. The state becomes Idle once no path is left, and next_state otherwise.
        /// While still moving, speed drops by the braking power times Frame_speed and the train
        /// moves on.
        /// </summary>
        void Brake(NavState next_state)
        {
            if (Speed == 0)
            {
                if (PathIsDestroyed() && Route != null)
                {
                    if (current_route < 1)
                        current_route = Route_count - 1;
                    else
                        ReduceCurrentRoute();
                }

                if (path.distance_left <= 0)
                {
                    braking_to_destination = true;
                    State = NavState.Idle;
                }
                else
                    State = next_state;
            }
            else
            {
                float brake_distance = Parent.GetBrakingPower() * Main.World.time.Frame_speed;
                Speed = MathHelper.Max(Speed - brake_distance, 0);

                Move(Speed * Main.World.time.Frame_speed);
            }
        }

        /// <summary>
        /// Steps the index back by one, never below -1, and refreshes current_node when the index
        /// is valid.
        /// </summary>
        void ReduceCurrentRoute()
        {
            current_route--;

            if (current_route < -1)
                current_route = -1;

            if (current_route >= 0 && Route.Count > current_route)
                current_node = Route[current_route];
        }

        /// <summary>
        /// Checks the entries from the reservation pointer down to index 1 for missing or destroyed
        /// rails, and restores the pointer before returning.
        /// </summary>
        bool PathIsDestroyed()
        {
            int search = last_reservation_check;

            while (last_reservation_check > 0)
            {
                if (this[last_reservation_check].Connection == null || this[last_reservation_check].Connection.Parent.User.destroyed)
                {
                    last_reservation_check = search;
                    return true;
                }

                last_reservation_check--;
            }

            last_reservation_check = search;
            return false;
        }

        void Accelerate()
        {
            float max_speed = Parent.Max_speed;
            Accelerating = true;

            // The corner cap applies only with more than one corner piece under the train, while
            // any single ramp or bridge applies its cap.
            if (Corners > 1)
                max_speed = MathHelper.Min(max_speed, Parent.Corner_speed);
            if (Ramps > 0)
                max_speed = MathHelper.Min(max_speed, Parent.Ramp_speed);
            if (Bridges > 0)
                max_speed = MathHelper.Min(max_speed, Parent.Bridge_speed);

            max_speed *= 0.0018055555f;

            // Above the cap the train brakes. Otherwise it moves at the current speed and then
            // speeds up, but never beyond what can stop inside the reserved distance.
            if (max_speed < Speed)
            {
                Brake(State);
                Accelerating = false;
            }
            else
            {
                Move(Speed * Main.World.time.Frame_speed);
                Speed = MathHelper.Min(GetSpeedIncrease(), max_speed);

                if (GetBrakeDistance() > distance_to_last_reservation && path.distance_left > 0)
                    Speed = GetSpeed(distance_to_last_reservation);
            }
        }

        float GetSpeedIncrease()
        {
            return Speed + Parent.GetAcceleration() * Main.World.time.Frame_speed;
        }

        /// <summary>
        /// Moves the wagons by the given distance, clamped to the path left. It then counts the
        /// rail pieces the front newly covers and uncounts those the back has left, releasing the
        /// segments behind the train.
        /// </summary>
        void Move(float distance)
        {
            if (distance == 0)
                return;

            if (distance > path.distance_left)
                distance_to_last_reservation = distance = path.distance_left;

            if (distance == 0)
            {
                Speed = 0;
                return;
            }

            int start = Parent.Real_back.path_target;
            int end = Parent.Real_front.path_target;

            Distance_traveled += distance;
            path.distance_left -= distance;
            distance_to_last_reservation -= distance;

            Parent.MoveWagons(distance);

            if (Last_problem == Problem.Collision || path.Count == 0)
            {
                Speed = 0;
                return;
            }

            // Entries between the old and new front index are now under the train and are added to
            // the counters.
            for (; end > Parent.Real_front.path_target; end--)
                GetRailType(this[end].Connection.Parent, 1);

            // Each entry the back has left is subtracted, with its opposite connection giving the
            // side just vacated. For example, a back index moving from 12 to 10 processes the
            // pieces at 13 and 12.
            for (; start > Parent.Real_back.path_target; start--)
            {
                RailsConnection last = this[start + 1].Connection.GetOposite();

                if (last.signal_segment.Valid)
                {
                    GetRailType(last.Parent, -1);

                    // A segment boundary behind the back wagon releases the vacated segment and
                    // updates the lights of the segment the back now stands in. That segment is
                    // released too when its ID differs from the opposite segment of the entry the
                    // back now occupies.
                    if (last.signal_segment != this[start + 1].Connection.signal_segment || last.signal_segment.ID != this[start + 1].Connection.signal_segment.ID)
                    {
                        last.signal_segment.Unreserve(Parent);
                        this[start + 1].Connection.signal_segment.Segment.UpdateSignalLights();

                        if (this[start + 1].Connection.signal_segment.ID != this[start].Connection.GetOposite().signal_segment.ID)
                            this[start + 1].Connection.signal_segment.Unreserve(Parent);
                    }
                    else if (last.signal_segment.Segment.Multi_part)
                        TryUnreserveLastMultiSignalSegment(start + 2);
                }
            }
        }

        /// <summary>
        /// Releases the segment at index id when it compares equal to the previous entry's opposite
        /// segment but carries a different ID. Out-of-range indices are ignored.
        /// </summary>
        void TryUnreserveLastMultiSignalSegment(int id)
        {
            if (path.Count <= id || id < 0 || this[id].Connection.signal_segment != this[id - 1].Connection.GetOposite().signal_segment || this[id].Connection.signal_segment.ID == this[id - 1].Connection.GetOposite().signal_segment.ID)
                return;

            this[id].Connection.signal_segment.Unreserve(Parent);
        }

        /// <summary>
        /// Returns true when the train must brake this tick. First it extends the reservation by
        /// the braking distance of next tick's speed plus a small margin. It then compares the
        /// braking distance with the reserved distance, giving way to BrakingToDestination when the
        /// destination is within reach.
        /// </summary>
        bool NeedsToBreak(bool check_for_prereserve = true)
        {
            float brake_distance = GetBrakeDistance();

            if (brake_distance >= path.distance_left && brake_distance >= distance_to_last_reservation)
                return BrakingToDestination();

            if (Speed <= 0)
                TryToReservePath(brake_distance + 0.1f, check_for_prereserve);
            else
                TryToReservePath(GetBrakeDistance(GetSpeedIncrease()) + 0.1f * Main.World.time.Frame_speed, check_for_prereserve);

            if (State == NavState.Braking || path.Count == 0)
                return true;

            if (last_reservation_check == -1)
            {
                distance_to_last_reservation = path.distance_left;

                // With the whole path reserved, a Pass node within braking distance switches to
                // the pass-through handling in BrakingToDestination.
                if (Route != null && Current_node != null && Current_node.Destination_action == TrainRouteNode.Action.Pass && brake_distance >= distance_to_last_reservation)
                    return BrakingToDestination();

                return (brake_distance >= distance_to_last_reservation) && distance_to_last_reservation > 0;
            }

            if (this[last_reservation_check].Connection == null || this[last_reservation_check].Connection.Parent.User.destroyed)
            {
                State = NavState.Braking;
                return true;
            }

            // Stopped short of a station whose first segment cannot be reserved, and past the
            // transit threshold, the train searches a new path. Braking starts when no path is
            // found.
            if (this[last_reservation_check].Signals > 0 && last_path_search_timer > last_transit_path_search_timer_threshold && path.distance_left >= min_transit_repath_distance && path.distance_left <= max_transit_repath_distance &&
                current_node != null && current_node.Station != null && path[0].Connection != null && 
                path[0].Connection.signal_segment.Segment != null && !path[0].Connection.signal_segment.CanReserve(Parent))
            {
                CalculatePath(Speed > 0);

                Use_horn = false;

                if (path.Count == 0)
                {
                    State = NavState.Braking;
                    return true;
                }
            }

            if (last_reservation_check == -1)
                return (brake_distance >= distance_to_last_reservation) && distance_to_last_reservation > 0;

            // Brakes when the braking distance, less half the pointer entry's length plus 0.1,
            // reaches the reserved distance. For example, brake 5 and entry 4 give 3.1, so
            // reserved distances up to 3.1 brake.
            return brake_distance - this[last_reservation_check].Total_distance / 2f + 0.1f >= distance_to_last_reservation;
        }

        float GetBrakeDistance()
        {
            return GetBrakeDistance(Speed);
        }

        /// <summary>
        /// Braking distance is v² / (2b), written as speed * speed / b * 0.5. For example v 0.2 and
        /// b 0.01 give 0.04 / 0.01 * 0.5 = 2.
        /// </summary>
        float GetBrakeDistance(float speed)
        {
            return speed * speed / Parent.GetBrakingPower() * 0.5f;
        }

        /// <summary>
        /// Inverse of GetBrakeDistance: the highest speed that stops within the given distance. For
        /// example d 2 and b 0.01 give sqrt(2 * 0.01 / 0.5) = 0.2. Negative distances give 0.
        /// </summary>
        float GetSpeed(float brake_distance)
        {
            if (brake_distance < 0)
                return 0;

            return MathF.Sqrt(brake_distance * Parent.GetBrakingPower() / 0.5f);
        }

        /// <summary>
        /// Reserves entry by entry toward the destination until the reserved distance covers
        /// brake_distance. It stops early when a pre-reservation fails or a chain cannot be
        /// secured. A destroyed entry switches the train to Braking.
        /// </summary>
        void TryToReservePath(float brake_distance, bool check_for_prereserve)
        {
            if (last_reservation_check >= 0)
                CheckIfPathIsDestroyed();

            if (State == NavState.Braking)
                return;

            while (last_reservation_check >= 0)
            {
                if (this[last_reservation_check].Connection == null || this[last_reservation_check].Connection.Parent.User.destroyed)
                {
                    State = NavState.Braking;
                    return;
                }

                if (distance_to_last_reservation >= brake_distance || (check_for_prereserve && !this[last_reservation_check].PreReserve(Parent)))
                    return;

                // Entering a new segment behind a chain signal or multi-part segment uses the
                // look-ahead variant. Otherwise the opposite and forward segments are reserved
                // directly, and a recalculate signal triggers a new path search and steps the
                // pointer back one entry.
                if (this[last_reservation_check].Connection.signal_segment != last_segment)
                {
                    if (last_reservation_check > 0 && NextIsChainSignal(out var chain))
                    {
                        if (TryToReservePath(chain))
                            continue;

                        return;
                    }
                    else
                    {
                        if (this[last_reservation_check].Connection.GetOposite().signal_segment.ID != last_segment.ID)
                        {
                            last_segment = this[last_reservation_check].Connection.GetOposite().signal_segment;
                            last_segment.Reserve(Parent);
                        }

                        last_segment = this[last_reservation_check].Connection.signal_segment;
                        last_segment.Reserve(Parent);

                        if (last_reservation_check > 0 && NextIsRecalculateSignal())
                        {
                            CalculatePath(Speed > 0);
                            Use_horn = false;

                            if (last_reservation_check > 0 && last_reservation_check < path.Count)
                            {
                                distance_to_last_reservation += this[last_reservation_check].Total_distance;
                                last_reservation_check--;
                            }
                            return;
                        }
                    }
                }
                else if (this[last_reservation_check].Connection.GetOposite().signal_segment.ID != last_segment.ID && 
                    this[last_reservation_check].Connection.GetOposite().signal_segment == last_segment && last_reservation_check > 0)
                {
                    // An opposite segment equal to last_segment but with a different ID is handled
                    // by the look-ahead variant without chain mode.
                    if (TryToReservePath(false))
                        continue;

                    return;
                }
                else if (last_reservation_check > 0 && NextIsChainSignal(out var chain))
                {
                    if (TryToReservePath(chain))
                        continue;

                    return;
                }

                // The entry is now covered, so its length joins the reserved distance and the
                // pointer moves one step toward the destination.
                distance_to_last_reservation += this[last_reservation_check].Total_distance;
                last_reservation_check--;

                if (last_reservation_check != -1)
                    CheckIfPathIsDestroyed();
            }
        }

        /// <summary>
        /// Looks at the signal on the side the path leaves, chosen from the connection's End flag.
        /// It reports true for a chain signal, or for any signal inside a multi-part segment. The
        /// chain output is true only for a real chain signal.
        /// </summary>
        bool NextIsChainSignal(out bool chain)
        {
            var access = this[last_reservation_check].Connection.End ? SignalDirection.Forward : SignalDirection.Backward;
            var signal = this[last_reservation_check].Connection.Parent.GetSignal(access);
            chain = signal != null && signal.entity.Chain;

            return signal != null && (signal.entity.Chain || this[last_reservation_check].Connection.signal_segment.Segment.Multi_part);
        }

        bool NextIsRecalculateSignal()
        {
            var access = this[last_reservation_check].Connection.End ? SignalDirection.Forward : SignalDirection.Backward;
            var signal = this[last_reservation_check].Connection.Parent.GetSignal(access);

            return signal != null && signal.requirement is SignalRecalculateRequirement;
        }

        /// <summary>
        /// Pre-reserves entries from one past the pointer toward the destination, scanning for a
        /// place to stop. The clear flag records the outcome: 0 means pre-reservation failed, 1
        /// means the entries up to check can be reserved, and 2 means a destroyed entry was met. On
        /// success the pointer advances past every reserved entry and the method returns true.
        /// </summary>
        bool TryToReservePath(bool chain)
        {
            bool chain_old = chain;
            int check = last_reservation_check - 1;
            byte clear = 0;

            if (check >= 0 && (this[check].Connection == null || this[check].Connection.Parent.User.destroyed))
            {
                RecoverFromDestroyedPath();
                return false;
            }

            while (check >= 0)
            {
                var access = this[check].Connection.End ? SignalDirection.Forward : SignalDirection.Backward;
                var signal = this[check].Connection.Parent.GetSignal(access);

                if (!this[check].PreReserve(Parent))
                {
                    if (!chain && signal != null)
                        clear = 1;

                    break;
                }
                else if (signal != null)
                {
                    // In chain mode a signal inside a multi-part segment only turns chain mode off
                    // and the scan continues. Any other stopping signal ends the scan as
                    // reservable.
                    if (!signal.entity.Chain || !chain)
                    {
                        if (chain && this[check].Connection.signal_segment.Segment.Multi_part)
                            chain = false;
                        else
                        {
                            clear = 1;
                            break;
                        }
                    }
                }

                if (--check >= 0)
                {
                    if (this[check].Connection == null || this[check].Connection.Parent.User.destroyed)
                    {
                        check++;
                        clear = 2;
                        break;
                    }
                }
            }

            // Reaching index 0 means the rest of the path can be reserved.
            if (check == -1)
            {
                clear = 1;
                check = 0;
            }

            if (clear == 1)
            {
                // Outside chain mode the stopping entry's pre-reservation is dropped, and only the
                // entries before it are reserved.
                if (!chain)
                    this[check++].Connection.signal_segment.ClearPreReserve(Parent);

                while (last_reservation_check >= check)
                {
                    var other_segment = this[last_reservation_check].Connection.GetOposite();

                    if (other_segment.signal_segment.ID != last_segment.ID && other_segment.signal_segment == last_segment)
                    {
                        last_segment = other_segment.signal_segment;
                        last_segment.Reserve(Parent);
                    }

                    if (this[last_reservation_check].Connection.signal_segment != last_segment)
                    {
                        last_segment = this[last_reservation_check].Connection.signal_segment;
                        last_segment.Reserve(Parent);
                    }

                    distance_to_last_reservation += this[last_reservation_check].Total_distance;
                    last_reservation_check--;
                }

                return true;
            }

            // On failure every pre-reservation from check up to the pointer is cleared.
            while (check <= last_reservation_check)
                this[check++].Connection.signal_segment.ClearPreReserve(Parent);

            if (clear == 2)
                RecoverFromDestroyedPath();

            // A failed chain recomputes the path once the chain threshold has passed.
            if (chain_old && last_path_search_timer > chain_path_search_timer_threshold)
            {
                CalculatePath(Speed > 0);
                Use_horn = false;
            }

            return false;
        }

        void CheckIfPathIsDestroyed()
        {
            if (this[last_reservation_check].Connection != null && !this[last_reservation_check].Connection.Parent.User.destroyed)
                return;

            RecoverFromDestroyedPath();
        }

        /// <summary>
        /// With nothing left to reserve, the train stops at once. Otherwise the pointer steps one
        /// entry back toward the train and the train stops at once if that leaves the path. If not,
        /// it brakes with last_segment reset and a 0.5 margin taken off the reserved distance.
        /// </summary>
        void RecoverFromDestroyedPath()
        {
            if (last_reservation_check == -1)
            {
                Speed = 0;
                State = NavState.Braking;
                return;
            }

            if (this[last_reservation_check].Connection == null || !this[last_reservation_check].Connection.signal_segment.Valid || last_reservation_check < path.Count)
                last_reservation_check++;

            if (last_reservation_check >= path.Count)
            {
                Speed = 0;
                State = NavState.Braking;
                return;
            }

            last_segment = this[last_reservation_check].Connection.signal_segment;
            distance_to_last_reservation -= 0.5f;
            State = NavState.Braking;
        }

        /// <summary>
        /// Marks the train as braking for its destination. For a Pass node it tries to append the
        /// path to the next node so the train runs through. If path[0] is unchanged because no new
        /// path was found, the old node is restored and the speed is capped to stop within the
        /// remaining path.
        /// </summary>
        bool BrakingToDestination()
        {
            if (braking_to_destination || path.Count == 0)
                return true;

            braking_to_destination = true;
            Use_horn = true;

            if (Route != null && Current_node.Destination_action == TrainRouteNode.Action.Pass)
            {
                var old_end = path[0].Connection;
                var old_node = current_node;
                int old = current_route;

                GetNextPath(true);

                if (old_end == path[0].Connection)
                {
                    braking_to_destination = true;
                    Use_horn = true;

                    current_route = old;
                    current_node = old_node;

                    distance_to_last_reservation = path.distance_left;
                    Speed = GetSpeed(distance_to_last_reservation);
                }
                else
                {
                    Use_horn = false;
                    no_path_id = 0;
                }
            }

            return true;
        }

        /// <summary>
        /// Recounts the pieces from one past the back wagon's entry down to, but not including, the
        /// front's entry. This matches the range that Move keeps up to date incrementally.
        /// </summary>
        void RecalculateRailTypes()
        {
            Corners = 0;
            Ramps = 0;
            Bridges = 0;

            if (path.Count > 0)
            {
                for (int i = Parent.Real_back.path_target + 1; i > Parent.Real_front.path_target; i--)
                    GetRailType(this[i].Connection.Parent, 1);
            }
        }

        /// <summary>
        /// Sorts a piece by Variation: below 2 is not counted, 2 and 3 are corners, 4 is a ramp,
        /// and anything higher is a bridge. A bridge with Local_variation above 1 also counts as a
        /// corner.
        /// </summary>
        void GetRailType(IRailsUser rail, short amount)
        {
            if (rail.Variation < 2)
                return;

            if (rail.Variation < 4)
            {
                Corners += amount;
                return;
            }

            if (rail.Variation == 4)
            {
                Ramps += amount;
                return;
            }

            Bridges += amount;

            if (rail is RailBridgeUser bridge && bridge.Local_variation > 1)
                Corners += amount;
        }

        /// <summary>
        /// Measures from the front's point inside its piece, with the End flag choosing the
        /// direction. When the pointer is at the front's entry, the result is what remains of that
        /// piece. When it is behind the front, the result is negative. A 0.5 margin is taken off,
        /// for example length 4, point 1 and End set give 2.5.
        /// </summary>
        void GetDistanceToLastReservation()
        {
            if (last_reservation_check == Parent.Real_front.path_target)
            {
                if (Parent.Real_front.target.End)
                    distance_to_last_reservation = Parent.Real_front.target.Parent.Total_distance - Parent.Real_front.point;
                else
                    distance_to_last_reservation = Parent.Real_front.point;
            }
            else if (last_reservation_check > Parent.Real_front.path_target)
            {
                if (Parent.Real_front.target.End)
                    distance_to_last_reservation = -Parent.Real_front.point;
                else
                    distance_to_last_reservation = Parent.Real_front.point - Parent.Real_front.target.Parent.Total_distance;
            }
            else
                throw new Exception("This should not happen");

            distance_to_last_reservation -= 0.5f;
        }

        void UpdateLightsUsage()
        {
            // An enabled train keeps its lights on unless it is idle and stopped, while a disabled
            // one keeps them on only while moving.
            if (Enabled)
                Use_lights = State != NavState.Idle || Speed > 0;
            else
                Use_lights = Speed > 0;
        }

        /// <summary>
        /// Sending a train to the depot it is already heading for does nothing. Otherwise the train
        /// is enabled and makes a new decision toward the depot.
        /// </summary>
        public void SendToDepot(TrainDepotUser depot)
        {
            if (this.depot == depot.global_id)
                return;

            this.depot = depot.global_id;

            Enable(true);
            GetNextDecision();
        }

        public void CancelSendToDepot()
        {
            if (depot == -1)
                return;

            depot = -1;
        }

        /// <summary>
        /// Sets Speed to the maximum and reserves for it, then cuts it down if the reserved
        /// distance is short. At 0.5 or less it drops to zero, and below the braking distance it
        /// scales linearly. For example, brake distance 10 and reserved 5.5 give Speed * 5.0 / 10.
        /// </summary>
        public void TrySetMaxSpeed()
        {
            Speed = Parent.Max_speed * 0.0018055555f;

            float brake_distance = GetBrakeDistance();

            TryToReservePath(GetBrakeDistance(), true);

            if (distance_to_last_reservation <= 0.5f)
                Speed = 0;
            else if (distance_to_last_reservation < brake_distance)
                Speed = Speed / brake_distance * (distance_to_last_reservation - 0.5f);
        }

        /// <summary>
        /// The write order here must match the read order in SetData. The route is written as -2
        /// for none, its Id for a shared route, or -1 followed by the route's own data.
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += Enabled;
            stream += (byte)State;
            stream += Speed;
            stream += Distance_traveled;
            stream += depot;

            stream += current_route;
            stream += braking_to_destination;
            stream += last_path_search_timer;
            stream += Time_stopped;

            stream += Route == null ? -2 : Route.Id;

            if (Route != null && Route.Id == -1)
                Route.GetData(header, stream);

            path.GetData(header, stream);

            stream += last_station;
            stream += Last_station_distance;
        }

        /// <summary>
        /// Reads the fields in the order GetData wrote them. The depot id and the station fields
        /// are read only from saves new enough for the version checks.
        /// </summary>
        public void SetData(SavingHeader header, ReadingStream stream)
        {
            Enabled = stream;

            if (!Enabled)
                Main.World.Problems.Disabled_trains.Register(Parent);

            State = (NavState)(byte)stream;
            Speed = stream;
            Distance_traveled = stream;

            if (header.version >= new STVisual.Utility.Version(0, 3, 5))
                depot = stream;

            current_route = stream;
            braking_to_destination = stream;
            last_path_search_timer = stream;
            Time_stopped = stream;

            int id = stream;

            // A non-negative id refers to a shared world route, -1 means a route stored inline,
            // and anything else leaves the train without a route.
            if (id >= 0)
            {
                Route = Main.World.routes[id];
                Route.Connect(this);
            }
            else if (id == -1)
            {
                Route = new TrainRoute(header, stream);
                Route.Connect(this);
            }
            else
                Main.World.Problems.Trains_no_route.Register(Parent);

            path.SetData(header, stream);

            if (header.version >= new STVisual.Utility.Version(0, 3, 0))
            {
                last_station = stream;
                Last_station_distance = stream;
            }
        }

        /// <summary>
        /// Rebuilds the transient state after loading: the reservation pointer and distance, the
        /// rail counters, the reservations, the depot node and the lights. A train that fails
        /// validation just loses its path.
        /// </summary>
        internal void PrepareAfterLoad()
        {
            if (!Parent.CheckIfValid())
            {
                path.Clear();
                return;
            }

            int last = Parent.GetLastSignalSegmentPathId();

            if (last >= 0)
            {
                last_reservation_check = last;

                if (last < path.Count)
                {
                    if (last + 1 == path.Count || (this[last].Connection != null && this[last].Connection.signal_segment.Reserved))
                        last_segment = this[last].Connection.signal_segment;
                    else if (this[last + 1].Connection != null)
                        last_segment = this[last + 1].Connection.signal_segment;
                }

                GetDistanceToLastReservation();
            }

            RecalculateRailTypes();
            RereservePath();

            if (Going_to_the_depot)
            {
                var depot = Main.World.depots[this.depot];

                if (depot != null)
                    current_node = new TrainRouteNode(depot.Data.End, null, TrainRouteNode.Action.Visit);
                else
                    CancelSendToDepot();
            }

            if (current_node == null && Route != null && current_route >= 0)
                current_node = Route[current_route];

            UpdateLightsUsage();

            if (path.Count == 0)
                SetProblem(Problem.NoPath);
        }
    }
}
