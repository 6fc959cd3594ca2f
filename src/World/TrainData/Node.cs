/*
 * Builds search nodes for routing a train over rail connections, and containers that keep those
 * nodes unique per connection. A Node holds a connection, its parent, the cost so far and a
 * straight-line estimate to the goal. GetNext extends a node across one rail, applying signal
 * rules and traffic penalties, while GetNextCheap adds only distance. NodeHashBase removes
 * duplicates through Compare and GetHashCode, which both look only at the connection, and NodeHash
 * adds a pile so that PopLast returns the newest node.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.World.User;
using System.Collections.Generic;

namespace Sweet_Transit.World.TrainData {
    public class Node : INode {
        /// <summary>
        /// Cost so far: rail lengths plus or minus any signal and traffic adjustments made in
        /// GetNext.
        /// </summary>
        public float start_cost;
        public float end_cost;

        public IRailsUser Rail => connection.Parent;
        public RailsConnection connection;
        /// <summary>
        /// Previous node, so a found path can be walked back from the goal.
        /// </summary>
        public Node parent;

        public float Total_cost => start_cost + end_cost;
        public float Start_cost => start_cost;
        public float End_cost => end_cost;

        /// <summary>
        /// Returns null when the rail may not be entered; otherwise the node sits at the
        /// connection's opposite end with the whole rail length added. Example: start_cost 20 over
        /// a rail of Total_distance 50 gives 70, or 75 if a stopped other train holds the segment.
        /// </summary>
        public Node GetNext(RailsConnection connection, Vector3 end, Train train, StationUser station) {
            IRailsUser rail = connection.Parent;
            RailSignalUser signal = rail.GetSignal((SignalDirection)(connection.End ? 1 : 0));

            // A rail with signals but none facing this entry cannot be used from here.
            if (rail.Signals > 0 && signal == null) {
                return null;
            }

            Node node = new() {
                connection = connection.GetOposite(),
                parent = this,
                start_cost = start_cost + rail.Total_distance,
                end_cost = GetEndCost(rail.User.position, end)
            };

            // A train that passes is refused by Block and otherwise has Weight subtracted unless
            // the flag is Limit; a train that fails is refused unless the flag is Prefer or Block,
            // which leave the cost unchanged.
            if (signal != null && signal.requirement != null && signal.requirement.Path_finding) {
                if (signal.requirement.CanPass(train)) {
                    if (signal.requirement.Flag == SignalFlag.Block) {
                        return null;
                    } else if (signal.requirement.Flag != SignalFlag.Limit) {
                        node.start_cost -= signal.requirement.Weight;
                    }
                } else if (signal.requirement.Flag != SignalFlag.Prefer && signal.requirement.Flag != SignalFlag.Block) {
                    return null;
                }
            }

            Train other = connection.signal_segment.Train;

            // Occupied segment: +10 at a station other than the target, otherwise +5 if the other
            // train is stopped and +1 if it moves.
            if (other != null && other != train) {
                if (rail.ConnectsToStation() && !rail.ConnectsToStation(station)) {
                    node.start_cost += 10f;
                } else {
                    if (other.Navigation.Speed == 0f) {
                        node.start_cost += 5f;
                    } else {
                        node.start_cost += 1f;
                    }
                }
            } else if (rail.ConnectsToStation() && !rail.ConnectsToStation(station)) {
                // Even a free rail at another station costs 10 extra.
                node.start_cost += 10f;
            }

            return node;
        }

        /// <summary>
        /// Ignores signals, occupancy and stations.
        /// </summary>
        public Node GetNextCheap(RailsConnection connection, Vector3 end) {
            IRailsUser rail = connection.Parent;

            Node node = new() {
                connection = connection.GetOposite(),
                parent = this,
                start_cost = start_cost + rail.Total_distance,
                end_cost = GetEndCost(rail.User.position, end)
            };

            return node;
        }

        public bool Compare(INode node) {
            // Nodes match by connection alone, whatever their costs; the argument must be a Node
            // or the cast throws.
            return ((Node)node).connection == connection;
        }

        public static float GetEndCost(Vector3 start, Vector3 end) {
            // Distance in the X/Z plane, ignoring height: from (0, y, 0) to (3, y', 4) it gives 5.
            return (float)System.Math.Sqrt(System.Math.Pow(end.X - start.X, 2) + System.Math.Pow(end.Z - start.Z, 2));
        }

        public override int GetHashCode() {
            // Hashes by connection to agree with Compare.
            return connection.GetHashCode();
        }
    }

    public class NodeHash<T> : NodeHashBase<T> where T : INode {
        public T Last => node_pile.Last;

        private STVisual.Utility.GrowArray<T> node_pile;

        public NodeHash(int count = 16) : base(count) {
            node_pile = new(count);
        }

        public override bool Add(T node) {
            if (base.Add(node)) {
                node_pile.Add(node);
                return true;
            }

            return false;
        }

        public override void Clear() {
            base.Clear();
            node_pile.Clear();
        }

        public override T PopLast() {
            T last = Last;
            // Shrinking Count drops the top entry before the node leaves the set.
            node_pile.Count--;
            nodes.Remove(last);
            return last;
        }
    }

    public abstract class NodeHashBase<T> where T : INode {
        public int Count => nodes.Count;
        protected HashSet<T> nodes;

        public NodeHashBase(int count) {
            nodes = new(count, new SameNodeComparer<T>());
        }

        public abstract T PopLast();

        public virtual bool Add(T node) {
            return nodes.Add(node);
        }

        public virtual bool Contains(T node) {
            return nodes.Contains(node);
        }

        public virtual void Clear() {
            nodes.Clear();
        }

        private class SameNodeComparer<T1> : IEqualityComparer<T1> where T1 : INode {
            public bool Equals(T1 a, T1 b) {
                return a.Compare(b);
            }

            public int GetHashCode(T1 node) {
                return node.GetHashCode();
            }
        }
    }
}
