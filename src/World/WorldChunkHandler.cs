/*
 * Maps world positions to chunks and tile users in GameWorld.main's flat chunk array, and clamps
 * positions to the world bounds. Vector3 overloads round X and Z to the nearest tile before
 * dividing by Chunk.chunk_size, while Point overloads treat X and Y as tile coordinates already.
 * Chunk lookups return a reference into the array, or Chunk.Invalid when out of range, and the
 * user helpers pass the same position on to the chosen chunk's ToUser.
 */
using Microsoft.Xna.Framework;
using System;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World;

public static class WorldChunkHandler
{
    /// <summary>
    /// Camera bounds used by ClampToWorldCamera only while the game state is NewGame; while they
    /// are zero the camera is held at 0.
    /// </summary>
    public static int New_world_width, New_world_length;
    
    public static int GetChunkID(Vector3 position)
    {
        // Negatives are rejected before the cast because int conversion truncates toward zero:
        // without this check X = -1.2 would become (int)(-0.7) = 0 and land in chunk 0.
        if (position.X < 0 || position.Z < 0)
        {
            return -1;
        }

        // Adding 0.5 rounds to the nearest tile; with a chunk size of 16, X = 31.6 gives tile 32
        // and chunk column 2. The index is row-major with World_size_local.X chunks per row.
        int x = (int)(position.X + 0.5f) / Chunk.chunk_size;
        int z = (int)(position.Z + 0.5f) / Chunk.chunk_size;
        if (x < 0 || x >= GameWorld.main.World_size_local.X || z < 0 || z >= GameWorld.main.World_size_local.Y)
        {
            return -1;
        }
        return GameWorld.main.World_size_local.X * z + x;
    }

    public static ref Chunk GetChunk(Vector3 position)
    {
        if (position.X < 0 || position.Z < 0)
        {
            return ref Chunk.Invalid;
        }

        int x = (int)(position.X + 0.5f) / Chunk.chunk_size;
        int z = (int)(position.Z + 0.5f) / Chunk.chunk_size;
        if (x < 0 || x >= GameWorld.main.World_size_local.X || z < 0 || z >= GameWorld.main.World_size_local.Y)
        {
            return ref Chunk.Invalid;
        }
        // Returned by reference, so callers can change the stored chunk in place; Chunk.Invalid is
        // the single fallback shared by every miss.
        return ref GameWorld.main.chunks[GameWorld.main.World_size_local.X * z + x];
    }

    public static ref Chunk GetChunk(Point position)
    {
        if (position.X < 0 || position.Y < 0)
        {
            return ref Chunk.Invalid;
        }

        int x = position.X / Chunk.chunk_size;
        int z = position.Y / Chunk.chunk_size;
        if (x < 0 || x >= GameWorld.main.World_size_local.X || z < 0 || z >= GameWorld.main.World_size_local.Y)
        {
            return ref Chunk.Invalid;
        }
        return ref GameWorld.main.chunks[GameWorld.main.World_size_local.X * z + x];
    }

    public static ref Chunk GetChunkSafe(Point position)
    {
        // No bounds check: the caller must pass a position inside the world, since an X past the
        // last chunk column lands in the next row and one past the last row is outside the array.
        return ref GameWorld.main.chunks[position.X / Chunk.chunk_size + position.Y / Chunk.chunk_size * GameWorld.main.World_size_local.X];
    }

    public static TileUser GetUser(Vector3 position)
    {
        return GetChunk(position).ToUser(position);
    }

    public static TileUser GetUser(Point position)
    {
        return GetChunk(position).ToUser(position);
    }

    public static TileUser GetUserOrNull(Vector3 position)
    {
        Chunk chunk = GetChunk(position);
        // Unlike GetUser, an out-of-world position gives null here instead of calling ToUser on
        // Chunk.Invalid.
        return chunk.Valid ? chunk.ToUser(position) : null;
    }

    public static TileUser GetUserOrNull(Point position)
    {
        Chunk chunk = GetChunk(position);
        return chunk.Valid ? chunk.ToUser(position) : null;
    }

    public static TileUser GetUserSafe(Point position)
    {
        return GetChunkSafe(position).ToUser(position);
    }

    public static Vector3 ClampToTile(Vector3 position)
    {
        position = ClampToWorld(position);
        // Rounds to the nearest tile after clamping and drops the height, so the result is a
        // ground tile position.
        position.X = (int)(position.X + 0.5f);
        position.Y = 0;
        position.Z = (int)(position.Z + 0.5f);
        return position;
    }

    public static Vector3 ClampToWorld(Vector3 position)
    {
        position.X = Math.Max(Math.Min(position.X, GameWorld.main.World_size.X - 1), 0);
        position.Z = Math.Max(Math.Min(position.Z, GameWorld.main.World_size.Y - 1), 0);
        return position;
    }

    public static Vector3 ClampToWorldCamera(Vector3 position)
    {
        if (Main.game_state != GameState.NewGame)
        {
            return ClampToWorld(position);
        }
        position.X = Math.Max(Math.Min(position.X, New_world_width - 1), 0);
        position.Z = Math.Max(Math.Min(position.Z, New_world_length - 1), 0);
        return position;
    }
}
