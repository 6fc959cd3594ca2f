using Microsoft.Xna.Framework;
using Sweet_Transit;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using Sweet_Transit.GameData;
using STVisual.DefReader;
using static Tools;

// The village tutorial maps. TutorialVillage.save is the land by a shore, empty; the player builds the
// recorded groups on it. TutorialVillageSta.save (loaded at the MapUpdate step) has all of them built and
// a rail line north of the village with the warehouse's and the farm's stations; stations[0] is left free
// for the station the player builds ("station_village"); routes[1] (farm -> warehouse, the village is
// added) and routes[2] (passengers, the village is added in front). A segment without signals holds one
// train, so the rail line carries the train of routes[1], which brings the farm's potatoes to the village's
// market (it waits at the warehouse, which the tutorial keeps full), and a short line south of the village
// platforms carries the train of routes[2] between its two stations (the tutorial restarts it,
// routes[2].Users[0]).
//   ================================================   z 0   rail line (Sta)
//    SS     pppp (ss)                         SS     z 1-2 warehouse station, village station and platforms, farm station
//      ---------                                       z 2   passenger line
//    WWaabb                                     PP     z 3-4 warehouse, passenger stations, potato farm
//            #################                         z 5   village road
//           CChhhh  #T                                 z 6-7 hall, residences, fish road, water tower
//                  B#                                  z 8.. fish road down to the dock on the shore, the storage by it
static class Village
{
    const int W = 48, H = 10;
    public static void Make(string outdir, uint seed)
    {
        Vector3? found = null;
        for (uint tries = 0; tries < 40 && found == null; tries++, seed++)
        {
            NewWorld(8, seed);
            found = FindShore();
        }
        if (found == null) { Console.WriteLine("no shore"); Environment.Exit(2); }
        Vector3 at = found.Value;
        Console.WriteLine($"seed {seed - 1} at {at}");
        var world = Main.World;
        Map(at + new Vector3(-2, 0, -2), W + 4, H + 12);

        // The empty map the tutorial starts on, looking at the warehouse's spot (a new world looks at its centre).
        world.camera.look_at_position = at + new Vector3(2, 0, 4);
        SaveTutorial(new Sweet_Transit.World.Tutorial.VillageTutorialSystem(), "TutorialVillage", outdir);

        // The groups in the tutorial's order, each built as it is recorded so the next validates.
        var curated = new DefValueArray("", 0, "");
        Record(curated, "warehouse", Build(Main.data.Warehouses["warehouse"], null, 0, true, at + new Vector3(2, 0, 4)));
        Record(curated, "village_hall", Build(Main.data.CityHalls["village_hall"], null, 0, true, at + new Vector3(11, 0, 7)));
        var hall = At<CityHallUser>(at + new Vector3(11, 0, 7));
        Record(curated, "residences", Build(Main.data.ResidentialBuildings["laborer_residential"], hall, 0, true, Line(at + new Vector3(12, 0, 6), 4, Vector3.UnitX)));
        Record(curated, "roads", Build(Main.data.Roads["dirt_road"], hall, 0, true, Line(at + new Vector3(10, 0, 5), 17, Vector3.UnitX)));
        Record(curated, "water", Build(Main.data.ServiceBuildings["water_tower"], hall, 0, true, at + new Vector3(18, 0, 6)));
        world.ForceUpdate(5);
        var dock = Dock(at, hall);
        Record(curated, "fish", dock);
        Vector3 d = dock[0].tile.Position;
        // The fish road runs down beside the dock to its row, so the dock touches it and joins the village (a
        // city building joins its city only through what it touches).
        int road_x = (int)(d.X - at.X) - 1, road_end = (int)(d.Z - at.Z);
        if (road_end >= 8)
            Record(curated, "fish_road", Build(Main.data.Roads["dirt_road"], hall, 0, true, Line(at + new Vector3(road_x, 0, 6), road_end - 5, Vector3.UnitZ)));
        // The storage stands by the fish road next to the dock, within its road range (3) of the dock, which
        // keeps its fish there.
        Record(curated, "storage", Build(Main.data.CityStorage["storage_small"], hall, 0, true, at + new Vector3(road_x - 1, 0, road_end - 1)));
        world.ForceUpdate(10);
        Map(at + new Vector3(-2, 0, -2), W + 4, H + 12);

        // The station map: the rail line and the stations. The village station and its platforms
        // are built to record them (it takes stations[0]) and removed again, so the player's
        // station gets stations[0].
        Build(Main.data.Rails[0], null, 0, true, Line(at, W, Vector3.UnitX));
        // The passenger line south of the village platforms, with its two stations.
        Build(Main.data.Rails[0], null, 0, true, Line(at + new Vector3(3, 0, 2), 9, Vector3.UnitX));
        // The village road reaches the village station's spot, so the station the player builds there
        // touches the village and attaches to it (a station attaches only to what it touches).
        Build(Main.data.Roads["dirt_road"], hall, 0, true, Line(at + new Vector3(14, 0, 3), 2, Vector3.UnitZ));
        Record(curated, "station_village", Build(Main.data.Stations["small_station"], null, 0, true, at + new Vector3(14, 0, 2)));
        var village_station = At<StationUser>(at + new Vector3(14, 0, 2));
        // The platforms reach the station (x 13): only platforms that touch it connect and count their rails
        // as the station's, which the passenger train's path to the village needs.
        Record(curated, "station_village_platforms", Build(Main.data.StationPlatforms["small_station_platform"], village_station, 0, true, Line(at + new Vector3(9, 0, 1), 4, Vector3.UnitX)));
        Console.WriteLine($"village station platforms {village_station.platforms.Count}");
        Build(Main.data.Stations["small_station"], null, 0, true, at + new Vector3(2, 0, 2));
        Build(Main.data.Factories["potato_farm"], null, 0, true, at + new Vector3(45, 0, 4));
        Build(Main.data.Stations["small_station"], null, 0, true, at + new Vector3(45, 0, 2));
        Build(Main.data.Stations["small_station"], null, 0, true, at + new Vector3(4, 0, 4));
        Build(Main.data.Stations["small_station"], null, 0, true, at + new Vector3(7, 0, 4));
        var warehouse_station = At<StationUser>(at + new Vector3(2, 0, 2));
        var farm_station = At<StationUser>(at + new Vector3(45, 0, 2));
        RemoveStation(village_station);
        Console.WriteLine($"stations[0] {world.stations[0]?.Name ?? "free"} count {world.stations.count}");

        var c = new CuratedBuild();
        var trains = new DefValueArray("", 0, "");
        Record(trains, "b", Train(at + new Vector3(8, 0, 2), 0, Main.data.Wagons["locomotive_st10"], Main.data.Wagons["wagon_st10"]));
        Record(trains, "goods", Train(at + new Vector3(40, 0, 0), 0, Main.data.Wagons["locomotive_st10"], Main.data.Wagons["wagon_box_b10"]));
        c.Load(trains);

        // routes[0] and [1]: food from the farm to the warehouse; [2]: passengers.
        var food = CargoRoute(farm_station, warehouse_station);
        var food_village = CargoRoute(farm_station, warehouse_station);
        food_village[1].AddCondition(new WaitCondition(20));
        var passengers = SwapRoute(At<StationUser>(at + new Vector3(4, 0, 4)), At<StationUser>(at + new Vector3(7, 0, 4)));
        c.Build("b");
        c.last_train?.Navigation.SetRoute(passengers);
        c.Build("goods");
        c.last_train?.Navigation.SetRoute(food_village);
        Console.WriteLine($"routes {world.routes.Count} trains {world.trains.count} route2 users {passengers.Users.Count}");
        world.ForceUpdate(5);
        Map(at + new Vector3(-2, 0, -2), W + 4, H + 12);

        SaveCurated(curated, Path.Combine(outdir, "tutorial_village.txt"));
        SaveTutorial(null, "TutorialVillageSta", outdir);
        Console.WriteLine("saved " + outdir);
    }

    // Free land W x H with water a few tiles south of its middle.
    static Vector3? FindShore()
    {
        int size = WorldChunkHandler.New_world_width;
        for (int z = 4; z < size - H - 12; z++)
            for (int x = 4; x < size - W - 4; x++)
            {
                if (!IsFree(x, z, W, H)) continue;
                for (int dx = 18; dx < 28; dx++)
                    for (int dz = 1; dz < 8; dz++)
                    {
                        var t = WorldChunkHandler.GetUserOrNull(new Vector3(x + dx, 0, z + H + dz));
                        if (t != null && t.Is_water) return WorldChunkHandler.GetUser(new Vector3(x, 0, z)).Position;
                    }
            }
        return null;
    }

    // The fishing dock on the shore south of the village: the first place and direction it validates.
    static STVisual.Utility.GrowArray<BuildItemSettings> Dock(Vector3 at, CityHallUser hall)
    {
        var dock = Main.data.CommercialBuildings["fishing_dock"];
        for (int dz = H; dz < H + 9; dz++)
            for (int dx = 17; dx < 30; dx++)
            {
                var tile = WorldChunkHandler.GetUser(at + new Vector3(dx, 0, dz));
                if (tile.Is_water) continue;
                var items = Build(dock, hall, 2, false, at + new Vector3(dx, 0, dz));
                bool ok = items.Count > 0;
                for (int i = 0; i < items.Count; i++) if (!items[i].Can_build && !items[i].dummy) ok = false;
                if (ok) { Console.WriteLine($"dock at {dx},{dz}"); return Build(dock, hall, 2, true, at + new Vector3(dx, 0, dz)); }
            }
        Console.WriteLine("no dock place"); Environment.Exit(2);
        return null;
    }

    static void RemoveStation(StationUser station)
    {
        BuildData data = Main.World.build_data;
        data.build_cost_ui.block_tips = true;
        var remove = new RemoveStation(data, false);
        data.Remove_items.Add(new BuildItemSettings() { world_user = station, position = station.position, entity = station.entity, tile = station.tile, direction = station.Direction });
        remove.ValidateItems();
        remove.Apply();
        data.Remove_items.Clear();
        data.build_cost_ui.block_tips = false;
    }
}
