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
// on cleared land from the origin. A basic signal lets trains pass its rail one way only: '>' faces +x (d 2), '<' -x (d 0),
// 'X' is one of each; A, B, C are the trains (trains[0], [1], [2]); the numbers are x.
//   TwoTrains    A8 ----------- X24 ----------- B40             z 2   A visits 40, 8; B visits 8, 40: each waits for the other's segment
//   FirstSignal  B4 --- >10 ------------------------- A44       z 2   A parked; B visits 36, 14 once a signal splits A off (player: 40)
//   Segment      B4 --- >12 - >17 --- A30 ------------ 46       z 2   both visit 46; B waits behind A's long segment (player: 24..40)
//   Circle       bottom z 2 x 8..39 (C12 >20 A30), top z 18 (<12 B22 <34), joined at x 6 and x 41 by the rail tool's
//                curves; the trains visit 30 (bottom), 16 (top), running anticlockwise; each waits for the next (player: 6 more)
//   TwoWay       A3 --- >10 --- >20 ---                         z 2   A visits 14, 3: can't come back (player: < at 10 and 20)
static class SignalsRail
{
    public static void Make(DefValueArray curated)
    {
        Main.World.ClearManMade();
        Record(curated, "two_rails", Build(Main.data.Rails[0], null, 0, true, Line(P(0, 2), 48, Vector3.UnitX)));
        Record(curated, "two_signals", TwoWay(24, 2));
        Record(curated, "two_train_a", Train(P(8, 2), 0, Wagons));
        Record(curated, "two_train_b", Train(P(40, 2), 0, Wagons));
        Route(curated, "two_route_a", (40, 2), (8, 2));
        Route(curated, "two_route_b", (8, 2), (40, 2));
        Play(curated, new[] { "two_rails", "two_signals", "two_train_a", "two_train_b" }, new[] { "two_route_a", "two_route_b" }, 1800);

        Main.World.ClearManMade();
        Record(curated, "first_rails", Build(Main.data.Rails[0], null, 0, true, Line(P(0, 2), 48, Vector3.UnitX)));
        Record(curated, "first_signals", Signals("rail_signal", false, (10, 2, 2)));
        Record(curated, "first_train_a", Train(P(44, 2), 0, Wagons));
        Record(curated, "first_train_b", Train(P(4, 2), 0, Wagons));
        Route(curated, "first_route", (36, 2), (14, 2));
        string[] first = { "first_rails", "first_signals", "first_train_a", "first_train_b" };
        string[] first_routes = { null, "first_route" };
        Task("FirstSignal", Play(curated, first, first_routes, 4800)[1] > 30f);
        Task("FirstSignal", Play(curated, first, first_routes, 4800, () => Signals("rail_signal", false, (40, 2, 2)))[1] > 30f);

        Main.World.ClearManMade();
        Record(curated, "segment_rails", Build(Main.data.Rails[0], null, 0, true, Line(P(0, 2), 48, Vector3.UnitX)));
        Record(curated, "segment_signals", Signals("rail_signal", false, (12, 2, 2), (17, 2, 2)));
        Record(curated, "segment_train_a", Train(P(30, 2), 0, Wagons));
        Record(curated, "segment_train_b", Train(P(4, 2), 0, Wagons));
        Route(curated, "segment_route", (46, 2));
        string[] segment = { "segment_rails", "segment_signals", "segment_train_a", "segment_train_b" };
        string[] segment_routes = { "segment_route", "segment_route" };
        Task("Segment", SegmentDone(Play(curated, segment, segment_routes, 4800)));
        Task("Segment", SegmentDone(Play(curated, segment, segment_routes, 4800, () => Signals("rail_signal", false, (24, 2, 2), (28, 2, 2), (32, 2, 2), (36, 2, 2), (40, 2, 2)))));

        // The loop: two straight sides joined by the rail tool's curves; a train runs it anticlockwise
        // (+x along the bottom, -x along the top).
        Main.World.ClearManMade();
        Record(curated, "circle_rails", Join(
            Build(Main.data.Rails[0], null, 0, true, Line(P(8, 2), 32, Vector3.UnitX)),
            Build(Main.data.Rails[0], null, 0, true, Line(P(8, 18), 32, Vector3.UnitX)),
            BuildTrack(true, Track(P(39, 2), 2, P(39, 18), 0)),
            BuildTrack(true, Track(P(8, 18), 0, P(8, 2), 2))));
        Record(curated, "circle_signals", Signals("rail_signal", false, (20, 2, 2), (12, 18, 0), (34, 18, 0)));
        Record(curated, "circle_train_a", Train(P(30, 2), 0, Wagons));
        Record(curated, "circle_train_b", Train(P(22, 18), 0, Wagons));
        Record(curated, "circle_train_c", Train(P(12, 2), 0, Wagons));
        Route(curated, "circle_route", (30, 2), (16, 18));
        string[] circle = { "circle_rails", "circle_signals", "circle_train_a", "circle_train_b", "circle_train_c" };
        string[] circle_routes = { "circle_route", "circle_route", "circle_route" };
        Task("Circle", Play(curated, circle, circle_routes, 7200).All(d => d > 40f));
        Task("Circle", Play(curated, circle, circle_routes, 7200, () => Signals("rail_signal", false, (10, 2, 2), (28, 2, 2), (36, 2, 2), (38, 18, 0), (28, 18, 0), (20, 18, 0))).All(d => d > 40f));

        Main.World.ClearManMade();
        Record(curated, "twoway_rails", Build(Main.data.Rails[0], null, 0, true, Line(P(0, 2), 30, Vector3.UnitX)));
        Record(curated, "twoway_signals", Signals("rail_signal", false, (10, 2, 2), (20, 2, 2)));
        Record(curated, "twoway_train", Train(P(3, 2), 0, Wagons));
        Route(curated, "twoway_route", (14, 2), (3, 2));
        string[] twoway = { "twoway_rails", "twoway_signals", "twoway_train" };
        string[] twoway_routes = { "twoway_route" };
        Task("TwoWay", Play(curated, twoway, twoway_routes, 3600)[0] > 15f);
        Task("TwoWay", Play(curated, twoway, twoway_routes, 3600, () => Signals("rail_signal", false, (10, 2, 0), (20, 2, 0)))[0] > 15f);
        Main.World.ClearManMade();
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
