using Microsoft.Xna.Framework;
using Sweet_Transit;
using Sweet_Transit.World;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using STVisual.Utility;
using static Tools;

// The scenario map: a row of dry land across the map, a train spawner on its west edge sending a
// locomotive and a coach to the exit spawner on its east edge. The player lays the rails between them;
// the goal counts the trains the exit takes in the challenge's run (ChallengeSimulation).
static class Scenario
{
    public static void Make(string outdir, uint seed)
    {
        NewWorld(2, seed);
        var world = Main.World;
        int w = world.World_size.X;
        int z = -1;
        for (int r = 2; r < world.World_size.Y - 2 && z < 0; r++)
            if (IsFree(1, r, w - 2, 1) && Edge(0, r) && Edge(w - 1, r)) z = r;
        if (z < 0) { Console.WriteLine("no dry row for seed " + seed); Environment.Exit(2); }
        Console.WriteLine("row " + z);

        // Spawners are built in edit mode only (BuildTrainSpawner.Apply); on the west and east edges they
        // lie along x (direction 0, as the spawner tool sets it).
        world.edit_mode = true;
        Build(Main.data.Rails[0], null, 0, true, P(0, z));
        Build(Main.data.Rails[0], null, 0, true, P(w - 1, z));
        world.edit_mode = false;
        var entrance = (TrainSpawnerUser)WorldChunkHandler.GetUser(P(0, z)).GetRailsUser();
        var exit = (TrainSpawnerUser)WorldChunkHandler.GetUser(P(w - 1, z)).GetRailsUser();

        // As the spawner window queues a preset: the train and its route through the exit.
        var preset = new WagonList(new WagonItem(Main.data.Wagons["locomotive_st10"]), new WagonItem(Main.data.Wagons["wagon_st10"]));
        world.train_presets.Add(preset);
        var route = new TrainRoute(true);
        route.AddRoutePoint(exit, null, TrainRouteNode.Action.Pass);
        entrance.items = new GrowArray<TrainQueueItem>(8);
        entrance.items.Add(new TrainQueueItem(preset.Copy()) { route = route });
        Map(P(0, z - 2), w, 5);
        SaveTutorial(null, "ScenarioFirstLine", outdir);
        Console.WriteLine("saved " + outdir);

        // What the goal can reach: the player's rails, then the challenge's run.
        Build(Main.data.Rails[0], null, 0, true, Line(P(1, z), w - 2, Vector3.UnitX));
        world.time.update_speed = 4;
        world.ForceUpdate(Sweet_Transit.UIPresets.Challenge.ChallengeSimulation.Simulation_steps);
        Console.WriteLine($"trains through: {exit.counter}");
    }

    // A spawner's tile: dry, free and on one edge only (BuildTrainSpawner.Invalid).
    static bool Edge(int x, int z)
    {
        TileUser tile = WorldChunkHandler.GetUserOrNull(P(x, z));
        return tile != null && !tile.Is_water && !tile.Is_mountain && tile.objects.Locked == null;
    }
}
