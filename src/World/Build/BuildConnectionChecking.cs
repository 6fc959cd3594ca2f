/*
 * Holds candidate placements laid out row by row, items_width per row, with index = y *
 * items_width + x, and invalidates those that do not reach a given world user. The three-argument
 * ValidateConnections keeps only items 4-connected to an item touching the user. The two-argument
 * form keeps or drops all of them together. Sort then spreads grid distances outward from
 * connecting items and orders the list by distance. Transfer copies the result into BuildData.
 */
using STVisual.Utility;
using Sweet_Transit.World.User;
using Microsoft.Xna.Framework;
using System;

namespace Sweet_Transit.World.Build
{
    public class BuildConnectionChecking
    {
        private GrowArray<BuildConnectionItem> items;
        private int items_width;

        public int Count => items.Count;
        /// <summary>
        /// Returns a reference to the stored settings, so callers change the item's own copy.
        /// </summary>
        public ref BuildItemSettings this[int i] => ref items[i].GetSettings();

        public BuildConnectionChecking()
        {
            items = new GrowArray<BuildConnectionItem>(8);
        }

        public void AddItem(BuildConnectionItem item)
        {
            items.Add(item);
        }

        /// <summary>
        /// All-or-nothing: if any item touches the user within margin, none are invalidated;
        /// otherwise every item is.
        /// </summary>
        public void ValidateConnections(WorldUser user, int margin)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Connects(user, margin))
                    return;
            }
            for (int i = 0; i < items.Count; i++)
                items[i].MarkInvalid();
        }

        /// <summary>
        /// Ids are set to list indices because MarkItems and Sort derive grid neighbours from them.
        /// </summary>
        public void ValidateConnections(WorldUser user, int margin, int items_width)
        {
            this.items_width = items_width;
            for (int i = 0; i < items.Count; i++)
            {
                items[i].id = i;
                if (items[i].marked) continue;
                // Items already marked, including those that cannot build, are skipped. Touching
                // items get their distance to the selected parent, truncated to an int, which
                // seeds Sort.
                if (items[i].Connects(user, margin) == false) continue;
                items[i].distance = (int)Vector3.Distance(items[i].Settings.position, Main.World.selected.User_parent.position);
            }

            // Each unmarked item with a finite distance starts a flood fill, so every item
            // reachable from it stays valid.
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].marked) continue;
                if (items[i].distance == int.MaxValue) continue;
                MarkItems(i);
            }

            // Anything the flood fill did not reach is invalidated.
            for (int i = 0; i < items.Count; i++)
                if (items[i].marked == false)
                    items[i].MarkInvalid();
        }

        /// <summary>
        /// Recursive 4-neighbour fill that stops at marked items, including unbuildable and
        /// invalidated ones. With width 3, id 4 is at x=1,y=1 and visits 3, 5, 1 and 7.
        /// </summary>
        private void MarkItems(int id)
        {
            if (items[id].marked) return;
            items[id].marked = true;

            int x = id % items_width;
            int y = id / items_width;
            if (x > 0) MarkItems(id - 1);
            if (x < items_width - 1) MarkItems(id + 1);
            if (y > 0) MarkItems(id - items_width);
            if (y < Count / items_width - 1) MarkItems(id + items_width);
        }

        /// <summary>
        /// Each item is transferred and then given its dummies through the callback, in list order.
        /// </summary>
        public void Transfer(BuildData data, Action<BuildData, BuildItemSettings> add_dummies)
        {
            for (int i = 0; i < items.Count; i++)
            {
                items[i].Transfer(data);
                add_dummies.Invoke(data, items[i].Settings);
            }
        }

        public void MarkInvalid(int id)
        {
            items[id].MarkInvalid();
        }

        public void Clear()
        {
            items.Clear();
        }

        /// <summary>
        /// Best-first spread from the items with finite distance: each taken item offers distance +
        /// 1 to its buildable neighbours. The list is finally ordered by ascending distance. A
        /// single item is left as is.
        /// </summary>
        public void Sort()
        {
            if (items.Count == 1) return;
            Hash<BuildConnectionItem> hash = new(BuildConnectionItem.Same, BuildConnectionItem.Smaller);
            for (int i = 0; i < items.Count; i++)
                if (items[i].distance != int.MaxValue)
                    hash.Add(items[i], false);

            while (hash.Count > 0)
            {
                var current = hash.GetLast();
                int x = current.id % items_width;
                int y = current.id / items_width;

                if (x > 0) TryAdd(current.id - 1, current, hash);
                if (x < items_width - 1) TryAdd(current.id + 1, current, hash);
                if (y > 0) TryAdd(current.id - items_width, current, hash);
                if (y < Count / items_width - 1) TryAdd(current.id + items_width, current, hash);
            }

            // Items still at int.MaxValue compare as largest and end up last.
            items.Sort(BuildConnectionItem.Smaller);
        }

        private void TryAdd(int id, BuildConnectionItem current, Hash<BuildConnectionItem> hash)
        {
            // A neighbour is updated only if it can build and current + 1 is strictly smaller.
            // With current at 10, a neighbour at 12 becomes 11 and is re-added, while one at 11
            // stays.
            if (items[id].Settings.Can_build == false || items[id].distance <= current.distance + 1) return;
            items[id].distance = current.distance + 1;
            hash.Add(items[id], true);
        }
    }
}
