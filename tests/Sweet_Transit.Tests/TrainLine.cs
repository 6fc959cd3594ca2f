using Microsoft.Xna.Framework;
using Sweet_Transit.World;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;

namespace Sweet_Transit.Tests {
    // A freight line built as a player would: a depot at the west end of a straight track, a
    // station beside a sawmill, and further east a station beside the warehouse.
    //   depot  =====================
    //              S S        S S
    //              F F        W W
    public class TrainLine {
        public TrainDepotUser depot;
        public StationUser factory_station, warehouse_station;
        public FactoryUser factory;
        public Vector3 at;

        public static Vector3[] Line(Vector3 from, int length, Vector3 step) {
            var line = new Vector3[length];
            for(int i = 0; i < length; i++)
                line[i] = from + i * step;
            return line;
        }

        static T At<T>(Vector3 at) where T : class => WorldChunkHandler.GetUser(at).objects.Locked as T;

        public static TrainLine Build() {
            Vector3 at = WorldDriver.FindLand(24, 8);
            WorldDriver.Build(Main.data.TrainDepots[0], 0, Line(at + new Vector3(3, 0, 2), 4, -Vector3.UnitX));
            WorldDriver.Build(Main.data.Rails[0], 0, Line(at + new Vector3(4, 0, 2), 20, Vector3.UnitX));
            WorldDriver.Build(Main.data.Stations[0], 0, at + new Vector3(8, 0, 4));
            WorldDriver.Build(Main.data.Factories["sawmill"], 0, at + new Vector3(8, 0, 6));
            WorldDriver.Build(Main.data.Stations[0], 0, at + new Vector3(16, 0, 4));
            WorldDriver.Build(Main.data.Warehouses[0], 0, at + new Vector3(16, 0, 6));
            return new TrainLine() {
                at = at,
                depot = At<TrainDepotUser>(at + new Vector3(3, 0, 2)),
                factory_station = At<StationUser>(at + new Vector3(8, 0, 4)),
                factory = At<FactoryUser>(at + new Vector3(8, 0, 6)),
                warehouse_station = At<StationUser>(at + new Vector3(16, 0, 4)),
            };
        }

        // What the depot window's add-wagon button queues: a flat wagon pulled, so it leads and
        // stops at the two-tile station, with the locomotive behind. The depot builds it on its
        // next update.
        public Train BuyTrain() {
            int count = Main.World.trains.count;
            depot.queue.Add(new TrainQueueItem(new WagonList(new WagonItem(Main.data.Wagons["wagon_flat_f10"]), new WagonItem(Main.data.Wagons["locomotive_st10"]))));
            WorldDriver.Advance(1);
            return Main.World.trains.count > count ? Main.World.trains.GetLast() : null;
        }

        public static int Wood(WarehouseUser warehouse) => warehouse.GetGoodsContainer(Main.data.Goods["wood"])?.Amount ?? 0;
    }
}
