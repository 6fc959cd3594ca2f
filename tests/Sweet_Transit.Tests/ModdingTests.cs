using System.Reflection;
using Sweet_Transit.GameData;
using Xunit;

namespace Sweet_Transit.Tests {
    // Mods in a folder given by the "AlternativePath" setting, found and ordered by Modding.Initialize and
    // loaded over the base data by Data.LoadStandard, as the game's start does.
    [Collection("Game")]
    public class ModdingTests : IDisposable {
        readonly string folder = Path.Combine(GameFixture.Temp_folder, "mods-" + Guid.NewGuid().ToString("N"));

        void Mod(string name, string header, string definitions) {
            Directory.CreateDirectory(Path.Combine(folder, name));
            File.WriteAllText(Path.Combine(folder, name, "Header.txt"), $"name = {name}\n{header}\n");
            File.WriteAllText(Path.Combine(folder, name, "goods.define"), definitions);
        }

        // The game loads its data once a process; biomes take their ids from a static counter
        // (BiomeEntity.threshold_load), which a second load in the same process must find at zero.
        public static void Before_loading_again() =>
            typeof(Sweet_Transit.Entity.BiomeEntity).GetField("threshold_load", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);

        static void Start() {
            Before_loading_again();
            Modding.Initialize();
            Data.LoadStandard(null, null, new LoadInfo());
        }

        // The base data again for the tests that follow.
        public void Dispose() {
            File.Delete(Data.GetAppDataPath() + "mods_to_disable.txt");
            Main.settings.mods_alternative_path = new string[] { };
            Start();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void Mods_load_in_order_with_their_edits_merged() {
            Mod("test_mod_a", "weight = 20", "Definition {\n name = coal\n edit = true\n fuel_amount = 20\n}\n");
            // Lighter, but it asks to come after test_mod_a, and edits wood only when test_mod_a's data is in.
            Mod("test_mod_b", "weight = 10\nafter = test_mod_a",
                "Definition {\n name = coal\n edit = true\n fuel_amount = 30\n}\n" +
                "@if \"test_mod_a.data\" {\n Definition {\n  name = wood\n  edit = true\n  stamps_per_tile = 0.5\n }\n}\n");
            Main.settings.mods_alternative_path = new[] { folder };

            Start();

            Assert.Equal(new[] { "base", "test_mod_a", "test_mod_b" }, Modding.Order.Select(mod => mod.Name));
            Assert.All(Modding.Order, mod => Assert.True(mod.loaded));
            var coal = Main.data.Goods["coal"];
            Assert.Equal(30, coal.Fuel_amount);
            // Merged: what the edits leave out stays as the base defines it.
            Assert.Equal(0.1f, coal.Stamps_per_tile);
            Assert.Equal(new Microsoft.Xna.Framework.Color(40, 40, 45), coal.Chart_color);
            Assert.Equal(0.5f, Main.data.Goods["wood"].Stamps_per_tile);
        }

        [Fact]
        public void Replacements_edits_of_nothing_and_disabled_mods() {
            Mod("test_replace", "",
                "Definition {\n name = coal\n type = Goods\n icon = Base/Entities/Graphics/icon_coal.png\n}\n" +
                "Definition {\n name = test_goods_nobody_has\n edit = true\n type = Goods\n}\n");
            Mod("test_disabled", "", "Definition {\n name = wood\n edit = true\n stamps_per_tile = 0.5\n}\n");
            Main.settings.mods_alternative_path = new[] { folder };
            Modding.Initialize();
            Modding.Disable(Modding.Order.First(mod => mod.Name == "test_disabled"));

            Start();

            Assert.False(Modding.Enabled(Modding.Order.First(mod => mod.Name == "test_disabled")));
            Assert.False(Modding.Order.First(mod => mod.Name == "test_disabled").loaded);
            Assert.Equal(0.1f, Main.data.Goods["wood"].Stamps_per_tile);
            // A replacement without "edit" drops what it does not give again.
            Assert.Equal(0, Main.data.Goods["coal"].Fuel_amount);
            Assert.Null(Main.data.Goods["test_goods_nobody_has"]);
        }

        // A mod's image is kept beside it as an LZ4 cache (ImageLoader, CompressedImage) that the next start
        // reads; noise does not compress, and its tiles must still fit (they were cut off and read back
        // as corrupt).
        [Fact]
        public void An_image_that_does_not_compress_reads_back_from_its_cache() {
            string png = Path.Combine(folder, "test_art", "noise.png");
            Directory.CreateDirectory(Path.GetDirectoryName(png));
            var random = new Random(7);
            using(var image = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(64, 64)) {
                for(int y = 0; y < image.Height; y++)
                    for(int x = 0; x < image.Width; x++)
                        image[x, y] = new SixLabors.ImageSharp.PixelFormats.Rgba32((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256));
                SixLabors.ImageSharp.ImageExtensions.SaveAsPng(image, png);
            }

            var loaded = ImageLoader.GetAndCompress(png, 1, true).Load().GetData();
            var cached = ImageLoader.GetAndCompress(png, 1, true).Load().GetData();

            Assert.True(File.Exists(Path.ChangeExtension(png, ImageLoader.exported_extension)));
            Assert.Equal(loaded, cached);
        }

        [Fact]
        public void A_stage_without_a_start_loads() {
            Mod("test_stage", "",
                "Definition {\n name = test_stage\n type = Threshold\n Unlocks {\n  unlock_quarry {\n   Entities {\n    quarry\n   }\n  }\n }\n}\n");
            Main.settings.mods_alternative_path = new[] { folder };

            Start();

            Assert.Empty(Main.data.Thresholds["test_stage"].Start.Entities);
            Assert.Equal("quarry", Main.data.Thresholds["test_stage"].Unlockables[0].Entities[0].Entity.name);
        }

        [Fact]
        public void A_definition_is_not_replaced_by_one_of_another_type() {
            Mod("test_other_type", "", "Definition {\n name = coal\n type = Rails\n}\n");
            // The loader's merge of one .define file (Loading.LoadDefinition), on this thread rather than a
            // worker's, so its error reaches the test.
            var load_definition = typeof(Loading).GetMethod("LoadDefinition", BindingFlags.NonPublic | BindingFlags.Static);
            var data = new Data();
            load_definition.Invoke(null, new object[] { Path.Combine(Data.data_path, "Base", "Entities", "Goods", "goods.define"), data });

            var error = Assert.Throws<TargetInvocationException>(() =>
                load_definition.Invoke(null, new object[] { Path.Combine(folder, "test_other_type", "goods.define"), data }));
            Assert.Equal("Cant replace definition with different type.", error.InnerException.Message);
        }
    }
}
