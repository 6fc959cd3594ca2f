using Microsoft.Xna.Framework;
using Sweet_Transit;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using STVisual.DefReader;
using STVisual.Utility;
using static Tools;

// The signals tutorial's scenes for TwoTrains, FirstSignal, Segment, Circle, TwoWay (SignalsRailTutorial); each built
// on cleared land at `at`. A basic signal lets trains pass its rail one way only: '>' faces +x, '<' faces -x, 'X' is
// one of each; A, B, C are the trains (trains[0], [1], [2]); the numbers are x.
//   TwoTrains    A8 ----------- X24 ----------- B40             z 2   A visits 40, 8; B visits 8, 40: each waits for the other's segment
//   FirstSignal  B4 --- >10 ------------------------- A44       z 2   A parked; B visits 36, 14 once a signal splits A off (player: 40)
//   Segment      B4 --- >12 - >17 --- A30 ------------ 46       z 2   both visit 46; B waits behind A's long segment (player: 24..40)
//   Circle       bottom z 2 x 8..39 (C12 >20 A30), top z 18 (<12 B22 <34), joined at x 6 and x 41 by the rail tool's
//                curves; the trains visit 30 (bottom), 16 (top), running anticlockwise; each waits for the next (player: 6 more)
//   TwoWay       A3 --- >10 --- >20 ---                         z 2   A visits 14, 3: can't come back (player: < at 10 and 20)
static class SignalsRail
{
    public static void Make(DefValueArray curated, Vector3 at)
    {
        var loco = Main.data.Wagons["locomotive_st10"];
        var wagon = Main.data.Wagons["wagon_st10"];

        Main.World.ClearManMade();
        Record(curated, "two_rails", Build(Main.data.Rails[0], null, 0, true, Line(at + new Vector3(0, 0, 2), 48, Vector3.UnitX)));
        Record(curated, "two_signals", Signals(at, 2, (24, 0), (24, 4)));
        Record(curated, "two_train_a", Train(at + new Vector3(8, 0, 2), 0, loco, wagon));
        Record(curated, "two_train_b", Train(at + new Vector3(40, 0, 2), 0, loco, wagon));
        Route(curated, "two_route_a", at, (40, 2), (8, 2));
        Route(curated, "two_route_b", at, (8, 2), (40, 2));
        Check(curated, new[] { "two_rails", "two_signals", "two_train_a", "two_train_b" }, new[] { "two_route_a", "two_route_b" }, 1800);

        Main.World.ClearManMade();
        Record(curated, "first_rails", Build(Main.data.Rails[0], null, 0, true, Line(at + new Vector3(0, 0, 2), 48, Vector3.UnitX)));
        Record(curated, "first_signals", Signals(at, 2, (10, 0)));
        Record(curated, "first_train_a", Train(at + new Vector3(44, 0, 2), 0, loco, wagon));
        Record(curated, "first_train_b", Train(at + new Vector3(4, 0, 2), 0, loco, wagon));
        Route(curated, "first_route", at, (36, 2), (14, 2));
        string[] first = { "first_rails", "first_signals", "first_train_a", "first_train_b" };
        string[] first_routes = { null, "first_route" };
        Task("FirstSignal", Check(curated, first, first_routes, 4800)[1] > 30f);
        Task("FirstSignal", Check(curated, first, first_routes, 4800, () => Signals(at, 2, (40, 0)))[1] > 30f);

        Main.World.ClearManMade();
        Record(curated, "segment_rails", Build(Main.data.Rails[0], null, 0, true, Line(at + new Vector3(0, 0, 2), 48, Vector3.UnitX)));
        Record(curated, "segment_signals", Signals(at, 2, (12, 0), (17, 0)));
        Record(curated, "segment_train_a", Train(at + new Vector3(30, 0, 2), 0, loco, wagon));
        Record(curated, "segment_train_b", Train(at + new Vector3(4, 0, 2), 0, loco, wagon));
        Route(curated, "segment_route", at, (46, 2));
        string[] segment = { "segment_rails", "segment_signals", "segment_train_a", "segment_train_b" };
        string[] segment_routes = { "segment_route", "segment_route" };
        Task("Segment", SegmentDone(Check(curated, segment, segment_routes, 4800)));
        Task("Segment", SegmentDone(Check(curated, segment, segment_routes, 4800, () => Signals(at, 2, (24, 0), (28, 0), (32, 0), (36, 0), (40, 0)))));

        // The loop: two straight sides joined by the rail tool's curves; a train runs it anticlockwise
        // (+x along the bottom, -x along the top).
        Main.World.ClearManMade();
        var rails = Build(Main.data.Rails[0], null, 0, true, Line(at + new Vector3(8, 0, 2), 32, Vector3.UnitX));
        Add(rails, Build(Main.data.Rails[0], null, 0, true, Line(at + new Vector3(8, 0, 18), 32, Vector3.UnitX)));
        Add(rails, BuildTrack(true, Track(at + new Vector3(39, 0, 2), 2, at + new Vector3(39, 0, 18), 0)));
        Add(rails, BuildTrack(true, Track(at + new Vector3(8, 0, 18), 0, at + new Vector3(8, 0, 2), 2)));
        Record(curated, "circle_rails", rails);
        Record(curated, "circle_signals", Add(Signals(at, 2, (20, 0)), Signals(at, 18, (12, 4), (34, 4))));
        Record(curated, "circle_train_a", Train(at + new Vector3(30, 0, 2), 0, loco, wagon));
        Record(curated, "circle_train_b", Train(at + new Vector3(22, 0, 18), 0, loco, wagon));
        Record(curated, "circle_train_c", Train(at + new Vector3(12, 0, 2), 0, loco, wagon));
        Route(curated, "circle_route", at, (30, 2), (16, 18));
        string[] circle = { "circle_rails", "circle_signals", "circle_train_a", "circle_train_b", "circle_train_c" };
        string[] circle_routes = { "circle_route", "circle_route", "circle_route" };
        Task("Circle", Check(curated, circle, circle_routes, 7200).All(d => d > 40f));
        Task("Circle", Check(curated, circle, circle_routes, 7200, () =>
        {
            Signals(at, 2, (10, 0), (28, 0), (36, 0));
            Signals(at, 18, (38, 4), (28, 4), (20, 4));
        }).All(d => d > 40f));

        Main.World.ClearManMade();
        Record(curated, "twoway_rails", Build(Main.data.Rails[0], null, 0, true, Line(at + new Vector3(0, 0, 2), 30, Vector3.UnitX)));
        Record(curated, "twoway_signals", Signals(at, 2, (10, 0), (20, 0)));
        Record(curated, "twoway_train", Train(at + new Vector3(3, 0, 2), 0, loco, wagon));
        Route(curated, "twoway_route", at, (14, 2), (3, 2));
        string[] twoway = { "twoway_rails", "twoway_signals", "twoway_train" };
        string[] twoway_routes = { "twoway_route" };
        Task("TwoWay", Check(curated, twoway, twoway_routes, 3600)[0] > 15f);
        Task("TwoWay", Check(curated, twoway, twoway_routes, 3600, () => Signals(at, 2, (10, 4), (20, 4)))[0] > 15f);
        Main.World.ClearManMade();
    }

    // Basic signals on the line along x at z, each (x, facing): facing 0 lets trains pass +x, 4 lets them pass -x.
    static GrowArray<BuildItemSettings> Signals(Vector3 at, int z, params (int x, int facing)[] signals)
    {
        var items = new GrowArray<BuildItemSettings>(signals.Length);
        foreach (var (x, facing) in signals)
            Add(items, Build(Main.data.RailSignals["rail_signal"], null, facing, true, at + new Vector3(x, 0, z)));
        return items;
    }

    static GrowArray<BuildItemSettings> Add(GrowArray<BuildItemSettings> to, GrowArray<BuildItemSettings> items)
    {
        for (int i = 0; i < items.Count; i++) to.Add(items[i]);
        return to;
    }

    static void Route(DefValueArray curated, string name, Vector3 at, params (int x, int z)[] points)
    {
        var route = new TrainRoute(false) { name = name };
        foreach (var (x, z) in points)
            route.AddRoutePoint(WorldChunkHandler.GetUser(at + new Vector3(x, 0, z)).GetRailsUser(), new WaitCondition(2), TrainRouteNode.Action.Visit);
        route.Record(curated);
        Console.WriteLine($"  recorded {name}: {route.Count}");
    }

    // Play, then wait for the train validation the last frame queued on a worker, so the next scene's clearing
    // doesn't run beside it.
    static float[] Check(DefValueArray curated, string[] groups, string[] routes, int frames, Action player = null)
    {
        var distances = Play(curated, groups, routes, frames, player);
        Sweet_Transit.Threading.ThreadWorker.Tasks.Flush(true);
        return distances;
    }

    // SegmentCompleted: not while exactly two basic signals stand; then trains[1] past 15.
    static bool SegmentDone(float[] distances)
    {
        int built = Main.World.threshold.Rail_signals[Main.data.RailSignals["rail_signal"].Threshold_id].Built;
        Console.WriteLine($"    rail_signal built {built}");
        return built != 2 && distances[1] > 15f;
    }

    static void Task(string step, bool done) => Console.WriteLine($"    {step} task {(done ? "met" : "not met")}");
}
