using Microsoft.Xna.Framework;
using Sweet_Transit;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using Sweet_Transit.GameData;
using STVisual.DefReader;
using static Tools;

// The signals tutorial map: empty land; each step clears it and builds its scene from the recording
// (<step>_rails, _signals, _train..., _route). The introduction's scene is below (the others' are in SignalsRail,
// SignalsChain, SignalsEnd): a straight line with a two-way signal pair in the middle and a train shuttling
// between its ends.
//   ========================================   z 2   intro_rails, intro_signals at x 20 (directions 0 and 4), intro_train at x 6
static class Signals
{
    const int W = 48, H = 40;
    public static void Make(string outdir, uint seed)
    {
        Vector3 at = Vector3.Zero;
        bool found = false;
        for (uint tries = 0; tries < 40 && !found; tries++, seed++)
        {
            NewWorld(8, seed);
            int size = WorldChunkHandler.New_world_width;
            for (int z = 4; z < size - H - 4 && !found; z++)
                for (int x = 4; x < size - W - 4 && !found; x++)
                    if (IsFree(x, z, W, H)) { at = WorldChunkHandler.GetUser(new Vector3(x, 0, z)).Position; found = true; }
        }
        if (!found) { Console.WriteLine("no land"); Environment.Exit(2); }
        Console.WriteLine("at " + at);
        var world = Main.World;

        SaveTutorial(new Sweet_Transit.World.Tutorial.SignalsTutorialSystem((byte[])null), "TutorialSignals", outdir);

        var curated = new DefValueArray("", 0, "");
        origin = at;
        Record(curated, "intro_rails", Build(Main.data.Rails[0], null, 0, true, Line(P(0, 2), W, Vector3.UnitX)));
        Record(curated, "intro_signals", TwoWay(20, 2));
        Record(curated, "intro_train", Train(P(6, 2), 0, Wagons));
        Route(curated, "intro_route", (36, 2), (3, 2));
        Play(curated, new[] { "intro_rails", "intro_signals", "intro_train" }, new[] { "intro_route" }, 600);
        SignalsRail.Make(curated);
        SignalsChain.Make(curated);
        SignalsEnd.Make(curated);
        SaveCurated(curated, Path.Combine(outdir, "tutorial_signals.txt"));
        Console.WriteLine("saved " + outdir);
    }
}
