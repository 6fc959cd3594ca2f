using Microsoft.Xna.Framework;
using Sweet_Transit;
using Sweet_Transit.Entity;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using STVisual.DefReader;
using STVisual.Utility;
using static Tools;

// The signals tutorial's scenes for ChainIntro, Chaining, Intersection, ChainTest, Station (SignalsChainTutorial); each
// built on cleared land from the origin. Chain scenes: a figure eight through a crossing at (20,20), line z 20 (x 13..25)
// and line x 20 (z 12..23), the north lobe round (30,14) and (24,8), the south lobe round (14,28) and (10,25).
// C chain, s plain signal (ChainTest has only those at (18,20), (22,20), (20,18), (20,22), (30,14), (10,25), all plain):
//   z 20: s (14,20)  C (18,20)  crossing  s (22,20)      x 20: s (20,14)  C (20,18)  crossing  s (20,22)
//   lobes: s (30,14), (24,8), (14,28), (10,25)
// Station: the same figure eight, crossing at (16,20), with two platform tracks (z 20 and 23) east of it.
static class SignalsChain
{
    public static void Make(DefValueArray curated)
    {
        Show(curated, "chain", new[] { (15, 20, 2), (23, 20, 2), (11, 22, 1), (28, 11, 3), (20, 12, 1), (18, 25, 1) }, new[] { "a1", "a2", "a3", "b1", "b2", "b3" }, new[] { "a", "a", "a", "b", "b", "b" });
        Show(curated, "chaining", new[] { (23, 20, 2), (15, 20, 2), (20, 11, 1), (20, 15, 1) }, new[] { "a1", "a2", "b1", "b2" }, new[] { null, "a", null, "b" });
        Show(curated, "intersection", new[] { (15, 20, 2), (23, 20, 2), (28, 11, 3), (20, 12, 1) }, new[] { "a1", "a2", "b1", "b2" }, new[] { "a", "a", "b", "b" });
        ChainTest(curated);
        Station(curated);
    }

    // ChainIntro, Chaining, Intersection (Next only): the ChainTest figure eight with chain signals before the
    // crossing, plain ones after it and round both lobes; one locomotive per block (a block before a chain
    // signal is shorter than a two-wagon train, whose tail would hold the block behind and jam the loop).
    // Route a's trains stand before the north lobe, b's after it. In Chaining a1 and b1 have no route: a1
    // stands in the block after the crossing, so a2 waits at the chain signal before it while b2 crosses.
    static void Show(DefValueArray curated, string name, (int x, int z, int d)[] trains, string[] names, string[] routes)
    {
        Main.World.ClearManMade();
        Record(curated, name + "_rails", BuildTrack(true, Loop((20, 20, 2), (30, 14, 3), (24, 8, 0), (20, 12, 1), (20, 20, 1), (14, 28, 0), (10, 24, 3), (14, 20, 2)).ToArray()));
        Record(curated, name + "_signals", Join(Signals("rail_chain_signal", true, (18, 20, 2), (20, 18, 1)),
            Signals("rail_signal", true, (22, 20, 2), (20, 22, 1), (30, 14, 3), (10, 25, 3), (20, 14, 1), (24, 8, 0), (14, 28, 0), (14, 20, 2))));
        var groups = new List<string> { name + "_rails", name + "_signals" };
        for (int i = 0; i < trains.Length; i++)
        {
            Record(curated, $"{name}_train_{names[i]}", Train(P(trains[i].x, trains[i].z), trains[i].d, Main.data.Wagons["locomotive_st10"]));
            groups.Add($"{name}_train_{names[i]}");
        }
        foreach (string r in new[] { "a", "b" })
        {
            var route = new TrainRoute(false) { name = $"{name}_route_{r}" };
            route.AddRoutePoint(Rail(r == "a" ? 30 : 10, r == "a" ? 14 : 25), null, TrainRouteNode.Action.Pass);
            route.AddRoutePoint(Rail(r == "a" ? 10 : 30, r == "a" ? 25 : 14), null, TrainRouteNode.Action.Pass);
            route.Record(curated);
        }
        Play(curated, groups.ToArray(), routes.Select(r => r == null ? null : $"{name}_route_{r}").ToArray(), 1200);
    }

    // Station: a figure eight through a crossing at (16,20); east of it the line splits into two platform
    // tracks (z 20 and 23, platforms between them, the station at their east end) and joins again. The block
    // from the platforms' exits round the north lobe, over the crossing to the platforms' entries has no
    // signal in it. Trains b and c stand at the platforms, a behind the signal at (14,20): with a plain signal
    // a runs in, finds both platforms taken and stops in the block b and c must leave through (all stand).
    // A chain signal there keeps it waiting until a platform and the way to it are free.
    static void Station(DefValueArray curated)
    {
        Main.World.ClearManMade();
        var pieces = Loop((16, 20, 2), (38, 20, 2), (42, 14, 3), (28, 8, 0), (16, 14, 1), (16, 20, 1), (10, 28, 0), (6, 24, 3), (10, 20, 2));
        var branch = Track(P(19, 20), 2, P(23, 23), 2).Concat(Track(P(23, 23), 2, P(33, 23), 2).Skip(1)).Concat(Track(P(33, 23), 2, P(37, 20), 2).Skip(1)).ToArray();
        pieces.AddRange(branch[1..^1]);
        Record(curated, "station_rails", BuildTrack(true, pieces.ToArray()));
        Record(curated, "station_signals", Signals("rail_signal", true, (14, 20, 2), (22, 20, 2), (23, 23, 2), (34, 20, 2), (33, 23, 2), (16, 22, 1), (6, 24, 3)));
        Record(curated, "station", Build(Main.data.Stations["small_station"], null, 0, true, P(31, 22)));
        var station = At<StationUser>(P(31, 22));
        var platforms = Build(Main.data.StationPlatforms["small_station_platform"], station, 0, true, Line(P(29, 21), 6, -Vector3.UnitX).Concat(Line(P(29, 22), 6, -Vector3.UnitX)).ToArray());
        Record(curated, "station_platforms", platforms);
        Record(curated, "station_train_a", Train(P(9, 20), 2, Wagons));
        Record(curated, "station_train_b", Train(P(27, 20), 2, Wagons));
        Record(curated, "station_train_c", Train(P(27, 23), 2, Wagons));
        var route = new TrainRoute(false) { name = "station_route" };
        route.AddRoutePoint(station, new WaitCondition(3), TrainRouteNode.Action.Visit);
        route.AddRoutePoint(Rail(6, 24), null, TrainRouteNode.Action.Pass);
        route.Record(curated);
        string[] groups = { "station_rails", "station_signals", "station", "station_platforms", "station_train_a", "station_train_b", "station_train_c" };
        string[] routes = { "station_route", "station_route", "station_route" };
        Play(curated, groups, routes, 6000, null, 40);
        Play(curated, groups, routes, 6000, () => ToChain((14, 20)), 40);
    }

    // ChainTest: a figure eight through a crossing at (20,20), a signal before and after the crossing on both
    // lines and one in the middle of each lobe. Train a waits at the west entry of the crossing, c in the block
    // after it (east), b in the north lobe: with plain signals a enters the crossing while c's block is full
    // and stops there, and b, which c waits for, can never cross: all three stand. Chain signals at both
    // entries keep a out of the crossing until c's block is free.
    static void ChainTest(DefValueArray curated)
    {
        Main.World.ClearManMade();
        Record(curated, "chain_test_rails", BuildTrack(true, Loop((20, 20, 2), (30, 14, 3), (24, 8, 0), (20, 12, 1), (20, 20, 1), (14, 28, 0), (10, 24, 3), (14, 20, 2)).ToArray()));
        Record(curated, "chain_test_signals", Signals("rail_signal", true, (18, 20, 2), (22, 20, 2), (20, 18, 1), (20, 22, 1), (30, 14, 3), (10, 25, 3)));
        Record(curated, "chain_test_train_a", Train(P(14, 20), 2, Wagons));
        Record(curated, "chain_test_train_b", Train(P(20, 12), 1, Wagons));
        Record(curated, "chain_test_train_c", Train(P(25, 20), 2, Wagons));
        var route = new TrainRoute(false) { name = "chain_test_route" };
        route.AddRoutePoint(Rail(30, 14), null, TrainRouteNode.Action.Pass);
        route.AddRoutePoint(Rail(10, 25), null, TrainRouteNode.Action.Pass);
        route.Record(curated);
        string[] groups = { "chain_test_rails", "chain_test_signals", "chain_test_train_a", "chain_test_train_b", "chain_test_train_c" };
        string[] routes = { "chain_test_route", "chain_test_route", "chain_test_route" };
        Play(curated, groups, routes, 3000, null, 30);
        Play(curated, groups, routes, 3000, () => ToChain((18, 20), (20, 18)), 30);
    }

    // A closed loop through straight anchors (x, z, travel direction 0 -x, 1 +z, 2 +x, 3 -z), each piece once.
    static List<(Vector3 at, int frame, int direction)> Loop(params (int x, int z, int d)[] points)
    {
        var pieces = new List<(Vector3, int, int)>();
        for (int i = 0; i < points.Length; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Length];
            var t = Track(P(a.x, a.z), a.d, P(b.x, b.z), b.d);
            int last = i == points.Length - 1 ? t.Length - 1 : t.Length;
            for (int j = i == 0 ? 0 : 1; j < last; j++) pieces.Add(t[j]);
        }
        return pieces;
    }
}
