/*
 * Describes a train waiting to be built: its wagon list, name, route, tint, driving direction and
 * flags. It is created from a bare wagon list, from an existing Train, or from a save stream, and
 * Copy duplicates it with its own wagon list. The stat getters each walk the wagons once, either
 * summing length, power and mass or taking the lowest speed. The cost getters fold each wagon's
 * entity into a BuildCost, which Pay and Refund apply. GetData and SetData write and read the same
 * field order, and SetData skips fields that only older save versions hold.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.User;
using STMG.Utility;
using STVisual.Utility;
using Version = STVisual.Utility.Version;

namespace Sweet_Transit.World.TrainData {

    public class TrainQueueItem {
        public WagonList wagons;
        public string name;
        public TrainRoute route;
        public Color color;
        public Train.Direction direction = Train.Direction.Multi;
        public bool can_remove = true;
        public bool deploy = true;
        public TrainQueueItem(WagonList wagon_list) {
            name = "";
            wagons = wagon_list;
            color = Color.Transparent;
        }
        /// <summary>
        /// Copies an existing train's setup. The tint is reset to Transparent when it equals the
        /// color of the train's global route (Id 0 or more), or, when there is no such route, when
        /// it is plain white.
        /// </summary>
        public TrainQueueItem(Train train) {
            name = train.name;
            wagons = new WagonList(train.wagons);
            direction = train.Drive_direction;
            color = train.tint;
            if(train.Navigation.Route != null && train.Navigation.Route.Id >= 0) {
                route = train.Navigation.Route;
                if(route.color == color) {
                    color = Color.Transparent;
                }
            } else if(color == Color.White) {
                color = Color.Transparent;
            }
        }
        /// <summary>
        /// Color is set to Transparent first because SetData only reads it from versions after
        /// 0.2.25.
        /// </summary>
        public TrainQueueItem(SavingHeader header, ReadingStream stream) {
            name = "";
            color = Color.Transparent;
            SetData(header, stream);
        }
        /// <summary>
        /// Wagons are duplicated through WagonList.Copy, but the route reference is shared with the
        /// original.
        /// </summary>
        public TrainQueueItem Copy() => new TrainQueueItem(wagons.Copy()) {
            name = name,
            color = color,
            route = route,
            direction = direction,
            can_remove = can_remove,
            deploy = deploy
        };
        public void Pay(int copies = -1) {
            GetBuildCost().ApplyCost();
        }
        public void Refund(int copies = -1) {
            GetRefundCost().ApplyCost();
        }
        public BuildCost GetBuildCost() {
            BuildCost cost = new BuildCost();
            for(int i = 0; i < wagons.Count; i++) {
                cost.AddBuildCost(wagons[i].entity);
            }
            cost.Update();
            return cost;
        }
        public BuildCost GetUpkeepCost() {
            BuildCost cost = new BuildCost();
            for(int i = 0; i < wagons.Count; i++) {
                cost.AddUpkeepCost(wagons[i].entity);
            }
            cost.Update();
            return cost;
        }
        public BuildCost GetSellCost() {
            BuildCost cost = new BuildCost();
            for(int i = 0; i < wagons.Count; i++) {
                cost.AddRemoveCost(wagons[i].entity);
            }
            cost.Update();
            return cost;
        }
        /// <summary>
        /// This is the build cost summed over all wagons and then inverted before Update, so it
        /// comes from the build cost and not from the remove cost that GetSellCost uses.
        /// </summary>
        public BuildCost GetRefundCost() {
            BuildCost cost = new BuildCost();
            for(int i = 0; i < wagons.Count; i++) {
                cost.AddBuildCost(wagons[i].entity);
            }
            cost.Invert();
            cost.Update();
            return cost;
        }
        public float GetTileLength() {
            float t = 0;
            for(int i = 0; i < wagons.Count; i++) {
                t += wagons[i].entity.Length;
            }
            return t;
        }
        /// <summary>
        /// Returns the lowest Max_speed among the wagons. 15000 is the starting value, so an empty
        /// list yields 15000 and a wagon above 15000 never raises the result. The corner, ramp and
        /// bridge getters below follow the same rule.
        /// </summary>
        public float GetSpeed() {
            float t = 15000;
            for(int i = 0; i < wagons.Count; i++) {
                t = wagons[i].entity.Max_speed < t ? wagons[i].entity.Max_speed : t;
            }
            return t;
        }
        public float GetCornerSpeed() {
            float t = 15000;
            for(int i = 0; i < wagons.Count; i++) {
                t = wagons[i].entity.Corner_speed < t ? wagons[i].entity.Corner_speed : t;
            }
            return t;
        }
        public float GetRampSpeed() {
            float t = 15000;
            for(int i = 0; i < wagons.Count; i++) {
                t = wagons[i].entity.Ramp_speed < t ? wagons[i].entity.Ramp_speed : t;
            }
            return t;
        }
        public float GetBridgeSpeed() {
            float t = 15000;
            for(int i = 0; i < wagons.Count; i++) {
                t = wagons[i].entity.Bridge_speed < t ? wagons[i].entity.Bridge_speed : t;
            }
            return t;
        }
        /// <summary>
        /// A wagon with flip set contributes its Back_power here and its Front_power to
        /// GetBackPower. For example, an unflipped wagon (front 10, back 2) plus a flipped one
        /// (front 8, back 3) gives 10 + 3 = 13.
        /// </summary>
        public float GetFrontPower() {
            float t = 0;
            for(int i = 0; i < wagons.Count; i++) {
                if(wagons[i].flip) {
                    t += wagons[i].entity.Back_power;
                } else {
                    t += wagons[i].entity.Front_power;
                }
            }
            return t;
        }
        public float GetBackPower() {
            float t = 0;
            for(int i = 0; i < wagons.Count; i++) {
                if(wagons[i].flip) {
                    t += wagons[i].entity.Front_power;
                } else {
                    t += wagons[i].entity.Back_power;
                }
            }
            return t;
        }
        public float GetBrakingPower() {
            float t = 0;
            for(int i = 0; i < wagons.Count; i++) {
                t += wagons[i].entity.Braking_power;
            }
            return t;
        }
        public float GetMass() {
            float t = 0;
            for(int i = 0; i < wagons.Count; i++) {
                t += wagons[i].entity.Mass;
            }
            return t;
        }
        /// <summary>
        /// The field order must match SetData: direction as a byte, name, route Id (or -1 for
        /// none), wagons, deploy, color.
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream) {
            stream += (byte)direction;
            stream += name;
            if(route != null) {
                stream += route.Id;
            } else {
                stream += -1;
            }
            wagons.GetData(header, stream);
            stream += deploy;
            stream += color;
        }
        /// <summary>
        /// Saves before 0.3.5 hold an extra int first. It is read into a local and dropped so the
        /// following fields line up.
        /// </summary>
        public void SetData(SavingHeader header, ReadingStream stream) {
            if(header.version < new Version(0, 3, 5)) {
                int t = stream;
            }
            direction = (Train.Direction)(byte)stream;
            name = (string)stream;
            // A non-negative Id is looked up in Main.World.routes, so routes must already be
            // loaded when queue items are read. An Id of -1 leaves route null.
            int route_id = stream;
            if(route_id >= 0) {
                route = Main.World.routes[route_id];
            }
            wagons = new WagonList(header, stream);
            // Saves after 0.1.66 and before 0.2.11 hold an extra bool after the wagons, which is
            // skipped the same way.
            if(header.version > new Version(0, 1, 66) && header.version < new Version(0, 2, 11)) {
                bool t = stream;
            }
            // Saves before 0.2.0 end after the wagons. Deploy then keeps its current value, which
            // is true for a newly constructed item, and color stays as set before the call.
            if(header.version < new Version(0, 2, 0)) {
                return;
            }
            deploy = stream;
            if(header.version > new Version(0, 2, 25)) {
                color = stream;
            }
        }
    }
}
