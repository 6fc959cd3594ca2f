using Microsoft.Xna.Framework;
using Sweet_Transit;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using Sweet_Transit.GameData;
using STVisual.DefReader;
using STVisual.Utility;
using static Tools;

// The expansion tutorial map, laid so ExpansionRailsTutorial's fixed tiles hold the rails it reads once "rails"
// is built: (155,162)[1] and (148,146)[1] the switch curves, (157,151), (157,148), (157,146) the station track.
// A line from the depot runs east along z 146 past the village and the warehouse station (platforms east of
// each: a wagon loads only beside its station) and two farms, bends south at x 148-155 and runs past the coal
// mine (factories[0]) to a loop at its end (z 169-173) that turns trains round. An east track on z 144 leaves
// the village's block at x 115 and joins the bend at x 146; the warehouse's block links up to it at x 130, east
// of a wood train standing at the warehouse, which backs out that way. A passing place on z 148 (x 132-145)
// doubles the line between the bend and the warehouse. Signals: one each way at x 116 (village | warehouse);
// eastwards on the east track (x 118, 128, 134, a chain signal at x 145); a chain signal each way at x 147,
// between the bend and the junction; westwards into the line's two tracks (x 144) and out of them (x 133); at
// (155,153) a chain signal southwards and a signal northwards. Trains meeting pass each other, and the depot's
// exit block (the village's) comes free. The coal train on routes[0]; routes[1] (coal, for the train the
// tutorial spawns from "train"), both unloading for 20 s; routes[2] (village <-> warehouse). The player adds
// the sawmill (factories[3]), plantation, storage, the station (the last station) and platforms, the station
// track x 157 z 146-151 (station_rails); "rails" then puts a switch curve beside the line's straight at
// (155,162) and at (148,146). The player links the track's south end to the first (RailsStart: trains come
// north from the end loop) and its north end to the second (RailsEnd), then splits the loop from the line with
// two signals facing north (Separate). Tiles (x, z), not to scale:
//   x 102    109 115 121    130 134 139    146 148      155 157 160
//                 .=====>===.===>======>=.   .-------.           z 144 east track, player's link
//   DDDD=====SS===|====SS=======<=======<.#*=.      |pp         z 146 line, (148,146)
//                                `===<===='                     z 148 passing place
//          SSpp    t   SSppp   PP  |QQ  c      \     |ppSSFFtt   z 147-151 stations, platforms, farms,
//        CC hhhh       WW      PP   QQ          \    |pp SSFF    station track, sawmill, plantation
//                                                #|   |           z 152-160 line x 155, link x 157
//                                                *===='           z 162 (155,162)
//                                            MMSS||               z 166-167 coal mine and station
//                                                (_)              z 169-173 end loop
// (t: "train" spawns at x 113; c: the coal train at x 138 on the east track; #: signals each way at x 147 and
// z 153; the plantation and the storage touch the sawmill at x 162 and z 149, as an expansion must.)
static class Expansion
{
    const int Size = 11;
    // Land the layout needs: west leg, passing place, bend and loop with the sawmill, south leg with the coal
    // mine, end loop.
    static readonly (int x, int z, int w, int h)[] areas = { (101, 144, 49, 4), (131, 147, 16, 2), (105, 147, 32, 5), (146, 143, 20, 20), (150, 162, 7, 10), (154, 169, 4, 5) };

    public static void Make(string outdir, uint seed)
    {
        bool found = false;
        for (uint tries = 0; tries < 2000 && !found; tries++, seed++)
        {
            NewWorld(Size, seed);
            found = areas.All(a => IsFree(a.x, a.z, a.w, a.h));
        }
        if (!found) { Console.WriteLine("no land"); Environment.Exit(2); }
        Vector3 at = new Vector3(102, 0, 144);
        Console.WriteLine($"seed {seed - 1} world {Size}x{Size} chunks, at {at}");
        var world = Main.World;

        Build(Main.data.TrainDepots[0], null, 0, true, Line(at + new Vector3(3, 0, 2), 4, -Vector3.UnitX));
        BuildTrack(true, Straight(at + new Vector3(4, 0, 2), 43, 0));
        // The east track on z 144, from the village's block to the bend, with a link up from the warehouse's.
        BuildTrack(true, Track(P(114, 146), 2, P(118, 144), 2).Skip(1).Concat(Straight(P(119, 144), 25, 2))
            .Concat(Track(P(143, 144), 2, P(147, 146), 2).Skip(1).SkipLast(1)).Concat(Track(P(129, 146), 2, P(133, 144), 2).Skip(1).SkipLast(1)).ToArray());
        // The bend from the west leg (x 148 stays straight: the switch) to the south leg (straight from z 158).
        BuildTrack(true, Track(P(148, 146), 2, P(155, 158), 1).Skip(1).ToArray());
        BuildTrack(true, Straight(P(155, 159), 10, 1));
        // The passing place: a second track beside the line from x 145 down to z 148 and back up at x 132.
        BuildTrack(true, Track(P(146, 146), 0, P(142, 148), 0).Skip(1).Concat(Track(P(142, 148), 0, P(131, 146), 0).Skip(1).SkipLast(1)).ToArray());
        // A loop at the south leg's end turns trains round past the coal mine, so a train from the line comes
        // back north to the switch the station track is linked to (RailsStart).
        BuildTrack(true, Track(P(155, 168), 1, P(155, 168), 3).Skip(1).SkipLast(1).ToArray());
        // The stations in this order: the village's and the warehouse's come first, as the
        // tutorial looks them up from slot 0 on.
        Build(Main.data.Stations["small_station"], null, 0, true, at + new Vector3(8, 0, 4));
        Build(Main.data.Stations["small_station"], null, 0, true, at + new Vector3(20, 0, 4));
        Build(Main.data.Stations["small_station"], null, 0, true, P(154, 167));
        Build(Main.data.Factories["coal_mine"], null, 0, true, P(152, 167));
        // Platforms east of the village's and the warehouse's stations: a wagon loads and unloads only beside
        // its station, and a train stops with its front at the platforms' far end (two station tiles alone
        // hold only a coal train's locomotive).
        Build(Main.data.StationPlatforms["small_station_platform"], At<StationUser>(at + new Vector3(8, 0, 4)), 0, true, Line(P(111, 147), 2, Vector3.UnitX));
        Build(Main.data.StationPlatforms["small_station_platform"], At<StationUser>(at + new Vector3(20, 0, 4)), 0, true, Line(P(123, 147), 3, Vector3.UnitX));
        Build(Main.data.Factories["potato_farm"], null, 0, true, at + new Vector3(26, 0, 6));
        Build(Main.data.Factories["wheat_farm"], null, 0, true, at + new Vector3(32, 0, 6));
        Build(Main.data.Warehouses[0], null, 0, true, at + new Vector3(20, 0, 6));
        Build(Main.data.CityHalls["village_hall"], null, 0, true, at + new Vector3(6, 0, 7));
        var hall = At<CityHallUser>(at + new Vector3(6, 0, 7));
        Build(Main.data.Roads["dirt_road"], hall, 0, true, Line(at + new Vector3(4, 0, 5), 9, Vector3.UnitX));
        Build(Main.data.ResidentialBuildings["laborer_residential"], hall, 0, true, Line(at + new Vector3(8, 0, 6), 4, Vector3.UnitX));
        // Signals face one way (a signalled rail is entered only on a signal's side): one each way between the
        // village's and the warehouse's blocks; eastwards on the east track; westwards into and out of the
        // line's two tracks west of the bend, where trains bound for the warehouse wait side by side. A chain
        // signal lets a train pass only when the block past the next signal is free too: from the east track,
        // eastwards at x 147 and southwards at (155,153) a train goes through the junction and the bend onto
        // the single track to the end loop only when it can go through to its stop or the station track, so
        // none waits there for a train coming back. Westwards at x 147 a train from the bend or the station
        // track goes on only when one of the line's two tracks is free: a train stopped at a chain signal looks
        // for its path again and takes the free track (at a plain signal it waits for the track it chose when
        // it left its station). Each block a train waits in holds a whole wood train (7.5 tiles): the east
        // track's blocks x 118-128 and x 134-145 keep its tail out of the village's and the warehouse's.
        Build(Main.data.RailSignals["rail_signal"], null, 0, true, at + new Vector3(14, 0, 2));
        Build(Main.data.RailSignals["rail_signal"], null, 4, true, at + new Vector3(14, 0, 2));
        Signals("rail_signal", false, (118, 144, 2), (128, 144, 2), (134, 144, 2), (144, 146, 0), (133, 146, 0), (155, 153, 3));
        Signals("rail_chain_signal", false, (155, 153, 1), (147, 146, 2), (147, 146, 0));
        Diagonal("rail_chain_signal", 145, 145, new Vector3(1, 0, 1));
        Diagonal("rail_signal", 144, 147, new Vector3(-1, 0, 1));
        Diagonal("rail_signal", 133, 147, new Vector3(-1, 0, -1));
        world.ForceUpdate(10);

        var village_station = At<StationUser>(at + new Vector3(8, 0, 4));
        var warehouse_station = At<StationUser>(at + new Vector3(20, 0, 4));
        var coal_station = At<StationUser>(P(154, 167));
        Console.WriteLine($"factories[0] {world.factories[0].entity.name}, count {world.factories.count}; village station attached {Attached(village_station)}, warehouse station {Attached(warehouse_station)}, coal station {Attached(coal_station)}, depots {world.depots.count}");

        // The coal trains unload for 20 s: until empty, a train would stand in the warehouse's block for ever
        // once the warehouse is full.
        var coal = CargoRoute(coal_station, warehouse_station, new WaitCondition(20));
        var coal2 = CargoRoute(coal_station, warehouse_station, new WaitCondition(20));
        var people = SwapRoute(village_station, warehouse_station);

        // The coal train, in the segment east of the second signal; "train" is spawned west of the first.
        var curated = new DefValueArray("", 0, "");
        var trains = new DefValueArray("", 0, "");
        Record(trains, "coal", Train(P(138, 144), 0, Main.data.Wagons["locomotive_st10"], Main.data.Wagons["wagon_box_b10"]));
        var c = new CuratedBuild();
        c.Load(trains);
        c.Build("coal");
        c.last_train?.Navigation.SetRoute(coal);
        Record(curated, "train", Train(at + new Vector3(11, 0, 2), 0, Main.data.Wagons["locomotive_st10"], Main.data.Wagons["wagon_box_b10"]));
        Console.WriteLine($"routes {world.routes.Count} trains {world.trains.count}; coal station -> warehouse path {TrainPathFinding.PathFind(null, Rail(155, 167, 0).Connection_start, warehouse_station) != null}, back {TrainPathFinding.PathFind(null, Rail(122, 146, 0).Connection_end, coal_station) != null}");
        // The save opens looking at the line between the warehouse and the bend (a new world looks at its centre).
        world.camera.look_at_position = P(135, 150);

        SaveTutorial(new Sweet_Transit.World.Tutorial.ExpansionTutorialSystem(), "TutorialExpansion", outdir);

        // The player's groups, each built after the save so the next one validates.
        PlayerGroups((name, items) => Record(curated, name, items));
        world.ForceUpdate(5);
        Console.WriteLine($"sawmill factories[3] {world.factories[3]?.entity.name}, last station attached {Attached(world.stations.GetLast())}");
        SaveCurated(curated, Path.Combine(outdir, "tutorial_expansion.txt"));

        // The checks run on the bundled save as the tutorial loads it, with the player's groups built again
        // (the rail groups from the recording, as the tutorial builds "rails").
        WorldMaker.Load(new STMG.Utility.ReadingStream(WorldMaker.Decode(File.ReadAllBytes(Path.Combine(outdir, "TutorialExpansion.save")))));
        world = Main.World;
        var groups = new CuratedBuild();
        using (var stream = File.OpenRead(Path.Combine(outdir, "tutorial_expansion.txt"))) groups.Load(stream);
        PlayerGroups((name, items) => { }, groups);
        world.ForceUpdate(5);
        Console.WriteLine($"loaded and built again: factories {world.factories.count}, [0] {world.factories[0]?.entity.name}, [3] {world.factories[3]?.entity.name}; stations {world.stations.count}, last attached {Attached(world.stations.GetLast())}; routes {world.routes.Count} trains {world.trains.count}");
        Check();
        Map(P(100, 142), 67, 30);
        // The tutorial's trains together: the coal train, "train" on routes[1] (step 5), a passenger train on
        // the route between the village's station and the new one (step 21: GetRoutePeople asks for those two)
        // and a wood train (step 23) from the depot, ordered 120 s in (other times give the trains other
        // meetings); each must keep moving, and the depot's exit must come free for the next train.
        groups.Build("train");
        groups.last_train.Navigation.SetRoute(world.routes[1]);
        var depot = world.depots.GetFirst();
        depot.queue.Add(new TrainQueueItem(new WagonList(new WagonItem(Main.data.Wagons["locomotive_st10"]), new WagonItem(Main.data.Wagons["wagon_st10"]))) { route = SwapRoute(At<StationUser>(P(110, 148)), world.stations.GetLast()) });
        var flat = new WagonItem(Main.data.Wagons["wagon_flat_f10"]);
        var wood = new TrainQueueItem(new WagonList(new WagonItem(Main.data.Wagons["locomotive_st10"]), flat, flat, flat)) { route = WoodRoute(world.stations.GetLast(), At<StationUser>(P(122, 148))) };
        // The minute each train last moved: one standing still through the last 5 minutes has stopped for good.
        var moved = new Dictionary<int, (float distance, int minute)>();
        for (int minute = 1; minute <= 20; minute++)
        {
            if (minute == 3) depot.queue.Add(wood);
            world.ForceUpdate(3600);
            var line = new System.Text.StringBuilder($"min {minute,2} depot exit free {!depot.Connection_start.signal_segment.Reserved}, queue {depot.queue.Count}:");
            for (int i = 0; i < world.trains.Capacity; i++)
                if (world.trains[i] is Train t)
                {
                    Vector3 front = t.GetCameraTrackPosition();
                    float distance = t.Navigation.Distance_traveled;
                    if (!moved.TryGetValue(i, out var last) || last.distance != distance) moved[i] = (distance, minute);
                    line.Append($" [{i} ({front.X:0},{front.Z:0}) {t.Navigation.State} stop {t.Navigation.Current_node_id} dist {distance:0} cargo {t.wagons.Sum(w => w.Goods?.Amount ?? 0)}]");
                }
            Console.WriteLine(line);
        }
        var stopped = moved.Where(m => m.Value.minute <= 15).Select(m => m.Key).ToArray();
        if (stopped.Length > 0) { Console.WriteLine($"trains stopped for good since minute 15 or earlier: {string.Join(" ", stopped)}"); Environment.Exit(1); }
        Console.WriteLine("saved " + outdir);
    }

    // The sawmill, plantation, storage, station and platforms (the structures are built directly: a replayed
    // station selects itself, which opens its panel); the station track and the switch curves, from
    // `replay` when given (CuratedBuild.Build as the tutorial uses it), else recorded as validated first.
    static void PlayerGroups(Action<string, GrowArray<BuildItemSettings>> record, CuratedBuild replay = null)
    {
        record("sawmill", Build(Main.data.Factories["sawmill"], null, 0, true, P(161, 151)));
        var sawmill = At<FactoryUser>(P(161, 151));
        record("sawmill_plantation", Build(Main.data.Plantations["sawmill_plantation"], sawmill, 0, true, P(162, 151)));
        record("sawmill_storage", Build(Main.data.FactoryExpansion["sawmill_storage_expansion"], sawmill, 0, true, P(161, 149)));
        record("station", Build(Main.data.Stations["small_station"], null, 0, true, P(159, 151)));
        var wood_station = At<StationUser>(P(159, 151));
        record("station_platforms", Build(Main.data.StationPlatforms["small_station_platform"], wood_station, 0, true, Line(P(158, 147), 3, Vector3.UnitZ)));
        if (replay == null)
        {
            record("station_rails", BuildTrack(false, Straight(P(157, 146), 6, 1)));
            // The switches the player links the new track to: curves beside the line's straights.
            record("rails", BuildTrack(false, (P(155, 162), 2, 0), (P(148, 146), 3, 2)));
        }
        replay?.Build("station_rails");
        replay?.Build("rails");
    }

    // A signal on the diagonal rail at (x, z) that trains travelling `travel` pass. Tools.Signals tells the
    // sides apart by a straight piece's directions; on a diagonal, 1 and 7 drive toward the rail's end
    // (RailSignalUser.GetDirection).
    static void Diagonal(string signal, int x, int z, Vector3 travel)
    {
        var get = typeof(BuildData).Assembly.GetType("Sweet_Transit.World.Build.BuildRailSignal").GetMethod("GetPosition", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static, new[] { typeof(IRailsUser), typeof(SignalDirection), typeof(int).MakeByRefType() });
        IRailsUser rail = Rail(x, z, 0);
        bool end_ahead = Vector3.Dot(rail.Connection_end.Position - rail.User.position, travel) > 0;
        foreach (SignalDirection side in new[] { SignalDirection.Forward, SignalDirection.Backward })
        {
            var args = new object[] { rail, side, 0 };
            get.Invoke(null, args);
            int direction = (int)args[2];
            if ((direction == 1 || direction == 7) != end_ahead) continue;
            Build(Main.data.RailSignals[signal], null, direction, true, P(x, z));
            return;
        }
    }

    // The wood route as the tutorial's route step accepts it: load at the new station, unload at the warehouse,
    // each stop with one wait condition (ConditionsMatch), 20 s as the route window adds one.
    static TrainRoute WoodRoute(StationUser from, StationUser to)
    {
        var route = new TrainRoute(true);
        route.AddRoutePoint(from, new WaitCondition(20), TrainRouteNode.Action.Load);
        route.AddRoutePoint(to, new WaitCondition(20), TrainRouteNode.Action.Unload);
        return route;
    }

    // What ExpansionRailsTutorial finds at its fixed tiles, before and after the player's links and signals.
    static void Check()
    {
        string D(IRailsUser r) => r == null ? "null" : $"v{r.Variation}d{r.Direction}";
        bool Path(RailsConnection from, IRailsUser to) => TrainPathFinding.PathFind(null, from, to, null) != null;
        var start = Rail(155, 162, 1); var start_to = Rail(157, 151, 0);
        var end_from = Rail(157, 146, 0); var end = Rail(148, 146, 1);
        var middle = Rail(157, 148, 0);
        Console.WriteLine($"fixed tiles: (155,162)[1] {D(start)} [0] {D(Rail(155, 162, 0))}, (157,151) {D(start_to)}, (157,146) {D(end_from)}, (148,146)[1] {D(end)} [0] {D(Rail(148, 146, 0))}, (157,148) {D(middle)}");
        if (start == null || start_to == null || end_from == null || end == null || middle == null) return;
        Console.WriteLine($"arrows: start {start.Connection_end.Position} -> {start_to.Connection_end.Position}, end {end_from.Connection_start.Position} -> {end.Connection_end.Position}");
        bool start_before = Path(start.Connection_end, start_to), end_before = Path(end_from.Connection_start, end);
        // The player's links, as the rail tool would lay them between the arrows.
        Link(P(157, 151), 1, P(155, 163), 1);
        bool start_after = Path(start.Connection_end, start_to), end_before2 = Path(end_from.Connection_start, end);
        Link(P(157, 146), 3, P(147, 146), 0);
        bool end_after = Path(end_from.Connection_start, end);
        Main.World.ForceUpdate(5);
        Console.WriteLine($"RailsStart path before {start_before} after {start_after}; RailsEnd path before {end_before}/{end_before2} after {end_after}");
        var rails = new[] { start, middle, end };
        Console.WriteLine($"Separate before signals {Separated(rails)}");
        // Signals the trains pass northwards (the way both of Separate's paths run): on the link south of
        // the station track by the curve (a wood train fits between them) and on the curve north of it
        // (directions as the signal tool gives them).
        Build(Main.data.RailSignals["rail_signal"], null, 2, true, P(157, 159), P(157, 145));
        Main.World.ForceUpdate(5);
        Console.WriteLine($"Separate after signals {Separated(rails)}");
    }

    // SeparateCompleted's test without its UI side effects.
    static bool Separated(IRailsUser[] rails)
    {
        for (int i = 1; i < rails.Length; i++)
            if (rails[i].Connection_end.signal_segment == rails[i - 1].Connection_end.signal_segment) return false;
        return TrainPathFinding.PathFind(null, rails[0].Connection_end, rails[1], null) != null
            && TrainPathFinding.PathFind(null, rails[1].Connection_start, rails[2], null) != null;
    }

    // Lays the track Track finds, leaving out the pieces already standing.
    static void Link(Vector3 from, int direction, Vector3 to, int to_direction)
    {
        var pieces = Track(from, direction, to, to_direction).Where(p => !Exists(p)).ToArray();
        Console.WriteLine($"  link: {string.Join(" ", pieces.Select(p => $"({p.at.X},{p.at.Z})v{p.frame}d{p.direction}"))}");
        BuildTrack(true, pieces);
    }

    static bool Exists((Vector3 at, int frame, int direction) p)
    {
        TileUser tile = WorldChunkHandler.GetUser(p.at);
        for (int i = 0; tile.GetRailsUser(i) != null; i++)
            if (RailsUser.Match(tile.GetRailsUser(i), p.frame, p.direction)) return true;
        return false;
    }

    static IRailsUser Rail(int x, int z, int i) => WorldChunkHandler.GetUser(new Point(x, z)).GetRailsUser(i);

    static Vector3 P(int x, int z) => new Vector3(x, 0, z);

    static (Vector3 at, int frame, int direction)[] Straight(Vector3 from, int length, int direction) =>
        Line(from, length, direction % 2 == 0 ? Vector3.UnitX : Vector3.UnitZ).Select(p => (p, 0, direction)).ToArray();

    // What the tutorial's station look-ups see (GetAttached is internal to the game).
    static string Attached(StationUser station) =>
        typeof(StationUser).GetMethod("GetAttached", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(station, null)?.GetType().Name;
}
