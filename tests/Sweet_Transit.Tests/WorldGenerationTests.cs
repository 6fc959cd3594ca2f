using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STVisual.DefReader;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity.AdvancedTerrain;
using Sweet_Transit.World;
using Sweet_Transit.World.User;
using Sweet_Transit.World.User.Tile;
using Xunit;

namespace Sweet_Transit.Tests {
    /// <summary>
    /// xUnit runs the tests of one collection one after another, which these need because they
    /// share Main.World and Main.data.
    /// </summary>
    [Collection("Game")]
    public class WorldGenerationTests {
        /// <summary>
        /// One character per tile, chunk by chunk, so two maps with the same layout give equal
        /// strings; water is tested first, so a tile that is both water and mountain counts as '~'.
        /// </summary>
        static string Terrain(GameWorld world) {
            var text = new System.Text.StringBuilder();
            foreach(var chunk in world.chunks)
                foreach(TileUser tile in chunk.users)
                    text.Append(tile.Is_water ? '~' : tile.Is_mountain ? '^' : '.');
            return text.ToString();
        }

        [Fact]
        public void NewGame_generates_the_world_the_settings_ask_for() {
            GameWorld world = WorldDriver.NewWorld(1234, 4);

            Assert.Same(world, Main.World);
            Assert.True(world.loaded);
            // A size of 4 makes a 4 x 4 grid of chunks, so 16.
            Assert.Equal(16, world.chunks.Length);
            Assert.Equal(4 * Chunk.chunk_size, world.World_size.X);
            string terrain = Terrain(world);
            // Each of the 16 chunks adds chunk_size squared tiles, one character each.
            Assert.Equal(16 * Chunk.chunk_size * Chunk.chunk_size, terrain.Length);
            // Generated land, not an empty or all-water map.
            Assert.Contains('.', terrain);

            // The same seed gives the same map; another seed another one.
            Assert.Equal(terrain, Terrain(WorldDriver.NewWorld(1234, 4)));
            // Each NewWorld call regenerates from scratch, so the first comparison shows that seed
            // 1234 reproduces its map.
            Assert.NotEqual(terrain, Terrain(WorldDriver.NewWorld(4321, 4)));
        }

        [Fact]
        public void A_multiply_merge_multiplies_the_target_by_the_source() {
            var settings = new GenerationSettings(1, 1, 1);
            var target = new TerrainData("target", 1, 1);
            var source = new TerrainData("source", 1, 1);
            // Both heights are 0.5, so multiplying gives 0.25, which a float holds exactly and can
            // be compared with Equal.
            target.Items[0] = new TerrainData.Item(0.5f, 0.5f, 0);
            source.Items[0] = new TerrainData.Item(0.5f, 0.5f, 0);
            settings.SetData(target);
            settings.SetData(source);
            // The merge names its layers by the names they were given in SetData; Children[0] is
            // the parsed merge block.
            DefValueArray merge = DefValueParser.Get("merge {\n target = target\n source = source\n blend = Multiply\n}\n").Children[0];

            TerrainActionUtilityk.Load(merge, Main.data, new GrowArray<CustomPropertyGroup>(1)).Invoke(settings);

            Assert.Equal(0.25f, target.Items[0].height);
        }

        // A one-frame sprite on its own 256x256 stand-in texture (no device needed to read its size).
        static SpriteDirectional Sprite() {
            // Only the size fields are set by reflection, so the texture reports 256 x 256 without
            // a device behind it.
            var texture = (Texture2D)RuntimeHelpers.GetUninitializedObject(typeof(Texture2D));
            foreach(string field in new[] { "width", "height" })
                typeof(Texture2D).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(texture, 256);
            var sprite = (SpriteDirectional)RuntimeHelpers.GetUninitializedObject(typeof(SpriteDirectional));
            var atlas = (TextureHolder)RuntimeHelpers.GetUninitializedObject(typeof(TextureHolder));
            atlas.texture = new TextureData(texture);
            foreach((string name, object value) in new (string, object)[] { ("Atlas", atlas), ("Frames", 1), ("Directions", 1), ("Downscale", 1),
                ("Rectangle", new[] { new Rectangle(0, 0, 182, 128) }), ("Offset", new[] { Vector2.Zero }) })
                typeof(SpriteDirectional).GetProperty(name).SetValue(sprite, value);
            return sprite;
        }

        [Fact]
        public void A_transition_tile_draws_its_top_sprite_over_the_transition() {
            SpriteDirectional top = Sprite();
            var layer = new DrawSpriteCollection<VertexPositionColor2Texture, DrawMultiTexture>();

            // The top sprite is the third argument; the last drawn entry should come from its
            // texture.
            DrawTileTransition.Get(Sprite(), Sprite(), top, 0, 0, false).Draw(layer, Vector2.Zero, Color.White);

            // One entry for the transition and one for the top sprite, with the top added after it
            // so it draws over it.
            Assert.Equal(2, layer.Count);
            Assert.Same(top.Atlas.texture.Texture_safe, layer.GetArray()[1].texture.Texture);
        }

        [Fact]
        public void Settings_code_pasted_back_gives_the_same_settings() {
            NewWorldSettings settings = WorldDriver.Settings(777, 6);
            // The width is changed after creation, from 6 to 5, so the check on Width shows that
            // the change carries into the code.
            settings.SetWidth(5);
            settings.SetWater(0.25f);
            settings.SetMountain(-0.1f);
            settings.taxes = 1.5f;
            settings.deposits[0] = 0.5f;

            var pasted = new NewWorldSettings(settings.GetCode());

            Assert.Equal(settings.GetCode(), pasted.GetCode());
            Assert.Equal(5, pasted.Width);
            Assert.Equal(777u, pasted.Seed);
            Assert.Equal(0.25f, pasted.Water_offset);
            Assert.Equal(1.5f, pasted.taxes);
            Assert.Equal(0.5f, pasted.deposits[0]);
            // Same, not Equal: the pasted settings point at the very same rules and generator
            // objects, not copies.
            Assert.Same(settings.Game_rules, pasted.Game_rules);
            Assert.Same(settings.Generator, pasted.Generator);
        }
    }
}
