using System.Reflection;
using Sweet_Transit.World;
using Xunit;

namespace Sweet_Transit.Tests {
    // The start with "-no_graphics" (Program.ReadArgs in Main.2.cs): no window; it loads the save named
    // "Quick Save" and runs the world on.
    [Collection("Game")]
    public class HeadlessRunTests {
        static bool ReadArgs(params string[] args) =>
            (bool)typeof(Program).GetMethod("ReadArgs", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });

        [Fact]
        public void The_no_graphics_start_runs_the_quick_save_on() {
            GameWorld world = WorldDriver.NewWorld(21, 3);
            WorldDriver.Advance(100);
            WorldMaker.Save(world, "Quick Save", false, false);
            float saved_time = world.Real_time_total;

            ModdingTests.Before_loading_again();
            Assert.False(ReadArgs("-no_graphics"));

            Assert.NotSame(world, Main.World);
            Assert.True(Main.World.loaded);
            Assert.Equal(world.seed, Main.World.seed);
            // 60 frames of 17 ms.
            Assert.Equal(saved_time + 60 * 17 * WorldTime.MilisecondToSecond / 60, Main.World.Real_time_total, 0.001f);
        }
    }
}
