/*
 * Holds items in fixed slots, where a null slot counts as free. Add fills the lowest free slot at
 * or after last and returns its index, RemoveAt frees a slot, and these writes lock on the
 * instance. Invoke, InvokeThreaded and Clear take no lock; InvokeThreaded queues one ThreadWorker
 * task for each range of slots.
 */
using System;
using Sweet_Transit.Threading;

namespace Sweet_Transit.Helper {
    public class ThreadSafeArray<T> where T : class {

        private T[] items;
        public int Count { get; private set; }
        public int Capacity { get { return items.Length; } }

        /// <summary>
        /// Where the next Add starts its search. Three Adds return 0, 1 and 2 and leave last at 3;
        /// RemoveAt(1) moves last back to 1, so the next Add reuses slot 1.
        /// </summary>
        private int last;

        public ThreadSafeArray(int initial_count = 8) {
            items = new T[initial_count];
        }

        public T this[int i] => items[i];

        public int Add(T item) {
            lock (this) {
                // Doubling when every slot is full keeps a free slot for the search below, so
                // capacity 8 becomes 16.
                if (Count == items.Length) {
                    T[] new_array = new T[items.Length * 2];
                    items.CopyTo(new_array, 0);
                    items = new_array;
                }
                for (; last < items.Length; last++) {
                    if (items[last] == null) {
                        items[last] = item;

                        break;
                    }
                }
                Count++;
                return last++;
            }
        }

        /// <summary>
        /// Grows to twice the index when it is out of range, so index 10 with capacity 8 gives 20
        /// slots. Count rises only when the slot was empty, and last is not moved.
        /// </summary>
        public void ForceInsertAt(T item, int i) {
            lock (this) {
                if (i >= items.Length) {
                    T[] new_array = new T[i * 2];
                    items.CopyTo(new_array, 0);
                    items = new_array;
                }
                if (items[i] == null) {
                    Count++;
                }
                items[i] = item;
            }
        }

        public void RemoveAt(int i) {
            lock (this) {
                if (items[i] == null) {
                    return;
                }
                last = i < last ? i : last;
                items[i] = null;
                Count--;
            }
        }

        /// <summary>
        /// Stops after visiting Count non-null slots, stepping over gaps, so trailing empty slots
        /// are not scanned.
        /// </summary>
        public void Invoke(Action<T> action) {
            int x = 0;
            for (int i = 0; i < Count;) {
                if (items[x] != null) {
                    i++;
                    action.Invoke(items[x]);
                }
                x++;
            }
        }

        /// <summary>
        /// Splits by capacity, not by Count: capacity 16 with 5 items per thread queues the ranges
        /// 0–5, 5–10, 10–15 and 15–16. _start and _end are copied so each lambda keeps its own
        /// range.
        /// </summary>
        public void InvokeThreaded(Action<T> action, int items_per_thread, bool invoke_thread = true) {
            for (int i = 0; i < items.Length; i += items_per_thread) {
                int _start = i;
                int _end = i + items_per_thread;
                if (_end > items.Length) {
                    _end = items.Length;
                }
                ThreadWorker.Tasks.Add(() => Invoke(_start, _end, action), invoke_thread);
            }
        }

        private void Invoke(int start, int end, Action<T> action) {
            for (; start < end; start++) {
                if (items[start] != null) {
                    action.Invoke(items[start]);
                }
            }
        }

        public void EnsureCapacity(int capacity) {
            lock (this) {
                if (capacity <= items.Length) {
                    return;
                }
                T[] new_array = new T[capacity];
                items.CopyTo(new_array, 0);
                items = new_array;
            }
        }

        /// <summary>
        /// Resets Count and last and sets every slot to null.
        /// </summary>
        public void Clear() {
            if (Count == 0) {
                return;
            }
            Count = 0;
            last = 0;
            for (int i = 0; i < items.Length; i++) {
                items[i] = null;
            }
        }

        public T GetFirst() {
            for (int i = 0; i < items.Length; i++) {
                if (items[i] != null) {
                    return items[i];
                }
            }
            return null;
        }
    }
}
