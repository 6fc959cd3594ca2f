/*
 * Builds a train depot as a straight run of tiles dragged with the left mouse button. During a
 * drag, Update calls Drag, which lays out front, middle and end pieces and a direction arrow and
 * counts the pieces in parts; otherwise Update only shows a helper arrow and leaves valid false.
 * Apply turns the buildable items into one TrainDepot and rebuilds the touched signal segments
 * while trains release and then restore their reservations. It then registers the depot and, if a
 * rail tile was found in front, runs a nested rails build there.
 */
using Microsoft.Xna.Framework;
using STVisual.Utility;
using System;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Build;

public class BuildTrainDepot : BuildMode
{
    /// <summary>
    /// Tile one step beyond the first piece, set by AddDepot only when rails can be built on it;
    /// Apply lays one rail there.
    /// </summary>
    TileUser front;

    TrainDepotEntity entity;
    /// <summary>
    /// Number of depot pieces in the current layout; it also sizes the depot array in Apply.
    /// </summary>
    int parts;

    /// <summary>
    /// Cleared by any failing tile, by a drag of two tiles or fewer, or when no drag is active;
    /// Apply does nothing while it is false.
    /// </summary>
    bool valid;

    public BuildTrainDepot(BuildData build_data, TrainDepotEntity entity) : base(build_data)
    {
        this.entity = entity;
        build_data.build_cost_ui.AddLMBToDrag();
        build_data.build_cost_ui.AddRMBToCancel();
        build_data.build_cost_ui.AddRotate();
        build_data.direction = 0;
    }

    public override EntityWithIcon Entity => entity;

    public override void Update()
    {
        last_position = Main.mouse.mouse_world_clamped;

        parts = 0;
        valid = true;
        front = null;

        Vector3 start = WorldChunkHandler.ClampToTile(Main.mouse.mouse_world_left);
        // Only a held button whose press tile differs from the current tile counts as a drag; a
        // plain hover shows the drag tip and the helper arrow instead.
        if (Main.mouse.left == STMG.Utility.KeyState.Hold && start != last_position)
        {
            Drag(start);
            return;
        }
        build_data.build_cost_ui.SetDescription(Main.data.Localization.GetBuildMode("tip_drag_to_build"));

        valid = false;
        GetHelperArrow();
    }
    public override void Apply()
    {
        if (!valid || build_data.Items.Count == 0 || !build_data.Items[0].Can_build)
            return;

        base.Apply();

        var items = build_data.Items;
        TrainDepotUser[] depots = new TrainDepotUser[parts];
        TrainDepot depot = new TrainDepot(depots);

        GrowArray<SignalSegment> invalid_segments = new GrowArray<SignalSegment>(8);
        GrowArray<Train> trains = new GrowArray<Train>(8);

        int j = 0;
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].Can_build)
            {
                TrainDepotUser user = new TrainDepotUser(items[i].tile, depot, items[i]);
                depots[j++] = user;
                items[i].tile.SetUser(user);

                BuildStructure.GenerateBuildParticles(user.tile);
                // Even directions also throw particles on the left and right neighbours, odd
                // directions on the top and bottom neighbours.
                if (user.Direction % 2 == 0)
                {
                    BuildStructure.GenerateBuildParticles(user.tile.ConnectionLeft);
                    BuildStructure.GenerateBuildParticles(user.tile.ConnectionRight);
                }
                else
                {
                    BuildStructure.GenerateBuildParticles(user.tile.ConnectionTop);
                    BuildStructure.GenerateBuildParticles(user.tile.ConnectionBottom);
                }
            }
        }

        // Reservations are released before the touched segments are invalidated and rebuilt, and
        // restored only after colours and sections are recalculated; every train re-reserves
        // before any path is re-reserved.
        for (int i = 0; i < depots.Length; i++)
        {
            depots[i].Connection_start.GetSignalSegmentForInfo(invalid_segments);
            depots[i].Connection_end.GetSignalSegmentForInfo(invalid_segments);
        }
        for (int i = 0; i < invalid_segments.Count; i++)
            invalid_segments[i].GetTrains(trains);

        for (int i = 0; i < trains.Count; i++)
        {
            trains[i].Unreserve();
            trains[i].Navigation.UnreservePath();
        }
        // The count is read once, so entries added to the list during this loop are not visited by
        // it.
        for (int i = 0, c = invalid_segments.Count; i < c; ++i)
            invalid_segments[i].Invalidate(invalid_segments);
        for (int i = 0; i < depots.Length; i++)
        {
            RailsUtility.GetSignalSegment(depots[i]);
            // Each depot's new segment joins the list, so it also gets its colour and sections
            // computed.
            invalid_segments.AddSingle(depots[i].Connection_start.signal_segment.Segment);
        }
        for (int i = 0; i < invalid_segments.Count; i++)
        {
            invalid_segments[i].GetColor();
            invalid_segments[i].CalculateSections();
        }
        for (int i = 0; i < trains.Count; i++)
            trains[i].Rereserve();
        for (int i = 0; i < trains.Count; i++)
            trains[i].Navigation.RereservePath();

        // The index in the depot list names the depot, so index 0 gives the suffix 1, and every
        // depot piece stores that index.
        int id = Main.World.depots.Add(depot.Front);
        depot.name = $"{entity.Translated_name} {id + 1}";

        for (int i = 0; i < depots.Length; i++)
            depots[i].global_id = id;

        // threshold management
        lock (Main.World.threshold.Train_depots)
            Main.World.threshold.Train_depots[depots[0].Entity.Threshold_id].Built++;

        #region Auto rails
        // Auto rails run only when AddDepot found a buildable rail tile in front of the first
        // piece.
        if (front == null) return;

        // The cost is copied first and put back at the end, so the nested rails build does not
        // replace the cost this depot build set.
        BuildCost build_cost = build_data.Cost.Copy();

        Main.World.build_data.build_cost_ui.block_tips = true;
        // Blocking tips and invalidating the current build id lets the nested BuildRails mode fill
        // and apply its own item list; SetBuildMode afterwards returns to depot mode with the same
        // threshold id.
        Main.World.build_data.Invalidate(Main.World.build_data.Build_id);

        BuildRails rails = new(build_data, Main.data.Rails[0]);

        BuildItemSettings rails_item = new();

        rails_item.entity = Main.data.Rails[0];
        rails_item.position = front.Position;
        rails_item.tile = front;
        // The rail direction is the parity of the depot direction; for example, depot direction 3
        // lays rails with direction 1.
        rails_item.direction = depots[0].Direction % 2;
        Main.World.build_data.Items.Add(rails_item);

        rails.ValidateItems();
        rails.Apply();

        build_data.history.Record(build_data);

        Main.World.build_data.build_cost_ui.block_tips = false;
        Main.World.build_data.SetBuildMode(BuildID.TrainDepot, entity.Threshold_id);

        build_data.Cost = build_cost;
        #endregion
    }
    public override void ValidateItems()
    {
        base.ValidateItems();

        parts = 0;
        valid = true;

        var items = build_data.Items;
        for (int i = 0; i < items.Count; i++)
        {
            // parts counts only buildable depot pieces, not rails items.
            if (items[i].entity is TrainDepotEntity && items[i].Can_build)
                parts++;
        }
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].Can_build)
            {
                if (items[i].entity is RailsEntity)
                    valid &= BuildTest.Rails(items[i].tile, items[i].direction, 0, true);
                else
                    valid &= BuildTest.TrainDepot(items[i].tile, items[i].direction);
            }
        }

        // One failing tile marks every item invalid, so the depot is built whole or not at all.
        if (!valid)
        {
            for (int i = 0; i < items.Count; i++)
                items.Items[i].invalid = true;
        }
    }

    void Drag(Vector3 start)
    {
        // Odd directions drag from the other end: the drag is snapped to one axis and start and
        // end are swapped here; even directions swap them at the end instead.
        if (build_data.direction % 2 == 1)
        {
            Vector3 diff = start - last_position;
            // Snaps the mouse onto one axis through the press point by copying the component with
            // the smaller difference from start; for example, a diff of (1, 0, 4) keeps the drag
            // along Z.
            if (Math.Abs(diff.X) < Math.Abs(diff.Z))
                last_position.X = start.X;
            else
                last_position.Z = start.Z;

            Vector3 temp = start;
            start = last_position;
            last_position = temp;
        }

        Vector3 end = last_position;
        // GetDirection sets parts from the tile span, and the count is then capped at the entity's
        // maximum length.
        BuildRailBridge.Direction direction = BuildRailBridge.GetDirection(start, ref end, out parts);

        TileUser user = WorldChunkHandler.GetUser(start);
        parts = Math.Min(parts, entity.Max_length);

        AddDirectionArrow(user, direction);
        for (int i = 0; i < parts; i++)
        {
            // A tile at the world edge makes the whole layout invalid, but the walk still moves on
            // to the next tile.
            if (!user.Is_at_the_edge)
                valid &= AddDepot(user, (int)direction, i);
            else
                valid = false;

            user = BuildRailBridge.GetNext(user, direction);
        }
        // At least three pieces are required, so that the front, middle and end sprites all
        // appear.
        if (parts <= 2) valid = false;

        if (valid)
        {
            // Objects inside a rectangle just under 3 by parts tiles, oriented along the drag, are
            // queued for removal and listed in the cost panel.
            if (direction == BuildRailBridge.Direction.Left || direction == BuildRailBridge.Direction.Right)
                build_data.AddRemoveObjects(new Entity.Collision.CollisionRectangle(new VectorRectangle(2.99f, parts - 0.01f)),
                    BuildRailBridge.GetCenter(start, parts, direction));
            else
                build_data.AddRemoveObjects(new Entity.Collision.CollisionRectangle(new VectorRectangle(parts - 0.01f, 2.99f)),
                    BuildRailBridge.GetCenter(start, parts, direction));

            build_data.build_cost_ui.AddItem(entity.Translated_name, parts);
            build_data.build_cost_ui.AddRemoveItems(build_data.Remove_items);
        }
        else
        {
            for (int i = 0; i < build_data.Items.Count; i++)
                build_data.Items[i].invalid = true;
        }

        // After either swap, last_position holds the press point when this method returns.
        if (build_data.direction % 2 == 0)
        {
            Vector3 temp = start;
            start = last_position;
            last_position = temp;
        }
    }
    void AddDirectionArrow(TileUser tile, BuildRailBridge.Direction direction)
    {
        BuildItemSettings settings = new();
        settings.sprite = GameData.Defaults.arrow_start.sprite;
        settings.tile = tile;
        settings.buffer_bool = true;

        settings.position = tile.Position;
        switch (direction)
        {
            case BuildRailBridge.Direction.Down:
                settings.direction = 0;
                break;
            case BuildRailBridge.Direction.Up:
                settings.direction = 4;
                break;
            case BuildRailBridge.Direction.Left:
                settings.direction = 2;
                break;
            case BuildRailBridge.Direction.Right:
                settings.direction = 6;
                break;
        }

        build_data.Helpers.Add(settings);
    }

    bool AddDepot(Vector3 position, int direction)
    {
        TileUser tile = WorldChunkHandler.GetUser(position);
        return AddDepot(tile, direction, 0);
    }
    bool AddDepot(TileUser tile, int direction, int id)
    {
        BuildItemSettings settings = new();
        settings.entity = entity;
        settings.direction = direction;
        settings.frame = tile.Variation;
        settings.position = tile.Position;
        settings.tile = tile;

        settings.invalid = !BuildTest.TrainDepot(tile, settings.direction);

        // The first piece uses the front sprite and checks the tile one step in direction
        // (direction + 2) % 4; for example, direction 1 looks toward 3.
        if (id == 0)
        {
            settings.sprite = entity.Front;

            tile = BuildRailBridge.GetNext(tile, (BuildRailBridge.Direction)((direction + 2) % 4));
            if (BuildTest.Rails(tile, direction, 0, true))
                front = tile;
        }
        else if (id == parts - 1)
        {
            settings.sprite = entity.End;
        }
        else
        {
            // Middle pieces on tiles whose variation modulo 6 is 0 to 2 are turned two direction
            // steps; for example, direction 1 becomes 3.
            if (tile.Variation % 6 < 3)
                settings.direction = (settings.direction + 2) % 4;

            settings.sprite = entity.Middle;
        }

        build_data.Items.Add(settings);
        return !settings.invalid;
    }
    /// <summary>
    /// Adds a dummy depot item with the given sprite on a tile, using the tile's variation as its
    /// frame.
    /// </summary>
    void AddDummy(TileUser tile, int direction, SpriteEntity sprite, bool invalid)
    {
        BuildItemSettings settings = new();
        settings.entity = entity;
        settings.direction = direction;
        settings.frame = tile.Variation;
        settings.position = tile.Position;
        settings.tile = tile;

        settings.sprite = sprite;
        settings.dummy = true;
        settings.invalid = invalid;

        build_data.Items.Add(settings);
    }

    /// <summary>
    /// Shown while no drag is active, at the tile under the clamped mouse position.
    /// </summary>
    void GetHelperArrow()
    {
        BuildItemSettings arrow = new();

        arrow.sprite = GameData.Defaults.arrow_all.sprite;
        arrow.position = WorldChunkHandler.ClampToTile(Main.mouse.mouse_world_clamped);

        build_data.Helpers.Add(arrow);
    }
}
