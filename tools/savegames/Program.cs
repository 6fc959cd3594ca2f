// Makes the saves and recordings bundled in assets/Savegames with the game's own new-world, build, record and
// save code, started headless as the tests start it. Output goes to the game's save folder (under
// $XDG_CONFIG_HOME) or the folder given. From the repository root:
//   dotnet run --project tools/savegames -- world Background 8 1234      (a generated world, 8x8 chunks)
//   dotnet run --project tools/savegames -- basics <folder> 33           (TutorialBasics.save, tutorial_basics.txt)
//   dotnet run --project tools/savegames -- village <folder> 33          (TutorialVillage.save, TutorialVillageSta.save, tutorial_village.txt)
//   dotnet run --project tools/savegames -- expansion <folder> 100       (TutorialExpansion.save, tutorial_expansion.txt)
//   dotnet run --project tools/savegames -- signals <folder> 33          (TutorialSignals.save, tutorial_signals.txt: every step's scene, each
//                                                                      checked without and with the player's signals)
//   dotnet run --project tools/savegames -- scenario <folder> 5          (ScenarioFirstLine.save: two train spawners to join by rail)
//   dotnet run --project tools/savegames -- curated <file.txt>...        (an empty recording: tutorial_tasks.txt, which nothing reads)
//   dotnet run --project tools/savegames -- check <save> <recording> [group...]  (loads a save, lists the groups; none: replays the Basics groups)
using Microsoft.Xna.Framework;
using Sweet_Transit;
using Sweet_Transit.Entity;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using Sweet_Transit.World.Tutorial;
using Sweet_Transit.GameData;
using STVisual.DefReader;
using STVisual.Utility;

static class Program
{
    static void Main(string[] args)
    {
        if (args[0] == "curated")
        {
            for (int i = 1; i < args.Length; i++)
                new CuratedBuild().Save(args[i]);
            return;
        }
        GameSettings.TryGetLanguage();
        // As Program.Main does before its headless run: a worker's error is recorded under this lock.
        Sweet_Transit.Helper.ErrorHandler.mutex = new();
        Sweet_Transit.Main.InitialiseForTests();
        if (args[0] == "world") World(args[1], int.Parse(args[2]), uint.Parse(args[3]));
        if (args[0] == "basics") Basics.Make(args[1], uint.Parse(args[2]));
        if (args[0] == "village") Village.Make(args[1], uint.Parse(args[2]));
        if (args[0] == "expansion") Expansion.Make(args[1], uint.Parse(args[2]));
        if (args[0] == "signals") Signals.Make(args[1], uint.Parse(args[2]));
        if (args[0] == "scenario") Scenario.Make(args[1], uint.Parse(args[2]));
        if (args[0] == "check") Check(args[1], args[2], args[3..]);
    }

    // A new world as the new-game screen makes it: the first rules and terrain generator, size x size chunks.
    static void World(string name, int size, uint seed)
    {
        Tools.NewWorld(size, seed);
        WorldMaker.Save(Sweet_Transit.Main.World, name, false, false);
        Console.WriteLine("saved " + Data.GetSaveGamePath() + name + ".save");
    }

    // Loads a bundled-to-be save and replays one curated group in it.
    static void Check(string save, string curated, string[] groups)
    {
        WorldMaker.Load(new STMG.Utility.ReadingStream(WorldMaker.Decode(File.ReadAllBytes(save))));
        var world = Sweet_Transit.Main.World;
        Console.WriteLine($"loaded: cities {world.cities.count} factories {world.factories.count} routes {world.routes.Count} trains {world.trains.count} tutorial {world.Tutorial.GetType().Name}");
        var c = new CuratedBuild();
        using (var s = File.OpenRead(curated)) c.Load(s);
        Console.WriteLine($"stations[0] {world.stations[0]?.Name ?? "free"}, route users {string.Join(" ", Enumerable.Range(0, world.routes.Count).Select(i => world.routes[i].Users.Count))}");
        foreach (string g in groups.Length > 0 ? groups : new[] { "residences", "roads", "train_wood", "train_passengers" })
        {
            var items = c.Get(g, out bool rem);
            Console.WriteLine($"{g}: {items?.Count}");
        }
        if (groups.Length > 0) return;
        c.Build("train_wood");
        Console.WriteLine($"train_wood -> {c.last_train?.wagons.Length} wagons, last {c.last_train?.wagons[^1].entity.name}");
        c.Build("train_passengers");
        Console.WriteLine($"train_passengers -> {c.last_train?.wagons.Length} wagons, trains {world.trains.count}");
    }
}

static class Tools
{
    public static Vector3[] Line(Vector3 from, int length, Vector3 step)
    {
        var line = new Vector3[length];
        for (int i = 0; i < length; i++) line[i] = from + i * step;
        return line;
    }

    // Track from a straight piece on `from` (direction 0-3 as the rail tool's path search takes it: 0 -x, 1 +z,
    // 2 +x, 3 -z) to a straight piece on `to` leaving in `to_direction`, found with the rail tool's own
    // neighbour rules (BuildRails.GetNeighbours: straight, diagonal and the two curve pieces). Returns the
    // rail items (frame = piece kind) from `from` to `to`, both included, to hand to Build.
    public static (Vector3 at, int frame, int direction)[] Track(Vector3 from, int direction, Vector3 to, int to_direction)
    {
        var neighbours = typeof(BuildRails).GetMethod("GetNeighbours", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        TileUser goal = WorldChunkHandler.GetUser(to);
        var open = new PriorityQueue<BuildRailsPathNode, float>();
        var seen = new HashSet<(TileUser, int, int, byte)>();
        var first = new BuildRailsPathNode() { tile = WorldChunkHandler.GetUser(from), direction = direction, variation = 0 };
        open.Enqueue(first, 0);
        while (open.TryDequeue(out var node, out _))
        {
            if (node.tile == goal && node.variation == 0 && node.direction == to_direction)
            {
                var result = new List<(Vector3, int, int)>();
                for (var n = node; n != null; n = n.parent) result.Insert(0, (n.tile.Position, n.variation, n.direction));
                return result.ToArray();
            }
            if (!seen.Add((node.tile, node.variation, node.direction, node.sides)) || seen.Count > 200000) continue;
            foreach (var next in (BuildRailsPathNode[])neighbours.Invoke(null, new object[] { node }) ?? Array.Empty<BuildRailsPathNode>())
            {
                next.parent = node;
                next.path_cost = node.path_cost + (next.variation == 0 ? 1f : next.variation == 1 ? 1.414f : 1.5f);
                open.Enqueue(next, next.path_cost + BuildRails.GetPreciseTargetDistance(next.tile.Position, goal.Position));
            }
        }
        throw new InvalidOperationException($"no track from {from} to {to}");
    }

    // Builds track pieces as the rail tool leaves them for Apply (tile, piece kind, direction).
    public static GrowArray<BuildItemSettings> BuildTrack(bool apply, params (Vector3 at, int frame, int direction)[] pieces)
    {
        var items = new BuildItemSettings[pieces.Length];
        for (int i = 0; i < items.Length; i++)
        {
            TileUser tile = WorldChunkHandler.GetUser(pieces[i].at);
            items[i] = new BuildItemSettings() { entity = Main.data.Rails[0], position = tile.Position, tile = tile, direction = pieces[i].direction, frame = pieces[i].frame };
        }
        return Apply(items, apply);
    }

    public static T At<T>(Vector3 at) where T : class => WorldChunkHandler.GetUser(at).objects.Locked as T;

    // As tests/WorldDriver.Build: the entity's build mode validates the items; apply=false keeps them
    // only as the validated items (for recording).
    public static GrowArray<BuildItemSettings> Build(EntityWithCost entity, WorldUser owner, int direction, bool apply, params Vector3[] positions)
    {
        var items = new BuildItemSettings[positions.Length];
        for (int i = 0; i < items.Length; i++)
        {
            TileUser tile = WorldChunkHandler.GetUser(positions[i]);
            WorldUser rail = entity is RailSignalEntity ? tile.GetRailsUser()?.User : null;
            Vector3 position = entity is StructureEntity se ? BuildStructure.GetPosition(tile.Position, direction, se) : tile.Position;
            // A platform keeps its tile's variation (a new one would redraw the ground, which needs the sprites).
            int frame = entity is StationPlatformEntity ? tile.Variation : 0;
            items[i] = new BuildItemSettings() { entity = entity, position = position, tile = tile, direction = direction, world_user = rail, buffer = owner?.position, frame = frame };
        }
        return Apply(items, apply);
    }

    static GrowArray<BuildItemSettings> Apply(BuildItemSettings[] items, bool apply)
    {
        EntityWithCost entity = items[0].entity;
        BuildData data = Main.World.build_data;
        data.build_cost_ui.block_tips = true;
        data.Invalidate(data.Build_id, false);
        IBuildMode mode = BuildByHistory.GetBuildByEntity(entity, items[0].tile);
        if (mode is BuildStructure structure) structure.dont_select = true;
        foreach (BuildItemSettings item in items) data.Items.Add(item);
        mode.ValidateItems();
        var result = new GrowArray<BuildItemSettings>(data.Items.Count);
        for (int i = 0; i < data.Items.Count; i++) result.Add(data.Items[i]);
        int bad = 0;
        for (int i = 0; i < data.Items.Count; i++) if (!data.Items[i].Can_build && !data.Items[i].dummy) bad++;
        if (bad > 0) Console.WriteLine($"  {entity.name}: {bad} of {data.Items.Count} items can't be built");
        if (apply) mode.Apply();
        data.build_cost_ui.block_tips = false;
        data.Invalidate(data.Build_id, false);
        return result;
    }

    // The wagon items a train is recorded with (what CuratedBuild writes of a wagon: position on a rail,
    // entity, direction, buffer side); the wagon tool's preview needs the sprites, which a headless run
    // has not loaded, so the items are made as the tool leaves them for Apply.
    public static GrowArray<BuildItemSettings> Train(Vector3 at, int direction, params WagonEntity[] wagons)
    {
        var recorded = new GrowArray<BuildItemSettings>(wagons.Length);
        TileUser tile = WorldChunkHandler.GetUser(at);
        foreach (var wagon in wagons)
            recorded.Add(new BuildItemSettings() { entity = wagon, position = tile.Position, tile = tile, direction = direction, world_user = tile.GetRailsUser()?.User, buffer = 0.5f, buffer_bool = direction % 2 == 0 });
        return recorded;
    }

    // A scene as the signals tutorial sets it up: the land cleared (SetBuildStep), the recorded groups built
    // in order (BuildGroup), then each train i given the route routes[i] (null: none). `extra` is built before
    // the trains run (a player's signals). Runs `frames` frames; with a goal, frame by frame as a step's task
    // sees it, stopping when every train is past `goal` or when all stand after train 0 has moved (the step's
    // restart). Prints and returns each train's distance, after waiting for the train validation the last
    // frame queued on a worker, so the next scene's clearing doesn't run beside it.
    public static float[] Play(DefValueArray curated, string[] groups, string[] routes, int frames, Action extra = null, float goal = 0)
    {
        Main.World.ClearManMade();
        Main.World.build_data.ClearHistory();
        var c = new CuratedBuild();
        c.Load(curated);
        foreach (string g in groups) BuildGroup(c, g);
        var trains = Main.World.trains;
        for (int i = 0; i < routes.Length && i < trains.count; i++)
            if (routes[i] != null) trains[i].Navigation.SetRoute(c.GetRoute(routes[i]));
        extra?.Invoke();
        int f = 0;
        string end = "time out";
        for (; f < frames; f++)
        {
            Main.World.ForceUpdate(1);
            if (goal <= 0) continue;
            bool moving = false, done = true;
            for (int i = 0; i < trains.count; i++)
            {
                moving |= trains[i].Navigation.Speed > 0;
                done &= trains[i].Navigation.Distance_traveled > goal;
            }
            if (done) { end = "passed"; break; }
            if (!moving && trains[0].Navigation.Distance_traveled > 0) { end = "all stopped (restart)"; break; }
        }
        var result = new float[trains.count];
        for (int i = 0; i < result.Length; i++) result[i] = trains[i].Navigation.Distance_traveled;
        Console.WriteLine($"  {groups[0]}{(extra != null ? " + player" : "")}: {(goal > 0 ? $"{end} at frame {f}, " : "")}distances {string.Join(" ", result.Select(d => d.ToString("0.0")))}");
        Sweet_Transit.Threading.ThreadWorker.Tasks.Flush(true);
        return result;
    }

    // One recorded group built as the tutorials build it. A station is built holding Ctrl, which keeps
    // BuildStructure.Apply from selecting it (headless its window can't be made); its platforms and bridge are
    // built against it as the selection dummy.
    public static void BuildGroup(CuratedBuild c, string g)
    {
        var ctrl = typeof(STMG.Utility.InputKey).GetProperty("Ctrl");
        var items = c.Get(g, out _);
        bool station = items?.Count > 0 && items[0].entity is StationEntity;
        if (g.EndsWith("_platforms") || g.EndsWith("_bridge")) Main.World.build_data.selection_dummy = Main.World.stations[0];
        if (station) ctrl.SetValue(Main.keys, true);
        c.Build(g);
        if (station) ctrl.SetValue(Main.keys, false);
        Main.World.build_data.selection_dummy = null;
    }

    // The signals tutorial's scenes are built on free land from `origin`; P is a tile of it, Rail that tile's rail.
    public static Vector3 origin;
    public static Vector3 P(int x, int z) => origin + new Vector3(x, 0, z);
    public static IRailsUser Rail(int x, int z) => WorldChunkHandler.GetUser(P(x, z)).GetRailsUser();
    public static WagonEntity[] Wagons => new[] { Main.data.Wagons["locomotive_st10"], Main.data.Wagons["wagon_st10"] };

    public static GrowArray<BuildItemSettings> Join(params GrowArray<BuildItemSettings>[] parts)
    {
        var all = new GrowArray<BuildItemSettings>(64);
        foreach (var part in parts)
            for (int i = 0; i < part.Count; i++) all.Add(part[i]);
        return all;
    }

    // Signals, each (x, z, d) on the rail at P(x, z) letting trains pass the way d (0 -x, 1 +z, 2 +x, 3 -z), on
    // straight, diagonal or curved pieces, with the direction BuildRailSignal.GetPosition gives that side (as
    // RailSignalUser.GetDirection: 0 and 6 drive toward the rail's end; along x 0 and 4, along z 6 and 2).
    // beside: at the position the signal tool puts it (the one a player's swap looks for), else at the tile's.
    public static GrowArray<BuildItemSettings> Signals(string signal, bool beside, params (int x, int z, int d)[] at)
    {
        var get = typeof(BuildData).Assembly.GetType("Sweet_Transit.World.Build.BuildRailSignal").GetMethod("GetPosition", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static, new[] { typeof(IRailsUser), typeof(SignalDirection), typeof(int).MakeByRefType() });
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
                if ((direction == 0 || direction == 6) != end_ahead) continue;
                var item = new BuildItemSettings() { entity = Main.data.RailSignals[signal], position = beside ? position : rail.User.tile.Position, tile = rail.User.tile, direction = direction, world_user = rail.User };
                all = Join(all, Apply(new[] { item }, true));
                break;
            }
        }
        return all;
    }

    // A basic signal for each way on a piece of a line along x (directions 0 and 4).
    public static GrowArray<BuildItemSettings> TwoWay(int x, int z) => Signals("rail_signal", false, (x, z, 2), (x, z, 0));

    // The player's swap of the signals on these rails to chain signals, as BuildRailSignal.Apply does it.
    public static void ToChain(params (int x, int z)[] at)
    {
        foreach (var p in at)
            foreach (var side in new[] { SignalDirection.Forward, SignalDirection.Backward })
                Rail(p.x, p.z).GetSignal(side)?.ChangeEntity(Main.data.RailSignals["rail_chain_signal"]);
    }

    // A route visiting the rails at P(x, z) in turn, waiting at each.
    public static void Route(DefValueArray curated, string name, params (int x, int z)[] points)
    {
        var route = new TrainRoute(false) { name = name };
        foreach (var (x, z) in points)
            route.AddRoutePoint(Rail(x, z), new WaitCondition(2), TrainRouteNode.Action.Visit);
        route.Record(curated);
        Console.WriteLine($"  recorded {name}: {route.Count}");
    }

    // One named group per recording, as the tutorials ask for it by name (CuratedBuild.Get).
    public static void Record(DefValueArray into, string name, GrowArray<BuildItemSettings> items)
    {
        var c = new CuratedBuild();
        c.Record(items.GetReadOnly());
        var data = (DefValueArray)typeof(CuratedBuild).GetField("data", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(c);
        var group = data.Children[0];
        group.Name = name;
        into.Children.Add(group);
        Console.WriteLine($"  recorded {name}: {group.Children.Count}");
    }

    public static void SaveCurated(DefValueArray data, string path)
    {
        var c = new CuratedBuild();
        c.Load(data);
        c.Save(path);
    }

    // Saves the world as a bundled tutorial save into outdir; with a tutorial system, it is the world's tutorial.
    public static void SaveTutorial(ITutorialSystem system, string name, string outdir)
    {
        if (system != null)
        {
            Main.World.tutorial = true;
            typeof(GameWorld).GetProperty("Tutorial").SetValue(Main.World, system);
        }
        WorldMaker.Save(Main.World, name, false, false);
        File.Copy(Data.GetSaveGamePath() + name + ".save", Path.Combine(outdir, name + ".save"), true);
    }

    // A goods route as the route window makes it: load until full at `from`, unload until empty at `to` (or
    // with the `unload` condition given).
    public static TrainRoute CargoRoute(StationUser from, StationUser to, ITrainRouteCondition unload = null)
    {
        var route = new TrainRoute(true);
        route.AddRoutePoint(from, new CargoCondition(1, false), TrainRouteNode.Action.Load);
        route.AddRoutePoint(to, unload ?? new CargoCondition(0, true), TrainRouteNode.Action.Unload);
        return route;
    }

    // A passenger route: swap at both stations after 20 seconds.
    public static TrainRoute SwapRoute(StationUser a, StationUser b)
    {
        var route = new TrainRoute(true);
        route.AddRoutePoint(a, new WaitCondition(20), TrainRouteNode.Action.Swap);
        route.AddRoutePoint(b, new WaitCondition(20), TrainRouteNode.Action.Swap);
        return route;
    }

    public static void NewWorld(int size, uint seed)
    {
        var settings = new NewWorldSettings(Main.data.GameRules[0], Main.data.AdvancedTerrainGenerators[0], size, size, seed);
        settings.Generator.Reset();
        WorldChunkHandler.New_world_width = settings.Width * Chunk.chunk_size;
        WorldChunkHandler.New_world_length = settings.Length * Chunk.chunk_size;
        if (settings.dirty) settings.Generator.Unload();
        WorldMaker.NewWorld(settings);
        Main.World.time.real_time_of_day = Sweet_Transit.UIPresets.MainMenu.NewGame.Time_of_day;
    }

    public static bool IsFree(int x, int z, int width, int length)
    {
        for (int i = 0; i < width; i++)
            for (int j = 0; j < length; j++)
            {
                TileUser tile = WorldChunkHandler.GetUserOrNull(new Vector3(x + i, 0, z + j));
                if (tile == null || tile.Is_water || tile.Is_mountain || tile.objects.Locked != null || tile.Is_at_the_edge)
                    return false;
            }
        return true;
    }

    // Prints what stands on each tile of the area (for a look at the layout).
    public static void Map(Vector3 at, int w, int h)
    {
        for (int z = 0; z < h; z++)
        {
            var line = new System.Text.StringBuilder();
            for (int x = 0; x < w; x++)
            {
                TileUser t = WorldChunkHandler.GetUser(at + new Vector3(x, 0, z));
                object o = t.objects.Locked;
                char ch = '.';
                if (t.objects.Has_rails) ch = '=';
                else if (o is StationUser) ch = 'S';
                else if (o is CityHallUser) ch = 'C';
                else if (o is ResidentialBuildingUser) ch = 'h';
                else if (o is FactoryUser) ch = 'F';
                else if (o is WarehouseUser) ch = 'W';
                else if (o is TrainDepotUser) ch = 'D';
                else if (t.GetUser<RoadUser>() != null) ch = '#';
                else if (t.objects.Count > 0) ch = 'o';
                line.Append(ch);
            }
            Console.WriteLine(line);
        }
    }
}
