/*
 * Holds one square block of chunk_size by chunk_size tiles, stored row by row in users, together
 * with its position in chunk units, a build flag, a UI draw list and train links. The generation
 * constructor creates fresh tiles with random values, and the loading constructor reads the
 * position, the build flag and every tile in the order GetData writes them. The world-generation
 * methods work one chunk at a time; each takes a thread copy of the random source and reseeds it
 * from the chunk position so every chunk gets its own seed. Other helpers turn world positions
 * into tile indices inside the chunk. Chunk is a struct, so field changes made on a copy do not
 * reach the stored chunk, though users is a shared array.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STVisual.Utility;
using STMG.Drawing;
using System;
using Sweet_Transit.World.User;
using Sweet_Transit.GameData;
using Sweet_Transit.Entity.Collision;
using STMG.Utility;

namespace Sweet_Transit.World
{
    public struct Chunk
    {
        /// <summary>
        /// Position in chunks, not tiles; tile coordinates are this value times chunk_size.
        /// </summary>
        public readonly Point local_position;
        public readonly TileUser[] users;
        public bool can_build;
        public GrowArray<IUIDrawUser> ui_draw_users;
        public TrainLinkCollection trains;

        /// <summary>
        /// All the index math here depends on this size; users holds chunk_size squared tiles.
        /// </summary>
        public static int chunk_size = 16;
        /// <summary>
        /// Default struct whose users is null, so Valid is false.
        /// </summary>
        public static Chunk Invalid = new Chunk();

        public static GameWorld World => GameWorld.main;

        /// <summary>
        /// E.g. chunk (2,3) with size 16 starts at tile (32,48), and its centre is (40,0,56).
        /// </summary>
        public readonly Point Global_position => new Point(local_position.X * chunk_size, local_position.Y * chunk_size);
        public readonly Vector3 Global_vector_position_center => new Vector3(local_position.X * chunk_size + chunk_size / 2f, 0, local_position.Y * chunk_size + chunk_size / 2f);
        public readonly Vector3 Global_vector_position => new Vector3(local_position.X * chunk_size, 0, local_position.Y * chunk_size);

        /// <summary>
        /// E.g. chunk (2,3) with size 16 maps to texture pixel (64,96).
        /// </summary>
        public readonly Point Map_texture_position => new Point(local_position.X * chunk_size * 2, local_position.Y * chunk_size * 2); // * 2 is scale of map texture

        bool redraw_map;
        public bool Valid => users != null;
        /// <summary>
        /// Setting true also flags the world map for redraw; since Chunk is a struct, the flag must
        /// be set on the stored chunk, not a copy.
        /// </summary>
        public bool Redraw_map
        {
            get => redraw_map;
            set
            {
                if (value && World.world_map != null) World.world_map.redraw_map = true;

                redraw_map = value;
            }
        }

        /// <summary>
        /// Runs in multible threads
        /// </summary>
        /// <param name="local_position"></param>
        /// <param name="random"></param>
        public Chunk(Point local_position, CHash16Bit random)
        {
            this.local_position = local_position;
            redraw_map = true;
            can_build = true;
            ui_draw_users = new GrowArray<IUIDrawUser>(1);
            trains = new TrainLinkCollection();

            // True for chunks on the outer border of the world grid; each tile in the chunk
            // receives it.
            bool edge = (local_position.X == 0 || local_position.Y == 0 || local_position.X == World.World_size_local.X - 1 || local_position.Y == World.World_size_local.Y - 1);

            users = new TileUser[chunk_size * chunk_size];
            for (int i = 0; i < users.Length; i++)
            {
                // Tile i sits at x = chunk X * size + i % size and y = chunk Y * size + i / size,
                // e.g. i 17 in chunk (1,0) is tile (17,1).
                users[i] = new TileUser((ushort)(local_position.X * chunk_size + i % chunk_size), 
                    (ushort)(local_position.Y * chunk_size + i / chunk_size),
                    Defaults.tile, random.NextInt(), edge);
            }
        }
        #region World_generation
        public void PrepareTileGraphics()
        {
            for (int i = 0; i < users.Length; i++)
            {
                users[i].PrepareTileGraphics(false);
            }
        }
        public void GenerateTerrain(uint seed, CHash16Bit random)
        {
            random = random.GetThreadCopy(); // Thread safe
            random.SetSeed(random.Seed + local_position.X * 34 + local_position.Y * 61); // Make unique but still deterministic

            for (int i = 0; i < users.Length; i++)
            {
                // Ground type comes from the world seed and the tile.
                users[i].TempSetGraphics(World.generation.GetGroundTile(seed, users[i]));
            }
        }
        public void GenerateDeposits(uint seed, CHash16Bit random)
        {
            random = random.GetThreadCopy(); // Thread safe
            // Different multipliers from the terrain and users seeds give deposits their own seed
            // for the same chunk.
            random.SetSeed(random.Seed + local_position.X * 38 + local_position.Y * 55);

            // One list of points per deposit type, filled from land tiles only and saved under the
            // chunk index X + Y * world width in chunks, e.g. chunk (2,3) in a 10-chunk-wide world
            // saves under 32.
            GrowArray<Vector2>[] resource_array = new GrowArray<Vector2>[Main.data.Deposits.Length];
            for (int i = 0; i < resource_array.Length; i++)
                resource_array[i] = new GrowArray<Vector2>(8);

            for (int i = 0; i < users.Length; i++)
            {
                if (!users[i].Is_water && !users[i].Is_mountain)
                {
                    World.generation.GetDeposits(seed, users[i], random, resource_array);
                }
            }
            World.generation.SaveDeposits(local_position.X + local_position.Y * Main.World.World_size_local.X, resource_array);
        }
        public void GenerateUsers(CollisionCollectionLayers collisions, uint seed, CHash16Bit random)
        {
            random = random.GetThreadCopy(); // Thread safe
            random.SetSeed(random.Seed + local_position.X * 34 + local_position.Y * 61); // Make unique but still deterministic

            for (int i = 0; i < users.Length; i++)
            {
                if (!users[i].Is_water && !users[i].Is_mountain)
                {
                    // Users are generated only on tiles that are neither water nor mountain.
                    World.generation.GetUsers(collisions, seed, users[i], random);
                }
            }
        }
        public void SetMountainGraphics()
        {
            // Only mountain tiles get mountain graphics.
            for (int i = 0; i < users.Length; i++) if (users[i].Is_mountain) users[i].SetMountainGraphics();
        }

        #endregion

        /// <summary>
        /// Each tile adds its rails that fail validation to invalid_rails.
        /// </summary>
        public void CheckIfValid(GrowArray<IRailsUser> invalid_rails)
        {
            for (int i = 0; i < users.Length; i++)
            {
                users[i].CheckIfValid(invalid_rails);
            }
        }
        /// <summary>
        /// Informes rails and signals about what connections they have after loading the graphical part
        /// </summary>
        public void UpdateRailConnections()
        {
            for (int i = 0; i < users.Length; i++)
            {
                if (users[i].objects.Has_rails)
                {
                    for (int j = 0; j < users[i].objects.Count; j++)
                    {
                        if(users[i].objects[j] is IRailsUser rail)
                        {
                            rail.GetConnections(false);
                        }
                    }
                }
            }
        }
        public void ForceCheckSprites(Camera camera)
        {
            for (int i = 0; i < users.Length; i++)
            {
                users[i].ForceSetSprites(camera);
            }
        }
        /// <summary>
        /// Draws the chunk outline as a chunk_size square centred on the chunk.
        /// </summary>
        public void DebugDraw(Camera camera, DrawBatchSystem<VertexPositionColorTexture, DrawTexture> layer, Color color)
        {
            var verticies = CollisionTest.Draw(camera, new Vector2(local_position.X * chunk_size + chunk_size / 2f, local_position.Y * chunk_size + chunk_size / 2f), Defaults.collision_rectangle.sprite, color, new VectorRectangle(chunk_size));
            layer.Layers[0].Add(Defaults.collision_rectangle.sprite.Texture, verticies);
        }
       
        public Vector3 ToTile(Vector3 vector)
        {
            // Rounds to the nearest tile by adding 0.5 and truncating, clamps into this chunk's
            // tile range, then takes the local coordinate. E.g. in chunk (1,0), X 20.7 gives 21
            // and then 5, while X 40 is clamped to 31 and gives 15.
            vector.X = (Math.Max(Math.Min((int)(vector.X + 0.5f), (local_position.X + 1) * chunk_size - 1), local_position.X * chunk_size)) % chunk_size;
            vector.Z = (Math.Max(Math.Min((int)(vector.Z + 0.5f), (local_position.Y + 1) * chunk_size - 1), local_position.Y * chunk_size)) % chunk_size;
            return vector;
        }

        public TileUser ToUser(Vector3 vector)
        {
            Vector3 t = ToTile(vector);
            // Row-major index: x + z * chunk_size.
            return users[(int)t.X + (int)t.Z * chunk_size];
        }
        public TileUser ToUser(Point point)
        {
            // Uses global tile coordinates modulo the size without checking that the point lies in
            // this chunk.
            return users[point.X % chunk_size + point.Y % chunk_size * chunk_size];
        }
        public int ToID(Vector3 vector)
        {
            Vector3 t = ToTile(vector);
            return (int)t.X % chunk_size + (int)t.Z % chunk_size * chunk_size;
        }

        /// <summary>
        /// Given a user, gets all connecting users in square around. Will return users outside of chunk.
        /// </summary>
        /// <param name="user"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public TileUser[] GetConnecing(TileUser user, int size)
        {
            TileUser[] users = new TileUser[size * size];
            Vector3 pos = new Vector3(user.X - size / 2, 0, user.Y - size / 2);
            int p = 0;
            for (int i = 0; i < size; i++)
            {
                for (int j = 0; j < size; j++, p++)
                {
                    users[p] = WorldChunkHandler.GetUserOrNull(new Vector3(i, 0, j) + pos);
                }
            }

            return users;
        }
        #region Saving
        /// <summary>
        /// Cleares all rails, buildings, and other objects that are man made
        /// </summary>
        public void ClearManMade()
        {
            for (int i = 0; i < users.Length; i++)
            {
                users[i].ClearManMade();
            }
        }
        /// <summary>
        /// Writes id, position, the build flag and then each tile in index order. The loading
        /// constructor starts at the position, so the id must already have been read from the
        /// stream when it is called.
        /// </summary>
        public void GetData(SavingHeader header, int id, SavingStream stream)
        {
            stream += id;
            stream += local_position;
            stream += can_build;
            for (int i = 0; i < users.Length; i++)
            {
                users[i].GetData(header, stream);
            }
        }

        /// <summary>
        /// Reads fields in the order GetData wrote them after the id; tiles are built without a
        /// random value and then filled from the stream in index order.
        /// </summary>
        public Chunk(SavingHeader header, ReadingStream stream)
        {
            local_position = stream;
            can_build = stream;
            redraw_map = true;
            users = new TileUser[chunk_size * chunk_size];
            trains = new TrainLinkCollection();

            bool edge = (local_position.X == 0 || local_position.Y == 0 || local_position.X == World.World_size_local.X - 1 || local_position.Y == World.World_size_local.Y - 1);

            for (int i = 0; i < users.Length; i++)
            {
                users[i] = new TileUser((ushort)(local_position.X * chunk_size + i % chunk_size),
                    (ushort)(local_position.Y * chunk_size + i / chunk_size), edge);
                users[i].SetData(header, stream);
            }

            // The UI draw list is not saved and starts empty after loading.
            ui_draw_users = new GrowArray<IUIDrawUser>(1);
        }

        public void ValidateWater()
        {
            for (int i = 0; i < users.Length; i++)
            {
                // Only water tiles are revalidated.
                if (users[i].Is_water) 
                    users[i].ValidateWater();
            }
        }
        #endregion
    }
}
