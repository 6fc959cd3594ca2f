/*
 * Checks that setting a world's Crash flag makes the next update unlock ach_crash. The unlock must
 * carry over into later new worlds and reach SteamUserStats, while a cheated world and a world
 * made with storage = 3 unlock nothing. Each test starts and ends with d1.dat deleted and
 * ach_crash cleared and stored on the platform. Main.game_state is InGame during a test and
 * restored afterwards. xUnit runs the tests of the "Game" collection one at a time, which these
 * need since they change Main's static state and the platform's stored stats.
 */
using Steamworks;
using Sweet_Transit.GameData;
using Sweet_Transit.World;
using Xunit;

namespace Sweet_Transit.Tests {
    // Achievements of a world in play (World/AchievementManager.cs): unlocked by the world's update, kept in
    // d1.dat and handed to the platform stand-in (stubs/Steamworks) as the game starts it (SteamManager).
    [Collection("Game")]
    public class AchievementTests : IDisposable {
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the state from
        /// before InGame is set, for Dispose to put back.
        /// </summary>
        readonly GameState state = Main.game_state;

        static string File_path => Data.GetAppDataPath() + "d1.dat";

        public AchievementTests() {
            SteamManager.Initialize();
            Clear();
            Main.game_state = GameState.InGame;
        }

        static void Clear() {
            // File.Delete throws nothing when the file is absent, so this also works on a first
            // run. Storing after the clear writes the platform's file, so a later reload cannot
            // bring the unlock back.
            File.Delete(File_path);
            SteamUserStats.ClearAchievement("ach_crash");
            SteamUserStats.StoreStats();
        }

        public void Dispose() {
            Main.game_state = state;
            Clear();
        }

        static bool On_steam(string code) {
            SteamUserStats.RequestCurrentStats();
            return SteamUserStats.GetAchievement(code, out bool unlocked) && unlocked;
        }

        [Fact]
        public void A_train_crash_unlocks_its_achievement() {
            GameWorld world = WorldDriver.NewWorld(11, 2);
            Assert.False(world.Achievements.Get("ach_crash").unlocked);

            // What a crash of two trains sets (TrainNavigation).
            world.Achievements.flags.Crash = true;
            // One step of the world's update is enough to turn the flag into an unlock.
            WorldDriver.Advance(1);

            Assert.True(world.Achievements.Get("ach_crash").unlocked);
            Assert.True(On_steam("ach_crash"));
            // A brand-new world starts with the achievement already unlocked, so the unlock
            // outlives the world that earned it.
            Assert.True(WorldDriver.NewWorld(12, 2).Achievements.Get("ach_crash").unlocked);
        }

        [Fact]
        public void Cheated_worlds_and_strongly_eased_rules_unlock_nothing() {
            GameWorld world = WorldDriver.NewWorld(13, 2);
            // Setting cheated after the world is made is enough to block the unlock at the next
            // update.
            world.cheated = true;
            world.Achievements.flags.Crash = true;
            WorldDriver.Advance(1);
            Assert.False(world.Achievements.Get("ach_crash").unlocked);

            var settings = WorldDriver.Settings(14, 2);
            // WorldMaker.NewWorld's result is not kept, so this world is reached through
            // Main.World.
            settings.storage = 3;
            WorldMaker.NewWorld(settings);
            Main.World.Achievements.flags.Crash = true;
            WorldDriver.Advance(1);
            Assert.False(Main.World.Achievements.Get("ach_crash").unlocked);
            // Neither world passed an unlock on to the platform.
            Assert.False(On_steam("ach_crash"));
        }

        [Fact]
        public void Unlocks_kept_on_disk_reach_the_platform_and_a_corrupt_file_starts_over() {
            WorldDriver.NewWorld(15, 2).Achievements.flags.Crash = true;
            WorldDriver.Advance(1);
            // Unlocked here but not on the platform (say, played offline).
            SteamUserStats.ClearAchievement("ach_crash");
            SteamUserStats.StoreStats();

            // Starting another world reads the unlock from d1.dat and hands it to the platform
            // again.
            Assert.True(WorldDriver.NewWorld(16, 2).Achievements.Get("ach_crash").unlocked);
            Assert.True(On_steam("ach_crash"));

            // These bytes overwrite d1.dat with content its reader must reject. The test expects
            // the world to start with nothing unlocked rather than fail.
            File.WriteAllBytes(File_path, new byte[] { 200, 0, 0, 0, 1 });
            SteamUserStats.ClearAchievement("ach_crash");
            SteamUserStats.StoreStats();
            GameWorld world = WorldDriver.NewWorld(17, 2);
            Assert.False(world.Achievements.Get("ach_crash").unlocked);
            // Unlocking still works once the corrupt file has been dropped.
            world.Achievements.flags.Crash = true;
            WorldDriver.Advance(1);
            Assert.True(world.Achievements.Get("ach_crash").unlocked);
        }
    }
}
