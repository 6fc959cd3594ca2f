/*
 * Searches collision layer 1 chunk by chunk outward from the camera's look-at point for a deposit
 * of the given entity. Chunks are expanded nearest first, measured from the position each chunk
 * was queried at, and the first matching DepositUser is returned. Neighbours step one chunk size
 * in the four axis directions and are clamped to the world bounds. If every reachable chunk has
 * been checked without a match, the result is null.
 */
using Microsoft.Xna.Framework;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World
{
    public static class DepositSearch
    {
        public static DepositUser Find(DepositEntity entity)
        {
            // The camera's X and Z give the position on the ground plane.
            Vector2 _position = new(Main.World.camera.look_at_position.X, Main.World.camera.look_at_position.Z);
            // Open is ordered by distance to the start, closest last, so GetLast yields the
            // closest chunk.
            Hash<CollisionChunk> open = new(Same, (a, b) => Smaller(_position, a, b));
            // The closed set only answers membership checks, so it needs no ordering.
            Hash<CollisionChunk> closed = new(Same, null);

            open.Add(CollisionChunk.Get(_position), false);

            while (open.Count > 0)
            {
                // GetLast removes the closest chunk from open; it is added to closed below.
                CollisionChunk chunk = open.GetLast();

                for (int i = 0; i < chunk.Items.Count; i++)
                {
                    if (chunk.Items[i].user is DepositUser user && user.entity == entity)
                    {
                        return user;
                    }
                }

                closed.Add(chunk, false);

                // The start point is not snapped to the chunk grid, so every queried position
                // keeps the start's offset within its chunk.
                TryAddChunk(chunk.Position - new Vector2(Size, 0), open, closed);
                TryAddChunk(chunk.Position + new Vector2(Size, 0), open, closed);
                TryAddChunk(chunk.Position - new Vector2(0, Size), open, closed);
                TryAddChunk(chunk.Position + new Vector2(0, Size), open, closed);
            }

            return null;
        }

        private static void TryAddChunk(Vector2 position, Hash<CollisionChunk> open, Hash<CollisionChunk> closed)
        {
            // Positions outside the world are skipped, which keeps the search finite.
            if (position.X < 0 || position.X >= Main.World.World_size.X || position.Y < 0 || position.Y >= Main.World.World_size.Y)
            {
                return;
            }
            CollisionChunk _chunk = CollisionChunk.Get(position);
            // Checking both sets means each chunk is queued at most once.
            if (!closed.Contains(_chunk) && !open.Contains(_chunk))
            {
                open.Add(_chunk, true);
            }
        }

        /// <summary>
        /// Chunk identity is decided by comparing the item lists with Same, not by position.
        /// </summary>
        private static bool Same(CollisionChunk a, CollisionChunk b)
        {
            return a.Items.Same(b.Items);
        }

        private static bool Smaller(Vector2 center, CollisionChunk a, CollisionChunk b)
        {
            return Vector2.Distance(a.Position, center) < Vector2.Distance(b.Position, center);
        }

        private static int Size => Main.World.collisions[1].Chunk_size;

        /// <summary>
        /// Pairs a chunk's collision items with the position it was queried at. That position
        /// drives both the ordering and the neighbour steps.
        /// </summary>
        private struct CollisionChunk
        {
            public GrowArrayRead<CollisionPosition> Items { get; private set; }
            public Vector2 Position { get; private set; }

            public static CollisionChunk Get(Vector2 position)
            {
                return new()
                {
                    Items = Main.World.collisions[1].GetCollisionsChunkGrow(position),
                    Position = position
                };
            }
        }
    }
}
