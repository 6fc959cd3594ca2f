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
// built on cleared land at `at`. Chain scenes: a figure eight through a crossing at (20,20), line z 20 (x 13..25)
// and line x 20 (z 12..23), the north lobe round (30,14) and (24,8), the south lobe round (14,28) and (10,25).
// C chain, s plain signal (ChainTest has only those at (18,20), (22,20), (20,18), (20,22), (30,14), (10,25), all plain):
//   z 20: s (14,20)  C (18,20)  crossing  s (22,20)      x 20: s (20,14)  C (20,18)  crossing  s (20,22)
//   lobes: s (30,14), (24,8), (14,28), (10,25)
// Station: the same figure eight, crossing at (16,20), with two platform tracks (z 20 and 23) east of it.
static class SignalsChain
{
    static Vector3 o;
    static Vector3 P(int x, int z) => o + new Vector3(x, 0, z);
    static RailSignalEntity Normal => Main.data.RailSignals["rail_signal"];
    static RailSignalEntity Chain => Main.data.RailSignals["rail_chain_signal"];
    static WagonEntity[] Wagons => new[] { Main.data.Wagons["locomotive_st10"], Main.data.Wagons["wagon_st10"] };

    public static void Make(DefValueArray curated, Vector3 at)
    {
        o = at;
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
        var signals = Signals(Chain, (18, 20, 2), (20, 18, 1));
        var normal = Signals(Normal, (22, 20, 2), (20, 22, 1), (30, 14, 3), (10, 25, 3), (20, 14, 1), (24, 8, 0), (14, 28, 0), (14, 20, 2));
        for (int i = 0; i < normal.Count; i++) signals.Add(normal[i]);
        Record(curated, name + "_signals", signals);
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
        Record(curated, "station_signals", Signals(Normal, (14, 20, 2), (22, 20, 2), (23, 23, 2), (34, 20, 2), (33, 23, 2), (16, 22, 1), (6, 24, 3)));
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
        Check(curated, groups, routes, 6000, 40, null);
        Check(curated, groups, routes, 6000, 40, () => Swap(Chain, (14, 20)));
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
        Record(curated, "chain_test_signals", Signals(Normal, (18, 20, 2), (22, 20, 2), (20, 18, 1), (20, 22, 1), (30, 14, 3), (10, 25, 3)));
        Record(curated, "chain_test_train_a", Train(P(14, 20), 2, Wagons));
        Record(curated, "chain_test_train_b", Train(P(20, 12), 1, Wagons));
        Record(curated, "chain_test_train_c", Train(P(25, 20), 2, Wagons));
        var route = new TrainRoute(false) { name = "chain_test_route" };
        route.AddRoutePoint(Rail(30, 14), null, TrainRouteNode.Action.Pass);
        route.AddRoutePoint(Rail(10, 25), null, TrainRouteNode.Action.Pass);
        route.Record(curated);
        string[] groups = { "chain_test_rails", "chain_test_signals", "chain_test_train_a", "chain_test_train_b", "chain_test_train_c" };
        string[] routes = { "chain_test_route", "chain_test_route", "chain_test_route" };
        Check(curated, groups, routes, 3000, 30, null);
        Check(curated, groups, routes, 3000, 30, () => Swap(Chain, (18, 20), (20, 18)));
    }

    // As Tools.Play, frame by frame as the task sees it: stops when all trains stand after train 0 has moved
    // (the step's restart) or when every train is past `goal`. The station is built without selecting it (a
    // headless run has no station window) and the platforms against stations[0] as GetStation builds them.
    static void Check(DefValueArray curated, string[] groups, string[] routes, int frames, float goal, Action extra)
    {
        Main.World.ClearManMade();
        Main.World.build_data.ClearHistory();
        var c = new CuratedBuild();
        c.Load(curated);
        foreach (string g in groups)
        {
            if (g == "station") { Build(Main.data.Stations["small_station"], null, 0, true, c.Get(g, out _)[0].tile.Position); continue; }
            if (g == "station_platforms") Main.World.build_data.selection_dummy = Main.World.stations[0];
            c.Build(g);
            Main.World.build_data.selection_dummy = null;
        }
        for (int i = 0; i < routes.Length; i++) if (routes[i] != null && i < Main.World.trains.count) Main.World.trains[i].Navigation.SetRoute(c.GetRoute(routes[i]));
        extra?.Invoke();
        var trains = Main.World.trains;
        int f = 0;
        string end = "time out";
        for (; f < frames; f++)
        {
            Main.World.ForceUpdate(1);
            bool moving = false, done = true;
            for (int i = 0; i < trains.count; i++)
            {
                moving |= trains[i].Navigation.Speed > 0;
                done &= trains[i].Navigation.Distance_traveled > goal;
            }
            if (done) { end = "passed"; break; }
            if (!moving && trains[0].Navigation.Distance_traveled > 0) { end = "all stopped (restart)"; break; }
        }
        var d = new float[trains.count];
        for (int i = 0; i < d.Length; i++) d[i] = trains[i].Navigation.Distance_traveled;
        Console.WriteLine($"  {groups[0]}{(extra != null ? " + player" : "")}: {end} at frame {f}, distances {string.Join(" ", d.Select(x => x.ToString("0.0")))}");
    }

    static IRailsUser Rail(int x, int z) => WorldChunkHandler.GetUser(P(x, z)).GetRailsUser();

    // Signals on straight pieces, each facing the way trains run there (0 -x, 1 +z, 2 +x, 3 -z), placed where
    // the signal tool puts them (the offset position a player's swap looks for).
    static GrowArray<BuildItemSettings> Signals(RailSignalEntity entity, params (int x, int z, int d)[] at)
    {
        var get = typeof(BuildData).Assembly.GetType("Sweet_Transit.World.Build.BuildRailSignal").GetMethod("GetPosition", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static, new[] { typeof(IRailsUser), typeof(SignalDirection), typeof(int).MakeByRefType() });
        var apply = typeof(Tools).GetMethod("Apply", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        var all = new GrowArray<BuildItemSettings>(at.Length);
        foreach (var s in at)
        {
            IRailsUser rail = Rail(s.x, s.z);
            Vector3 travel = s.d switch { 0 => -Vector3.UnitX, 1 => Vector3.UnitZ, 2 => Vector3.UnitX, _ => -Vector3.UnitZ };
            bool end_ahead = Vector3.Dot(rail.Connection_end.Position - rail.User.position, travel) > 0;
            foreach (SignalDirection side in new[] { SignalDirection.Forward, SignalDirection.Backward })
            {
                var args = new object[] { rail, side, 0 };
                Vector3 position = (Vector3)get.Invoke(null, args);
                int direction = (int)args[2];
                // As RailSignalUser.GetDirection on a straight piece: 0 and 6 drive toward the rail's end.
                if ((direction == 0 || direction == 6) != end_ahead) continue;
                var item = new BuildItemSettings() { entity = entity, position = position, tile = rail.User.tile, direction = direction, world_user = rail.User };
                var built = (GrowArray<BuildItemSettings>)apply.Invoke(null, new object[] { new[] { item }, true });
                for (int i = 0; i < built.Count; i++) all.Add(built[i]);
                break;
            }
        }
        return all;
    }

    // The player's swap of placed signals to another kind (BuildRailSignal.Apply with a SignalChangeHistory).
    static void Swap(RailSignalEntity entity, params (int x, int z)[] at)
    {
        foreach (var s in at)
        {
            IRailsUser rail = Rail(s.x, s.z);
            (rail.GetSignal(SignalDirection.Forward) ?? rail.GetSignal(SignalDirection.Backward)).ChangeEntity(entity);
        }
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
