using Microsoft.Xna.Framework;
using Sweet_Transit;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using Sweet_Transit.GameData;
using STVisual.DefReader;
using static Tools;

// The expansion tutorial map: a line from the depot past the village, the warehouse and two farms to the
// coal mine (factories[0]), split by two signals; the coal train on routes[0]; routes[1] (coal, for the
// train the tutorial spawns from "train") and routes[2] (village <-> warehouse). The player adds the
// sawmill (factories[3]) with its station (the last station), platforms, rails, plantation and storage.
//   DDDD=====|===============|===============================++++++++++   z 2   rails (+ station_rails, rails)
//           SS          SS                  SS       pppSS                z 3-4 village, warehouse, coal, wood stations
//       #########       WW    PP    QQ      MM         FF  ee            z 5-6 road, warehouse, farms, mine, sawmill
//        CC                                            tt                z 6-7 village hall; plantation
static class Expansion
{
    const int W = 66, H = 12;
    public static void Make(string outdir, uint seed)
    {
        Vector3? found = null;
        for (uint tries = 0; tries < 40 && found == null; tries++, seed++)
        {
            NewWorld(8, seed);
            found = FindLand();
        }
        if (found == null) { Console.WriteLine("no land"); Environment.Exit(2); }
        Vector3 at = found.Value;
        Console.WriteLine($"seed {seed - 1} at {at}");
        var world = Main.World;

        Build(Main.data.TrainDepots[0], null, 0, true, Line(at + new Vector3(3, 0, 2), 4, -Vector3.UnitX));
        Build(Main.data.Rails[0], null, 0, true, Line(at + new Vector3(4, 0, 2), 42, Vector3.UnitX));
        // The stations in this order: the village's and the warehouse's come first, as the
        // tutorial looks them up from slot 0 on.
        Build(Main.data.Stations["small_station"], null, 0, true, at + new Vector3(8, 0, 4));
        Build(Main.data.Stations["small_station"], null, 0, true, at + new Vector3(20, 0, 4));
        Build(Main.data.Stations["small_station"], null, 0, true, at + new Vector3(40, 0, 4));
        Build(Main.data.Factories["coal_mine"], null, 0, true, at + new Vector3(40, 0, 6));
        Build(Main.data.Factories["potato_farm"], null, 0, true, at + new Vector3(26, 0, 6));
        Build(Main.data.Factories["wheat_farm"], null, 0, true, at + new Vector3(32, 0, 6));
        Build(Main.data.Warehouses[0], null, 0, true, at + new Vector3(20, 0, 6));
        Build(Main.data.CityHalls["village_hall"], null, 0, true, at + new Vector3(6, 0, 7));
        var hall = At<CityHallUser>(at + new Vector3(6, 0, 7));
        Build(Main.data.Roads["dirt_road"], hall, 0, true, Line(at + new Vector3(4, 0, 5), 9, Vector3.UnitX));
        Build(Main.data.ResidentialBuildings["laborer_residential"], hall, 0, true, Line(at + new Vector3(8, 0, 6), 4, Vector3.UnitX));
        Build(Main.data.RailSignals["rail_signal"], null, 0, true, at + new Vector3(14, 0, 2), at + new Vector3(30, 0, 2));
        world.ForceUpdate(10);

        var village_station = At<StationUser>(at + new Vector3(8, 0, 4));
        var warehouse_station = At<StationUser>(at + new Vector3(20, 0, 4));
        var coal_station = At<StationUser>(at + new Vector3(40, 0, 4));
        Console.WriteLine($"factories[0] {world.factories[0].entity.name}, count {world.factories.count}; village station attached {Attached(village_station)}, warehouse station {Attached(warehouse_station)}, depots {world.depots.count}");

        var coal = new TrainRoute(true);
        coal.AddRoutePoint(coal_station, new CargoCondition(1, false), TrainRouteNode.Action.Load);
        coal.AddRoutePoint(warehouse_station, new CargoCondition(0, true), TrainRouteNode.Action.Unload);
        var coal2 = new TrainRoute(true);
        coal2.AddRoutePoint(coal_station, new CargoCondition(1, false), TrainRouteNode.Action.Load);
        coal2.AddRoutePoint(warehouse_station, new CargoCondition(0, true), TrainRouteNode.Action.Unload);
        var people = new TrainRoute(true);
        people.AddRoutePoint(village_station, new WaitCondition(20), TrainRouteNode.Action.Swap);
        people.AddRoutePoint(warehouse_station, new WaitCondition(20), TrainRouteNode.Action.Swap);

        // The coal train, in the segment east of the second signal; "train" is spawned west of the first.
        var curated = new DefValueArray("", 0, "");
        var trains = new DefValueArray("", 0, "");
        Record(trains, "coal", Train(at + new Vector3(36, 0, 2), 0, Main.data.Wagons["locomotive_st10"], Main.data.Wagons["wagon_flat_f10"]));
        var c = new CuratedBuild();
        c.Load(trains);
        c.Build("coal");
        c.last_train?.Navigation.SetRoute(coal);
        Record(curated, "train", Train(at + new Vector3(11, 0, 2), 0, Main.data.Wagons["locomotive_st10"], Main.data.Wagons["wagon_flat_f10"]));
        Console.WriteLine($"routes {world.routes.Count} trains {world.trains.count}");
        Map(at + new Vector3(-2, 0, -2), W + 4, H + 4);

        world.tutorial = true;
        typeof(GameWorld).GetProperty("Tutorial").SetValue(world, new Sweet_Transit.World.Tutorial.ExpansionTutorialSystem());
        WorldMaker.Save(world, "TutorialExpansion", false, false);
        File.Copy(Data.GetSaveGamePath() + "TutorialExpansion.save", Path.Combine(outdir, "TutorialExpansion.save"), true);

        // The player's groups, each built after the save so the next one validates.
        Record(curated, "sawmill", Build(Main.data.Factories["sawmill"], null, 0, true, at + new Vector3(52, 0, 6)));
        var sawmill = At<FactoryUser>(at + new Vector3(52, 0, 6));
        Record(curated, "sawmill_plantation", Build(Main.data.Plantations["sawmill_plantation"], sawmill, 0, true, at + new Vector3(52, 0, 8)));
        Record(curated, "sawmill_storage", Build(Main.data.FactoryExpansion["sawmill_storage_expansion"], sawmill, 0, true, at + new Vector3(56, 0, 6)));
        Record(curated, "station", Build(Main.data.Stations["small_station"], null, 0, true, at + new Vector3(52, 0, 4)));
        var wood_station = At<StationUser>(at + new Vector3(52, 0, 4));
        Record(curated, "station_platforms", Build(Main.data.StationPlatforms["small_station_platform"], wood_station, 0, true, Line(at + new Vector3(48, 0, 3), 3, Vector3.UnitX)));
        Record(curated, "station_rails", Build(Main.data.Rails[0], null, 0, true, Line(at + new Vector3(46, 0, 2), 10, Vector3.UnitX)));
        Record(curated, "rails", Build(Main.data.Rails[0], null, 0, true, Line(at + new Vector3(56, 0, 2), 8, Vector3.UnitX)));
        world.ForceUpdate(5);
        Console.WriteLine($"sawmill factories[3] {world.factories[3]?.entity.name}, last station attached {Attached(world.stations.GetLast())}");
        Map(at + new Vector3(-2, 0, -2), W + 4, H + 4);
        SaveCurated(curated, Path.Combine(outdir, "tutorial_expansion.txt"));
        Console.WriteLine("saved " + outdir);
    }

    // What the tutorial's station look-ups see (GetAttached is internal to the game).
    static string Attached(StationUser station) =>
        typeof(StationUser).GetMethod("GetAttached", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(station, null)?.GetType().Name;

    static Vector3? FindLand()
    {
        int size = WorldChunkHandler.New_world_width;
        for (int z = 4; z < size - H - 4; z++)
            for (int x = 4; x < size - W - 4; x++)
                if (IsFree(x, z, W, H)) return WorldChunkHandler.GetUser(new Vector3(x, 0, z)).Position;
        return null;
    }
}
