using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.Challenge;
using Sweet_Transit.World;
using Sweet_Transit.World.User;
using Xunit;

namespace Sweet_Transit.Tests {
    // The scenario of the base data (Data/Base/Scenarios) in the world its save makes, as the main menu
    // starts it (MainMenu.StartScenario loads the save), and its goal as the challenge's run counts it
    // (ChallengeSimulation: spawners reset, four times the speed, Simulation_steps steps, the trains the
    // exits take).
    [Collection("Game")]
    public class ScenarioTests {
        static int Run() {
            GameWorld world = Main.World;
            for(int i = 0; i < world.train_spawners.Count; i++)
                world.train_spawners[i].Reset();
            world.time.update_speed = 4;
            world.ForceUpdate(ChallengeSimulation.Simulation_steps);
            int result = 0;
            for(int i = 0; i < world.train_spawners.Count; i++)
                result += world.train_spawners[i].counter;
            return result;
        }

        [Fact]
        public void The_scenario_goal_is_met_once_the_entrance_is_joined_to_its_exit() {
            ScenarioEntity scenario = Main.data.Scenarios[0];
            WorldMaker.Load(scenario.Path, true);
            TrainSpawnerUser entrance = Main.World.train_spawners.Items.First(spawner => spawner != null && spawner.Spawner);
            TrainSpawnerUser exit = (TrainSpawnerUser)entrance.items[0].route[0].Rails;

            Assert.Equal(0, Run());

            // The player's rails along the row between them.
            int length = (int)(exit.position.X - entrance.position.X) - 1;
            WorldDriver.Build(Main.data.Rails[0], 0, Enumerable.Range(1, length).Select(x => entrance.position + new Vector3(x, 0, 0)).ToArray());
            Assert.True(Run() >= scenario.Stars[0]);
        }

        // The high scores (ScenarioData, scenario.dat) that the end of a challenge compares its result
        // with: a file cut short reads as no scores (the scores stayed unset and the lookup threw).
        [Fact]
        public void A_score_file_cut_short_reads_as_no_scores() {
            string path = Data.GetAppDataPath() + "scenario.dat";
            File.WriteAllBytes(path, new byte[] { 1 });
            try {
                Assert.Equal(0, ScenarioData.Get().Get(Main.data.Scenarios[0].name).Score);
            } finally {
                File.Delete(path);
            }
        }
    }
}
