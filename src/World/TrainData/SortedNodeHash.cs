/*
 * Unique-node set whose PopLast returns the node with the lowest total cost. The base hash set
 * handles lookups by connection and a sorted set handles the ordering.
 */
using STVisual.Utility;
using System.Collections.Generic;

namespace Sweet_Transit.World.TrainData {
    public class SortedNodeHash<T> : NodeHashBase<T> where T : INode {
        public T Last => sorted.Min;

        private SortedSet<T> sorted;

        public SortedNodeHash(int count = 16) : base(count) {
            sorted = new SortedSet<T>(new SameNodeComparer<T>());
        }

        public override bool Add(T node) {
            // Only nodes the hash set accepts reach the sorted set.
            return base.Add(node) && sorted.Add(node);
        }

        public override void Clear() {
            base.Clear();
            sorted.Clear();
        }

        public override T PopLast() {
            T last = Last;
            sorted.Remove(last);
            nodes.Remove(last);
            return last;
        }

        private class SameNodeComparer<T1> : IComparer<T1> where T1 : INode {
            /// <summary>
            /// Sorts by total cost. On a tie it returns -1 if either cost of a is smaller, and 0
            /// only for the same connection. Otherwise it returns -1, so equal totals never yield
            /// 1.
            /// </summary>
            public int Compare(T1 a, T1 b) {
                if (a.Total_cost < b.Total_cost) {
                    return -1;
                } else if (a.Total_cost > b.Total_cost) {
                    return 1;
                }

                if (a.Start_cost < b.Start_cost || a.End_cost < b.End_cost) {
                    return -1;
                }

                if (a.Compare(b)) {
                    return 0;
                }

                return -1;
            }
        }
    }
}
