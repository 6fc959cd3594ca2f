/*
 * Stores placed collision shapes together with a coarse spatial index over them. Add appends to a
 * flat list, then records the new index in every cell of a 16 by 16 grid that the shape's box
 * touches. GetAreaCollisions reads back candidate shapes from the cells covered by a query box.
 * CollisionCollectionLayers groups several collections so they can be tested or drawn together.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STVisual.Utility;
using Sweet_Transit.World;
using System;

namespace Sweet_Transit.Entity.Collision
{
    /// <summary>
    /// List of independent collections; shapes test against each of them in turn.
    /// </summary>
    public class CollisionCollectionLayers : GrowArray<CollisionCollection>
    {
        public CollisionCollectionLayers(int capacity) : base(capacity)
        {
        }

        public void Draw(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer)
        {
            for (int a = 0; a < Count; a++)
                this[a].Draw(camera, layer);
        }
    }

    public partial class CollisionCollection
    {
        /// <summary>
        /// Flat storage; the grid cells hold indices into this array, so entries must keep their
        /// positions once added.
        /// </summary>
        internal DynamicArray<CollisionPosition> collisions;
        public readonly AreaCollisions areaCollisions;

        public void Add(CollisionPosition position)
        {
            // The append must come first: the grid records Count - 1 as the new shape's index.
            collisions.Add(position);
            areaCollisions.Add(collisions.Count - 1, position);
        }

        public CollisionCollection() : this(8)
        {

        }

        public CollisionCollection(int capacity)
        {
            collisions = new DynamicArray<CollisionPosition>(capacity);
            areaCollisions = new AreaCollisions(this);
        }

        /// <summary>
        /// Grid of 256 buckets laid out as 16 columns by 16 rows and indexed x + y * 16. It keeps a
        /// reference to its owning collection to resolve bucket indices into shapes.
        /// </summary>
        public readonly struct AreaCollisions
        {
            /// <summary>
            /// Matches two entries by shape reference and position; the user object is ignored.
            /// </summary>
            internal static readonly Func<CollisionPosition, CollisionPosition, bool> CompareCollisionItems = (a, b) => a.collision == b.collision && a.position == b.position;

            private readonly CollisionCollection main;
            private readonly AreaCollision[] areas;

            public AreaCollisions(CollisionCollection collection)
            {
                this.main = collection;
                areas = new AreaCollision[256];
                for (int a = 0; a < 256; a++)
                    areas[a] = new AreaCollision();
            }

            internal void Add(int index, CollisionPosition position)
            {
                // Shapes without collision are kept in the flat list but never put in the grid, so
                // area queries never return them.
                if (position.collision is CollisionNone)
                    return;

                int i1 = GetRectIndex((int)position.Start.X, (int)position.Start.Y);
                int i2 = GetRectIndex((int)position.End.X, (int)position.End.Y);
                // Each corner's cell index is split into column i % 16 and row i / 16; index 37,
                // for example, gives column 5, row 2. Columns and rows are then swapped into
                // ascending order so the loops run forward.
                int iMinX = i1 % 16;
                int iMaxX = i2 % 16;
                int iMinY = i1 / 16;
                int iMaxY = i2 / 16;
                int iTemp;
                if (iMinX > iMaxX)
                {
                    iTemp = iMinX;
                    iMinX = iMaxX;
                    iMaxX = iTemp;
                }
                if (iMinY > iMaxY)
                {
                    iTemp = iMinY;
                    iMinY = iMaxY;
                    iMaxY = iTemp;
                }

                // A shape whose box spans several cells is listed in each of them.
                for (int y = iMinY; y <= iMaxY; y++)
                {
                    for (int x = iMinX; x <= iMaxX; x++)
                        areas[x + y * 16].items.Add(index);
                }
            }

            public DynamicArray<CollisionPosition> GetAreaCollisions(CollisionPosition position)
            {
                // Allocates a fresh result list on every call.
                DynamicArray<CollisionPosition> buffer = new DynamicArray<CollisionPosition>(8);
                GetAreaCollisions(position, buffer);
                return buffer;
            }

            public void GetAreaCollisions(CollisionPosition position, DynamicArray<CollisionPosition> buffer)
            {
                // Clears the buffer first, so earlier contents are discarded even when the query
                // has no collision.
                buffer.Clear();

                if (position.collision is CollisionNone)
                    return;

                int i1 = GetRectIndex((int)position.Start.X, (int)position.Start.Y);
                int i2 = GetRectIndex((int)position.End.X, (int)position.End.Y);
                int iMinX = i1 % 16;
                int iMaxX = i2 % 16;
                int iMinY = i1 / 16;
                int iMaxY = i2 / 16;
                int iTemp;
                if (iMinX > iMaxX)
                {
                    iTemp = iMinX;
                    iMinX = iMaxX;
                    iMaxX = iTemp;
                }
                if (iMinY > iMaxY)
                {
                    iTemp = iMinY;
                    iMinY = iMaxY;
                    iMaxY = iTemp;
                }

                for (int y = iMinY; y <= iMaxY; y++)
                {
                    for (int x = iMinX; x <= iMaxX; x++)
                    {
                        for (int a = 0; a < areas[x + y * 16].items.Count; a++)
                        {
                            CollisionPosition other = main.collisions[areas[x + y * 16].items[a]];
                            // Skips entries with the same position and the same shape as the
                            // query, so a placed shape does not find itself. A shape spanning
                            // several cells turns up once per cell, and Add is given the comparer
                            // that matches such repeats.
                            if (other.position != position.position || other.collision != position.collision)
                                buffer.Add(other, CompareCollisionItems);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One grid cell: indices into main.collisions of the shapes whose box touches it.
        /// </summary>
        private class AreaCollision
        {
            internal DynamicArray<int> items;

            internal AreaCollision()
            {
                items = new DynamicArray<int>(8);
            }
        }
    }
}
