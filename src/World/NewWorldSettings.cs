/*
 * Holds the choices for generating a new world and converts them to and from a Base64 share code.
 * The choices cover rules, size, seed, water and mountain offsets, generator, economy multipliers
 * and per-deposit multipliers. Setters ignore unchanged or out-of-range input, and the size, seed,
 * offset and generator setters mark dirty. Size is editable only when the generator has no fixed
 * size, and SetUpSizeControl applies a fixed size and locks it. The code constructor reads fields
 * in the order GetCode writes them, falling back to the first rules and generator when a saved
 * name matches none.
 */
using Microsoft.Xna.Framework;
using STMG.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.AdvancedTerrain;
using Sweet_Transit.GameData;
using System;

namespace Sweet_Transit.World
{
    public class NewWorldSettings
    {
        public GameRulesEntity Game_rules { get; private set; }
        public int Width { get; private set; }
        public int Length { get; private set; }
        public uint Seed { get; private set; }
        public float Water_offset { get; private set; }
        public float Mountains_offset { get; private set; }
        public ITerrainGenerationEntity Generator { get; private set; }

        public bool Can_control_size { get; private set; }
        /// <summary>
        /// The user offset and the generator's offset are added and then clamped, e.g. 0.5 + 0.3 =
        /// 0.8 becomes 0.6.
        /// </summary>
        public float Full_water_offset
            => Math.Clamp(Water_offset + Generator.Water_offset, -0.6f, 0.6f);
        public float Full_mountains_offset
            => Math.Clamp(Mountains_offset + Generator.Mountains_offset, -0.6f, 0.6f);

        public bool square_size;
        public bool dirty;

        /// <summary>
        /// One multiplier per entry of Main.data.Deposits, aligned by index and defaulting to 1.
        /// </summary>
        public float[] deposits;

        public float upkeep = 1, build_cost = 1, storage = 1, taxes = 1;

        public NewWorldSettings(
            GameRulesEntity game_rules,
            ITerrainGenerationEntity generator,
            int width,
            int length,
            uint seed)
        {
            Game_rules = game_rules;
            Generator = generator;
            Width = width;
            Length = length;
            Seed = seed;

            deposits = new float[Main.data.Deposits.Length];
            for (int i = 0; i < deposits.Length; ++i) deposits[i] = 1;

            square_size = true;
            // Without a generator, Can_control_size stays false, so SetWidth and SetLength do
            // nothing.
            if (Generator != null)
                SetUpSizeControl();
        }

        public void SetGameRules(GameRulesEntity game_rules)
        {
            // Changing the rules does not mark the settings dirty.
            if (Game_rules == game_rules)
                return;
            Game_rules = game_rules;
        }

        public void SetWidth(int width)
        {
            // Negative sizes, sizes above Defaults.max_world_size, and any change while the size
            // is locked are ignored. A width of 0 or 1 is raised to 2.
            if (Width == width || width < 0 || width > Defaults.max_world_size || !Can_control_size)
                return;
            if (width < 2) width = 2;
            Width = width;
            // Length follows when the shape is square or the width overtakes it, e.g. width 100
            // with length 80 makes the length 100. Together with SetLength this keeps Width no
            // greater than Length.
            if (square_size || width > Length)
                Length = width;
            dirty = true;
        }

        public void SetLength(int length)
        {
            if (Length == length || length < 0 || length > Defaults.max_world_size || !Can_control_size)
                return;
            if (length < 2) length = 2;
            Length = length;
            // The mirror rule: a length below the width pulls the width down to match.
            if (square_size || length < Width)
                Width = length;
            dirty = true;
        }

        public void SetSeed(uint seed)
        {
            if (Seed == seed)
                return;
            Seed = seed;
            dirty = true;
        }

        public void SetWater(float value)
        {
            if (value == Water_offset)
                return;
            Water_offset = value;
            dirty = true;
        }

        public void SetMountain(float value)
        {
            if (value == Mountains_offset)
                return;
            Mountains_offset = value;
            dirty = true;
        }

        public void SetGenerator(ITerrainGenerationEntity generator)
        {
            if (Generator == generator)
                return;
            Generator = generator;

            SetUpSizeControl();
            dirty = true;
        }

        private void SetUpSizeControl()
        {
            Can_control_size = true;
            // A generator width or length of zero or less means the size is free.
            if (Generator.Width <= 0 || Generator.Length <= 0)
                return;
            Can_control_size = false;
            Width = Generator.Width;
            Length = Generator.Length;
            square_size = Width == Length;
        }

        /// <summary>
        /// Goes through the main constructor, which applies the generator's size rules, and then
        /// overrides square_size and both offsets.
        /// </summary>
        public NewWorldSettings Copy() => new(
            Game_rules,
            Generator,
            Width,
            Length,
            Seed)
        {
            square_size = square_size,
            Water_offset = Water_offset,
            Mountains_offset = Mountains_offset,
        };

        public string GetCode()
        {
            SavingStream stream = new(16);

            // Format version 1. The reader uses version >= 1 to decide whether the multipliers and
            // deposits follow.
            stream += 1;
            stream += Game_rules.name;
            stream += Width;
            stream += Length;
            stream += Seed;
            stream += Water_offset;
            stream += Mountains_offset;
            stream += square_size;
            // An empty name is stored when there is no generator, and the reader then falls back
            // to the first generator.
            stream += Generator == null ? "" : Generator.Name;

            if (Generator == null)
                stream += 0;
            else
            {
                ReadOnlySpan<CustomPropertyGroup> properties = Generator.GetProperties();
                // Each property group is written as name, item count and values, so the reader can
                // match groups by name.
                stream += properties.Length;
                for (int i = 0; i < properties.Length; ++i)
                {
                    stream += properties[i].Name;
                    stream += properties[i].Items.Length;
                    for (int p = 0; p < properties[i].Items.Length; ++p)
                        stream += properties[i].Items[p].Value;
                }
            }

            stream += upkeep;
            stream += build_cost;
            stream += storage;
            stream += taxes;

            // Deposits are written by name, so a code still applies after deposits are added or
            // reordered.
            stream += deposits.Length;
            for (int i = 0; i < deposits.Length; ++i)
            {
                stream += Main.data.Deposits[i].name;
                stream += deposits[i];
            }

            return Convert.ToBase64String(stream.GetBytes());
        }

        public NewWorldSettings(string code)
        {
            ReadingStream stream = new(Convert.FromBase64String(code));

            // The read order must mirror GetCode's write order exactly.
            int version = (int)stream;
            string game_rules_name = (string)stream;
            Width = (int)stream;
            Length = (int)stream;
            Seed = (uint)stream;
            Water_offset = (float)stream;
            Mountains_offset = (float)stream;
            square_size = (bool)stream;
            string generator_name = (string)stream;

            for (int i = 0; i < Main.data.GameRules.Length; ++i)
                if (Main.data.GameRules[i].name == game_rules_name)
                {
                    Game_rules = Main.data.GameRules[i];
                    break;
                }
            // Unknown rules fall back to the first entry of Main.data.GameRules.
            Game_rules ??= Main.data.GameRules[0];

            for (int i = 0; i < Main.data.AdvancedTerrainGenerators.Length; ++i)
                if (Main.data.AdvancedTerrainGenerators[i].name == generator_name)
                {
                    Generator = Main.data.AdvancedTerrainGenerators[i];
                    break;
                }
            Generator ??= Main.data.AdvancedTerrainGenerators[0];

            ReadOnlySpan<CustomPropertyGroup> properties = Generator.GetProperties();
            int length = (int)stream;
            for (int i = 0; i < length; ++i)
            {
                string name = (string)stream;
                float[] p = new float[(int)stream];
                for (int pp = 0; pp < p.Length; ++pp)
                    p[pp] = (float)stream;

                // A saved group is applied only to the group with the same name and item count.
                // Any other saved group has been read and is dropped.
                for (int prop = 0; prop < properties.Length; ++prop)
                    if (properties[prop].Name == name)
                    {
                        if (properties[prop].Items.Length != p.Length)
                            break;
                        for (int ppp = 0; ppp < p.Length; ++ppp)
                            properties[prop].Items[ppp].Set(p[ppp]);
                        break;
                    }
            }

            // Multipliers are reset to 1 before reading, so version 0 codes and unmatched names
            // keep the defaults.
            deposits = new float[Main.data.Deposits.Length];
            for (int i = 0; i < deposits.Length; ++i) deposits[i] = 1;

            if (version >= 1)
            {
                upkeep = (float)stream;
                build_cost = (float)stream;
                storage = (float)stream;
                taxes = (float)stream;

                length = (int)stream;
                for (int i = 0; i < length; ++i)
                {
                    // A negative id, returned for a name with no match, makes the value be
                    // skipped.
                    int deposit_id = Main.data.Deposits.GetId((string)stream);
                    float value = (float)stream;
                    if (deposit_id >= 0)
                        deposits[deposit_id] = value;
                }
            }

            // Runs after the generator is resolved, so a generator with a fixed size overwrites
            // the Width and Length read from the code.
            SetUpSizeControl();
        }
    }
}
