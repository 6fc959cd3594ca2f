using System;

namespace STVisual.Utility
{
    /// <summary>
    /// List over a backing array that doubles when full. Items keeps the backing array itself,
    /// so only the first Count slots are in use. Removing keeps the order of the others. The
    /// indexer returns a reference, so fields of struct items can be set in place.
    /// </summary>
    public class GrowArray<T>
    {
        protected T[] items;
        protected int count;

        public GrowArray() : this(8) { }
        public GrowArray(int capacity)
        {
            items = new T[capacity < 1 ? 1 : capacity];
        }
        /// <summary>The array is copied.</summary>
        public GrowArray(T[] array)
        {
            items = new T[array.Length < 1 ? 1 : array.Length];
            Array.Copy(array, items, array.Length);
            count = array.Length;
        }
        public GrowArray(T item) : this(8)
        {
            items[count++] = item;
        }
        public GrowArray(GrowArray<T> other) : this(other, 0) { }
        public GrowArray(GrowArray<T> other, int extra)
        {
            items = new T[Math.Max(1, other.count + extra)];
            Array.Copy(other.items, items, other.count);
            count = other.count;
        }
        // Wraps the array without copying; used by GrowArrayRead.
        internal GrowArray(T[] array, int count, bool wrap)
        {
            items = array;
            this.count = count;
        }

        /// <summary>Setting it lowers or raises the used part; raising grows the array.</summary>
        public int Count
        {
            get { return count; }
            set
            {
                EnsureCapacity(value);
                if (value < count) Array.Clear(items, value, count - value);
                count = value;
            }
        }
        public int Capacity => items.Length;
        public T[] Items => items;
        public ref T Last => ref items[count - 1];
        public int Last_int => count - 1;

        public ref T this[int i] => ref items[i];

        public void EnsureCapacity(int capacity)
        {
            if (capacity <= items.Length) return;
            int size = items.Length * 2;
            while (size < capacity) size *= 2;
            T[] temp = new T[size];
            Array.Copy(items, temp, count);
            items = temp;
        }

        public void Add(T item)
        {
            if (count == items.Length) EnsureCapacity(count + 1);
            items[count++] = item;
        }
        /// <summary>Inserts at index; later items move back by one.</summary>
        public void Add(T item, int index)
        {
            if (count == items.Length) EnsureCapacity(count + 1);
            Array.Copy(items, index, items, index + 1, count - index);
            items[index] = item;
            count++;
        }
        /// <summary>Room must have been made with EnsureCapacity: the array is not grown.</summary>
        public void AddUnchecked(T item)
        {
            items[count++] = item;
        }
        /// <summary>Adds only if no equal item (Equals) is in the list.</summary>
        public void AddSingle(T item)
        {
            if (!Contains(item)) Add(item);
        }
        /// <summary>Adds only if no item is same by the given comparison; true when added.</summary>
        public bool AddSingle(T item, Func<T, T, bool> same)
        {
            if (Contains(item, same)) return false;
            Add(item);
            return true;
        }
        /// <summary>Adds unless the item is already the last one.</summary>
        public void AddSingleLast(T item)
        {
            if (count > 0 && Equals(items[count - 1], item)) return;
            Add(item);
        }

        public void Clear()
        {
            count = 0;
        }

        public bool Contains(T item)
        {
            return Find(item) >= 0;
        }
        public bool Contains(T item, Func<T, T, bool> same)
        {
            return Find(item, same) >= 0;
        }
        public bool Contains(Func<T, bool> match)
        {
            return Find(match) >= 0;
        }

        /// <summary>Index of the item, or -1.</summary>
        public int Find(T item)
        {
            for (int i = 0; i < count; i++)
                if (Equals(items[i], item)) return i;
            return -1;
        }
        public int Find(T item, Func<T, T, bool> same)
        {
            for (int i = 0; i < count; i++)
                if (same(items[i], item)) return i;
            return -1;
        }
        public int Find(Func<T, bool> match)
        {
            for (int i = 0; i < count; i++)
                if (match(items[i])) return i;
            return -1;
        }

        /// <summary>First item that matches, or the given default.</summary>
        public T ReturnIf(Func<T, bool> match, T default_value = default)
        {
            for (int i = 0; i < count; i++)
                if (match(items[i])) return items[i];
            return default_value;
        }

        /// <summary>Removes the first equal item.</summary>
        public void Remove(T item)
        {
            int i = Find(item);
            if (i >= 0) RemoveAt(i);
        }
        public void Remove(T item, Func<T, T, bool> same)
        {
            int i = Find(item, same);
            if (i >= 0) RemoveAt(i);
        }
        /// <summary>Removes every item that matches.</summary>
        public void Remove(Func<T, bool> match)
        {
            for (int i = count - 1; i >= 0; i--)
                if (match(items[i])) RemoveAt(i);
        }
        /// <summary>Later items move forward by one, so the order is kept.</summary>
        public void RemoveAt(int index)
        {
            count--;
            if (index < count) Array.Copy(items, index + 1, items, index, count - index);
            items[count] = default;
        }

        public void Invoke(Action<T> action)
        {
            for (int i = 0; i < count; i++) action(items[i]);
        }

        /// <summary>Stable sort of the used part; smaller(a, b) says a goes before b.</summary>
        public void Sort(Func<T, T, bool> smaller)
        {
            MergeSort.Sort(items, 0, count, smaller);
        }
        /// <summary>Hands the backing array and the inclusive range 0..Count-1 to a sorter.</summary>
        public void Sort(Action<T[], int, int> sorter)
        {
            sorter(items, 0, count - 1);
        }

        public T[] ToArray()
        {
            T[] result = new T[count];
            Array.Copy(items, result, count);
            return result;
        }
        public Span<T> GetSpan() => new Span<T>(items, 0, count);
        /// <summary>Like GetSpan: the items as they are now (this count, this backing array).</summary>
        public GrowArrayRead<T> GetSpanGrow() => new GrowArrayRead<T>(items, count);
        public GrowArrayRead<T> GetReadOnly() => new GrowArrayRead<T>(this);
    }

    /// <summary>
    /// Read-only view of a GrowArray: it follows the list it was taken from.
    /// </summary>
    public class GrowArrayRead<T>
    {
        private readonly GrowArray<T> list;

        public GrowArrayRead(T[] items, int count)
        {
            list = new GrowArray<T>(items, count, true);
        }
        internal GrowArrayRead(GrowArray<T> list)
        {
            this.list = list;
        }

        public int Count => list.Count;
        public T this[int i] => list[i];

        public bool Contains(Func<T, bool> match) => list.Contains(match);
        public void Invoke(Action<T> action) => list.Invoke(action);
        /// <summary>True when both hold the same items in the same order.</summary>
        public bool Same(GrowArrayRead<T> other)
        {
            if (other == null || other.Count != Count) return false;
            if (other.list == list) return true;
            for (int i = 0; i < Count; i++)
                if (!Equals(list[i], other.list[i])) return false;
            return true;
        }
    }

    /// <summary>
    /// GrowArray with the extra members the build lists use: AddSafe / RemoveSafeAt lock the
    /// list, ContainsFromBack searches from the newest item.
    /// </summary>
    public class DynamicArray<T> : GrowArray<T>
    {
        public DynamicArray() : base() { }
        public DynamicArray(int capacity) : base(capacity) { }
        public DynamicArray(T[] array) : base(array) { }
        public DynamicArray(T item) : base(item) { }
        public DynamicArray(DynamicArray<T> other, int extra) : base(other, extra) { }

        /// <summary>Adds unless an item is same by the comparison.</summary>
        public void Add(T item, Func<T, T, bool> same)
        {
            AddSingle(item, same);
        }
        /// <summary>Thread-safe add; returns the slot used.</summary>
        public int AddSafe(T item)
        {
            lock (this)
            {
                Add(item);
                return count - 1;
            }
        }
        public void RemoveSafeAt(int index)
        {
            lock (this) RemoveAt(index);
        }
        public bool ContainsFromBack(T item, Func<T, T, bool> same)
        {
            for (int i = count - 1; i >= 0; i--)
                if (same(items[i], item)) return true;
            return false;
        }
        /// <summary>Replaces the target's items with a copy of these.</summary>
        public void CopyTo(DynamicArray<T> target)
        {
            CopyTo(target, 0, count);
        }
        /// <summary>Replaces the target's items with a copy of items start..end-1.</summary>
        public void CopyTo(DynamicArray<T> target, int start, int end)
        {
            target.Clear();
            target.EnsureCapacity(end - start);
            Array.Copy(items, start, target.items, 0, end - start);
            target.count = end - start;
        }
    }
}

namespace STVisual.Utility
{
    /// <summary>
    /// Adding many items at once. These are extensions on purpose: as instance overloads beside
    /// Add(T) they would make list.Add(new(...)) ambiguous.
    /// </summary>
    public static class GrowArrayAdd
    {
        public static void Add<T>(this GrowArray<T> list, GrowArray<T> items)
        {
            list.EnsureCapacity(list.Count + items.Count);
            for (int i = 0; i < items.Count; i++) list.Add(items[i]);
        }
        public static void Add<T>(this GrowArray<T> list, T[] items)
        {
            list.EnsureCapacity(list.Count + items.Length);
            for (int i = 0; i < items.Length; i++) list.Add(items[i]);
        }
        public static void Add<T>(this GrowArray<T> list, GrowArrayRead<T> items)
        {
            for (int i = 0; i < items.Count; i++) list.Add(items[i]);
        }
    }
}
