/*
 * Describes a terrain biome: four tile variants chosen by richness and height, plus decoration and
 * deposit spawn rules. Load reads the raw names and numbers. OnLoadEnd must run afterwards to
 * resolve the tile references and each spawn entry, before GetTile, GetDeposits or GetDecoration
 * are used. GetDeposits records the tile positions where each deposit type appears. GetDecoration
 * places decoration items on a tile after collision and world-edge checks, with every random draw
 * coming from the caller's CHash16Bit.
 */
using Sweet_Transit.Entity.AdvancedTerrain;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.User;
using STVisual.DefReader;
using STVisual.Utility;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Linq;
using System.Text;
using Sweet_Transit.Entity.Collision;

namespace Sweet_Transit.Entity
{
    public class BiomeEntity : EntityWithIcon
    {
        /// <summary>
        /// Counter shared by every biome. Each Load takes the next value as that biome's
        /// Threshold_id, so ids follow load order starting at zero.
        /// </summary>
        private static int threshold_load = 0;

        public GrowArray<DecoSpawn> Decoration { get; private set; }
        public EntitySpawn<DepositEntity>[] Deposits { get; private set; }
        public EntityReference<TileEntity>[] tiles;
        public float tile_randomness;

        public override void Load(DefValueArray definition, GameData.Data data)
        {
            base.Load(definition, data);

            //Load tiles
            tiles = new EntityReference<TileEntity>[4];
            // Slot order matters because GetTile indexes as richness*2 + height: 0 is poor/low, 1
            // poor/high, 2 rich/low and 3 rich/high.
            tiles[0] = new EntityReference<TileEntity>(definition.GetString("tile_poor_low"));
            tiles[1] = new EntityReference<TileEntity>(definition.GetString("tile_poor_high"));
            tiles[2] = new EntityReference<TileEntity>(definition.GetString("tile_rich_low"));
            tiles[3] = new EntityReference<TileEntity>(definition.GetString("tile_rich_high"));

            //Load tile randomness
            tile_randomness = definition.GetFloat("tile_randomness", 0f);
            // Only the upper bound is clamped. A negative value behaves like zero, because GetTile
            // blends only when the value is above zero.
            tile_randomness = tile_randomness > 1f ? 1f : tile_randomness;

            Decoration = new GrowArray<DecoSpawn>(DecoSpawn.Get(definition.GetChild("Decoration")));
            Deposits = EntitySpawn<DepositEntity>.Get(definition.GetChild("Deposits"));

            // When Main.ui exists, the increment runs under a lock on it, serialising it with
            // other code that locks the same object; otherwise the increment is done directly.
            if (Main.ui != null)
            {
                lock (Main.ui)
                    Threshold_id = threshold_load++;
            }
            else
                Threshold_id = threshold_load++;
        }

        public override void OnLoadEnd(GameData.Data data)
        {
            base.OnLoadEnd(data);

            // Resolves the four tile names into entities; GetTile reads these references, so this
            // must run before it.
            for (int i = 0; i < tiles.Length; i++)
                tiles[i].Get(data);

            for (int i = 0; i < Decoration.Count; i++)
                Decoration[i].OnLoadEnd(data);
            for (int i = 0; i < Deposits.Length; i++)
                Deposits[i].OnLoadEnd(data);
        }

        /// <summary>
        /// Rounds richness and height to 0 or 1 and combines them as richness*2 + height. For
        /// example, richness 0.7 and height 0.2 give 1*2 + 0 = 2, the rich/low tile. Both inputs
        /// must stay below 1.5 for the index to stay within the four slots.
        /// </summary>
        public TileEntity GetTile(TerrainData.Item item)
        {
            //Not going to be super accurate, but works for visual stuff.
            if(tile_randomness > 0f)
            {
                // With randomness r, each value becomes value*(1-r) + hash*r, where the hash is
                // keyed by the value times a fixed factor. Equal inputs therefore blend the same
                // way, and an r of 1 leaves only the hash term.
                float ancient_times = 1 - tile_randomness;
                float richness = item.Tile_richness;
                float height = item.Tile_height;

                richness = richness * ancient_times + CHash16Bit.GetFloat((int)(richness * 1768)) * tile_randomness;
                height = height * ancient_times + CHash16Bit.GetFloat((int)(height * 567)) * tile_randomness;

                return (TileEntity)tiles[(int)(richness + 0.5) * 2 + (int)(height + 0.5f)];
            }
            return (TileEntity)tiles[(int)(item.Tile_richness + 0.5) * 2 + (int)(item.Tile_height + 0.5f)];
        }

        /// <summary>
        /// Read the biome, and generate deposits.
        /// </summary>
        public void GetDeposits(TileUser tile, CHash16Bit random, GrowArray<Vector2>[] deposits, TerrainData.Item item)
        {
            // Only whether amount reaches one matters. Each deposit entry adds at most one
            // position per tile, whatever the amount, into the list picked by that deposit
            // entity's Threshold_id.
            for (int i = 0; i < Deposits.Length; i++)
            {
                int amount = Deposits[i].GetAmount(random, item);
                if (amount >= 1)
                    deposits[Deposits[i].Item.Entity.Threshold_id].Add(new Vector2(tile.X, tile.Y));
            }
        }

        public void GetDecoration(CollisionCollectionLayers collisions, TileUser tile, CHash16Bit random, TerrainData.Item item)
        {
            // Both buffers are created once per tile and reused for every decoration entry and
            // every placement attempt, which is why the inner method clears them before each
            // collision test.
            DynamicArray<CollisionPosition> collisions_buffer = new DynamicArray<CollisionPosition>(8);
            DynamicArray<CollisionPosition> buffer = new DynamicArray<CollisionPosition>(8);

            for (int i = 0; i < Decoration.Count; i++)
                GetDecoration(collisions, collisions_buffer, buffer, tile, random, item, Decoration[i]);
        }

        private void GetDecoration(CollisionCollectionLayers collisions_layers, DynamicArray<CollisionPosition> collisions, DynamicArray<CollisionPosition> buffer, TileUser tile, CHash16Bit random, TerrainData.Item item, DecoSpawn deco)
        {
            // Each of the amount attempts is independent: an attempt that collides or falls
            // outside the world is dropped, not retried.
            int amount = deco.GetAmount(random, item);

            BuildItemSettings settings = new BuildItemSettings();
            settings.tile = tile;
            settings.entity = deco.Item.Entity;

            for (int i = 0; i < amount; i++)
            {
                // Two draws, each shifted by -0.5, offset the spot from the tile's integer
                // coordinates. Tile Y maps to world Z, and height stays zero.
                settings.position = new Vector3(random.NextFloat() - 0.5f, 0f, random.NextFloat() - 0.5f);
                settings.position.X += tile.X;
                settings.position.Z += tile.Y;

                collisions.Clear();
                buffer.Clear();

                // Layer 0 is tested first, and layer 1 only when layer 0 is clear; a hit in either
                // layer rejects the spot.
                CollisionTest.GetCollisionsCircle(deco.Item.Collision, collisions_layers[0], settings.position, buffer, collisions);
                if (collisions.Count <= 0)
                {
                    collisions.Clear();
                    buffer.Clear();
                    CollisionTest.GetCollisionsCircle(deco.Item.Collision, collisions_layers[1], settings.position, buffer, collisions);
                    if (collisions.Count <= 0)
                    {
                        // Edge tiles also need the item's bounds, offset by the position, to lie
                        // within -0.5 to World_size - 0.5 on both axes, which is the world extent
                        // when tile centres sit on integer coordinates. Inner tiles skip this
                        // test.
                        if(!tile.Is_at_the_edge || (settings.position.X + deco.Item.Collision.Bounds.x1 >= -0.5f && settings.position.X + deco.Item.Collision.Bounds.x2 <= Main.World.World_size.X - 0.5f && settings.position.Z + deco.Item.Collision.Bounds.y1 >= -0.5f && settings.position.Z + deco.Item.Collision.Bounds.y2 <= Main.World.World_size.Y - 0.5f))
                        {
                            // Direction and frame are drawn only for accepted spots, so later
                            // values in the random sequence depend on which attempts were placed.
                            settings.direction = random.NextInt();
                            settings.frame = random.NextInt();
                            deco.Item.AddUser(tile, settings);
                        }
                    }
                }
            }
        }
    }
}
