/*
 * Previews and places train wagons on the rails nearest the mouse. Update finds the closest rails
 * connection and records any train already on its signal segment. AddTrain then either places a
 * free-standing wagon on that rail piece or places it behind the existing train's last wagon, and
 * adds dummy wheel items plus the wagon item. ValidateItems rechecks segment reservations. Apply
 * attaches every buildable item to the end of that train, creating a new train when none was
 * found.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity;
using Sweet_Transit.World;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Build;

public class BuildTrain : BuildMode
{
    /// <summary>
    /// Optimalization, when mouse is fixed, build tile array static to this mode, no need for validation
    /// </summary>
    public static bool avoid_validation;

    /// <summary>
    /// Rotation seen on the previous AddTrain call; when the rotation changes, last_target is reset
    /// instead of being used to steer the new target.
    /// </summary>
    private int last_direction;
    private RailsConnection last_target;

    public WagonEntity entity;
    /// <summary>
    /// Train found on the hovered segment, or null. While it is set, new wagons go behind its last
    /// wagon and reservation checks are made against it.
    /// </summary>
    public Train train;

    public override EntityWithIcon Entity => entity;
    public override bool Record_history => false;

    /// <summary>
    /// Even rotations count as inverted: GetMiddlePoint then targets Connection_start and uses the
    /// back spacing instead of the front one.
    /// </summary>
    private bool Inverted => build_data.direction % 2 == 0;

    public BuildTrain(BuildData build_data, WagonEntity entity) : base(build_data)
    {
        this.entity = entity;

        build_data.build_cost_ui.AddLMBToPlace();
        build_data.build_cost_ui.AddRMBToCancel();
        build_data.build_cost_ui.AddRotate();
    }

    //Player is in building mode
    public override bool NeedsUpdate() => last_position != Main.mouse.mouse_world || train != null;
    /// <summary>
    /// While a train is set, NeedsUpdate stays true, so the preview is rebuilt every frame even
    /// when the mouse is still.
    /// </summary>
    public override void Update()
    {
        last_position = Main.mouse.mouse_world;

        RailsConnection connection = BuildRails.GetClosestConnection(last_position, WorldChunkHandler.GetUser(last_position));
        if (connection == null) return;

        // Replaced on each update, so hovering a segment that holds a train switches from building
        // a new train to appending to that one.
        train = connection.signal_segment.Train;
        AddTrain(connection.Parent);
    }

    //Player places into the world
    public override void Apply()
    {
        base.Apply();
        var items = build_data.Items;

        int valid = 0;
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].Can_build)
                valid++;
        }
        if (valid == 0) return;

        train ??= new Train(Train.Direction.Multi);
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].Can_build)
            {
                train.AttachWagonToEnd(items[i]);

                ParticleCollectionItem particle = new ParticleCollectionItem(GameData.Defaults.particle_build);
                // Passes an extra argument of 1 to the particle spawner when the newest wagon's Y
                // position is above zero.
                if (train.wagons[^1].position.Y > 0)
                    ParticleCollectionUser.Create(items[i].position, items[i].tile, particle, 0, 1);
                else
                    ParticleCollectionUser.Create(items[i].position, items[i].tile, particle, 0);
            }
        }

        // If this train was selected, the selection is cleared and moved to the newly attached
        // last wagon.
        if (train == Main.World.selected.User_parent)
        {
            Main.World.selected.Select(null);
            Main.World.selected.Select(train.wagons[^1]);
        }
    }
    public override void ValidateItems()
    {
        // Each item that sits on rails is checked.
        if (avoid_validation) return;

        var items = build_data.Items;
        for (int i = 0; i < items.Count; i++)
        {
            if (build_data.Items[i].world_user is IRailsUser user)
            {
                // With no train yet, the item takes the train from either of its segments and is
                // marked invalid when one exists; that train is kept, so later items are checked
                // with CanReserve instead.
                if (train == null)
                {
                    train = user.Connection_start.signal_segment.Train ?? user.Connection_end.signal_segment.Train;
                    items.Items[i].invalid = train != null;
                }
                else
                {
                    items.Items[i].invalid = !user.Connection_start.signal_segment.CanReserve(train) || !user.Connection_end.signal_segment.CanReserve(train);
                }
            }
        }
    }

    #region Building
    private void AddTrain(IRailsUser rails)
    {
        float middle_point = GetMiddlePoint(ref rails, out RailsConnection target);
        // After a rotation the new target is accepted as it is; otherwise, for a free wagon, a
        // changed target is swapped for whichever end keeps the previous heading.
        if (last_direction != build_data.direction)
        {
            last_direction = build_data.direction;
            last_target = target;
        }
        else if (target != last_target && train == null)
            target = TryGetConsistentDirection(target);

        // Only a free-standing wagon is pulled back from dead ends; a wagon behind a train keeps
        // the spacing computed in GetMiddlePoint.
        if (train == null)
            middle_point = Fit(middle_point, target);

        BuildItemSettings settings = new();
        settings.tile = rails.User.tile;
        settings.sprite = entity.Train;
        settings.entity = entity;
        settings.world_user = rails.User;
        settings.buffer = middle_point;
        settings.buffer_bool = Inverted;

        // A new train needs both segments unreserved, while an appended wagon needs both segments
        // to be reservable by the existing train.
        if (train == null)
            settings.invalid = rails.Connection_start.signal_segment.Reserved || rails.Connection_end.signal_segment.Reserved;
        else
            settings.invalid = !rails.Connection_start.signal_segment.CanReserve(train) || !rails.Connection_end.signal_segment.CanReserve(train);


        AddDummyWheels(target, middle_point, settings.invalid, out Vector3 front, out Vector3 end);

        GetTrainPosition(ref settings, front, end);

        // For entities with random rotation, the parity of the tile variation overrides the
        // orientation flag that was set from Inverted.
        if (entity.Random_rotation)
            settings.buffer_bool = rails.User.tile.Variation % 2 == 0;

        build_data.Items.Add(settings);

        build_data.build_cost_ui.ClearItems();
        if (settings.Can_build)
            build_data.build_cost_ui.AddItem(entity.Translated_name, 1);
    }
    private float GetMiddlePoint(ref IRailsUser rails, out RailsConnection target)
    {
        // Free wagon: the position is the closest rail point while the precise key is held,
        // otherwise the middle of the piece, for example 2 on a piece 4 long.
        if (train == null)
        {
            target = Inverted ? rails.Connection_start : rails.Connection_end;

            if (Main.keys.BuildPrecise(STMG.Utility.KeyState.Hold))
                return rails.GetClosestRailPoint(last_position);
            return rails.Total_distance / 2;
        }

        WagonWheel wheel = new();

        // Starts a wheel at the last wagon's real back point and walks it along the rails by that
        // wagon's distance plus this entity's front or back spacing; the rail piece it lands on is
        // passed back through the ref parameter.
        WagonWheel old = train.wagons[^1].Real_back_point;
        wheel.point = old.point;
        wheel.target = train.wagons[^1].Real_back_point.target;
        if (!train.Inverted) wheel.Flip();

        float space = Inverted ? entity.Back_wagon_distance + entity.Back_wheel_distance : entity.Front_wagon_distance + entity.Front_wheel_distance;
        wheel.GetRailPosition(old.Wagon_distance + space);
        rails = wheel.Rail;

        if (!Inverted)
            wheel.Flip();

        target = wheel.target;
        return wheel.point;
    }
    private RailsConnection TryGetConsistentDirection(RailsConnection target)
    {
        if (last_target == null)
        {
            last_target = target;
            return target;
        }

        RailsConnection opposite = target.GetOposite();

        // Compares unit vectors from each end's position toward the piece's centre with the same
        // vector for the previous target, and keeps whichever end points more like it, so the
        // heading stays the same as the mouse crosses rail pieces.
        Vector3 up = target.Parent.User.position - target.Position;
        Vector3 down = opposite.Parent.User.position - opposite.Position;
        Vector3 last = last_target.Parent.User.position - last_target.Position;
        up.Normalize();
        down.Normalize();
        last.Normalize();

        if (Vector3.Distance(last, up) > Vector3.Distance(last, down))
            last_target = opposite;
        else
            last_target = target;

        return last_target;
    }
    private float Fit(float middle_point, RailsConnection target)
    {
        // An end is only adjusted when it has no further connections; the opposite end is kept
        // clear by the back wheel distance plus 0.05.
        RailsConnection opposite = target.GetOposite();
        if (opposite.Connections != null);
        else if (opposite.End)
        {
            if (opposite.Parent.Total_distance - middle_point < entity.Back_wheel_distance + 0.05f)
                middle_point = opposite.Parent.Total_distance - entity.Back_wheel_distance - 0.05f;
        }
        else
        {
            if (middle_point < entity.Back_wheel_distance)
                middle_point = entity.Back_wheel_distance + 0.05f;
        }

        if (target.Connections != null)
            return middle_point;

        // Example: a piece 4 long with front wheel distance 1.5, End set and middle 3 gives 4 - 3
        // = 1, which is under 1.55, so 2.45 is returned.
        if (target.End)
        {
            if (target.Parent.Total_distance - middle_point < entity.Front_wheel_distance + 0.05f)
                return target.Parent.Total_distance - entity.Front_wheel_distance - 0.05f;
        }
        else
        {
            if (middle_point < entity.Front_wheel_distance)
                return entity.Front_wheel_distance + 0.05f;
        }

        return middle_point;
    }
    private void GetTrainPosition(ref BuildItemSettings item, Vector3 front, Vector3 end)
    {
        // Interpolates from the back wheel toward the front wheel by entity.Center; for example,
        // 0.5 gives the midpoint between the two wheels.
        item.position = (front - end) * entity.Center + end;

        if (WagonUser.NeedsVertical(front, end, out float direction))
        {
            item.sprite = entity.Train_pitch;
            // The GetAngle result is scaled by the sprite's direction count and rounded to an
            // index; the pitched sprite also takes a frame derived from the vertical direction.
            item.direction = (int)System.Math.Round(entity.Train_pitch.Sprite.Total_directions * UserBase.GetAngle(front, end));
            item.frame = WagonUser.GetVerticalVariation(entity, direction);
        }
        else
        {
            item.direction = (int)System.Math.Round(entity.Train.Sprite.Total_directions * UserBase.GetAngle(front, end));
        }
    }
    private void AddDummyWheels(RailsConnection target, float middle_point, bool invalid, out Vector3 front, out Vector3 end)
    {
        WagonWheel ref_point = new();
        ref_point.point = middle_point;
        ref_point.target = target;

        // The front wheel is sampled at the front wheel distance, then 0.05 ahead to get the point
        // its sprite faces, then at -0.05 before its pitch is read; the back wheel repeats this on
        // a flipped wheel from the same middle point.
        ref_point.GetRailPosition(entity.Front_wheel_distance);
        front = ref_point.position;
        ref_point.GetRailPosition(0.05f);
        Vector3 front_start = ref_point.position;
        ref_point.GetRailPosition(-0.05f);
        front = AddDummyWheels(ref_point, front, front_start, true, invalid);

        ref_point.point = middle_point;
        ref_point.target = target;
        ref_point.Flip();
        ref_point.GetRailPosition(entity.Back_wheel_distance);
        end = ref_point.position;
        ref_point.GetRailPosition(0.05f);
        Vector3 back_start = ref_point.position;
        ref_point.GetRailPosition(-0.05f);
        end = AddDummyWheels(ref_point, end, back_start, false, invalid);
    }
    private Vector3 AddDummyWheels(WagonWheel ref_point, Vector3 position, Vector3 look_at, bool front, bool invalid)
    {
        SpriteEntity pitch = front ? entity.Front_wheels_pitch : entity.Back_wheels_pitch;
        // A result of -1 keeps the flat wheel sprite and leaves the frame unset.
        int frame = WagonWheel.GetPitchAngle(pitch, ref_point);

        SpriteEntity sprite = front ? entity.Front_wheels : entity.Back_wheels;
        if (frame != -1)
            sprite = pitch;

        BuildItemSettings wheels = new()
        {
            dummy = true,
            position = position,
            sprite = sprite,
            direction = (int)System.Math.Round(sprite.Sprite.Total_directions * UserBase.GetAngle(position, look_at)),
            invalid = invalid,
            sort_offset = -100000
        };

        if (frame != -1)
            wheels.frame = frame;

        build_data.Items.Add(wheels);
        return wheels.position;
    }
    #endregion
}
