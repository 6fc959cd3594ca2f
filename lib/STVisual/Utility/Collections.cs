using System;

namespace STVisual.Utility
{
    /// <summary>
    /// Open list for searches: items kept ordered so that the smallest (by smaller) is last, and
    /// GetLast takes it off. Contains compares with the same function.
    /// </summary>
    public class Hash<T>
    {
        private readonly Func<T, T, bool> same;
        private readonly Func<T, T, bool> smaller;
        private readonly GrowArray<T> items = new GrowArray<T>(16);

        public Hash(Func<T, T, bool> same, Func<T, T, bool> smaller = null)
        {
            this.same = same;
            this.smaller = smaller;
        }

        public int Count => items.Count;

        public void Add(T item) => Add(item, true);
        /// <summary>
        /// sort true puts the item at its place in the order; false (or no smaller function)
        /// puts it last, so it is the next GetLast.
        /// </summary>
        public void Add(T item, bool sort)
        {
            if (!sort || smaller == null)
            {
                items.Add(item);
                return;
            }
            // First index whose item is smaller than the new one: everything before it is not.
            int low = 0, high = items.Count;
            while (low < high)
            {
                int mid = (low + high) / 2;
                if (smaller(items[mid], item)) high = mid;
                else low = mid + 1;
            }
            items.Add(item, low);
        }

        public bool Contains(T item)
        {
            for (int i = items.Count - 1; i >= 0; i--)
                if (same(items[i], item)) return true;
            return false;
        }

        /// <summary>Removes and returns the last (smallest) item.</summary>
        public T GetLast()
        {
            T item = items.Last;
            items.RemoveAt(items.Count - 1);
            return item;
        }

        public void Clear() => items.Clear();
    }

    /// <summary>One flag per byte id.</summary>
    public class ByteBoolList
    {
        private bool[] flags;

        public ByteBoolList(int capacity)
        {
            flags = new bool[Math.Clamp(capacity, 1, 256)];
        }

        public void Expand(int capacity)
        {
            capacity = Math.Min(capacity, 256);
            if (capacity > flags.Length) Array.Resize(ref flags, capacity);
        }
        public void Register(byte id)
        {
            Expand(id + 1);
            flags[id] = true;
        }
        public bool Contains(byte id) => id < flags.Length && flags[id];
        public void Clear() => Array.Clear(flags);
    }

    /// <summary>
    /// Rectangle packer for an atlas: a node is split so a leaf holds exactly the inserted size,
    /// and removing a leaf joins free siblings back together.
    /// </summary>
    public class DynamicRectTree
    {
        private DynamicRectTree parent, first, second;
        private bool used;

        public int X { get; private set; }
        public int Y { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }

        public DynamicRectTree(Image.AtlasRectangle rectangle) : this(null, rectangle.x, rectangle.y, rectangle.Width, rectangle.Height) { }
        private DynamicRectTree(DynamicRectTree parent, int x, int y, int width, int height)
        {
            this.parent = parent;
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        /// <summary>The leaf now holding the size, or null when it does not fit.</summary>
        public DynamicRectTree Insert(int width, int height)
        {
            if (first != null) return first.Insert(width, height) ?? second.Insert(width, height);
            if (used || width > Width || height > Height) return null;
            if (width == Width && height == Height)
            {
                used = true;
                return this;
            }
            // Split along the side with more room left.
            if (Width - width > Height - height)
            {
                first = new DynamicRectTree(this, X, Y, width, Height);
                second = new DynamicRectTree(this, X + width, Y, Width - width, Height);
            }
            else
            {
                first = new DynamicRectTree(this, X, Y, Width, height);
                second = new DynamicRectTree(this, X, Y + height, Width, Height - height);
            }
            return first.Insert(width, height);
        }

        /// <summary>Frees this leaf.</summary>
        public void Remove()
        {
            used = false;
            DynamicRectTree node = parent;
            while (node != null && node.first.IsFree && node.second.IsFree)
            {
                node.first = node.second = null;
                node = node.parent;
            }
        }

        private bool IsFree => !used && first == null;
    }
}
