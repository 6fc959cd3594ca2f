/*
 * Saves a generated world and loads it back, comparing a text description of both. It also checks
 * that a save whose header claims a newer major version is refused without replacing the current
 * world.
 */
using Sweet_Transit.GameData;
using Sweet_Transit.World;
using Sweet_Transit.World.User;
using Xunit;

namespace Sweet_Transit.Tests {
    [Collection("Game")]
    public class WorldSaveTests {
        // Everything of a world that a save must keep and a test can read without drawing.
        static string Describe(GameWorld world) {
            var text = new System.Text.StringBuilder();
            // Size, seed, settings, coins, clock and the counts of stations, depots, trains,
            // factories and cities come first, then every tile.
            text.Append($"{world.World_size} {world.seed} {world.Settings} {world.wealth.Coins} {world.time.Seconds_passed} {world.time.Day} ");
            text.Append($"{world.stations.count} {world.depots.count} {world.trains.count} {world.factories.count} {world.cities.count}\n");
            foreach(var chunk in world.chunks)
                foreach(TileUser tile in chunk.users) {
                    // A tile with no entity shows as ~; its height is rounded to two decimals,
                    // followed by the object count and each object's type name.
                    text.Append(tile.Entity?.name ?? "~").Append(tile.Height.ToString("0.00")).Append(tile.objects.Count);
                    for(int i = 0; i < tile.objects.Count; i++)
                        text.Append(tile.objects[i].GetType().Name);
                    text.Append(' ');
                }
            return text.ToString();
        }

        [Fact]
        public void Save_then_load_gives_the_same_world() {
            GameWorld world = WorldDriver.NewWorld(99, 3);
            WorldDriver.Advance(120);
            string before = Describe(world);

            WorldMaker.Save(world, "roundtrip", false, false);
            WorldMaker.Load("roundtrip");

            // Load must build a new world and make it the current one.
            Assert.NotSame(world, Main.World);
            Assert.True(Main.World.loaded);
            Assert.Equal(before, Describe(Main.World));
        }

        [Fact]
        public void A_save_from_a_newer_game_version_is_refused() {
            GameWorld world = WorldDriver.NewWorld(5, 2);
            WorldMaker.Save(world, "newer", false, false);
            string path = Data.GetSaveGamePath() + "newer.save";
            Assert.True(SavingHeader.FileIsValid(path, out _));

            // The version follows the 8-byte prefix and the identifier ("STsave").
            byte[] bytes = File.ReadAllBytes(path);
            // With the identifier encoded the way SavingStream encodes strings, pos = 8 + that
            // length lands on the version's four bytes.
            int pos = 8 + STVisual.IO.SavingStream.GetBytes("STsave").Length;
            Assert.Equal(Defaults.version, new STVisual.Utility.Version(BitConverter.ToUInt32(bytes, pos)));
            // Overwrites those bytes with the flags of the next major version, so FileIsValid must
            // now fail with an error about a newer version.
            BitConverter.GetBytes(new STVisual.Utility.Version(Defaults.version.major + 1, 0, 0).Flags).CopyTo(bytes, pos);
            File.WriteAllBytes(path, bytes);

            Assert.False(SavingHeader.FileIsValid(path, out string error));
            Assert.Contains("newer version", error);
            WorldMaker.Load("newer");
            // The refused load leaves the world that was current before.
            Assert.Same(world, Main.World);
        }
    }
}
