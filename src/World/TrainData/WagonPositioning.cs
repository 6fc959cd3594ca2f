/*
 * Lays wagons one after another along the track from a moving cursor position. Each PlaceNext call
 * moves the cursor to the wagon's reference point, places the front and back wheels from there,
 * then moves past the wagon's rear so the next call starts at its end; with insert set, the cursor
 * stays put. OffsetPoint does all the walking and carries leftover distance into the next rail
 * piece, either through the first connection or, after SetPath, along the path. The cursor pos is
 * shared state that every placing call changes.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;
using System;

namespace Sweet_Transit.World.TrainData
{
    public class WagonPositioning
    {
        TrainPath path;
        WagonWheel pos;
        public bool insert;

        public WagonPositioning(RailsConnection target, float point)
        {
            pos = new WagonWheel(target, point);
        }
        /// <summary>
        /// Starts at the last wagon's real back wheel and turns the direction unless the train is
        /// inverted. It then moves by the wagon distance on that wagon's rear end, which is the
        /// front one when the wagon is inverted.
        /// </summary>
        public WagonPositioning(Train train)
        {
            WagonUser wagon = train.wagons[train.wagons.Length - 1];
            WagonWheel w = wagon.Real_back_point;
            float p = w.point;
            RailsConnection t = w.target;

            if (!train.Inverted)
            {
                t = t.GetOposite();
            }
            if (wagon.inverted)
            {
                t = OffsetPoint(ref p, t, wagon.entity.Front_wagon_distance);
            }
            else
            {
                t = OffsetPoint(ref p, t, wagon.entity.Back_wagon_distance);
            }
            pos = new WagonWheel(t, p);
        }

        public void SetPath(TrainPath path, int target)
        {
            // After this, OffsetPoint follows the path from index target instead of taking each
            // piece's first connection.
            this.path = path;
            pos.path_target = target;
        }

        public void PlaceNext(WagonUser user, out WagonWheel front, out WagonWheel back)
        {
            float p = pos.point;
            RailsConnection t = pos.target;
            if (!insert)
            {
                // With Front_wagon_distance 1, Front_wheel_distance 2, Back_wheel_distance 2 and
                // Back_wagon_distance 1, the cursor moves 3 to the reference point. The front
                // wheel sits 2 back toward the start, the back wheel 2 further on, and the cursor
                // ends 6 along, where the next wagon begins.
                t = OffsetPoint(ref p, t, GetStartWagonDistance(user));
            }

            // The wagon takes the tile of the rail piece under its reference point.
            user.tile = t.Parent.User.tile;
            front = GetFront(user, p, t);
            back = GetBack(user, p, t);
            // In insert mode, positions are computed from the cursor but the cursor does not
            // advance.
            if (insert)
            {
                return;
            }

            t = OffsetPoint(ref p, t, GetEndWagonDistance(user));
            pos.point = p;
            pos.target = t;
        }
        public void PlaceNext(WagonEntity entity, bool inverted, out Vector3 front, out Vector3 back)
        {
            float p = pos.point;
            RailsConnection t = pos.target;
            if (!insert)
            {
                t = OffsetPoint(ref p, t, GetStartWagonDistance(entity, inverted));
            }

            front = GetFront(entity, inverted, p, t);
            back = GetBack(entity, inverted, p, t);
            if (insert)
            {
                return;
            }

            t = OffsetPoint(ref p, t, GetEndWagonDistance(entity, inverted));
            pos.point = p;
            pos.target = t;
        }

        /// <summary>
        /// Moves the cursor by distance_front and copies it, reversed, into the wheel unless the
        /// cursor's path index is already past the wheel's. It then moves on by distance_back when
        /// that is positive.
        /// </summary>
        public void UpdateWheel(WagonWheel wheel, float distance_front, float distance_back = 0)
        {
            pos.target = OffsetPoint(ref pos.point, pos.target, distance_front);
            if (pos.path_target <= wheel.path_target)
            {
                wheel.point = pos.point;
                wheel.target = pos.target.GetOposite();
                wheel.path_target = pos.path_target;
                wheel.GetRailPosition();
            }
            if (distance_back > 0)
            {
                pos.target = OffsetPoint(ref pos.point, pos.target, distance_back);
            }
        }

        /// <summary>
        /// A point runs from 0 to the piece's Total_distance, and a Start target moves toward 0, so
        /// distance is subtracted. A null target returns null without moving the point.
        /// </summary>
        RailsConnection OffsetPoint(ref float point, RailsConnection target, float distance)
        {
            if (target == null)
            {
                return null;
            }

            if (target.Start)
            {
                point -= distance;
            }
            else
            {
                point += distance;
            }

            // Carrying over continues while the current connection has a Connections array and the
            // point is outside the piece.
            while (target.Connections != null)
            {
                if (target.Start)
                {
                    if (point < 0)
                    {
                        // Overshoot past 0 becomes the distance still to travel: point 1 minus
                        // distance 3 gives -2, so 2 remains.
                        point *= -1;
                        if (path == null)
                        {
                            target = target.Connections[0].GetOposite();
                        }
                        else
                        {
                            RailsConnection next = GetNextPathTarget();
                            if (next == null)
                            {
                                // At the end of the path the point is pinned to this piece's 0 end
                                // instead of moving on.
                                point = 0;
                                break;
                            }
                            target = next;
                        }
                        // Remaining distance becomes a position measured from the entered end: 2
                        // remaining on a 10-long piece entered from its Start side gives point 8.
                        if (target.Start)
                        {
                            point = target.Parent.Total_distance - point;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    if (point > target.Parent.Total_distance)
                    {
                        // Overshoot past the far end carries over: on a 10-long piece, point 13
                        // leaves 3 to travel.
                        point = point - target.Parent.Total_distance;
                        if (path == null)
                        {
                            target = target.Connections[0].GetOposite();
                        }
                        else
                        {
                            RailsConnection next = GetNextPathTarget();
                            if (next == null)
                            {
                                // At the end of the path the point is pinned to this piece's far
                                // end.
                                point = target.Parent.Total_distance;
                                break;
                            }
                            target = next;
                        }

                        if (target.Start)
                        {
                            point = target.Parent.Total_distance - point;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }
            return target;
        }
        RailsConnection GetNextPathTarget()
        {
            // Reads the path entry two past path_target, and advances path_target by one only when
            // that entry exists.
            int i = pos.path_target + 2;
            if (i >= path.Count)
            {
                return null;
            }

            pos.path_target++;
            return path[i].Connection.GetOposite();
        }

        float GetStartWagonDistance(WagonUser user)
        {
            return GetStartWagonDistance(user.entity, user.inverted);
        }
        float GetStartWagonDistance(WagonEntity entity, bool inverted)
        {
            // The leading side as placed is the back when inverted, so front and back distances
            // swap; GetEndWagonDistance mirrors this.
            if (inverted)
            {
                return entity.Back_wagon_distance + entity.Back_wheel_distance;
            }
            return entity.Front_wagon_distance + entity.Front_wheel_distance;
        }

        float GetEndWagonDistance(WagonUser user)
        {
            return GetEndWagonDistance(user.entity, user.inverted);
        }
        float GetEndWagonDistance(WagonEntity entity, bool inverted)
        {
            if (inverted)
            {
                return entity.Front_wagon_distance + entity.Front_wheel_distance;
            }
            return entity.Back_wagon_distance + entity.Back_wheel_distance;
        }

        WagonWheel GetFront(WagonUser user, float point, RailsConnection target)
        {
            // An inverted wagon steps along the cursor's direction and then reverses, while a
            // normal one steps the opposite way, so the front wheel always ends on the wagon's
            // front side.
            if (user.inverted)
            {
                target = OffsetPoint(ref point, target, user.entity.Front_wheel_distance);
                target = target.GetOposite();
            }
            else
            {
                target = OffsetPoint(ref point, target.GetOposite(), user.entity.Front_wheel_distance);
            }
            return new WagonWheel(user, target, point, true);
        }
        WagonWheel GetBack(WagonUser user, float point, RailsConnection target)
        {
            if (user.inverted)
            {
                target = OffsetPoint(ref point, target.GetOposite(), user.entity.Back_wheel_distance);
            }
            else
            {
                target = OffsetPoint(ref point, target, user.entity.Back_wheel_distance);
                target = target.GetOposite();
            }
            return new WagonWheel(user, target, point, false);
        }

        Vector3 GetFront(WagonEntity entity, bool inverted, float point, RailsConnection target)
        {
            if (inverted)
            {
                target = OffsetPoint(ref point, target, entity.Front_wheel_distance);
                target = target.GetOposite();
            }
            else
            {
                target = OffsetPoint(ref point, target.GetOposite(), entity.Front_wheel_distance);
            }
            return new WagonWheel(target, point).position;
        }
        Vector3 GetBack(WagonEntity entity, bool inverted, float point, RailsConnection target)
        {
            if (inverted)
            {
                target = OffsetPoint(ref point, target.GetOposite(), entity.Back_wheel_distance);
            }
            else
            {
                target = OffsetPoint(ref point, target, entity.Back_wheel_distance);
                target = target.GetOposite();
            }
            return new WagonWheel(target, point).position;
        }
    }
}
