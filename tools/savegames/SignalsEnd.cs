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

// The signals tutorial's scenes for ObjRail, ObjChain, ObjMix (SignalsEndTutorial); each built on cleared land from the origin.
// ObjChain: two loops sharing the column x 24, each train up the column and round the west or the east loop in turn.
// ObjMix: a loop with a second track beside its top line, the station's platforms between the two, a road bridge.
// ObjRail: a line with two dead-end sidings, trains b and c parked on them (no route); train a shuttles on the line.
//               ===========                        z 16  siding b (train b at x 26)
//   ======================================       z 20  obj_rail_rails, train a at x 6, route x 2 <-> x 45
//                                 ==========       z 24  siding c (train c at x 42)
static class SignalsEnd
{
    public static void Make(DefValueArray curated)
    {
        ObjRail(curated);
        ObjChain(curated);
        ObjMix(curated);
    }

    static void ObjRail(DefValueArray curated)
    {
        Main.World.ClearManMade();
        var rails = Join(
            Build(Main.data.Rails[0], null, 0, true, Line(P(0, 20), 48, Vector3.UnitX)),
            BuildTrack(true, T(10, 20, 2, 18, 16, 2)),
            Build(Main.data.Rails[0], null, 0, true, Line(P(19, 16), 10, Vector3.UnitX)),
            BuildTrack(true, T(28, 20, 2, 36, 24, 2)),
            Build(Main.data.Rails[0], null, 0, true, Line(P(37, 24), 10, Vector3.UnitX)));
        Map(P(0, 14), 48, 12);
        Record(curated, "obj_rail_rails", rails);
        Record(curated, "obj_rail_signals", Join(TwoWay(8, 20), TwoWay(27, 20)));
        Record(curated, "obj_rail_train_a", Train(P(5, 20), 0, Wagons));
        Record(curated, "obj_rail_train_b", Train(P(24, 16), 0, Wagons));
        Record(curated, "obj_rail_train_c", Train(P(42, 24), 0, Wagons));
        Route(curated, "obj_rail_route", (45, 20), (2, 20));
        string[] groups = { "obj_rail_rails", "obj_rail_signals", "obj_rail_train_a", "obj_rail_train_b", "obj_rail_train_c" };
        string[] routes = { "obj_rail_route" };
        Play(curated, groups, routes, 2400);
        Play(curated, groups, routes, 2400, () => Build(Main.data.RailSignals["rail_signal"], null, 0, true, P(20, 16), P(38, 24)));
    }

    static (Vector3 at, int frame, int direction)[] T(int x, int z, int d, int tx, int tz, int td) => Track(P(x, z), d, P(tx, tz), td);

    // ObjChain: two loops sharing the column x 24 (a merge at z 14, a split at z 26), run one way: up the
    // column, round either loop and back. One-way signals at the column's entries (16,8) (32,8), its exits
    // (16,32) (32,32) and halfway round each loop (6,20) (42,20): five blocks for three trains. The route
    // alternates (34,8) and (14,8), so each train turns east and west in turn. a waits at the east entry,
    // b in the west loop's top half, c in its bottom half: a runs into the column and stops at the west
    // exit (b is there), b waits for c, and c waits for the column: all three stand. Chain signals at both
    // entries keep a out of the column until its exit is free. East first: had c's first stop been (14,8),
    // c would stand there while a and b wait, which the step takes for a jam and restarts.
    static void ObjChain(DefValueArray curated)
    {
        Main.World.ClearManMade();
        var rails = Join(
            Build(Main.data.Rails[0], null, 1, true, Line(P(24, 14), 13, Vector3.UnitZ)),
            BuildTrack(true, T(24, 26, 1, 14, 32, 0)),
            BuildTrack(true, T(14, 32, 0, 6, 20, 3)),
            BuildTrack(true, T(6, 20, 3, 14, 8, 2)),
            BuildTrack(true, T(14, 8, 2, 24, 14, 1)),
            BuildTrack(true, T(24, 26, 1, 34, 32, 2)),
            BuildTrack(true, T(34, 32, 2, 42, 20, 3)),
            BuildTrack(true, T(42, 20, 3, 34, 8, 0)),
            BuildTrack(true, T(34, 8, 0, 24, 14, 1)));
        Map(P(0, 4), 48, 32);
        Record(curated, "obj_chain_rails", rails);
        Record(curated, "obj_chain_signals", Signals("rail_signal", false, (16, 8, 2), (32, 8, 0), (16, 32, 0), (32, 32, 2), (6, 20, 3), (42, 20, 3)));
        Record(curated, "obj_chain_train_a", Train(P(34, 8), 0, Wagons));
        Record(curated, "obj_chain_train_b", Train(P(6, 24), 3, Wagons));
        Record(curated, "obj_chain_train_c", Train(P(6, 16), 3, Wagons));
        Route(curated, "obj_chain_route", (34, 8), (14, 8));
        string[] groups = { "obj_chain_rails", "obj_chain_signals", "obj_chain_train_a", "obj_chain_train_b", "obj_chain_train_c" };
        string[] routes = { "obj_chain_route", "obj_chain_route", "obj_chain_route" };
        Play(curated, groups, routes, 4800);
        Play(curated, groups, routes, 4800, () => ToChain((16, 8), (32, 8)), 30);
    }

    // ObjMix: a loop run one way (+x along the top, down the east side, -x along the bottom, up the west
    // side) with a second track z 33 beside the top line z 30 from (12,30) to (40,30); the station (29,31)
    // stands at the east end of the platforms between them (rows z 31, 32, x 22..28), and its road bridge
    // crosses both tracks at x 34 (z 28..35). No signals: the whole loop is one block, so only one of the
    // five trains can run. The player's solution: a chain signal before the split, plain signals at the
    // platforms' exits and a few plain ones round the loop.
    static void ObjMix(DefValueArray curated)
    {
        Main.World.ClearManMade();
        var rails = Join(
            Build(Main.data.Rails[0], null, 0, true, Line(P(8, 30), 33, Vector3.UnitX)),
            BuildTrack(true, T(40, 30, 2, 44, 20, 3)),
            BuildTrack(true, T(44, 20, 3, 24, 6, 0)),
            BuildTrack(true, T(24, 6, 0, 4, 20, 1)),
            BuildTrack(true, T(4, 20, 1, 8, 30, 2)),
            BuildTrack(true, T(12, 30, 2, 16, 33, 2)),
            Build(Main.data.Rails[0], null, 0, true, Line(P(17, 33), 19, Vector3.UnitX)),
            BuildTrack(true, T(36, 33, 2, 40, 30, 2)));
        Record(curated, "obj_mix_rails", rails);
        Record(curated, "obj_mix_station", Build(Main.data.Stations["small_station"], null, 0, true, P(30, 32)));
        var station = At<StationUser>(P(30, 32));
        Record(curated, "obj_mix_station_platforms", Build(Main.data.StationPlatforms["small_station_platform"], station, 0, true,
            Line(P(28, 31), 7, -Vector3.UnitX).Concat(Line(P(28, 32), 7, -Vector3.UnitX)).ToArray()));
        Record(curated, "obj_mix_station_bridge", Bridge(station, 34, 28));
        Map(P(0, 4), 48, 34);
        Record(curated, "obj_mix_train_a", Train(P(24, 30), 0, Wagons));
        Record(curated, "obj_mix_train_b", Train(P(24, 33), 0, Wagons));
        Record(curated, "obj_mix_train_c", Train(P(4, 24), 0, Wagons));
        Record(curated, "obj_mix_train_d", Train(P(30, 6), 1, Wagons));
        Record(curated, "obj_mix_train_e", Train(P(18, 6), 1, Wagons));
        var route = new TrainRoute(false) { name = "obj_mix_route" };
        route.AddRoutePoint(station, new WaitCondition(2), TrainRouteNode.Action.Visit);
        route.AddRoutePoint(Rail(24, 6), null, TrainRouteNode.Action.Pass);
        route.Record(curated);
        Console.WriteLine("  obj_mix without signals, then with the player's:");
        // Without signals the first train runs into the others after ~450 frames; headless that collision
        // throws (WagonUser.SetDirection reads the train sprite), so the check stops before it.
        string[] groups = { "obj_mix_rails", "obj_mix_station", "obj_mix_station_platforms", "obj_mix_station_bridge" };
        Play(curated, groups, new string[0], 400, () => MixTrains(curated));
        Play(curated, groups, new string[0], 4800, () =>
        {
            MixTrains(curated);
            Signals("rail_chain_signal", false, (10, 30, 2));
            Signals("rail_signal", false, (33, 30, 2), (33, 33, 2), (44, 26, 3), (44, 20, 3), (30, 6, 0), (20, 6, 0), (4, 20, 1), (4, 26, 1));
        });
    }

    // ObjMix's trains as GetObjMix builds them (Play does not know its train validation switch), all on the route.
    static void MixTrains(DefValueArray curated)
    {
        var c = new CuratedBuild();
        c.Load(curated);
        BuildTrain.avoid_validation = true;
        foreach (string t in new[] { "a", "b", "c", "d", "e" }) c.Build("obj_mix_train_" + t);
        BuildTrain.avoid_validation = false;
        for (int i = 0; i < Main.World.trains.count; i++) Main.World.trains[i].Navigation.SetRoute(c.GetRoute("obj_mix_route"));
    }

    // A road bridge of the station over both platform tracks at column x, from ramp z0 to ramp z0 + 7,
    // made as BuildBridge.UpdateDrag makes it (ramps face each other, spans take their layout frame).
    static GrowArray<BuildItemSettings> Bridge(StationUser station, int x, int z0)
    {
        var entity = Main.data.Bridges["road_bridge"];
        const int parts = 8;
        var items = new BuildItemSettings[parts];
        TileUser tile = WorldChunkHandler.GetUser(P(x, z0));
        for (int i = 0; i < parts; i++, tile = BuildRailBridge.GetNext(tile, BuildRailBridge.Direction.Right))
        {
            int direction = (int)BuildRailBridge.Direction.Right + (i >= parts - 2 ? 2 : 0);
            int frame = i == 0 || i == parts - 1 ? 0 : BridgeUser.GetVariation(tile, entity.Bridge_layout, i - 1, parts - 2);
            items[i] = new BuildItemSettings() { entity = entity, position = tile.Position, tile = tile, direction = direction, frame = frame };
        }
        // The owner is the selection dummy, as when the tutorial replays the group.
        BuildData data = Main.World.build_data;
        data.selection_dummy = station;
        data.build_cost_ui.block_tips = true;
        data.Invalidate(data.Build_id, false);
        var mode = new BuildBridge(data, entity);
        foreach (var item in items) data.Items.Add(item);
        mode.ValidateItems();
        var built = new GrowArray<BuildItemSettings>(parts);
        for (int i = 0; i < data.Items.Count; i++) if (data.Items[i].Can_build) built.Add(data.Items[i]);
        Console.WriteLine($"  road_bridge: {built.Count} of {parts} parts can be built");
        mode.Apply();
        data.build_cost_ui.block_tips = false;
        data.Invalidate(data.Build_id, false);
        data.selection_dummy = null;
        return built;
    }
}
