/*
 * Uniform grid index for collisions. The world's width and height are cut into square areas of
 * area_size, and each area keeps a list of CollisionPosition entries. Add and Remove touch every
 * area that an item's Start/End rectangle overlaps, clamped to the grid, so one item can sit in
 * several areas. Queries either collect the neighbours from those areas, keeping one entry per
 * user, or return the raw list of the single area under a point. CollisionCollectionLayers stacks
 * several grids of the same size and merges their queries.
 */
using System;
using Microsoft.Xna.Framework;
using STVisual.Utility;
using Sweet_Transit.World;

namespace Sweet_Transit.Entity.Collision
{
    public class CollisionCollection
    {
        private AreaCollisions[] area_collisions;
        private int area_size;
        private int array_width, array_height;

        /// <summary>
        /// The width/height of each spatial area collision.<br />
        /// The smaller the value, the more performant it is when adding/removing collisions, but slower when trying to find collisions.<br />
        /// Preferably than the largest collision bounds width/height or multiple times more but not over something like 16 times.
        /// </summary>
        public int Chunk_size => area_size;
        public int Chunks_width => array_width;
        public int Chunks_height => array_height;

        public CollisionCollection(int width, int height, int area_size)
        {
            this.area_size = area_size;
            // Rounds any fractional area count up so the edge strip is covered: width 100 with
            // area_size 32 gives 3.125 and so 4 columns, while width 96 gives exactly 3.
            width = Floor((float)width / area_size);
            height = Floor((float)height / area_size);
            array_width = width;
            array_height = height;
            area_collisions = new AreaCollisions[width * height];
            for (int i = 0; i < area_collisions.Length; i++)
            {
                area_collisions[i] = new AreaCollisions();
            }
        }

        public void Add(CollisionPosition item)
        {
            // CollisionNone items are never stored, which is why Remove skips them in the same
            // way.
            if (item.collision is CollisionNone) return;
            Point start = GetAreaPoint(item.Start);
            Point end = GetAreaPoint(item.End);
            CorrectStartEnd(ref start, ref end);
            for (int x = start.X; x <= end.X; x++)
            {
                for (int y = start.Y; y <= end.Y; y++)
                {
                    int id = GetCollisionAreaID(x, y);
                    // Each area is locked on its own object, so adds to different areas do not
                    // block each other.
                    lock (area_collisions[id]) area_collisions[id].Add(item);
                }
            }
        }

        /// <summary>
        /// Visits only the areas covered by the item's current Start/End. The item must have the
        /// same bounds it had when added, or entries stay behind in areas that are not visited.
        /// </summary>
        public void Remove(CollisionPosition item)
        {
            if (item.collision is CollisionNone) return;
            Point start = GetAreaPoint(item.Start);
            Point end = GetAreaPoint(item.End);
            CorrectStartEnd(ref start, ref end);
            for (int x = start.X; x <= end.X; x++)
            {
                for (int y = start.Y; y <= end.Y; y++)
                {
                    int id = GetCollisionAreaID(x, y);
                    // Matching goes through CompareCollisionItems, so the entry is found by its
                    // user, not by instance equality.
                    lock (area_collisions[id]) area_collisions[id].Remove(item);
                }
            }
        }

        public DynamicArray<CollisionPosition> GetAreaCollisions(CollisionPosition item, DynamicArray<CollisionPosition> items = null)
        {
            Point start = GetAreaPoint(item.Start);
            Point end = GetAreaPoint(item.End);
            CorrectStartEnd(ref start, ref end);

            // A caller-supplied array lets CollisionCollectionLayers collect results from several
            // layers into one list.
            if (items == null) items = new DynamicArray<CollisionPosition>(8);

            for (int x = start.X; x <= end.X; x++)
            {
                for (int y = start.Y; y <= end.Y; y++)
                {
                    int id = GetCollisionAreaID(x, y);
                    var collisions = area_collisions[id].collisions;
                    for (int j = 0; j < collisions.Count; j++)
                    {
                        // Entries of the querying item's own user are skipped so an item never
                        // finds itself. The comparer keeps one entry per user, even when a
                        // neighbour spans several areas.
                        if (collisions[j].user != item.user) items.Add(collisions[j], AreaCollisions.CompareCollisionItems);
                    }
                }
            }
            return items;
        }

        public ReadOnlySpan<CollisionPosition> GetCollisionsChunk(Vector2 position)
        {
            // Only the combined index is range-checked, and out-of-range points fall back to area
            // 0. With 4 columns, x 5 and y 0 give index 5, which is the area at column 1, row 1.
            int i = GetCollisionAreaID((int)(position.X / area_size), (int)(position.Y / area_size));
            if (i >= area_collisions.Length || i < 0) return area_collisions[0].collisions.GetSpan();
            return area_collisions[i].collisions.GetSpan();
        }

        public ReadOnlySpan<CollisionPosition> GetCollisionsChunkThreadSafe(Vector2 position)
        {
            // Same lookup as GetCollisionsChunk, but done while holding a lock on this collection
            // object.
            lock (this)
            {
                int i = GetCollisionAreaID((int)(position.X / area_size), (int)(position.Y / area_size));
                if (i >= area_collisions.Length || i < 0) return area_collisions[0].collisions.GetSpan();
                return area_collisions[i].collisions.GetSpan();
            }
        }

        /// <summary>
        /// Same lookup, but returns the area list through GetSpanGrow as a GrowArrayRead view.
        /// </summary>
        public GrowArrayRead<CollisionPosition> GetCollisionsChunkGrow(Vector2 position)
        {
            int i = GetCollisionAreaID((int)(position.X / area_size), (int)(position.Y / area_size));
            if (i >= area_collisions.Length || i < 0) return area_collisions[0].collisions.GetSpanGrow();
            return area_collisions[i].collisions.GetSpanGrow();
        }

        private int Floor(float value)
        {
            // Truncates, then adds one when there was a fractional part: 3.125 becomes 4 and 3.0
            // stays 3.
            return (int)value + ((int)value == value ? 0 : 1);
        }

        private Point GetAreaPoint(Vector2 position)
        {
            // The cast truncates toward zero, so -0.5 maps to area 0 and larger negatives stay
            // negative until CorrectStartEnd clamps them.
            return new Point((int)(position.X / area_size), (int)(position.Y / area_size));
        }

        private void CorrectStartEnd(ref Point start, ref Point end)
        {
            // Swaps the corners so the loops always run from low to high, whatever order Start and
            // End come in.
            if (start.X > end.X)
            {
                int temp = start.X;
                start.X = end.X;
                end.X = temp;
            }
            if (start.Y > end.Y)
            {
                int temp = start.Y;
                start.Y = end.Y;
                end.Y = temp;
            }
            // Clamps to the grid: with 4 columns, x from -2 to 6 becomes 0 to 3. If the item lies
            // fully off the grid, for example x from 5 to 6, start ends up past end and the loops
            // do nothing.
            start.X = start.X < 0 ? 0 : start.X;
            start.Y = start.Y < 0 ? 0 : start.Y;
            end.X = end.X >= array_width ? array_width - 1 : end.X;
            end.Y = end.Y >= array_height ? array_height - 1 : end.Y;
        }

        /// <summary>
        /// The Vector3 overload uses X and Z as the grid coordinates.
        /// </summary>
        private int GetCollisionAreaID(Vector3 position)
        {
            return (int)(position.X / area_size) + (int)(position.Z / area_size) * array_width;
        }

        private int GetCollisionAreaID(int x, int y)
        {
            return x + y * array_width;
        }

        internal class AreaCollisions
        {
            /// <summary>
            /// One area's entries. The list starts with capacity 1, since most areas hold few
            /// items.
            /// </summary>
            public DynamicArray<CollisionPosition> collisions;

            public AreaCollisions()
            {
                collisions = new DynamicArray<CollisionPosition>(1);
            }

            public void Add(CollisionPosition item)
            {
                collisions.Add(item);
            }

            public void Remove(CollisionPosition item)
            {
                collisions.Remove(item, CompareCollisionItems);
            }

            public static bool CompareCollisionItems(CollisionPosition a, CollisionPosition b)
            {
                // Two entries count as the same when their user is the same. Both the per-user
                // removal and the de-duplicated queries rely on this.
                return a.user == b.user;
            }
        }
    }

    /// <summary>
    /// Independent grids that all have the same width, height and area size.
    /// </summary>
    public class CollisionCollectionLayers
    {
        CollisionCollection[] layers;

        public int Count => layers.Length;

        public CollisionCollection this[int i] => layers[i];

        public CollisionCollectionLayers(int count, int width, int height, int area_size)
        {
            this.layers = new CollisionCollection[count];
            for (int i = 0; i < layers.Length; i++)
            {
                layers[i] = new CollisionCollection(width, height, area_size);
            }
        }

        /// <summary>
        /// Returns list of collisions from this collision position, distinct by collision user.<br />
        /// No position offset calculations are performed, only first quick-detect area is applied.
        /// </summary>
        public DynamicArray<CollisionPosition> GetCollisions(CollisionPosition item)
        {
            // One result array is shared by every layer, so duplicates by user are dropped across
            // layers as well as within each one.
            var items = new DynamicArray<CollisionPosition>(1);
            for (int i = 0; i < layers.Length; i++)
            {
                layers[i].GetAreaCollisions(item, items);
            }
            return items;
        }
    }
}
