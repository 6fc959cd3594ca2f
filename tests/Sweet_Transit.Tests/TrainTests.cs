using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Sweet_Transit.UIPresets.TrainDepot;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using Xunit;

namespace Sweet_Transit.Tests {
    [Collection("Game")]
    public class TrainTests {
        [Fact]
        public void A_bought_train_with_a_route_leaves_the_depot_and_carries_wood_to_the_warehouse() {
            GameWorld world = WorldDriver.NewWorld(1234, 4);
            TrainLine line = TrainLine.Build();
            Train train = line.BuyTrain();
            Assert.NotNull(train);
            Assert.Equal(0, line.depot.queue.Count);

            // As the route window adds stops: load until full at the sawmill, unload until empty
            // at the warehouse.
            var route = new TrainRoute(true);
            route.AddRoutePoint(line.factory_station, new CargoCondition(1, false), TrainRouteNode.Action.Load);
            route.AddRoutePoint(line.warehouse_station, new CargoCondition(0, true), TrainRouteNode.Action.Unload);
            train.Navigation.SetRoute(route);

            float start = train.wagons[0].position.X;
            int loaded = 0;
            for(int second = 0; second < 90 && TrainLine.Wood(world.warehouse) < 20; second++) {
                WorldDriver.Advance(60);
                loaded = Math.Max(loaded, train.wagons[0].Goods.Amount);
            }
            Assert.True(train.wagons[0].position.X > start + 10, $"train moved from {start} to {train.wagons[0].position.X}");
            Assert.Equal(20, loaded);
            Assert.Equal(20, TrainLine.Wood(world.warehouse));
        }

        // A rail with one signal is entered only on the signal's side; a train going that way
        // passes it and delivers.
        [Fact]
        public void A_train_passes_a_one_way_signal_in_the_signal_direction() {
            GameWorld world = WorldDriver.NewWorld(1234, 4);
            TrainLine line = TrainLine.Build();
            WorldDriver.Build(Main.data.RailSignals["rail_signal"], 0, line.at + new Vector3(12, 0, 2));
            Train train = line.BuyTrain();
            var route = new TrainRoute(true);
            route.AddRoutePoint(line.factory_station, new CargoCondition(1, false), TrainRouteNode.Action.Load);
            route.AddRoutePoint(line.warehouse_station, new CargoCondition(0, true), TrainRouteNode.Action.Unload);
            train.Navigation.SetRoute(route);

            for(int second = 0; second < 90 && TrainLine.Wood(world.warehouse) < 20; second++)
                WorldDriver.Advance(60);
            Assert.Equal(20, TrainLine.Wood(world.warehouse));
        }

        // A route recorded for a tutorial scene and read back as the tutorial reads it keeps its
        // stop's wait.
        [Fact]
        public void A_recorded_route_reads_back_with_its_wait_condition() {
            WorldDriver.NewWorld(1234, 4);
            TrainLine line = TrainLine.Build();
            var route = new TrainRoute(false) { name = "shuttle" };
            route.AddRoutePoint(line.factory_station, new WaitCondition(7), TrainRouteNode.Action.Visit);
            var curated = new CuratedBuild();
            curated.Record(route);
            TrainRoute back = curated.GetRoute("shuttle");
            Assert.Equal(7, ((WaitCondition)back[0].Conditions[0]).wait_seconds);
        }

        // A segment that a removed train still held twice goes to the next train that reserves it;
        // once that train lets it go again, the segment is free.
        [Fact]
        public void A_segment_still_held_by_a_removed_train_is_free_after_the_next_train_leaves_it() {
            WorldDriver.NewWorld(1234, 4);
            TrainLine line = TrainLine.Build();
            SignalSegment segment = WorldChunkHandler.GetUser(line.at + new Vector3(20, 0, 2)).GetRailsUser().Connection_start.signal_segment.Segment;
            var slot = new TrainReservation();
            Train first = line.BuyTrain();
            slot.Reserve(first, segment);
            slot.Reserve(first, segment);
            first.Destroy();
            WorldDriver.Advance(1);

            Train second = line.BuyTrain();
            slot.Reserve(second, segment);
            slot.Unreserve(second, segment);
            Assert.False(slot.Reserved);
        }

        [Fact]
        public void A_load_until_full_condition_holds_the_train_at_a_stop_that_has_no_goods() {
            GameWorld world = WorldDriver.NewWorld(1234, 4);
            TrainLine line = TrainLine.Build();
            Train train = line.BuyTrain();
            // The warehouse holds no wood, so loading there never fills the wagon.
            var route = new TrainRoute(true);
            route.AddRoutePoint(line.warehouse_station, new CargoCondition(1, false), TrainRouteNode.Action.Load);
            route.AddRoutePoint(line.factory_station, null, TrainRouteNode.Action.Unload);
            train.Navigation.SetRoute(route);

            WorldDriver.Advance(60 * 60);
            Assert.Equal(TrainNavigation.NavState.Loading, train.Navigation.State);
            Assert.Equal(0, train.Navigation.Current_node_id);
            Assert.True(train.wagons[0].ConnectsToStation(line.warehouse_station), "train waits at the warehouse station");
            Assert.Equal(0, train.wagons[0].Goods.Amount);
        }

        // A train bought while the warehouse holds no coal leaves the depot with an empty tank and
        // is listed among the HUD's problems (HudProblemsUI reads Problems.Fuel).
        [Fact]
        public void A_train_that_starts_without_fuel_is_listed_as_a_fuel_problem() {
            WorldDriver.NewWorld(1234, 4);
            TrainLine line = TrainLine.Build();
            Train train = line.BuyTrain();
            Assert.Equal(0, train.fuel.Containers[0].Amount);
            Assert.Equal(1, Main.World.Problems.Fuel.Count());
        }

        // As the upgrade window's Confirm replaces a train with the chosen wagons: the new train
        // comes out of the depot in the colour the player gave the old one.
        [Fact]
        public void An_upgraded_train_keeps_its_colour() {
            WorldDriver.NewWorld(1234, 4);
            TrainLine line = TrainLine.Build();
            Train train = line.BuyTrain();
            train.tint = Color.Red;
            var ui = (TrainUpgradeUI)RuntimeHelpers.GetUninitializedObject(typeof(TrainUpgradeUI));
            typeof(TrainUpgradeUI).GetField("item_change", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ui, new WagonList(train.wagons));
            typeof(TrainUpgradeUI).GetField("depot", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ui, line.depot);
            typeof(TrainUpgradeUI).GetMethod("Upgrade", BindingFlags.NonPublic | BindingFlags.Instance, new[] { typeof(Train) }).Invoke(ui, new object[] { train });

            WorldDriver.Advance(60);
            Assert.True(train.destroyed);
            Assert.Equal(Color.Red, Main.World.trains.GetLast().tint);
        }

        [Fact]
        public void A_train_buy_is_charged_its_wagons_and_refused_without_the_money() {
            GameWorld world = WorldDriver.NewWorld(1234, 4);
            // A started world has its warehouse (costs are charged with or without one).
            WorldDriver.Build(Main.data.Warehouses[0], 0, WorldDriver.FindLand(4, 4) + new Vector3(1, 0, 1));
            var item = new TrainQueueItem(new WagonList(new WagonItem(Main.data.Wagons["locomotive_st10"]), new WagonItem(Main.data.Wagons["wagon_flat_f10"])));

            // As the depot window buys a train: check the cost, queue, then charge.
            BuildCost cost = item.GetBuildCost();
            Assert.True(cost.Valid);
            Assert.True(cost.Coins_cost > 0);
            int coins = world.wealth.Coins;
            cost.ApplyCost();
            Assert.Equal(coins - cost.Coins_cost, world.wealth.Coins);

            world.wealth.Remove(world.wealth.Coins - cost.Coins_cost + 1);
            Assert.False(item.GetBuildCost().Valid);
        }

        // A route window's stop label moved to another spot on the same tile is drawn there.
        [Fact]
        public void A_route_label_moved_within_its_tile_takes_the_new_spot() {
            WorldDriver.NewWorld(1234, 4);
            Vector3 at = WorldDriver.FindLand(1, 1);
            var label = RouteTracerText.Create("1", at);
            label.MoveTo(at + new Vector3(0.25f, 0, 0.25f));
            Assert.Equal(at + new Vector3(0.25f, 0, 0.25f), label.position);
            label.Destroy();
        }
    }
}
