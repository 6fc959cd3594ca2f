/*
 * Models a train as a world entity that owns an ordered array of wagons and combines their stats
 * into train-wide power, speed limits, mass, length and traction. All wagons share one pooled fuel
 * collection. Each frame, Update runs navigation and the wagons; on each timer period it burns
 * fuel, which feeds back into CalculateFuelChangeData. Movement, signal-segment reservations,
 * drawing and destruction all follow the Inverted flag, which decides whether the first or the
 * last wagon leads. The queue-item constructor runs Initialise and then PopulateWagons, which
 * places wagons, builds fuel, computes stats and reserves segments in that order. Saving writes
 * GetData then GetDataCustom; loading mirrors them and finishes with PrepareAfterLoad.
 */
using Microsoft.Xna.Framework;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.UIPresets.TrainAndRoute;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.Goods;
using Sweet_Transit.World.Tutorial;
using Sweet_Transit.World.TrainData;
using Version = STVisual.Utility.Version;
using Timer = STVisual.Utility.Timer;
namespace Sweet_Transit.World.User;

/// <summary>
/// Represents control over the cart used for pulling the wagons.
/// </summary>
public class Train : WorldUser, ICameraTrack, ICameraTrackGet, IWorldUserInfo, ISelectable {
    /// <summary>
    /// Requested drive direction. SetDriveDirection treats Forward while Inverted, and Backwards
    /// while not Inverted, as a conflict that forces a path recalculation.
    /// </summary>
    public enum Direction {
        Forward,
        Backwards,
        Multi,
    }

    /// <summary>
    /// Ordered wagons, index 0 first. The array is replaced rather than resized when a wagon is
    /// attached. Many members read wagons[0] or wagons[^1] without checking, so they need at least
    /// one wagon.
    /// </summary>
    public WagonUser[] wagons;
    /// <summary>
    /// Index returned by Main.World.trains.Add. It is reused for RemoveAt on destroy, for the
    /// default name and for Random_color.
    /// </summary>
    public int Global_id { get; private set; }

    public Direction Drive_direction { get; private set; }
    /// <summary>
    /// When true, the last wagon leads. Real_front, Real_back, Power and the iteration order of
    /// MoveWagons, Unreserve and Rereserve all swap on this flag.
    /// </summary>
    public bool Inverted { get; private set; }
    /// <summary>
    /// Summed per wagon in CalculatePower. Inverted wagons add their Back_power here and their
    /// Front_power to Back_power, and wagons without fuel add only 10 percent.
    /// </summary>
    public float Front_power { get; private set; }
    public float Back_power { get; private set; }
    /// <summary>
    /// Smallest wagon Max_speed, starting from a ceiling of 15000. CalculateFuelChangeData scales a
    /// wagon's limit by 0.3 when that wagon lacks fuel.
    /// </summary>
    public float Max_speed { get; private set; }
    public float Braking_power { get; private set; }
    public float Mass { get; private set; }
    public float Length { get; private set; }
    /// <summary>
    /// Average of the wagons' Traction values, because CalculateData divides the sum by the wagon
    /// count.
    /// </summary>
    public float Traction { get; private set; }

    /// <summary>
    /// One pooled tank for all wagons, rebuilt by GetFuel. Its amounts are in fuel units: one goods
    /// unit adds Goods.Fuel_amount units, as the transfer methods show.
    /// </summary>
    public ContainerCollection fuel;

    /// <summary>
    /// Like Max_speed, each of these three limits is the minimum over all wagons and starts from
    /// the 15000 ceiling.
    /// </summary>
    public float Corner_speed { get; private set; }
    public float Ramp_speed { get; private set; }
    public float Bridge_speed { get; private set; }
    /// <summary>
    /// Assigned only at the end of CalculateData, from wagons[0].Real_front_point and
    /// wagons[^1].Real_back_point. Until then they are null, which is why MoveWagons uses a
    /// null-conditional on Real_front.
    /// </summary>
    private WagonWheel front, back;

    /// <summary>
    /// Returns the front wheel of the first wagon in the train.
    /// </summary>
    public WagonWheel Real_front { get => Inverted ? back : front; }
    /// <summary>
    /// Returns the back wheel of the last wagon in the train.
    /// </summary>
    public WagonWheel Real_back { get => Inverted ? front : back; }
    /// <summary>
    /// Returns the front wheel of the first wagon in the train. 
    /// </summary>
    public WagonWheel Front { get => front; }
    /// <summary>
    /// Returns the back wheel of the last wagon in the train.
    /// </summary>
    public WagonWheel Back { get => back; }

    public Color tint;

    /// <summary>
    /// Power of the end that currently leads. Power_inverted is the power of the trailing end.
    /// </summary>
    public float Power { get => Inverted ? Back_power : Front_power; }
    public float Power_inverted { get => Inverted ? Front_power : Back_power; }

    /// <summary>
    /// Returns the navigation instance for this train.
    /// </summary>
    public TrainNavigation Navigation { get; private set; }

    /// <summary>
    /// Period timer created with 60. Fuel is consumed once per finished period, not once per frame.
    /// </summary>
    private Timer timer;

    /// <summary>
    /// The whole train is costed as its first wagon.
    /// </summary>
    public override EntityWithCost Cost_entity { get => wagons[0].Cost_entity; }

    /// <summary>
    /// Position of whichever wagon currently leads.
    /// </summary>
    public override Vector3 Get_user_position {
        get {
            if (Inverted) {
                return wagons[^1].position;
            } else {
                return wagons[0].position;
            }
        }
    }
    public WorldUser Get_select_user { get => this; }
    /// <summary>
    /// The setter ignores the value, so Connects always reads true.
    /// </summary>
    public bool Connects { get => true; set { } }
    public bool Needs_connection { get => false; }
    /// <summary>
    /// The first argument grows by 63.5 per id. For example, Global_id 2 passes 127.
    /// </summary>
    public Color Random_color { get => ColorPicker.GetColor(Global_id * 31.75f * 2f, 0.7f, 0.8f); }

    public string name = "";

    public Train() {
        tint = Color.White;
    }

    /// <summary>
    /// Initialise must run first, because it creates the empty wagon array, Global_id and
    /// Navigation that the later steps use.
    /// </summary>
    public Train(TrainQueueItem item, RailsConnection start, float offset = 0) : this() {
        Initialise(item.direction);
        PopulateWagons(item, start, offset);
        // A train without a route is registered as a no-route problem and keeps its navigation
        // unset.
        if (item.route == null) {
            tint = item.color == Color.Transparent ? Color.White : item.color;
            Main.World.Problems.Trains_no_route.Register(this);
        } else {
            Navigation.SetRoute(item.route);
        }
        // A non-transparent queue color always wins, whether or not the train has a route.
        if (item.color != Color.Transparent) {
            tint = item.color;
        }
        // An empty name becomes the localized "train" label followed by Global_id.
        if (item.name == "") {
            name = $"{Main.data.Localization.GetTrainUI("train")} {Global_id}";
        } else {
            name = item.name;
        }
        // Achievement flags are set only outside cheats and scenarios, judged by the fuel name of
        // any wagon: coal sets Steam and diesel sets Diesel.
        if (!Main.World.cheated && Main.World.Tutorial is not ScenarioSystem) {
            for (int i = 0; i < wagons.Length; i++) {
                if (wagons[i].entity.Fuel.Entity != null) {
                    if (wagons[i].entity.Fuel.Name == "coal") {
                        Main.World.Achievements.flags.Steam = true;
                    } else if (wagons[i].entity.Fuel.Name == "diesel") {
                        Main.World.Achievements.flags.Diesel = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds a train with no wagons, which AttachWagonToEnd then fills one wagon at a time.
    /// </summary>
    public Train(Direction direction) : this() {
        Initialise(direction);
        name = $"{Main.data.Localization.GetTrainUI("train")} {Global_id}";
    }

    protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers) {
        for (int i = 0; i < wagons.Length; i++) {
            wagons[i].Draw(camera, layers);
        }
    }

    protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id) {
        for (int i = 0; i < wagons.Length; i++) {
            wagons[i].Draw(camera, layers);
        }
    }

    public void DrawMap(Camera camera, STMG.Drawing.DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer) {
        for (int i = 0; i < wagons.Length; i++) {
            wagons[i].DrawMap(camera, layer);
        }
    }

    //For cameraController.
    public void ShowTooltip() {
    }

    /// <summary>
    /// A train stuck in a collision is moved into the depot at once instead of being routed there.
    /// Otherwise Navigation plans the trip.
    /// </summary>
    public void SendToDepot(TrainDepotUser depot) {
        if (!CanDestroy()) {
            return;
        }
        if (Navigation.Last_problem == TrainNavigation.Problem.Collision) {
            TransferToDepot(depot);
            return;
        }
        Navigation.SendToDepot(depot);
    }

    /// <summary>
    /// Leftover fuel goes back to the warehouse only when the leading wheel already sits on a depot
    /// and the train is not in a collision. A container must hold more than one unit's worth: with
    /// Fuel_amount 100 and Amount 250, SendBackFuel returns 2 goods units and 50 stay behind.
    /// </summary>
    public void TransferToDepot(TrainDepotUser depot) {
        if (depot == null) {
            return;
        }
        if (Main.World.warehouse != null && Navigation.Last_problem != TrainNavigation.Problem.Collision) {
            if (Real_front.Rail is TrainDepotUser) {
                for (int i = 0; i < fuel.Containers.Length; i++) {
                    if (fuel.Containers[i].Amount > fuel.Containers[i].Goods.Fuel_amount) {
                        SendBackFuel(Main.World.warehouse.goods, fuel.Containers[i], Main.World.warehouse.Goods_stats);
                    }
                }
            }
        }
        // The queue item is built from this train before Destroy, so it captures the wagons and
        // settings while they still exist.
        var queue_item = new TrainQueueItem(this);
        queue_item.deploy = false;
        Destroy();
        depot.Data.queue.Add(queue_item);
        BuildListUI.UpdateCount();
    }

    /// <summary>
    /// Sets up a fresh train: it registers in Main.World.trains, which yields Global_id, starts
    /// with no wagons and creates Navigation. SetData calls it too, so a loaded train is registered
    /// again.
    /// </summary>
    private void Initialise(Direction direction) {
        timer = new Timer(60);
        Drive_direction = direction;
        wagons = new WagonUser[0];
        Global_id = Main.World.trains.Add(this);
        Navigation = new TrainNavigation(this);
    }

    /// <summary>
    /// A start connection at the End side has the offset mirrored across its piece. With
    /// Total_distance 100 and offset 20, positioning begins 80 from the opposite connection.
    /// </summary>
    private void PopulateWagons(TrainQueueItem item, RailsConnection start, float offset) {
        wagons = new WagonUser[item.wagons.Count];
        float offset_result = offset;
        if (start.End) {
            offset_result = start.Parent.Total_distance - offset;
        }
        var positions = new WagonPositioning(start.GetOposite(), offset_result);
        for (int i = 0; i < wagons.Length; i++) {
            bool flip = item.wagons[i].flip;
            // Wagons marked Random_rotation flip their stored orientation with a 50 percent
            // chance.
            if (item.wagons[i].entity.Random_rotation) {
                if (Main.World.random.NextFloat() < 0.5f) {
                    flip = !flip;
                }
            }
            wagons[i] = new WagonUser(positions, item.wagons[i].entity, this, flip, (ushort)i);
            wagons[i].SetPassengers(item.wagons[i].People_lock);
            wagons[i].SetCargo(item.wagons[i].Goods_lock);
        }
        // The order matters. MoveWagons places the wheels; GetFuel must build the tank before
        // CalculateData, because CalculatePower reads it through ContainsFuel; and CalculateData
        // sets front and back before Rereserve uses Real_front.
        MoveWagons(0);
        GetFuel();
        CalculateData();
        Rereserve();
    }

    #region Preparations
    /// <summary>
    /// Initialises containers for fuel.
    /// </summary>
    private void GetFuel() {
        // Adds one capacity entry for every wagon that has a fuel goods and a nonzero capacity.
        // The new collection replaces the tank, so any fuel in the old tank is discarded.
        var fuel = new ContainerDynamic();
        for (int i = 0; i < wagons.Length; i++) {
            var wagon = wagons[i].entity;
            if (wagon.Fuel.Entity != null) {
                if (wagon.Fuel_capacity != 0) {
                    fuel.AddCapacity(wagon.Fuel.Entity, wagon.Fuel_capacity);
                }
            }
        }
        this.fuel = fuel;
        // With no warehouse, or while the world is not yet loaded, the tank is filled at no cost.
        // Otherwise it draws from the warehouse and may end up only partly full.
        if (Main.World.warehouse == null || !Main.World.loaded) {
            this.fuel.Fill();
            return;
        } else {
            TransferFuel(Main.World.warehouse.goods, this.fuel, Main.World.warehouse.Goods_stats);
            return;
        }
    }
    #endregion Preparations
    #region Wagons

    /// <summary>
    /// Reservations are released first because the wagon positions change. They are taken again by
    /// Rereserve at the end.
    /// </summary>
    public void AttachWagonToEnd(BuildItemSettings settings) {
        if (this.wagons.Length != 0) {
            Unreserve();
        }
        float amount = (float)settings.buffer;
        WagonPositioning positions;
        // The first wagon is placed on the selected rails, at the end or the start depending on
        // buffer_bool, with settings.buffer as the offset and insert set. Later wagons position
        // themselves from this train.
        if (this.wagons.Length == 0) {
            var rails = (IRailsUser)settings.world_user;
            positions = new(settings.buffer_bool ? rails.Connection_end : rails.Connection_start, amount);
            positions.insert = true;
        } else {
            positions = new(this);
        }
        // Only a non-first wagon takes buffer_bool as its flip flag, and an inverted train flips
        // every new wagon once more.
        var wagon = new WagonUser(positions, (WagonEntity)settings.entity, this, this.wagons.Length != 0 && settings.buffer_bool, (ushort)this.wagons.Length);
        if (Inverted) {
            wagon.Flip();
        }
        var wagons = new WagonUser[this.wagons.Length + 1];
        this.wagons.CopyTo(wagons, 0);
        wagons[^1] = wagon;
        this.wagons = wagons;
        // After GetFuel rebuilds the tank, it is filled outright, even if GetFuel drew only part
        // of it from the warehouse.
        GetFuel();
        fuel.Fill();
        MoveWagons(0);
        CalculateData();
        Rereserve();
        // A train that is moving or braking recomputes its path, re-reserves it and marks the
        // route's stations dirty, because its length has changed.
        if (Navigation.State == TrainNavigation.NavState.Moving || Navigation.State == TrainNavigation.NavState.Braking) {
            Navigation.CalculatePath(false);
            Navigation.RereservePath(true);
            Navigation.Route?.DirtyStations();
        }
    }
    #endregion Wagons
    #region Reservations

    /// <summary>
    /// Returns the path index one past the leading wheel's target when that wheel's piece has a
    /// signal facing the travel direction and the wheel has not passed its midpoint. For example,
    /// with Total_distance 40, an End target and point 10, the result is path_target + 1.
    /// </summary>
    internal int GetLastSignalSegmentPathId() {
        SignalDirection direction;
        if (Real_front.target.End) {
            direction = SignalDirection.Forward;
        } else {
            direction = SignalDirection.Backward;
        }
        if (Real_front.target.Parent.GetSignal(direction) != null) {
            if (Real_front.target.End && Real_front.point < Real_front.target.Parent.Total_distance / 2f) {
                return Real_front.path_target + 1;
            } else if (Real_front.target.Start && Real_front.point > Real_front.target.Parent.Total_distance / 2f) {
                return Real_front.path_target + 1;
            }
        }
        return Real_front.path_target;
    }

    /// <summary>
    /// Unreserves all signal segments.
    /// </summary>
    public void Unreserve() {
        // Walks the wheels from the leading end to the trailing end and releases each signal
        // segment once, including the segment behind the last wheel. It reads wagons[^1] and
        // wagons[0], so it needs at least one wagon.
        var last = new TrainReservationWrap();
        WagonWheel last_wheel = null;
        if (Inverted) {
            last_wheel = wagons[^1].Real_back_point;
            for (int i = wagons.Length - 1; i >= 0; i--) {
                RemoveReservation(wagons[i].Real_back_point, ref last_wheel, ref last);
                RemoveReservation(wagons[i].Real_front_point, ref last_wheel, ref last);
            }
        } else {
            last_wheel = wagons[0].Real_front_point;
            for (int i = 0; i < wagons.Length; i++) {
                RemoveReservation(wagons[i].Real_front_point, ref last_wheel, ref last);
                RemoveReservation(wagons[i].Real_back_point, ref last_wheel, ref last);
            }
        }
        RemoveReservation(last_wheel.target.GetOposite().signal_segment, ref last);
        // If the last segment released is multi-part, it receives one more Unreserve call.
        if (last.Segment != null) {
            if (last.Segment.Multi_part) {
                last.Segment.Unreserve(this);
            }
        }
    }

    /// <summary>
    /// When this wheel is on a different segment from the previous wheel, compared both by
    /// reference and by ID, the segment behind the previous wheel is released as well, so boundary
    /// segments are covered.
    /// </summary>
    private void RemoveReservation(WagonWheel wheel, ref WagonWheel last_wheel, ref TrainReservationWrap last) {
        if (last_wheel.target.signal_segment != wheel.target.signal_segment || last_wheel.target.signal_segment.ID != wheel.target.signal_segment.ID) {
            //Remove reservation of the previous signal segment as it must be the last one.
            RemoveReservation(last_wheel.target.GetOposite().signal_segment, ref last);
        }
        last_wheel = wheel;
        RemoveReservation(wheel.target.signal_segment, ref last);
    }

    /// <summary>
    /// Skips invalid wraps and a segment equal to the one just handled. Only consecutive duplicates
    /// are filtered, so a segment that reappears later is handled again.
    /// </summary>
    private void RemoveReservation(TrainReservationWrap segment, ref TrainReservationWrap last) {
        if (!segment.Valid) {
            return;
        }
        if (segment == last && segment.ID == last.ID) {
            return;
        }
        last = segment;
        last.Unreserve(this);
    }

    /// <summary>
    /// Mirrors Unreserve but reserves instead. It depends on front and back having been set by
    /// CalculateData.
    /// </summary>
    public void Rereserve() {
        var last = new TrainReservationWrap();
        WagonWheel last_wheel = null;
        if (Inverted) {
            last_wheel = wagons[^1].Real_back_point;
            for (int i = wagons.Length - 1; i >= 0; i--) {
                EnsureReservation(wagons[i].Real_back_point, ref last_wheel, ref last);
                EnsureReservation(wagons[i].Real_front_point, ref last_wheel, ref last);
            }
        } else {
            last_wheel = wagons[0].Real_front_point;
            for (int i = 0; i < wagons.Length; i++) {
                EnsureReservation(wagons[i].Real_front_point, ref last_wheel, ref last);
                EnsureReservation(wagons[i].Real_back_point, ref last_wheel, ref last);
            }
        }
        // When GetLastSignalSegmentPathId points one past path_target, the leading wheel's own
        // segment is given up again after the walk.
        if (GetLastSignalSegmentPathId() != Real_front.path_target) {
            Real_front.target.signal_segment.Unreserve(this);
        }
        EnsureReservation(last_wheel.target.GetOposite().signal_segment, ref last);
    }

    /// <summary>
    /// Same boundary rule as the wheel-level RemoveReservation: crossing into a new segment also
    /// reserves the segment behind the previous wheel.
    /// </summary>
    private void EnsureReservation(WagonWheel wheel, ref WagonWheel last_wheel, ref TrainReservationWrap last) {
        if (last_wheel.target.signal_segment != wheel.target.signal_segment || last_wheel.target.signal_segment.ID != wheel.target.signal_segment.ID) {
            //Ensure reservation of the previous signal segment as it must be the last one.
            EnsureReservation(last_wheel.target.GetOposite().signal_segment, ref last);
        }
        last_wheel = wheel;
        EnsureReservation(wheel.target.signal_segment, ref last);
    }

    /// <summary>
    /// Skips invalid wraps and immediate repeats of the last segment, then calls Reserve.
    /// </summary>
    private void EnsureReservation(TrainReservationWrap segment, ref TrainReservationWrap last) {
        if (!segment.Valid) {
            return;
        }
        if (segment == last && segment.ID == last.ID) {
            return;
        }
        last = segment;
        last.Reserve(this);
    }
    #endregion Reservations
    #region Data

    /// <summary>
    /// Recomputes only Mass, from each wagon's GetMass, and leaves every other stat as it is.
    /// </summary>
    public void CalculateMass() {
        Mass = 0;
        for (int i = 0; i < wagons.Length; i++) {
            Mass += wagons[i].GetMass();
        }
    }

    /// <summary>
    /// Rebuilds power and speed limits after a fuel change, leaving mass, braking, traction and
    /// length alone. A wagon without fuel adds 10 percent power and caps speeds at 0.3 of its own;
    /// for example, a limit of 120 becomes 36.
    /// </summary>
    public void CalculateFuelChangeData() {
        Front_power = 0;
        Back_power = 0;
        Max_speed = 15000f;
        Corner_speed = Max_speed;
        Ramp_speed = Max_speed;
        Bridge_speed = Max_speed;
        for (int i = 0; i < wagons.Length; i++) {
            float error_penalty = CalculatePower(i) ? 1 : 0.3f;
            Max_speed = MathHelper.Min(Max_speed, wagons[i].entity.Max_speed * error_penalty);
            Corner_speed = MathHelper.Min(Corner_speed, wagons[i].entity.Corner_speed * error_penalty);
            Ramp_speed = MathHelper.Min(Ramp_speed, wagons[i].entity.Ramp_speed * error_penalty);
            Bridge_speed = MathHelper.Min(Bridge_speed, wagons[i].entity.Bridge_speed * error_penalty);
        }
    }

    /// <summary>
    /// Looks at the first container whose goods match. It is false when that container is empty or
    /// when no container matches.
    /// </summary>
    private bool ContainsFuel(GoodsEntity goods) {
        for (int i = 0; i < fuel.Containers.Length; i++) {
            if (fuel.Containers[i].Goods == goods) {
                return fuel.Containers[i].Amount > 0;
            }
        }
        return false;
    }

    /// <summary>
    /// Full recompute of every stat from the wagons. It must run after GetFuel because of
    /// ContainsFuel, and it needs at least one wagon for the front and back wheels.
    /// </summary>
    private void CalculateData() {
        Max_speed = 15000f;
        Front_power = 0;
        Back_power = 0;
        Braking_power = 0;
        Mass = 0;
        Length = 0;
        Traction = 0;
        Corner_speed = Max_speed;
        Ramp_speed = Max_speed;
        Bridge_speed = Max_speed;
        for (int i = 0; i < wagons.Length; i++) {
            CalculatePower(i);
            Max_speed = MathHelper.Min(Max_speed, wagons[i].entity.Max_speed);
            Mass += wagons[i].GetMass();
            Braking_power += wagons[i].entity.Braking_power;
            Traction += wagons[i].entity.Traction;
            Corner_speed = MathHelper.Min(Corner_speed, wagons[i].entity.Corner_speed);
            Ramp_speed = MathHelper.Min(Ramp_speed, wagons[i].entity.Ramp_speed);
            Bridge_speed = MathHelper.Min(Bridge_speed, wagons[i].entity.Bridge_speed);
            Length += wagons[i].entity.Length;
        }
        Traction /= wagons.Length;
        front = wagons[0].Real_front_point;
        back = wagons[^1].Real_back_point;
    }

    /// <summary>
    /// A wagon has full power when it needs no fuel or the pool holds its fuel. The fuel problem is
    /// registered or unregistered only when the wagon's fuel flag changes, so repeated calls do not
    /// register twice. Returns whether full power applied.
    /// </summary>
    private bool CalculatePower(int id) {
        if (wagons[id].entity.Fuel.Entity == null || ContainsFuel(wagons[id].entity.Fuel.Entity)) {
            if (!wagons[id].fuel) {
                Main.World.Problems.Fuel.Unregister(wagons[id]);
                wagons[id].fuel = true;
            }
            if (!wagons[id].inverted) {
                Front_power += wagons[id].entity.Front_power;
                Back_power += wagons[id].entity.Back_power;
            } else {
                Front_power += wagons[id].entity.Back_power;
                Back_power += wagons[id].entity.Front_power;
            }
            return true;
        } else {
            if (wagons[id].fuel) {
                Main.World.Problems.Fuel.Register(wagons[id]);
                wagons[id].fuel = false;
            }
        }
        // Reached only without fuel: the wagon contributes 10 percent. For example, a Front_power
        // of 1000 adds 100.
        if (!wagons[id].inverted) {
            Front_power += wagons[id].entity.Front_power * 0.1f;
            Back_power += wagons[id].entity.Back_power * 0.1f;
        } else {
            Front_power += wagons[id].entity.Back_power * 0.1f;
            Back_power += wagons[id].entity.Front_power * 0.1f;
        }
        return false;
    }

    /// <summary>
    /// Calculates and returns the acceleration.
    /// </summary>
    public float GetAcceleration() {
        // Uses the power of the currently leading end.
        return CalculatePower(Inverted ? Back_power : Front_power);
    }

    //Kinda brakes
    public float GetBrakingPower() {
        // Braking_power per unit of mass, scaled by the same 0.0065/550 factor as
        // CalculatePower(float).
        return (float)(Braking_power / Mass * 0.0065f / 550f);
    }

    /// <summary>
    /// Takes the smaller of two limits: power over mass grown by speed times the leading wagon's
    /// Aerodynamics, and power per mass times Traction. For example, with power 1000, Mass 100,
    /// speed 0 and Traction 0.5, the values are 10 and 5, so 5 × 0.0065 / 550 ≈ 0.0000591.
    /// </summary>
    private float CalculatePower(float power) {
        power = MathHelper.Min(power / (Mass + Mass * Navigation.Speed * Real_front.wagon.entity.Aerodynamics), power / Mass * Traction);
        return (float)(power * 0.0065f / 550f);
    }
    #endregion Data

    /// <summary>
    /// Navigation updates before the wagons. The fuel timer advances only while navigation is
    /// enabled and the speed is positive, so a stopped train burns no fuel.
    /// </summary>
    public override void Update() {
        if (Main.World.force_check_people) {
            for (int i = 0; i < wagons.Length; i++) {
                wagons[i].Passengers.Validate();
            }
        }
        Navigation.Update();
        for (int i = 0; i < wagons.Length; i++) {
            wagons[i].Update();
        }
        if (Navigation.Enabled && Navigation.Speed > 0) {
            timer.Tick(Main.World.time.Frame_speed);
        }
        // At high frame speeds several periods can finish in one frame. ResetGoal(times) consumes
        // all of them, and UpdateFuel multiplies consumption by the same count.
        int times = timer.GetFinishedTimes();
        if (times == 0) {
            return;
        }
        timer.ResetGoal(times);
        UpdateFuel(times);
    }

    /// <summary>
    /// Only wagons that add power toward the current leading end burn fuel. For example, in a
    /// non-inverted train, a non-inverted wagon with Front_power 0 is skipped. With resource
    /// cheats, the tank is simply refilled.
    /// </summary>
    private void UpdateFuel(int times) {
        bool redo = false;
        bool transfer = false;
        if (!Main.World.resource_cheats) {
            for (int i = 0; i < wagons.Length; i++) {
                var wagon = wagons[i].entity;
                if (wagon.Fuel.Entity != null) {
                    if (wagon.Fuel_consumption > 0) {
                        if (Inverted) {
                            if (wagons[i].inverted && wagons[i].entity.Front_power <= 0) {
                                continue;
                            } else if (!wagons[i].inverted && wagons[i].entity.Back_power <= 0) {
                                continue;
                            }
                        } else {
                            if (!wagons[i].inverted && wagons[i].entity.Front_power <= 0) {
                                continue;
                            } else if (wagons[i].inverted && wagons[i].entity.Back_power <= 0) {
                                continue;
                            }
                        }
                        // ConsumeFuel sets empty when the matching container was already at zero.
                        // Any empty result makes every wagon's cargo a fallback fuel source below.
                        redo |= ConsumeFuel(wagon.Fuel.Entity, wagon.Fuel_consumption * times, out bool empty);
                        transfer |= empty;
                    }
                }
            }
            if (transfer) {
                for (int i = 0; i < wagons.Length; i++) {
                    TransferFuel(wagons[i].Goods);
                }
            }
        } else {
            fuel.Fill();
            redo = true;
        }
        if (redo || transfer) {
            CalculateFuelChangeData();
        }
    }

    /// <summary>
    /// Draws fuel from a wagon's own cargo. The goods needed are Free divided by Fuel_amount,
    /// rounded up: Free 250 and Fuel_amount 100 give 3. This is capped by the cargo amount, and
    /// only the first matching container is refilled for each cargo type.
    /// </summary>
    private void TransferFuel(ContainerTrain from) {
        if (from.Amount == 0) {
            return;
        }
        for (int i = 0; i < from.Types; i++) {
            for (int j = 0; j < fuel.Containers.Length; j++) {
                if (from.GetGoods(i) == fuel.Containers[j].Goods) {
                    int needed_amount = (fuel.Containers[j].Free + fuel.Containers[j].Goods.Fuel_amount - 1) / fuel.Containers[j].Goods.Fuel_amount;
                    needed_amount = MathHelper.Min(needed_amount, from.GetAmount(i));
                    if (needed_amount == 0) {
                        break;
                    }
                    from.Fill(i, -needed_amount);
                    Main.World.threshold.Goods_consumed.Write(fuel.Containers[j].Goods, -needed_amount);
                    fuel.Containers[j].Fill(needed_amount * fuel.Containers[j].Goods.Fuel_amount);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Does nothing without fuel containers, without a wagon at the station, or with a full tank.
    /// The station's own fuel store is tried first, and the method stops if that fills the tank.
    /// </summary>
    public void TryLoadFuel(StationUser station) {
        if (fuel.Containers.Length == 0 || !ConnectsToStation(station) || fuel.GetPercentage() == 1) {
            return;
        }
        if (station.fuel != null) {
            TransferFuel(station.fuel, fuel);
            if (fuel.GetPercentage() == 1) {
                CalculateFuelChangeData();
                return;
            }
        }
        // Next come the attached building's stores, but only when the station refuels and has a
        // valid connection. Factories give from output before input, and distribution centers give
        // from their own goods and then from each linked factory.
        if (station.refuel && station.GetAttached() != null && station.Has_valid_connection) {
            if (station.GetAttached() is CityHallUser city) {
                TransferFuel(city.goods, fuel, city.Goods_stats);
            } else if (station.GetAttached() is WarehouseUser warehouse) {
                TransferFuel(warehouse.goods, fuel, warehouse.Goods_stats);
            } else if (station.GetAttached() is FactoryUser factory) {
                TransferFuel(factory.Settings.Output.GetContainerCollection(), fuel, null);
                TransferFuel(factory.Settings.Input.GetContainerCollection(), fuel, null);
            } else if (station.GetAttached() is DistributionCenterUser distri) {
                TransferFuel(distri.goods, fuel);
                var factories = distri.Factories;
                for (int i = 0; i < factories.Count; i++) {
                    TransferFuel(factories[i].Settings.Output.GetContainerCollection(), fuel, null);
                    TransferFuel(factories[i].Settings.Input.GetContainerCollection(), fuel, null);
                }
            }
        }
        CalculateFuelChangeData();
    }

    /// <summary>
    /// Fills each target container in turn from the source collection.
    /// </summary>
    public static void TransferFuel(ContainerCollection from, ContainerCollection to, GoodsStatsCollection? stats = null) {
        for (int i = 0; i < to.Containers.Length; i++) {
            TransferFuel(from, to.Containers[i], stats);
        }
    }

    /// <summary>
    /// Uses the first source container with the same goods. It locks the source collection and then
    /// the target container, moves the rounded-up goods count limited by the source amount,
    /// registers exports when stats are given, and converts the goods into fuel units.
    /// </summary>
    public static void TransferFuel(ContainerCollection from, Container to, GoodsStatsCollection? stats) {
        for (int i = 0; i < from.Containers.Length; i++) {
            if (from.Containers[i].Goods == to.Goods) {
                lock (from) {
                    lock (to) {
                        int needed_amount = (to.Free + to.Goods.Fuel_amount - 1) / to.Goods.Fuel_amount;
                        needed_amount = MathHelper.Min(needed_amount, from.Containers[i].Amount);
                        stats?.RegisterExports(needed_amount, to.Goods);
                        from.Containers[i].Fill(-needed_amount);
                        Main.World.threshold.Goods_consumed.Write(to.Goods, -needed_amount);
                        to.Fill(needed_amount * to.Goods.Fuel_amount);
                    }
                }
                break;
            }
        }
    }

    /// <summary>
    /// Returns whole goods units only, Amount divided by Fuel_amount rounded down, limited by the
    /// receiver's free space. Any fraction stays in the tank.
    /// </summary>
    public static void SendBackFuel(ContainerCollection to, Container from, GoodsStatsCollection stats) {
        for (int i = 0; i < to.Containers.Length; i++) {
            if (to.Containers[i].Goods == from.Goods) {
                lock (to) {
                    lock (from) {
                        int needed_amount = from.Amount / from.Goods.Fuel_amount; //We can never overfill it.
                        needed_amount = MathHelper.Min(needed_amount, to.Containers[i].Free);
                        stats?.RegisterImports(needed_amount, from.Goods);
                        to.Containers[i].Fill(needed_amount);
                        Main.World.threshold.Goods_made.Write(from.Goods, needed_amount);
                        from.Fill(-needed_amount * from.Goods.Fuel_amount);
                    }
                }
                break;
            }
        }
    }

    /// <summary>
    /// True when any wagon connects to the station.
    /// </summary>
    private bool ConnectsToStation(StationUser station) {
        for (int i = 0; i < wagons.Length; i++) {
            if (wagons[i].ConnectsToStation(station)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Subtracts the amount from the first container that matches the goods, unless it is already
    /// empty. When no container matches, empty is false and nothing changes.
    /// </summary>
    private bool ConsumeFuel(GoodsEntity goods, int amount, out bool empty) {
        for (int i = 0; i < fuel.Containers.Length; i++) {
            if (fuel.Containers[i].Goods == goods) {
                empty = fuel.Containers[i].Amount == 0;
                if (empty) {
                    return false;
                }
                fuel.Containers[i].Fill(-amount);
                return empty;
            }
        }
        empty = false;
        return false;
    }

    /// <summary>
    /// Flips both wheels of every wagon. The front and back fields are not swapped, because
    /// Real_front and Real_back pick between them by Inverted.
    /// </summary>
    internal void InvertDirection(bool invert_value) {
        if (Inverted == invert_value) {
            return;
        }
        Inverted = invert_value;
        for (int i = 0; i < wagons.Length; i++) {
            wagons[i].Real_front_point.Flip();
            wagons[i].Real_back_point.Flip();
        }
    }

    /// <summary>
    /// The leading wagon moves by distance and returns a positioning that each following wagon
    /// reuses, in order from the lead to the tail. The null-conditional covers calls made before
    /// CalculateData has set the wheels.
    /// </summary>
    internal void MoveWagons(float distance) {
        WagonPositioning pos = null;
        if (Inverted) {
            for (int i = wagons.Length - 1; i >= 0; i--) {
                if (pos == null) {
                    pos = wagons[i].Move(distance, true);
                } else {
                    wagons[i].Move(pos, true);
                }
                wagons[i].FinishMovement(true);
            }
        } else {
            for (int i = 0; i < wagons.Length; i++) {
                if (pos == null) {
                    pos = wagons[i].Move(distance, false);
                } else {
                    wagons[i].Move(pos, false);
                }
                wagons[i].FinishMovement(false);
            }
        }
        Real_front?.wagon.CheckForCollisions(Inverted);
    }

    /// <summary>
    /// We push and pull steel.
    /// </summary>
    internal void PushPullWagons(WagonUser from) {
        // Finds the index of the given wagon. The next two loops then pull the wagons on each side
        // toward it, one neighbour at a time.
        int from_index = 0;
        for (; from_index < wagons.Length; from_index++) {
            if (wagons[from_index] == from) {
                break;
            }
        }
        for (int i = from_index - 1; i >= 0; i--) {
            var front = wagons[i + 1];
            var back = wagons[i];
            // The coupling gap is the sum of the facing ends' wagon distances, and an inverted
            // wagon uses its opposite end. The second move restores each wagon's wheelbase.
            float distance = (!front.inverted) ? front.entity.Front_wagon_distance : front.entity.Back_wagon_distance;
            distance += (!back.inverted) ? back.entity.Back_wagon_distance : back.entity.Front_wagon_distance;
            MoveWheelCloserTo(front.Real_front_point, back.Real_back_point, distance);
            distance = back.entity.Back_wheel_distance + back.entity.Front_wheel_distance;
            MoveWheelCloserTo(back.Real_back_point, back.Real_front_point, distance);
            back.CalculatePosition();
            back.SetDirection();
        }
        for (int i = from_index + 1; i < wagons.Length; i++) {
            var back = wagons[i - 1];
            var front = wagons[i];
            float distance = back.inverted ? back.entity.Front_wagon_distance : back.entity.Back_wagon_distance;
            distance += front.inverted ? front.entity.Back_wagon_distance : front.entity.Front_wagon_distance;
            MoveWheelCloserTo(back.Real_back_point, front.Real_front_point, distance);
            distance = front.entity.Back_wheel_distance + front.entity.Front_wheel_distance;
            MoveWheelCloserTo(front.Real_front_point, front.Real_back_point, distance);
            front.CalculatePosition();
            front.SetDirection();
        }
    }

    /// <summary>
    /// Moves b along the line toward a so that it ends exactly distance from a. For example, with a
    /// at (10,0,0), b at the origin and distance 4, b moves to (6,0,0).
    /// </summary>
    private void MoveWheelCloserTo(WagonWheel a, WagonWheel b, float distance) {
        Vector3 offset = a.position - b.position;
        float length = offset.Length();
        b.position += offset - offset / length * distance;
    }

    /// <summary>
    /// Opens the train window only if one is not already open for this train.
    /// </summary>
    public override void OnSelect() {
        if (!Main.World.UIOpen(this)) {
            Main.World.UIAdd(new UIInstance((instance) => {
                return TrainUI.Get(instance, this);
            }, this));
        }
    }

    public override void OnDeselect() {
        base.OnDeselect();
        Main.World.UIRemove(this);
    }

    public override void DrawGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color) {
        for (int i = 0; i < wagons.Length; i++) {
            wagons[i].DrawGhost(camera, layers, color);
        }
    }

    public override void DrawSelection(Camera camera, DrawSpriteCollectionLayers layers) {
        // Draws the path only for the selected train while it is moving or braking and the routes
        // window is closed. It walks path indices from one past the leading wheel's target down to
        // zero and skips destroyed rails.
        if (Navigation.State != TrainNavigation.NavState.Moving && Navigation.State != TrainNavigation.NavState.Braking || Main.World.selected.User_parent != this || RoutesUI.Opened) {
            return;
        }
        if (Navigation.Has_path) {
            if (Navigation.Path_length > 0) {
                for (int i = Real_front.path_target + 1; i >= 0; i--) {
                    if (Navigation[i].Connection != null) {
                        if (!Navigation[i].Connection.Parent.User.destroyed) {
                            if (Real_front.path_target < Navigation.Path_length) {
                                Navigation[i].Connection.Parent.DrawPath(camera, layers);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The path is drawn with the same rules as in world view, but the wagons are drawn on the map
    /// whenever this train is selected.
    /// </summary>
    public override void DrawSelectionMap(Camera camera, STMG.Drawing.DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer, Color color) {
        if (Main.World.selected.User_parent != this) {
            return;
        }
        if (Navigation.State == TrainNavigation.NavState.Moving || Navigation.State == TrainNavigation.NavState.Braking) {
            if (Navigation.Has_path) {
                if (!RoutesUI.Opened) {
                    for (int i = Real_front.path_target + 1; i >= 0; i--) {
                        if (Navigation[i].Connection != null) {
                            if (!Navigation[i].Connection.Parent.User.destroyed) {
                                Navigation[i].Connection.Parent.DrawPathMap(camera, layer, GameData.Defaults.color_train_path_map);
                            }
                        }
                    }
                }
            }
        }
        for (int i = 0; i < wagons.Length; i++) {
            wagons[i].DrawMapFromParent(camera, layer);
        }
    }

    /// <summary>
    /// Removal particles appear only when the tail wheel is inside the map, with the last argument
    /// chosen by whether the wagon is above height zero. Reservations are released before the
    /// wagons are destroyed, because Unreserve reads their wheels.
    /// </summary>
    protected override void DoDestroy() {
        if (Real_back.OutOfMapDistance() == 0) {
            for (int i = 0; i < wagons.Length; i++) {
                var particle = new ParticleCollectionItem(GameData.Defaults.particle_remove);
                if (wagons[i].position.Y > 0) {
                    ParticleCollectionUser.Create(wagons[i].position, wagons[i].tile, particle, 0, 1);
                } else {
                    ParticleCollectionUser.Create(wagons[i].position, wagons[i].tile, particle, 0, 0);
                }
            }
        }
        Unreserve();
        for (int i = 0; i < wagons.Length; i++) {
            if (!wagons[i].fuel) {
                Main.World.Problems.Fuel.Unregister(wagons[i]);
            }
            wagons[i].Destroy();
        }
        Navigation.Destroy();
        Main.World.trains.RemoveAt(Global_id);
        Main.World.Problems.Disabled_trains.Unregister(this);
        Main.World.Problems.Trains_no_route.Unregister(this);
        Main.World.Problems.Trains_no_path.Unregister(this);
    }

    //For the camera controller.
    public Vector3 GetCameraTrackPosition() {
        // An empty train tracks the origin.
        if (wagons.Length == 0) {
            return Vector3.Zero;
        }
        return Real_front.position;
    }

    //For the camera controller.
    public Vector3 GetCameraTrackLink() {
        if (wagons.Length == 0) {
            return Vector3.Zero;
        }
        return Real_front.wagon.tile.Position;
    }

    public ICameraTrack GetCameraTrack() {
        return this;
    }

    /// <summary>
    /// Invalid when any wagon entity, or the rails under either of its wheels, is a dummy.
    /// </summary>
    public override bool CheckIfValid() {
        for (int i = 0; i < wagons.Length; i++) {
            if (wagons[i].entity.Dummy || wagons[i].Real_front_point.Rail.User.Cost_entity.Dummy || wagons[i].Real_back_point.Rail.User.Cost_entity.Dummy) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns -1 when the wagon does not belong to this train.
    /// </summary>
    public int GetId(WagonUser wagon) {
        for (int i = 0; i < wagons.Length; i++) {
            if (wagons[i] == wagon) {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Only trains with a route react. The path is recalculated when the train is stopped, or when
    /// the requested direction conflicts with the current orientation.
    /// </summary>
    public void SetDriveDirection(Direction direction) {
        Drive_direction = direction;
        if (Navigation.Route != null) {
            if (Navigation.Speed == 0 || direction == Direction.Forward && Inverted || direction == Direction.Backwards && !Inverted) {
                Navigation.RecalculatePath();
            }
        }
    }

    public override ContextTemplate GetContextControl() {
        return new WagonContext(this);
    }

    /// <summary>
    /// Destruction also requires the world's D_trains limitation flag.
    /// </summary>
    public override bool CanDestroy() {
        return Main.World.Limitations.D_trains && base.CanDestroy();
    }

    public void CalculateTravellers() {
        for (int i = 0; i < wagons.Length; i++) {
            wagons[i].CalculateTravellers();
        }
    }

    public override string ToString() {
        return $"Train: {name}";
    }

    #region Saving
    /// <summary>
    /// Write order: direction, Inverted, name, wagon count, each wagon, navigation, tint. SetData
    /// reads in exactly this order.
    /// </summary>
    public override void GetData(SavingHeader header, SavingStream stream) {
        stream += (int)Drive_direction;
        stream += Inverted;
        stream += name;
        stream += wagons.Length;
        for (int i = 0; i < wagons.Length; i++) {
            wagons[i].GetData(header, stream);
        }
        Navigation.GetData(header, stream);
        stream += tint;
    }

    /// <summary>
    /// Written after GetData: per-wagon custom data, timer progress, then the tank.
    /// </summary>
    public override void GetDataCustom(SavingHeader header, SavingStream stream) {
        for (int i = 0; i < wagons.Length; i++) {
            wagons[i].GetDataCustom(header, stream);
        }
        stream += timer.progress;
        fuel.GetData(header, stream);
    }

    /// <summary>
    /// Initialise registers the train again and creates a Navigation, which is replaced once the
    /// wagons exist and have their parent set.
    /// </summary>
    public override void SetData(SavingHeader header, ReadingStream stream) {
        Initialise((Direction)(int)stream);
        Inverted = stream;
        name = stream;
        wagons = new WagonUser[(int)stream];
        for (int i = 0; i < wagons.Length; i++) {
            var wagon = new WagonUser();
            wagon.SetData(header, stream);
            wagon.SetParent(this, (ushort)i);
            wagons[i] = wagon;
        }
        Navigation = new TrainNavigation(this);
        Navigation.SetData(header, stream);
        tint = stream;
        // Saves from this version range carry an extra bool that is read and discarded so the
        // stream stays aligned.
        if (header.version > new Version(0, 1, 66) && header.version < new Version(0, 2, 11)) {
            bool old_enabled = stream;
        }
    }

    /// <summary>
    /// GetFuel first rebuilds the tank from the loaded wagons. Saves older than the given version
    /// stop there; newer ones replace its contents with the saved amounts after dropping invalid
    /// entries.
    /// </summary>
    public override void SetDataCustom(SavingHeader header, ReadingStream stream) {
        for (int i = 0; i < wagons.Length; i++) {
            wagons[i].SetDataCustom(header, stream);
        }
        GetFuel();
        if (header.version < new Version(0, 1, 13)) {
            return;
        }
        timer.progress = stream;
        var container = new ContainerCollection();
        container.SetData(header, stream);
        container.CleanUpInvalid();
        fuel.Clear();
        container.TransferTo(fuel, container.GetAmount());
    }

    /// <summary>
    /// A train failing CheckIfValid is left unprepared. CalculateData must come before MoveWagons
    /// and Rereserve, because it sets the front and back wheels they rely on.
    /// </summary>
    public void PrepareAfterLoad() {
        if (!CheckIfValid()) {
            return;
        }
        CalculateData();
        MoveWagons(0);
        Rereserve();
    }
    #endregion Saving
}
