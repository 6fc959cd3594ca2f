using Microsoft.Xna.Framework;
using Sweet_Transit;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using Sweet_Transit.GameData;
using STVisual.DefReader;
using static Tools;

// The basics tutorial map. North: the passenger line from the village's station to the third
// factory's. South: the wood line from the sawmill to the warehouse, with the wood route (routes[0]).
//   ==============================================   z 2   passenger line
//      SS                                     SS     z 3-4
//   #########              PP                 FF     z 5-6  village road, potato farm, sawmill 2
//    CC                                              z 6-7  village hall
//           ============================             z 9    wood line (the train stands at 78,84)
//                SS        SS                        z 10-11
//                FF        WW                        z 12-13 sawmill, warehouse
static class Basics
{
    const int W = 46, H = 15;
    public static void Make(string outdir, uint seed)
    {
        NewWorld(8, seed);
        Vector3 at = Vector3.Zero;
        bool found = false;
        for (int dz = 0; dz < 3 && !found; dz++)
            for (int dx = 0; dx < 8 && !found; dx++)
                if (IsFree(78 - 30 - dx, 84 - 9 - dz, W, H)) { at = WorldChunkHandler.GetUser(new Vector3(78 - 30 - dx, 0, 84 - 9 - dz)).Position; found = true; }
        if (!found) { Console.WriteLine("no land near 78,84 for seed " + seed); Environment.Exit(2); }
        Console.WriteLine("at " + at);
        var world = Main.World;

        Build(Main.data.Rails[0], null, 0, true, Line(at + new Vector3(0, 0, 2), W, Vector3.UnitX));
        Build(Main.data.Rails[0], null, 0, true, Line(at + new Vector3(8, 0, 9), 29, Vector3.UnitX));
        // The village: hall, its road along z 5 under the station.
        Build(Main.data.CityHalls["village_hall"], null, 0, true, at + new Vector3(2, 0, 7));
        var hall = At<CityHallUser>(at + new Vector3(2, 0, 7));
        Build(Main.data.Roads["dirt_road"], hall, 0, true, Line(at + new Vector3(0, 0, 5), 9, Vector3.UnitX));
        Build(Main.data.Stations[0], null, 0, true, at + new Vector3(4, 0, 4));
        // Sawmill and warehouse on the wood line, a potato farm, a second sawmill on the passenger line.
        Build(Main.data.Stations[0], null, 0, true, at + new Vector3(14, 0, 11));
        Build(Main.data.Factories["sawmill"], null, 0, true, at + new Vector3(14, 0, 13));
        Build(Main.data.Stations[0], null, 0, true, at + new Vector3(24, 0, 11));
        Build(Main.data.Warehouses[0], null, 0, true, at + new Vector3(24, 0, 13));
        Build(Main.data.Factories["potato_farm"], null, 0, true, at + new Vector3(26, 0, 6));
        Build(Main.data.Stations[0], null, 0, true, at + new Vector3(44, 0, 4));
        Build(Main.data.Factories["sawmill"], null, 0, true, at + new Vector3(44, 0, 6));
        // Each sawmill with its storage expansion, which the HUD lesson's selection step asks for.
        Build(Main.data.FactoryExpansion["sawmill_storage_expansion"], At<FactoryUser>(at + new Vector3(14, 0, 13)), 0, true, at + new Vector3(16, 0, 13));
        Build(Main.data.FactoryExpansion["sawmill_storage_expansion"], At<FactoryUser>(at + new Vector3(44, 0, 6)), 0, true, at + new Vector3(42, 0, 6));
        world.ForceUpdate(10);
        Map(at + new Vector3(-2, 0, -2), W + 4, H + 4);

        Console.WriteLine($"cities {world.cities.count} factories {world.factories.count} warehouse {world.warehouse != null}");
        var sawmill_station = At<StationUser>(at + new Vector3(14, 0, 11));
        var warehouse_station = At<StationUser>(at + new Vector3(24, 0, 11));
        Console.WriteLine($"city stations {hall.Connected_stations.Count}");
        for (int i = 0; i < world.factories.count; i++)
            Console.WriteLine($"factory {i} {world.factories[i].entity.name} stations {world.factories[i].Connected_stations.Count} expansions {world.factories[i].Settings.Expansion.Count}");
        Console.WriteLine($"warehouse stations {world.warehouse.Connected_stations.Count}");

        // The wood route the tutorial's train is sent on (routes[0]).
        var route = CargoRoute(sawmill_station, warehouse_station);
        Console.WriteLine($"routes {world.routes.Count} {route.name}");

        // The recordings: houses and road for the village (the player builds them), the two trains.
        var curated = new DefValueArray("", 0, "");
        Record(curated, "residences", Build(Main.data.ResidentialBuildings["laborer_residential"], hall, 0, false, Line(at + new Vector3(4, 0, 6), 4, Vector3.UnitX)));
        Record(curated, "roads", Build(Main.data.Roads["dirt_road"], hall, 0, false, Line(at + new Vector3(9, 0, 5), 3, Vector3.UnitX)));
        Record(curated, "train_wood", Train(at + new Vector3(30, 0, 9), 0, Main.data.Wagons["locomotive_st10"], Main.data.Wagons["wagon_flat_f10"]));
        Record(curated, "train_passengers", Train(at + new Vector3(9, 0, 2), 0, Main.data.Wagons["locomotive_st10"], Main.data.Wagons["wagon_st10"]));
        SaveCurated(curated, Path.Combine(outdir, "tutorial_basics.txt"));

        // The save carries the basics tutorial at its first step (type 3 in GetDataCustom); it is set
        // without Prepare, which needs the game window.
        SaveTutorial(new Sweet_Transit.World.Tutorial.BasicsTutorialSystem(), "TutorialBasics", outdir);
        Console.WriteLine("saved " + outdir);
    }
}
