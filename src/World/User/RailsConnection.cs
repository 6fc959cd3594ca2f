/*
 * Represents one end of a rail piece. It registers a collision point in the world's
 * rail_connections index, links to the ends of other rails that meet it, and holds the signal
 * segment that end belongs to. Update finds neighbours that touch it, share its height and line up
 * with it through VectorMatch; Clear removes the registration and makes former neighbours relink.
 * Signal segments spread by flood fill across touching ends at the same height, through
 * unsignalled rails and between rails sharing a tile. Trains use Connections and GetOposite to
 * step from one rail onto the next.
 */
using Microsoft.Xna.Framework;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.World.TrainData;
using System;
using System.Collections.Generic;

namespace Sweet_Transit.World.User
{
    public class RailsConnection
    {
        /// <summary>
        /// Stays at its default (invalid) until SetSignalSegment assigns a segment;
        /// ForceClearSignalSegment resets it.
        /// </summary>
        public TrainReservationWrap signal_segment;

        public CollisionPosition Collision { get; private set; }

        public IRailsUser Parent { get; private set; }
        /// <summary>
        /// Null rather than empty when no neighbour matches; Connections_safe then reports 0.
        /// </summary>
        public RailsConnection[] Connections { get; private set; }

        #region Flags

        /// <summary>
        /// Set once in the constructor: Flag_start marks the start end, and at most one of ramp,
        /// bridge or depot follows from the parent's type.
        /// </summary>
        private readonly byte flags;
        public const byte Flag_start = 1;
        public const byte Flag_ramp = 2;
        public const byte Flag_bridge = 4;
        public const byte Flag_depot = 8;

        #endregion

        #region Getters

        public bool Start
        {
            get
            {
                return (flags & Flag_start) > 0;
            }
        }
        /// <summary>
        /// Every connection is either a start or an end, because only the start bit decides.
        /// </summary>
        public bool End
        {
            get
            {
                return !Start;
            }
        }
        public bool Ramp
        {

            get
            {
                return (flags & Flag_ramp) > 0;
            }
        }
        public bool Bridge
        {
            get
            {
                return (flags & Flag_bridge) > 0;
            }
        }
        public bool Depot
        {
            get
            {
                return (flags & Flag_depot) > 0;
            }
        }
        public int Connections_safe
        {
            get
            {
                if (Connections != null)
                {
                    return Connections.Length;
                }
                return 0;
            }
        }
        public Vector3 Position
        {
            get;
            private set;
        }

        #endregion

        public RailsConnection()
        {

        }

        public RailsConnection(IRailsUser parent, bool first, bool start, Vector3 position)
        {
            Parent = parent;
            Position = position;
            if (start)
            {
                flags = Flag_start;
            }
            // Ramp is tested before bridge, so a parent matching both types gets only the ramp
            // flag.
            if (parent is RailBridgeRampUser)
            {
                flags |= Flag_ramp;
            }
            else if (parent is RailBridgeUser)
            {
                flags |= Flag_bridge;
            }
            else if (parent is TrainDepotUser)
            {
                flags |= Flag_depot;
            }
            Collision = new CollisionPosition(Position, RailsEntity.collision_connection, this);
            // The collision point is registered before Update, so that the neighbours refreshed
            // during Update(first) can find this end in return.
            lock (Main.World.rail_connections)
            {
                Main.World.rail_connections.Add(Collision);
            }
            Update(first);
        }

        #region Update

        /// <summary>
        /// Gathers the ends of other, undestroyed rails whose collision circles overlap this one
        /// and that line up with it. When first is set, each neighbour then recomputes its own list
        /// so the link becomes mutual; those calls pass false, so the refresh goes only one level
        /// deep.
        /// </summary>
        public void Update(bool first)
        {
            // The chunk query only narrows the candidates; the circle test below decides actual
            // contact.
            ReadOnlySpan<CollisionPosition> span = Main.World.rail_connections.GetCollisionsChunkThreadSafe(new Vector2(Position.X, Position.Z));
            if (span.Length == 0)
            {
                Connections = null;
                return;
            }
            List<RailsConnection> list = new List<RailsConnection>();
            for (int i = 0; i < span.Length; i++)
            {
                if (CollisionTest.CollidesCircleToCircle(RailsEntity.collision_connection, RailsEntity.collision_connection, new Vector2(Position.X, Position.Z), span[i].position))
                {
                    RailsConnection connection = (RailsConnection)span[i].user;
                    if (connection.Parent != Parent && !connection.Parent.User.destroyed && VectorMatch(connection))
                    {
                        list.Add(connection);
                    }
                }
            }
            if (list.Count == 0)
            {
                Connections = null;
                return;
            }
            Connections = list.ToArray();
            if (first)
            {
                for (int i = 0; i < Connections.Length; i++)
                {
                    Connections[i].Update(false);
                }
            }
        }

        #endregion

        #region Signal

        #region Non threaded / Local

        /// <summary>
        /// Looks up a segment from nearby state without flooding. If it finds one and the rail has
        /// no signals, the rail's other end takes the same segment, since only a signal splits a
        /// rail between segments.
        /// </summary>
        public void TryGetSignalSegment()
        {
            if (signal_segment.Valid)
            {
                return;
            }
            TryGetLocalSignalSegment();
            if (signal_segment.Valid && Parent.Signals == 0)
            {
                if (Start)
                {
                    Parent.Connection_end.SetSignalSegment(signal_segment.Segment);
                }
                else
                {
                    Parent.Connection_start.SetSignalSegment(signal_segment.Segment);
                }
            }
        }

        /// <summary>
        /// Collects the segments found on the same tile and at touching ends, each at most once
        /// through AddSingle, and resets signal_segment to default after each lookup.
        /// </summary>
        internal void GetSignalSegmentForInfo(GrowArray<SignalSegment> segments)
        {
            if (TryGetTileSignalSegment())
            {
                segments.AddSingle(signal_segment.Segment);
                ForceClearSignalSegment();
            }
            if (TryGetConnectingSignalSegment())
            {
                segments.AddSingle(signal_segment.Segment);
                ForceClearSignalSegment();
            }
        }

        /// <summary>
        /// Spreads an existing segment; does nothing while this end has none.
        /// </summary>
        public void TryPopulateSignalSegment()
        {
            if (signal_segment.Valid)
            {
                StartPopulateSignalSegment();
            }
        }

        /// <summary>
        /// Tries its sources in order: the other end of an unsignalled rail, then another rail end
        /// on the same tile at the same height, then any touching rail end at the same height. The
        /// first success wins.
        /// </summary>
        private void TryGetLocalSignalSegment()
        {
            if (TryGetParentSignalSegment())
            {
                return;
            }
            if (TryGetTileSignalSegment())
            {
                return;
            }
            TryGetConnectingSignalSegment();
        }

        private bool TryGetParentSignalSegment()
        {
            if (Parent.Signals == 0)
            {
                if (Start)
                {
                    if (Parent.Connection_end.signal_segment.Valid)
                    {
                        SetSignalSegment(Parent.Connection_end.signal_segment.Segment);
                        return true;
                    }
                }
                else if (End)
                {
                    if (Parent.Connection_start.signal_segment.Valid)
                    {
                        SetSignalSegment(Parent.Connection_start.signal_segment.Segment);
                        return true;
                    }
                }
            }
            return false;
        }

        private bool TryGetTileSignalSegment()
        {
            // Only applies when the tile holds more than one object; for each other rail, the
            // start end is checked before the end.
            if (Parent.User.tile.objects.Count > 1)
            {
                TileUser tile = Parent.User.tile;
                for (int j = 0; j < tile.objects.Count; j++)
                {
                    if (tile.objects[j] is IRailsUser)
                    {
                        IRailsUser rail_user = (IRailsUser)tile.objects[j];
                        if (rail_user != Parent)
                        {
                            if (rail_user.Connection_start.signal_segment.Valid && rail_user.Connection_start.Position.Y == Position.Y)
                            {
                                SetSignalSegment(rail_user.Connection_start.signal_segment.Segment);
                                return true;
                            }
                            if (rail_user.Connection_end.signal_segment.Valid && rail_user.Connection_end.Position.Y == Position.Y)
                            {
                                SetSignalSegment(rail_user.Connection_end.signal_segment.Segment);
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike Update, this skips VectorMatch: any touching end at the same height on another
        /// undestroyed rail is enough.
        /// </summary>
        private bool TryGetConnectingSignalSegment()
        {
            ReadOnlySpan<CollisionPosition> span = Main.World.rail_connections.GetCollisionsChunkThreadSafe(new Vector2(Position.X, Position.Z));
            if (span.Length == 0)
            {
                return false;
            }
            for (int i = 0; i < span.Length; i++)
            {
                if (CollisionTest.CollidesCircleToCircle(RailsEntity.collision_connection, RailsEntity.collision_connection, new Vector2(Position.X, Position.Z), span[i].position))
                {
                    RailsConnection connection = (RailsConnection)span[i].user;
                    if (connection.Parent != Parent && !connection.Parent.User.destroyed && connection.Position.Y == Position.Y)
                    {
                        if (connection.signal_segment.Valid)
                        {
                            SetSignalSegment(connection.signal_segment.Segment);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Ensures this end has a segment, starting a new SignalSegment when none is found nearby,
        /// then floods that segment to everything connected.
        /// </summary>
        public void GetSignalSegment()
        {
            if (signal_segment.Valid)
            {
                return;
            }
            TryGetLocalSignalSegment();
            if (!signal_segment.Valid)
            {
                SetSignalSegment(new SignalSegment());
            }
            StartPopulateSignalSegment();
        }

        /// <summary>
        /// Depth-first flood fill with an explicit stack. It pops the last entry and skips it if it
        /// already has this segment; otherwise it assigns the segment and pushes that entry's own
        /// candidates. The same connection may be pushed more than once, and the check on pop turns
        /// the repeats into no-ops.
        /// </summary>
        private void StartPopulateSignalSegment()
        {
            GrowArray<RailsConnection> connections = new GrowArray<RailsConnection>(8);
            PopulateSignalSegment(connections);
            while (connections.Count > 0)
            {
                RailsConnection connection = connections.Last;
                connections.Count--;
                if (connection.signal_segment == signal_segment)
                {
                    continue;
                }
                connection.SetSignalSegment(signal_segment.Segment);
                connection.PopulateSignalSegment(connections);
            }
        }

        /// <summary>
        /// Pushes every touching end at the same height whose segment differs, with no VectorMatch
        /// or parent check. For rails with no signals it also pushes their far end, so a segment
        /// runs through unsignalled rails but stops at signalled ones. Rail ends sharing the tile
        /// at the same height are pushed too.
        /// </summary>
        private void PopulateSignalSegment(GrowArray<RailsConnection> connections)
        {
            ReadOnlySpan<CollisionPosition> span = Main.World.rail_connections.GetCollisionsChunkThreadSafe(new Vector2(Position.X, Position.Z));
            if (span.Length == 0)
            {
                return;
            }
            for (int i = 0; i < span.Length; i++)
            {
                if (CollisionTest.CollidesCircleToCircle(RailsEntity.collision_connection, RailsEntity.collision_connection, new Vector2(Position.X, Position.Z), span[i].position))
                {
                    RailsConnection connection = (RailsConnection)span[i].user;
                    if (connection.Position.Y != Position.Y)
                    {
                        continue;
                    }
                    if (connection.signal_segment != signal_segment)
                    {
                        connections.Add(connection);
                    }
                    if (connection.Parent.Signals <= 0)
                    {
                        if (connection.Start)
                        {
                            if (connection.Parent.Connection_end.signal_segment != signal_segment)
                            {
                                connections.Add(connection.Parent.Connection_end);
                            }
                        }
                        else
                        {
                            if (connection.Parent.Connection_start.signal_segment != signal_segment)
                            {
                                connections.Add(connection.Parent.Connection_start);
                            }
                        }
                    }
                }
            }
            if (Parent.User.tile.objects.Count > 1)
            {
                TileUser tile = Parent.User.tile;
                for (int j = 0; j < tile.objects.Count; j++)
                {
                    if (tile.objects[j] is IRailsUser)
                    {
                        IRailsUser rail_user = (IRailsUser)tile.objects[j];
                        if (rail_user != Parent)
                        {
                            if (rail_user.Connection_start.signal_segment != signal_segment && rail_user.Connection_start.Position.Y == Position.Y)
                            {
                                connections.Add(rail_user.Connection_start);
                            }
                            if (rail_user.Connection_end.signal_segment != signal_segment && rail_user.Connection_end.Position.Y == Position.Y)
                            {
                                connections.Add(rail_user.Connection_end);
                            }
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Wraps the segment for this end and registers this end with the segment.
        /// </summary>
        public void SetSignalSegment(SignalSegment segment)
        {
            signal_segment = new TrainReservationWrap(segment);
            segment.AddRailConnection(this);
        }

        public void ForceClearSignalSegment()
        {
            signal_segment = default;
        }

        #endregion

        /// <summary>
        /// Two ends line up when they share a height and the direction from this end to its own
        /// rail's centre matches the direction from the other rail's centre to its end. Example:
        /// own centre (0,0) and own end (1,0) give (-1,0); other end (1,0) and other centre (2,0)
        /// give (-1,0), at distance 0, so they match. An other centre at (1,1) gives (0,-1), at
        /// distance about 1.41, so they do not.
        /// </summary>
        public bool VectorMatch(RailsConnection connection)
        {
            if (connection.Position.Y != Position.Y)
            {
                return false;
            }
            Vector2 to_own_centre = new Vector2(Parent.User.position.X - Position.X, Parent.User.position.Z - Position.Z);
            Vector2 from_other_centre = new Vector2(connection.Position.X - connection.Parent.User.position.X, connection.Position.Z - connection.Parent.User.position.Z);
            to_own_centre.Normalize();
            from_other_centre.Normalize();
            // 0.1 is the allowed distance between the two unit vectors.
            if (Vector2.Distance(to_own_centre, from_other_centre) < 0.1f)
            {
                return true;
            }
            return false;
        }

        #region Train

        /// <summary>
        /// Moves a wheel onto the next rail. With a planned Next_target, it picks the neighbour on
        /// that rail and advances the path by decrementing path_target. If the planned end is not
        /// that neighbour's far end, or if no neighbour matches and the first neighbour's far end
        /// differs, the train is force-stopped. Without a plan, the first neighbour is taken.
        /// </summary>
        public void GetRailPosition(WagonWheel wheel, float distance)
        {
            int position = 0;
            RailsConnection temp_target = wheel.Next_target;
            if (temp_target != null)
            {
                for (int i = 0; i < Connections.Length; i++)
                {
                    if (Connections[i].Parent == temp_target.Parent)
                    {
                        position = i;
                        wheel.path_target--;
                        break;
                    }
                }
                if (temp_target != Connections[position].GetOposite())
                {
                    wheel.wagon.parent.Navigation.ForceStop();
                    return;
                }
            }
            // The wheel heads for the far end of the new rail, so it starts at the near end:
            // Total_distance when heading to the start, 0 when heading to the end.
            wheel.target = Connections[position].GetOposite();
            if (wheel.target.Start)
            {
                wheel.point = wheel.Rail.Total_distance;
            }
            else
            {
                wheel.point = 0;
            }
            wheel.GetRailPosition(distance);
        }

        /// <summary>
        /// Look-ahead variant: it returns pos unchanged when there are no neighbours or target's
        /// rail is out of reach. Otherwise it places pos on the first rail of the route and lets
        /// RailsUtility cover the remaining distance.
        /// </summary>
        public RailPosition GetRailPosition(RailPosition pos, float distance, WagonWheel target)
        {
            if (target == null || Connections == null)
            {
                return pos;
            }
            RailsConnection get_rail = TryGetRail(target, 2);
            if (get_rail == null)
            {
                return pos;
            }
            pos.target = get_rail.GetOposite();
            if (pos.target.Start)
            {
                pos.point = pos.target.Parent.Total_distance;
            }
            else
            {
                pos.point = 0;
            }
            return RailsUtility.GetRailPosition(pos.target.Parent, pos, distance, target);
        }

        /// <summary>
        /// Returns the neighbour through which target.Rail can be reached, searching depth first;
        /// with steps 2 this covers the neighbouring rail and two more beyond it. Routes are tried
        /// in Connections order, and the first hit wins.
        /// </summary>
        private RailsConnection TryGetRail(WagonWheel target, int steps)
        {
            if (Connections != null)
            {
                for (int i = 0; i < Connections.Length; i++)
                {
                    if (Connections[i].Parent == target.Rail)
                    {
                        return Connections[i];
                    }
                    else if (steps > 0)
                    {
                        if (Connections[i].GetOposite().TryGetRail(target, steps - 1) != null)
                        {
                            return Connections[i];
                        }
                    }
                }
            }
            return null;
        }

        #endregion

        public void Clear()
        {
            // The collision point has to be removed first: each former neighbour's Update then no
            // longer finds this end and drops it from its own list.
            lock (Main.World.rail_connections)
            {
                Main.World.rail_connections.Remove(Collision);
            }
            if (Connections == null)
            {
                return;
            }
            for (int i = 0; i < Connections.Length; i++)
            {
                Connections[i].Update(false);
            }
            Connections = null;
        }

        /// <summary>
        /// Returns the other end of the same rail.
        /// </summary>
        public RailsConnection GetOposite()
        {
            if (!End)
            {
                return Parent.Connection_end;
            }
            return Parent.Connection_start;
        }
    }
}
