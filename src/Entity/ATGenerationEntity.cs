/*
 * Drives map generation from a definition. Load(definition) reads the final layer name, the
 * ordered terrain actions and the map bounds, and OnLoadEnd finishes loading the actions and caps
 * width and length. Load(seed, settings, ref progress) runs every action over one shared
 * GenerationSettings, keeps the named result in buffer and prepares its deposit candidates. The
 * world builder then reads that buffer tile by tile through GetGroundTile, GetDeposits and
 * GetUsers, and places deposits with PlaceDeposits, so these all need Load to have run first.
 * Unload drops the buffer so that the next Load builds it again.
 */
using System;
using Microsoft.Xna.Framework;
using STMG.Utility;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.GameData;
using Sweet_Transit.Entity.AdvancedTerrain;
using STVisual.Utility;
using STVisual.DefReader;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.User;

namespace Sweet_Transit.Entity
{
    public class ATGenerationEntity : EntityWithIcon, ITerrainGenerationEntity
    {
        public int Width { get; private set; }
        public int Length { get; private set; }
        public bool Cheat { get; private set; }
        public float Water_offset { get; private set; }
        public float Mountains_offset { get; private set; }

        private string final;
        private ITerrainAction[] actions;
        /// <summary>
        /// Generated terrain. It is null before Load and after Unload, and while it is set, Load
        /// returns early instead of regenerating.
        /// </summary>
        private TerrainData? buffer;

        /// <summary>
        /// The action loader fills this with the adjustable property groups that the actions
        /// expose; Reset and GetProperties read it.
        /// </summary>
        private GrowArray<CustomPropertyGroup> properties;

        public string Name => name;
        public int Local_id => Threshold_id;

        public override void Load(DefValueArray definition, Data data)
        {
            base.Load(definition, data);

            properties = new GrowArray<CustomPropertyGroup>(8);
            final = definition.GetString("final", "").Trim();
            actions = TerrainActionUtilityk.LoadArray(definition.GetChild("Generation"), data, properties);
            Width = definition.GetInt("width", 0);
            Length = definition.GetInt("length", 0);
            Cheat = definition.GetBool("cheat", false);
            Water_offset = definition.GetFloat("water_offset", 0);
            Mountains_offset = definition.GetFloat("mountains_offset", 0);
        }
        public override void OnLoadEnd(Data data)
        {
            base.OnLoadEnd(data);
            for (int i = 0; i < actions.Length; i++)
                actions[i].OnLoadEnd(data);

            // Safety for mega big maps.
            Width = MathHelper.Min(Width, 512);
            Length = MathHelper.Min(Length, 512);
        }
        public void Reset()
        {
            // Returns each group to the default of its first item.
            for (int i = 0; i < properties.Count; i++)
                properties[i].Set(properties[i].Items[0].Default);
        }
        public ReadOnlySpan<CustomPropertyGroup> GetProperties()
        {
            // Only the first Count slots of the backing array are live, so the span is cut to that
            // length.
            return new ReadOnlySpan<CustomPropertyGroup>(properties.Items, 0, properties.Count);
        }

        public void Load(uint seed, NewWorldSettings settings, ref float progress)
        {
            if (buffer != null)
                return;

            GenerationSettings generation_settings = new GenerationSettings(seed, settings.Width * Chunk.chunk_size, settings.Length * Chunk.chunk_size);
            // Progress is split into actions.Length + 1 equal steps, with the last step for
            // finishing the buffer; with 3 actions, each step adds 0.25.
            float progress_amount = 1f / (actions.Length + 1);
            // Actions run in definition order on the same settings object, so later actions see
            // what earlier ones produced.
            for (int i = 0; i < actions.Length; i++)
            {
                actions[i].Invoke(generation_settings);
                progress += progress_amount;
            }
            // Takes the result named by the final key, then applies the world settings and
            // prepares deposit candidates before the last progress step.
            buffer = generation_settings.GetData(final);
            buffer.Apply(settings);
            buffer.PrepareDeposits();
            progress += progress_amount;
        }
        public TileEntity? GetGroundTile(uint seed, TileUser tile)
        {
            // Row-major index into the buffer. Only the upper bound is checked, so a tile past the
            // end gets no ground tile and its height and fertility stay unchanged.
            int index = tile.X + tile.Y * buffer!.Width;
            if (index >= buffer.Items.Length)
                return null;

            TerrainData.Item item = buffer.Items[index];
            tile.SetHeight(item.height);
            
            // Richness is clamped to 0..1 and scaled to a byte: 0.5 gives 127 after truncation,
            // and 1.3 gives 255.
            if (buffer.Items[index].Tile_richness > 1)
                tile.fertility = 255;
            else if (buffer.Items[index].Tile_richness < 0)
                tile.fertility = 0;
            else
                tile.fertility = (byte)(buffer.Items[index].Tile_richness * 255);

            // Heights below zero get the ushort.MaxValue marker (no biome) as biome tile and no
            // ground tile.
            if (item.height < 0)
            {
                tile.biome_tile = ushort.MaxValue;
                return null;
            }

            // The biome id is the tile's Threshold_id; Tile is taken as non-null for any height of
            // zero or more.
            tile.biome_tile = (ushort)item.Tile!.Threshold_id;
            return item.Tile;
        }
        public void GetDeposits(uint seed, TileUser tile, CHash16Bit random, GrowArray<Vector2>[] deposits)
        {
            TerrainData.Item item = buffer!.Items[tile.X + tile.Y * buffer.Width];
            item.GetDeposits(tile, random, deposits);
        }
        public void SaveDeposits(int id, GrowArray<Vector2>[] deposits)
        {
            buffer!.SaveDeposits(id, deposits);
        }
        public void PlaceDeposits(CHash16Bit random, NewWorldSettings settings)
        {
            // Number of whole chunks the buffer covers, used to scale the per-chunk deposit
            // counts.
            int largest = buffer!.Width * buffer!.Height / Chunk.chunk_size / Chunk.chunk_size;
            for (int i = 0; i < Main.data.Deposits.Length; i++)
            {
                var rand = random.GetThreadCopy();
                // The target count is rounded to nearest and is at least 1. For example, 16 chunks
                // at 0.5 per chunk with setting 1 gives (int)8.5 = 8.
                int remaining = (int)(largest * Main.data.Deposits[i].Count_per_chunk * settings.deposits[i] + 0.5f);
                if (remaining < 1)
                    remaining = 1;

                // First phase: pick random prepared candidates, with repeats possible, making at
                // most as many tries as there are candidates, until the target is met.
                for (int k = 0; k < buffer.Deposits[i].Count && remaining > 0; k++)
                {
                    int d = rand.NextInt() % buffer.Deposits[i].Count;
                    if (TryPlaceDeposit(buffer.Deposits[i][d], Main.data.Deposits[i]))
                        remaining--;
                }

                // A fresh thread copy drives the fallback phase. Unless Cheat is set, any
                // shortfall is tried at that many random tile positions, and failed tries there
                // are not retried.
                rand = random.GetThreadCopy();
                if (remaining > 0 && !Cheat)
                {
                    for (int j = 0; j < remaining; j++)
                    {
                        int x = rand.NextInt() % buffer.Width;
                        int y = rand.NextInt() % buffer.Height;
                        TryPlaceDeposit(new Vector2(x, y), Main.data.Deposits[i]);
                    }
                }
            }
        }
        private bool TryPlaceDeposit(Vector2 position, DepositEntity entity)
        {
            TileUser tile = WorldChunkHandler.GetUser(position.ToPoint());
            if (!tile.Can_build)
                return false;

            BuildItemSettings settings = BuildStructure.StructureSettings(tile, entity, tile.Variation % 35, 0, true, false);
            if (settings.invalid)
                return false;

            // On success, a DepositUser is attached to the tile held by the settings.
            DepositUser user = new DepositUser(tile, settings);
            settings.tile.SetUser(user);
            return true;
        }
        public void GetUsers(CollisionCollectionLayers collisions, uint seed, TileUser tile, CHash16Bit random)
        {
            TerrainData.Item item = buffer!.Items[tile.X + tile.Y * buffer.Width];
            item.GetTrees(collisions, tile, random);
        }
        public void Unload()
        {
            if (buffer == null)
                return;

            // Clearing the buffer lets the next Load regenerate instead of returning early.
            buffer = null;
        }
        public TerrainData GetBuffer()
        {
            // Holds a value only after Load; before that it is null despite the non-null return
            // type.
            return buffer!;
        }
    }
}
