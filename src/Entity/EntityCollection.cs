/*
 * Holds entities of one kind in a plain array that is looked up by index or by name, and grown or
 * shrunk by copying into a new array.
 */
using System;

namespace Sweet_Transit.Entity
{
    public class EntityCollection<T> where T : EntityBase
    {
        T[] items;

        public int Length
        {
            get { return items.Length; }
        }

        public T this[int i]
        {
            get { return items[i]; }
        }

        /// <summary>
        /// Linear search that returns the first item whose name matches exactly, or null when none
        /// does. GetId uses the same scan but returns the index, or -1.
        /// </summary>
        public T this[string name]
        {
            get
            {
                for (int i = 0; i < items.Length; i++)
                    if (items[i].name == name)
                        return items[i];
                return default(T);
            }
        }

        public EntityCollection(T[] items)
        {
            this.items = items;
        }

        /// <summary>
        /// Returns the live internal array, not a copy. Add and Remove replace it, so an array
        /// fetched earlier stops reflecting later changes.
        /// </summary>
        public T[] GetArray()
        {
            return items;
        }

        public int GetId(string name)
        {
            for (int i = 0; i < items.Length; i++)
                if (items[i].name == name)
                    return i;
            return -1;
        }

        public void Add(T item)
        {
            T[] copy = new T[items.Length + 1];
            items.CopyTo(copy, 0);
            copy[items.Length] = item;
            items = copy;
        }

        /// <summary>
        /// Finds the item by reference and copies every other element into the shorter array. An
        /// item that is not present leaves the collection unchanged.
        /// </summary>
        public void Remove(T item)
        {
            T[] copy = new T[items.Length - 1];
            int remove_id = -1;
            for (int i = 0; i < items.Length; i++)
                if (items[i] == item)
                {
                    remove_id = i;
                    break;
                }
            if (remove_id == -1) return;
            for (int read = 0, write = 0; read < items.Length; read++)
                if (read != remove_id)
                    copy[write++] = items[read];
            items = copy;
        }

        /// <summary>
        /// Sorts the internal array in place, so indexes and GetId results from before the call no
        /// longer hold.
        /// </summary>
        public void Sort(Func<T, T, int> compare)
        {
            Array.Sort(items, new Comparison<T>(compare));
        }
    }
}
