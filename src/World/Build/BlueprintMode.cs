/*
 * Copies a dragged rectangle of rails, rail bridges, signals and whole stations into a blueprint
 * of relative positions, then places that blueprint at the cursor with rotation and mirroring.
 * While `selecting` is true, UpdateDrag collects world objects into build_data.Items and
 * GenerateItems orders and centers them into `items`. Once `items` is filled, each Update copies
 * it into build_data.Items, moves the copy to the cursor and validates it. Apply then cuts the
 * validated list into runs and hands each run to the single-entity build mode for its type.
 * Blueprints also round-trip through an LZ4-wrapped, Base64 string that Ctrl+C and Ctrl+V exchange
 * with the clipboard.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using STMG.Utility;
using STVisual;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.GameData;
using Sweet_Transit.World.User;
using Convert = System.Convert;
using Version = STVisual.Utility.Version;
using KeyState = STMG.Utility.KeyState;

namespace Sweet_Transit.World.Build;

public class BlueprintMode : BuildMode
{
    /// <summary>
    /// The blueprint itself. GenerateItems fills it centered on the selection and Load fills it
    /// from saved data, and Flip mutates it in place. Entries flagged dummy are left out of cost
    /// sums, serialization and end-cap marking.
    /// </summary>
    public GrowArray<BuildItemSettings> items = new DynamicArray<BuildItemSettings>();
    /// <summary>
    /// Rail bridge ramps already collected during the current drag. A bridge can be reached from
    /// either of its ramps, so this keeps it from being added twice. Invalidate clears it.
    /// </summary>
    private GrowArray<RailBridgeRampUser> ramps;
    /// <summary>
    /// Stations already collected during the current drag. A station can be reached through itself,
    /// its platforms or its bridge ramps, and this keeps it to one entry. Invalidate clears it.
    /// </summary>
    private GrowArray<StationUser> stations;
    /// <summary>
    /// Mirror state toggled by Flip. Switching it to true mirrors X, and switching it back to false
    /// mirrors Z. GenerateItems, Load and the empty-blueprint branch of Update reset it.
    /// </summary>
    private bool fliped;
    /// <summary>
    /// True while the player is choosing what to copy and false while a blueprint is being placed.
    /// It gates Apply, cost calculation, the flip key and code export.
    /// </summary>
    private bool selecting = true;

    /// <summary>
    /// Creates the dedup lists unconditionally. The control hints on the cost panel are registered
    /// only when build data exists and the game is not in the menu, so outside a game the mode can
    /// still load and encode codes.
    /// </summary>
    public BlueprintMode(BuildData build_data) : base(build_data)
    {
        ramps = new GrowArray<RailBridgeRampUser>();
        stations = new GrowArray<StationUser>();

        if (build_data != null && Main.game_state != GameState.Menu)
        {
            build_data.build_cost_ui.AddLMBToDrag();
            build_data.build_cost_ui.AddRMBToCancel();
            build_data.build_cost_ui.AddRotate();
            build_data.build_cost_ui.AddBlueprintFlip();
            build_data.build_cost_ui.AddSaveBlueprint();
            build_data.build_cost_ui.AddScrapBlueprint();
        }
    }

    /// <summary>
    /// A blueprint mixes many entity types, so there is no single entity to show.
    /// </summary>
    public override EntityWithIcon Entity => null;
    /// <summary>
    /// Cost is only worked out while placing. During selection the items are existing objects, not
    /// things to pay for.
    /// </summary>
    public bool Calculate_cost => !selecting;
    /// <summary>
    /// The automatic history record is turned off because Apply records history itself, once before
    /// the base apply and again before each run's build mode.
    /// </summary>
    public override bool Record_history => false;

    /// <summary>
    /// Clearing the dedup lists lets the next drag collect the same ramps and stations again.
    /// </summary>
    public override void Invalidate()
    {
        base.Invalidate();
        ramps.Clear();
        stations.Clear();
    }

    /// <summary>
    /// Runs one of three states each frame. While selecting, a held left button whose tile differs
    /// from the current cursor tile rebuilds the selection. Otherwise a filled blueprint is
    /// previewed at the cursor. With an empty blueprint the mode resets to selection.
    /// </summary>
    public override void Update()
    {
        // Serves as the drag's second corner and as the origin that blueprint positions are added
        // to.
        last_position = Main.mouse.mouse_world_clamped;

        var mouse_left = WorldChunkHandler.ClampToTile(Main.mouse.mouse_world_left);
        // The inequality test means a click that has not moved off its starting tile does not
        // replace the current selection.
        if (Main.mouse.left == KeyState.Hold && mouse_left != last_position && selecting)
        {
            UpdateDrag(mouse_left);
        }
        else if (items.Count > 0)
        {
            UpdateBlueprint();
        }
        else
        {
            // With nothing selected, the hint asks for a drag, and mirroring is cleared so a new
            // selection starts unflipped.
            build_data?.build_cost_ui.SetDescription(Main.data.Localization.GetBuildMode("tip_drag_to_build"));
            selecting = true;
            fliped = false;
        }
    }

    /// <summary>
    /// Builds the preview. It returns immediately while still selecting because build_data.Items
    /// then holds existing objects, not new ones.
    /// </summary>
    public override void Apply()
    {
        if (items == null || selecting) return;

        // Saved so the placement rotation is the same after Apply, whatever the per-run build
        // modes leave in build_data.direction.
        var last_dir = build_data.direction;

        // The validated preview is moved out of build_data.Items, so the history record and
        // base.Apply run against an empty item list. Each run is later copied back in on its own.
        var temp_items = new DynamicArray<BuildItemSettings>();
        build_data.Items.CopyTo(temp_items);
        build_data.Items.Clear();

        build_data.history.Record(build_data);

        base.Apply();

        build_data.Remove_items.Clear();

        // Tips stay blocked for the whole sequence of run applies and are released at the end.
        build_data.build_cost_ui.block_tips = true;

        // Index of the first item of the current run, or -1 when no run is open.
        var group_start = -1;

        // A run is consecutive valid items of the same entity type, with end exclusive. For types
        // [Rails, Rails, invalid, Rails, Signal], runs [0,2), [3,4) and [4,5) are applied. Invalid
        // items are never inside a run.
        for (var i = 0; i < temp_items.Count; i++)
        {
            if (!temp_items[i].invalid)
            {
                if (group_start == -1)
                {
                    group_start = i;
                    continue;
                }

                // A station always forms a run of its own. When the run started at a station, the
                // next valid item closes it, so a station and the platforms after it never share a
                // run.
                if (temp_items[i].entity.GetType() != temp_items[group_start].entity.GetType() ||
                    temp_items[group_start].entity is StationEntity)
                {
                    Apply(temp_items, group_start, i);
                    group_start = i;
                }

                continue;
            }

            // An invalid item closes the open run without joining it.
            if (group_start != -1)
            {
                Apply(temp_items, group_start, i);
                group_start = -1;
            }
        }

        // Flushes the run that reaches the end of the list.
        if (group_start != -1) Apply(temp_items, group_start, temp_items.Count);

        // The platform, decor and road bridge branches read selection_dummy as their station.
        // Resetting it keeps it from carrying into the next placement.
        build_data.selection_dummy = null;
        build_data.Items.Clear();

        build_data.build_cost_ui.block_tips = false;

        build_data.direction = last_dir;
    }

    /// <summary>
    /// Ctrl+C and Ctrl+V force an update even when Save has nothing to copy, because GetCode
    /// returns null while selecting. The flip key only counts while a blueprint is being placed.
    /// </summary>
    public override bool NeedsUpdate()
    {
        if (Main.keys.Ctrl)
        {
            if (Main.keys.GetKey(Keys.C)) // Copy
            {
                Save();
                return true;
            }

            if (Main.keys.GetKey(Keys.V)) // Paste
            {
                Load();
                return true;
            }
        }

        if (Main.keys.BuildFlipBlueprint() && !selecting) return true;

        return base.NeedsUpdate();
    }

    /// <summary>
    /// Sums the build cost of every non-dummy blueprint item and overrides the entity's cost with
    /// that sum. Coins are added directly, and goods go through the helper below.
    /// </summary>
    public void SetCost(EntityWithCost entity)
    {
        var final_cost = new GrowArray<GoodsCost>();
        var coins_cost = 0;

        for (var i = 0; i < items.Count; i++)
        {
            if (items[i].dummy) continue;
            SetCost(final_cost, items[i].entity.Build_cost);
            coins_cost += items[i].entity.Build_coins_cost;
        }

        entity.OverrideCost(final_cost.ToArray(), coins_cost);
    }

    /// <summary>
    /// Merges one item's goods list into the running total. An entry that compares equal with == to
    /// one already present adds its amount to it, and any other entry is appended. For example,
    /// [A×2] and then [A×3, B×1] give [A×5, B×1].
    /// </summary>
    private void SetCost(GrowArray<GoodsCost> cost, GoodsCost[] entity)
    {
        for (var i = 0; i < entity.Length; i++)
        {
            var index = cost.Find(c => c == entity[i]);
            if (index == -1)
                cost.Add(entity[i]);
            else
                cost[index].Add(entity[i].Amount);
        }
    }

    /// <summary>
    /// Builds one run [start, end) from Apply, choosing the path by the run's first entity. Rail
    /// bridges go to ApplyRailBridges with history recording on. Road bridges are built only when
    /// selection_dummy is a station; otherwise they are dropped. Everything else is copied into
    /// build_data.Items and handed to a matching build mode. Runs that match no mode, such as
    /// platforms without a station, are cleared unbuilt.
    /// </summary>
    private void Apply(DynamicArray<BuildItemSettings> items, int start, int end)
    {
        if (items[start].entity is RailBridgeEntity)
        {
            ApplyRailBridges(Build_data, items, start, end, true);
            build_data.Items.Clear();
            return;
        }

        if (items[start].entity is BridgeEntity)
        {
            // A road bridge in a blueprint only comes from a station's bridge list, so it is built
            // only against the station that an earlier run produced.
            if (build_data.selection_dummy is StationUser)
            {
                ApplyBridges(items, start, end);
            }

            build_data.Items.Clear();
            return;
        }

        items.CopyTo(build_data.Items, start, end);

        IBuildMode mode = null;
        // One mode object handles the whole run, so the run's entities must share a type. Apply's
        // grouping guarantees that.
        if (build_data.Items[0].entity is RailsEntity rails)
            mode = new BuildRails(build_data, rails);

        else if (build_data.Items[0].entity is RailSignalEntity signal)
        {
            mode = new BuildRailSignal(build_data, signal);
            // Each buildable signal is attached to the rail or bridge piece under it. A signal
            // whose piece is missing or refuses a signal in its direction is marked invalid, so
            // the signal mode skips it.
            for (var i = 0; i < build_data.Items.Count; i++)
            {
                if (!build_data.Items[i].Can_build) continue;

                var rail = GetSignalRail(
                    build_data.Items[i]);
                if (rail == null || !rail.CanAddSignal(build_data.Items[i].direction))
                {
                    build_data.Items[i].invalid = true;
                    continue;
                }

                build_data.Items[i].world_user = (WorldUser)rail;
            }
        }
        else if (build_data.Items[0].entity is StationEntity station_item)
        {
            // The station is built without being selected. The branches below then take their
            // station from build_data.selection_dummy.
            mode = new BuildStation(build_data, station_item) { dont_select = true };
        }
        else if (build_data.Items[0].entity is StationPlatformEntity platform_item &&
                 build_data.selection_dummy is StationUser platform_station)
        {
            mode = new BuildStationPlatform(build_data, platform_item);
            // Platforms are bound to the station in selection_dummy. The station's position goes
            // in buffer for the platform mode to use.
            for (var i = 0; i < build_data.Items.Count; i++)
            {
                if (!build_data.Items[i].Can_build) continue;
                build_data.Items[i].world_user = build_data.selection_dummy;
                build_data.Items[i].buffer = build_data.selection_dummy.position;
            }
        }
        else if (build_data.Items[0].entity is ManMadeDecorEntity dacor_item &&
                 build_data.selection_dummy is StationUser dacor_station)
        {
            // Decor is bound to the station in the same way as platforms, with the station
            // position in buffer.
            mode = new BuildManMadeDecor(build_data, dacor_item);
            for (var i = 0; i < build_data.Items.Count; i++)
            {
                if (!build_data.Items[i].Can_build) continue;
                build_data.Items[i].world_user = build_data.selection_dummy;
                build_data.Items[i].buffer = build_data.selection_dummy.position;
            }
        }

        if (mode != null)
        {
            // Each run gets its own history record just before it is applied.
            Build_data.history.Record(Build_data);
            mode.Apply();
        }

        Build_data.Items.Clear();

        if (build_data.Items[0].entity is StationEntity && build_data.Items[0].Can_build)
            build_data.selection_dummy = WorldChunkHandler.GetUser(build_data.Items[0].position).objects.Locked;
    }

    /// <summary>
    /// Finds the existing track piece a signal item should attach to, or null. It rejects tiles
    /// without rails, tiles holding more than one object unless one is a rail bridge, and
    /// ground-level (Y == 0) signals on rail bridge tiles. A Y of 0 then selects a ground rail, and
    /// a Y above 0 selects a bridge piece.
    /// </summary>
    private IRailsUser GetSignalRail(BuildItemSettings settings)
    {
        if (!settings.tile.objects.Has_rails ||
            settings.tile.objects.Count > 1 && !settings.tile.objects.Has_rail_bridge ||
            settings.position.Y == 0 && settings.tile.objects.Has_rail_bridge)
            return null;

        for (var i = 0; i < settings.tile.objects.Count; i++)
        {
            if (settings.tile.objects[i] is RailsUser rails && settings.position.Y == 0)
                return rails;
            if (settings.tile.objects[i] is RailBridgeUser rails_bridge && settings.position.Y > 0)
                return rails_bridge;
        }

        return null;
    }

    /// <summary>
    /// Splits a run of road bridge items into separate bridges at the items flagged with
    /// buffer_bool (the end caps set by MarkLast) and builds each one. With flags at 3 and 7 in run
    /// [0,8), bridges [0,4) and [4,8) are built. Items after the last flag are not built.
    /// </summary>
    private void ApplyBridges(DynamicArray<BuildItemSettings> items, int start, int end)
    {
        var i = start + 1;
        var start_i = start;

        // Scanning starts at start + 1, so a bridge's first item is never taken as its own end
        // cap.
        while (i < end)
        {
            if (items[i].buffer_bool)
            {
                var bridge = new BuildBridge(Build_data, (BridgeEntity)items[i].entity);
                items.CopyTo(build_data.Items, start_i, i + 1);

                // The bridge's first item carries the station position in buffer, in the same way
                // as platforms and decor in Apply.
                if (Build_data.selection_dummy != null)
                    build_data.Items[0].buffer = Build_data.selection_dummy.position;

                bridge.ValidateItems();
                Build_data.history.Record(Build_data);
                bridge.Apply();

                // The next bridge begins right after this end cap.
                start_i = i + 1;
            }

            i++;
        }
    }

    /// <summary>
    /// Splits a run of rail bridge items at their buffer_bool end caps and builds each bridge with
    /// its own BuildRailBridge. This follows the same slicing as ApplyBridges, without the station
    /// link, and records history only when asked.
    /// </summary>
    internal static void ApplyRailBridges(BuildData build_data, DynamicArray<BuildItemSettings> items, int start,
        int end, bool record = false)
    {
        var i = start + 1;
        var start_i = start;

        while (i < end)
        {
            if (items[i].buffer_bool)
            {
                var bridge = new BuildRailBridge(build_data, (RailBridgeEntity)items[i].entity);
                items.CopyTo(build_data.Items, start_i, i + 1);

                bridge.ValidateItems();
                if (record)
                    build_data.history.Record(build_data);
                bridge.Apply();

                start_i = i + 1;
            }

            i++;
        }
    }

    /// <summary>
    /// Turns the centered blueprint into a placed preview. It appends `items` to build_data.Items,
    /// rotates each copy about the blueprint origin, moves it to the cursor, looks up its tile, and
    /// then runs validation.
    /// </summary>
    private void UpdateBlueprint()
    {
        // Flipping changes `items` itself, so the mirror persists through later frames and into
        // saved codes.
        if (Main.keys.BuildFlipBlueprint()) Flip();
        selecting = false;

        build_data.Items.Add(items);

        // Rotates by direction × 90°. For direction 1, cos is 0 and sin is 1, so (x, z) becomes
        // (z, −x). An item at (2, 0, 1) lands at (1, 0, −2) plus the cursor. Y is untouched.
        if (build_data.direction > 0)
        {
            var angle = MathHelper.ToRadians(build_data.direction * 90);

            for (var i = 0; i < build_data.Items.Count; i++)
            {
                var rot = build_data.Items[i].position;
                var x = rot.X;
                var z = rot.Z;

                rot.X = (float)(Math.Cos(angle) * x + Math.Sin(angle) * z);
                rot.Z = (float)(Math.Cos(angle) * z - Math.Sin(angle) * x);

                build_data.Items[i].position = rot + last_position;

                // Signals have 8 directions and other items have 4, so a quarter turn adds 2 to a
                // signal and 1 to anything else. For example, a signal at 7 becomes (7 + 2) % 8 =
                // 1, and a rail at 3 becomes (3 + 1) % 4 = 0.
                if (build_data.Items[i].entity is RailSignalEntity)
                    build_data.Items[i].direction =
                        (build_data.Items[i].direction + build_data.direction * 2) % 8;
                else
                    build_data.Items[i].direction =
                        (build_data.Items[i].direction + build_data.direction) % 4;

                // The tile may be null off the map, and GenerateRemoveItems then marks the item
                // invalid.
                build_data.Items[i].tile = WorldChunkHandler.GetUserOrNull(GetTilePos(build_data.Items[i]));
            }
        }
        else
        {
            for (var i = 0; i < build_data.Items.Count; i++)
            {
                build_data.Items[i].position += last_position;
                build_data.Items[i].tile = WorldChunkHandler.GetUserOrNull(GetTilePos(build_data.Items[i]));
            }
        }

        // Validates the placed copies and collects what they would replace. The cost panel then
        // shows that remove list.
        GenerateRemoveItems();

        build_data.build_cost_ui.AddRemoveItems(build_data.Remove_items);
    }

    /// <summary>
    /// Mirrors the blueprint in place. Positions and directions change together so pieces still
    /// connect. Signals are re-snapped to their track with ValidateSignalFlip instead of being
    /// given a rule-based direction.
    /// </summary>
    private void Flip()
    {
        fliped = !fliped;

        var beginning = 0;

        for (var i = 0; i < items.Count; i++)
        {
            // beginning numbers the real pieces of the current rail bridge from 1 (its start ramp)
            // and drops to 0 at its end cap, so the spans are the pieces above 1.
            if (items[i].entity is RailBridgeEntity && !items[i].dummy)
            {
                if (beginning > 0 && items[i].buffer_bool)
                    beginning = 0;
                else
                    beginning++;
            }

            // Turning fliped on mirrors across X by negating position X. Turning it off mirrors
            // across Z by negating position Z, so the direction tables in the two branches differ.
            if (fliped)
            {
                items.Items[i].position = new Vector3(-items[i].position.X, items[i].position.Y, items[i].position.Z);
                if (items[i].entity is RailSignalEntity)
                {
                    ValidateSignalFlip(i);
                }
                else if (items[i].entity is RailsEntity ||
                         items[i].entity is RailBridgeEntity && !items[i].buffer_bool && beginning > 1)
                {
                    // A frame 1 piece swaps between directions 0 and 1 through (d + 1) % 2.
                    // Directions 2 and 3 also map into that pair.
                    if (items[i].frame == 1)
                    {
                        items.Items[i].direction = (items.Items[i].direction + 1) % 2;
                    }
                    else if (items[i].frame > 1)
                    {
                        // For frame above 1 in an X mirror, even directions map 0→3 and 2→1, and
                        // odd ones map 1→2 and 3→0. Frame then swaps 2↔3 through (f + 1) % 2 + 2,
                        // and the sprite is refreshed to match.
                        if (items.Items[i].direction % 2 == 0) items.Items[i].direction = (items.Items[i].direction + 3) % 4;
                        else items.Items[i].direction = (items.Items[i].direction + 1) % 4;

                        items.Items[i].frame = (items.Items[i].frame + 1) % 2 + 2;

                        if (items[i].entity is RailsEntity)
                            items.Items[i].sprite = Defaults.rails_ui.GetFromVariation(items[i].frame);
                        else if (items[i].entity is RailBridgeEntity rbridge) GetNewBridgeSprite(rbridge, i);
                    }
                }
                else if (items[i].entity is StationPlatformEntity)
                {
                    // In an X mirror, a platform is turned half round only when its direction is
                    // odd, the reverse of the generic rule below.
                    if (items[i].direction % 2 == 1)
                        items.Items[i].direction = (items.Items[i].direction + 2) % 4;
                }
                else if (items[i].direction % 2 == 0)
                {
                    // Any other item facing an even direction is turned half round under an X
                    // mirror.
                    items.Items[i].direction = (items.Items[i].direction + 2) % 4;
                }
            }
            else
            {
                items.Items[i].position = new Vector3(items[i].position.X, items[i].position.Y, -items[i].position.Z);

                if (items[i].entity is RailSignalEntity)
                {
                    ValidateSignalFlip(i);
                }
                else if (items[i].entity is RailsEntity ||
                         items[i].entity is RailBridgeEntity && !items[i].buffer_bool && beginning > 1)
                {
                    // Same frame 1 parity swap as the X mirror.
                    if (items[i].frame == 1)
                    {
                        items.Items[i].direction = (items.Items[i].direction + 1) % 2;
                    }
                    else if (items[i].frame > 1)
                    {
                        // For frame above 1 in a Z mirror, even directions map 0→1 and 2→3, and
                        // odd ones map 1→0 and 3→2. Frame again swaps 2↔3.
                        if (items.Items[i].direction % 2 == 0) items.Items[i].direction = (items.Items[i].direction + 1) % 4;
                        else items.Items[i].direction = (items.Items[i].direction + 3) % 4;

                        items.Items[i].frame = (items.Items[i].frame + 1) % 2 + 2;

                        if (items[i].entity is RailsEntity)
                            items.Items[i].sprite = Defaults.rails_ui.GetFromVariation(items[i].frame);
                        else if (items[i].entity is RailBridgeEntity rbridge) GetNewBridgeSprite(rbridge, i);
                    }
                }
                else if (items[i].entity is StationPlatformEntity)
                {
                    // Under a Z mirror, platforms turn half round on even directions, and other
                    // items turn half round on odd ones.
                    if (items[i].direction % 2 == 0)
                        items.Items[i].direction = (items.Items[i].direction + 2) % 4;
                }
                else if (items[i].direction % 2 == 1)
                {
                    items.Items[i].direction = (items.Items[i].direction + 2) % 4;
                }
            }
        }
    }

    /// <summary>
    /// Runs after Flip has swapped a bridge span's frame, and picks the sprite of the matching
    /// layer from the other corner set. A frame 2 piece showing a Corner_b middle, support or top
    /// gets the same Corner_a layer, and a frame 3 piece goes the other way. Any other sprite is
    /// kept.
    /// </summary>
    private void GetNewBridgeSprite(RailBridgeEntity bridge, int i)
    {
        if (items[i].frame == 2)
        {
            if (items[i].sprite == bridge.Corner_b.Middle)
            {
                items.Items[i].sprite = bridge.Corner_a.Middle;
                return;
            }

            if (items[i].sprite == bridge.Corner_b.Support)
            {
                items.Items[i].sprite = bridge.Corner_a.Support;
                return;
            }

            if (items[i].sprite == bridge.Corner_b.Top)
            {
                items.Items[i].sprite = bridge.Corner_a.Top;
                return;
            }
        }
        else
        {
            if (items[i].sprite == bridge.Corner_a.Middle)
            {
                items.Items[i].sprite = bridge.Corner_b.Middle;
                return;
            }

            if (items[i].sprite == bridge.Corner_a.Support)
            {
                items.Items[i].sprite = bridge.Corner_b.Support;
                return;
            }

            if (items[i].sprite == bridge.Corner_a.Top)
            {
                items.Items[i].sprite = bridge.Corner_b.Top;
            }
        }
    }

    /// <summary>
    /// Re-attaches the mirrored signal at index id to the track piece under it. Bridge pieces are
    /// compared at height 1. The scan stops at the first signal because GenerateItems puts track
    /// pieces before signals.
    /// </summary>
    private void ValidateSignalFlip(int id)
    {
        for (var i = 0; i < items.Count; i++)
        {
            if (items[i].entity is RailSignalEntity) break;
            // A track piece matches when it lies within 0.5 of the signal's position, a ground
            // rail directly and a bridge piece after lifting it to Y = 1.
            if (!(items[i].entity is RailsEntity &&
                  Vector3.Distance(items[i].position, items[id].position) < 0.5f ||
                  items[i].entity is RailBridgeEntity &&
                  Vector3.Distance(AddHeight(items[i].position), items[id].position) < 0.5f)) continue;

            var items_frame = items[i].frame;

            // Both candidate signal spots beside the piece are computed, each with the direction a
            // signal there would face.
            var position = BuildRailSignal.GetPosition(
                items_frame, items[i].position, items[i].direction, SignalDirection.Forward,
                out var direction);
            var position2 = BuildRailSignal.GetPosition(
                items_frame, items[i].position, items[i].direction, SignalDirection.Backward,
                out var direction2);
            if (items[i].entity is RailBridgeEntity)
            {
                position.Y = 1;
                position2.Y = 1;
            }

            // The candidate farther from the signal's mirrored position is taken. The signal keeps
            // its own height and takes that candidate's direction.
            if (Vector3.Distance(position, items[id].position) < Vector3.Distance(position2, items[id].position))
            {
                position2.Y = items[id].position.Y;
                items.Items[id].direction = direction2;
                items.Items[id].position = position2;
            }
            else
            {
                position.Y = items[id].position.Y;
                items.Items[id].direction = direction;
                items.Items[id].position = position;
            }

            break;
        }
    }

    /// <summary>
    /// Lifts a position to Y = 1, the height this mode uses for rail bridge pieces and the signals
    /// on them.
    /// </summary>
    private Vector3 AddHeight(Vector3 pos)
    {
        pos.Y = 1;
        return pos;
    }

    /// <summary>
    /// Structure items are stored at a position that differs from their anchor tile by
    /// BuildStructure.GetOffset for their direction and size. The offset is subtracted here before
    /// the tile lookup.
    /// </summary>
    private Vector3 GetTilePos(BuildItemSettings settings)
    {
        if (settings.entity is StructureEntity str) return settings.position - BuildStructure.GetOffset(settings.direction, str);

        return settings.position;
    }

    /// <summary>
    /// Validates every placed item in order and collects what it would replace. Items with no tile
    /// are invalid. Platforms, decor and road bridges are checked only after a buildable station
    /// has been met; before that they fall to the default branch and become invalid. Bridge
    /// handlers take `i` by reference and move it past their whole bridge.
    /// </summary>
    private void GenerateRemoveItems()
    {
        Vector3 station_pos = Vector3.Zero;

        for (var i = 0; i < build_data.Items.Count; i++)
        {
            if (build_data.Items[i].tile == null)
            {
                build_data.Items[i].invalid = true;
                continue;
            }

            if (!build_data.Items[i].Can_build) continue;

            // Each handler writes into the item's invalid flag, so later items, such as signals
            // looking for a blueprint rail on their tile, see earlier results.
            if (build_data.Items[i].entity is RailsEntity)
                GenerateRailRemoveItems(ref build_data.Items[i]);
            else if (build_data.Items[i].entity is RailBridgeEntity)
                GenerateRailBridgeRemoveItems(ref i);
            else if (build_data.Items[i].entity is RailSignalEntity)
                build_data.Items[i].invalid = InvalidSignal(build_data.Items[i]);
            else if (build_data.Items[i].entity is StationEntity)
            {
                // A station that fails its checks resets station_pos, so the platforms, decor and
                // bridges that follow it are rejected too.
                GenerateStationRemoveItems(ref build_data.Items[i]);
                station_pos = build_data.Items[i].Can_build ? build_data.Items[i].position : Vector3.Zero;
            }
            else if (build_data.Items[i].entity is StationPlatformEntity && station_pos != Vector3.Zero)
                GenerateStationPlatformRemoveItems(ref build_data.Items[i]);
            else if (build_data.Items[i].entity is ManMadeDecorEntity && station_pos != Vector3.Zero)
                GenerateManMadeRemoveItems(ref build_data.Items[i]);
            else if (build_data.Items[i].entity is BridgeEntity && station_pos != Vector3.Zero)
                GenerateBridgeRemoveItems(ref i);
            else
                build_data.Items[i].invalid = true; // default in case of asimilar item
        }

        // The panel receives the validated items with false as its second argument, where
        // UpdateDrag passes true for a selection.
        build_data.build_cost_ui.AddItems(build_data.Items, false);
    }

    /// <summary>
    /// A rail is invalid when its placement test fails, its chunk cannot be built, or its threshold
    /// is locked outside edit mode. Only rails that stay buildable add their removals.
    /// </summary>
    private void GenerateRailRemoveItems(ref BuildItemSettings settings)
    {
        settings.invalid = !BuildTest.Rails(settings.tile,
            settings.direction, settings.frame, true
        ) || !settings.tile.CanChunkBuild();

        if (settings.entity != null)
            settings.invalid |= !Main.World.threshold.Rails[settings.entity.Threshold_id].Unlocked &&
                                !Main.World.edit_mode;

        if (settings.Can_build) BuildRails.AddRemoveObjects(build_data, settings);
    }

    /// <summary>
    /// Returns true when a signal cannot be placed. Tiles with a locked object or a road bridge are
    /// rejected, as are ground signals on rail bridge tiles. Locked visible signal entities are
    /// also rejected outside edit mode. The signal must then sit on a track piece, already built or
    /// earlier in the blueprint, at one of that piece's two signal spots and facing that spot's
    /// direction.
    /// </summary>
    private bool InvalidSignal(BuildItemSettings settings)
    {
        if (settings.tile.objects.Locked != null || settings.tile.objects.Has_bridge ||
            settings.tile.objects.Has_rail_bridge && settings.position.Y == 0) return true;

        if (settings.entity == null ||
            !Main.World.edit_mode && !Main.World.threshold.Rail_signals[settings.entity.Threshold_id].Unlocked &&
            settings.entity.Visible) return true;

        BuildItemSettings rail_settings;
        // Ground signals look for a rail, and raised signals look for a rail bridge piece.
        if (settings.position.Y == 0) rail_settings = HasRail(settings.tile, settings.direction);
        else rail_settings = HasRailBridge(settings.tile, settings.direction);

        if (rail_settings.invalid) return true;

        var position = BuildRailSignal.GetPosition(
            rail_settings.frame, rail_settings.position, rail_settings.direction, SignalDirection.Forward,
            out var direction);
        var position2 = BuildRailSignal.GetPosition(
            rail_settings.frame, rail_settings.position, rail_settings.direction, SignalDirection.Backward,
            out var direction2);
        if (rail_settings.entity is RailBridgeEntity)
        {
            position.Y = 1;
            position2.Y = 1;
        }

        // The match compares only X and Z, within 0.05, and needs the direction to match exactly.
        if (settings.direction == direction && PositionClose(settings.position, position) ||
            settings.direction == direction2 && PositionClose(settings.position, position2))
        {
            settings.buffer = rail_settings.entity is RailBridgeEntity rail_bridge_entity
                ? rail_bridge_entity.Bridge_variation
                : rail_settings.frame;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Compares the two points on X and Z only, since a and b are copies and zeroing Y does not
    /// affect the caller.
    /// </summary>
    private bool PositionClose(Vector3 a, Vector3 b)
    {
        a.Y = b.Y = 0;
        return Vector3.Distance(a, b) < 0.05f;
    }

    /// <summary>
    /// A station is invalid when its structure test fails, its chunk cannot be built, or it is
    /// locked outside edit mode. When buildable, its footprint is added as a removal rectangle.
    /// </summary>
    private void GenerateStationRemoveItems(ref BuildItemSettings settings)
    {
        var entity = (StructureEntity)settings.entity;
        settings.invalid =
            !BuildTest.Structure(settings.tile, entity, settings.position, settings.direction, true, false) ||
            !settings.tile.CanChunkBuild() ||
            !Main.World.edit_mode && !Main.World.threshold.Stations[entity.Threshold_id].Unlocked;

        if (!settings.Can_build) return;

        // Odd directions swap width and length. A station 3 wide and 5 long at direction 1 clears
        // a 5 × 3 rectangle.
        if (settings.direction % 2 == 0)
            build_data.AddRemoveObjects(
                new CollisionRectangle(new VectorRectangle(entity.Width, entity.Length)),
                settings.position
            );
        else
            build_data.AddRemoveObjects(
                new CollisionRectangle(new VectorRectangle(entity.Length, entity.Width)),
                settings.position
            );

        BuildStation.SearchForAttachment(entity, ref settings);
    }

    /// <summary>
    /// A platform is invalid when the base test fails, it collides with world collision layer 1,
    /// its chunk cannot be built, or it is locked outside edit mode.
    /// </summary>
    private void GenerateStationPlatformRemoveItems(ref BuildItemSettings settings)
    {
        settings.invalid =
            !BuildTest.Base(settings.tile, true) ||
            StationPlatformEntity.Collision.Collides(Main.World.collisions[1], settings.position) ||
            !settings.tile.CanChunkBuild() ||
            !Main.World.edit_mode && !Main.World.threshold.Station_platforms[settings.entity.Threshold_id].Unlocked;

        if (!settings.Can_build) return;

        build_data.AddRemoveObjects(
            new CollisionRectangle(new VectorRectangle(1.01f, 1.01f)),
            settings.position
        );
    }

    /// <summary>
    /// Decor is checked only with BuildManMadeDecor.Valid. It adds no removals here.
    /// </summary>
    private void GenerateManMadeRemoveItems(ref BuildItemSettings settings)
    {
        settings.invalid = !BuildManMadeDecor.Valid(settings.tile, null);
    }

    /// <summary>
    /// Validates one rail bridge, from item i up to and including its buffer_bool end cap. The
    /// first non-dummy piece and the end cap are tested as ramps, and the pieces between are tested
    /// as spans. Checks stop after the first failure. One failure, or a locked threshold on the
    /// first item, makes the whole bridge invalid.
    /// </summary>
    private void GenerateRailBridgeRemoveItems(ref int i)
    {
        var first_i = i;
        var length = 0;
        var invalid = false;

        while (i < build_data.Items.Count)
        {
            if (!build_data.Items[i].dummy)
            {
                // length counts real pieces only. It later tells which pieces are the two ramps
                // when removals are added.
                length++;

                if (!invalid)
                {
                    invalid |= build_data.Items[i].tile == null ||
                               !build_data.Items[i].tile.CanChunkBuild();

                    if (first_i == i || build_data.Items[i].buffer_bool) // Ramp / End cap
                    {
                        invalid |= RampInvalid(build_data.Items[i]);
                    }
                    else if (build_data.Items[i].entity is RailBridgeEntity settings)
                        invalid |= !BuildTest.RailBridge(build_data.Items[i].tile,
                            settings.Bridge_variation,
                            build_data.Items[i].direction, build_data.Items[i].frame);
                }

                // The end cap closes the bridge. `i` is moved past it before leaving, so it points
                // at the first item after the bridge.
                if (build_data.Items[i].buffer_bool)
                {
                    i++;
                    break;
                }
            }

            i++;
        }

        if (!Main.World.edit_mode && build_data.Items[first_i].entity != null &&
            !Main.World.threshold.Rail_bridges[build_data.Items[first_i].entity.Threshold_id].Unlocked)
            invalid = true;

        if (invalid)
        {
            // The whole bridge is invalidated together, along with any dummy items directly after
            // it.
            for (var j = first_i; j < i; j++)
                build_data.Items[j].invalid = true;

            SetDummiesInvalid(ref i);
        }
        else
        {
            var j = first_i;
            var k = 0;
            while (j < i)
            {
                // The first and last counted pieces are ramps and use the bridge removal helper.
                // Span pieces clear like rails.
                if (build_data.Items[j].Can_build && !build_data.Items[j].dummy)
                {
                    if (k == 0 || k == length - 1)
                        BuildRailBridge.AddRemoveObjects(build_data.Items[j].position, 3,
                            (BuildRailBridge.Direction)build_data.Items[j].direction, build_data);
                    else
                        BuildRails.AddRemoveObjects(build_data, build_data.Items[j]);

                    k++;
                }

                j++;
            }
        }

        // Steps back one so the caller's i++ lands on the first item after the bridge. For a
        // bridge at 5..9, the loop ends at 10, this sets 9, and the caller moves to 10.
        i--;
    }

    private bool RampInvalid(BuildItemSettings settings)
    {
        return !BuildRailBridge.ValidRamp(settings);
    }

    /// <summary>
    /// Validates one road bridge in the same way as rail bridges, from item i through its end cap.
    /// Ramps must pass the base test and must not collide with world collision layer 1 at their
    /// tile. The start and end cap positions are kept, and a valid bridge clears one area built
    /// from the direction between them and its piece count.
    /// </summary>
    private void GenerateBridgeRemoveItems(ref int i)
    {
        var first_i = i;
        var length = 0;
        var invalid = false;
        var first_pos = build_data.Items[i].position;
        Vector3 last_pos = Vector3.Zero;

        while (i < build_data.Items.Count)
        {
            if (!build_data.Items[i].dummy)
            {
                length++;

                if (!invalid)
                {
                    invalid |= build_data.Items[i].tile == null ||
                               !build_data.Items[i].tile.CanChunkBuild();

                    if (first_i == i || build_data.Items[i].buffer_bool) // Ramp / End cap
                    {
                        var tile = build_data.Items[i].tile;
                        invalid |= !BuildTest.Base(tile, true) ||
                                   BridgeEntity.Collision.Collides(Main.World.collisions[1], tile.Position);
                    }
                    else if (build_data.Items[i].entity is RailBridgeEntity settings)
                        invalid |= !BuildTest.RailBridge(build_data.Items[i].tile,
                            settings.Bridge_variation,
                            build_data.Items[i].direction, build_data.Items[i].frame);
                    else
                        invalid |= !BuildTest.RailBridge(build_data.Items[i].tile,
                            5, // This checks for non-bridge tiles
                            build_data.Items[i].direction, 0);
                }

                if (build_data.Items[i].buffer_bool)
                {
                    // Only the end cap's position is needed to find the bridge's direction.
                    last_pos = build_data.Items[i].position;
                    i++;
                    break;
                }
            }

            i++;
        }

        if (!Main.World.edit_mode && build_data.Items[first_i].entity != null &&
            !Main.World.threshold.Bridges[build_data.Items[first_i].entity.Threshold_id].Unlocked)
            invalid = true;

        if (invalid)
        {
            for (var j = first_i; j < i; j++)
                build_data.Items[j].invalid = true;
            SetDummiesInvalid(ref i);
        }
        else
        {
            var primary_direction =
                BuildRailBridge.GetDirection(first_pos, ref last_pos, out var primary_direction_offset);
            BuildRailBridge.AddRemoveObjects(BuildRailBridge.GetCenter(first_pos, length, primary_direction), length,
                primary_direction, build_data);
        }

        i--;
    }

    /// <summary>
    /// Marks the dummy items that directly follow position i as invalid, moving i past them. It
    /// stops at the first non-dummy item.
    /// </summary>
    private void SetDummiesInvalid(ref int i)
    {
        while (i < build_data.Items.Count)
        {
            if (build_data.Items[i].dummy) build_data.Items[i].invalid = true;
            else break;
            i++;
        }
    }

    /// <summary>
    /// Finds the rail a ground signal would sit on. A rail already on the tile comes first, and is
    /// marked invalid if it refuses a signal in that direction. Otherwise a buildable blueprint
    /// rail on the same tile is used; only items before the first signal are searched. If neither
    /// exists, the returned settings are marked invalid.
    /// </summary>
    private BuildItemSettings HasRail(TileUser tile, int direction)
    {
        BuildItemSettings settings = default;

        for (var i = 0; i < tile.objects.Count; i++)
        {
            if (tile.objects[i] is not IRailsUser rail || settings.entity != null) continue;

            settings.entity = rail.User.Cost_entity;
            settings.frame = rail.Variation;
            settings.direction = rail.Direction;
            settings.position = rail.User.position;

            if (!rail.CanAddSignal(direction)) settings.invalid = true;

            return settings;
        }

        for (var i = 0; i < build_data.Items.Count; i++)
        {
            if (build_data.Items[i].entity is RailSignalEntity) break;

            if (build_data.Items[i].tile != tile ||
                !build_data.Items[i].Can_build || settings.entity != null) continue;

            settings.entity = build_data.Items[i].entity;
            settings.frame = build_data.Items[i].frame;
            settings.direction = build_data.Items[i].direction;
            settings.position = build_data.Items[i].position;

            return settings;
        }

        settings.invalid = true;

        return settings;
    }

    /// <summary>
    /// Same search as HasRail for raised signals, but only rail bridge pieces count. The result
    /// starts invalid and is cleared only when a piece is found.
    /// </summary>
    private BuildItemSettings HasRailBridge(TileUser tile, int direction)
    {
        BuildItemSettings settings = default;
        settings.invalid = true;

        if (tile.objects.Has_rail_bridge)
        {
            for (var i = 0; i < tile.objects.Count; i++)
            {
                if (tile.objects[i] is not RailBridgeUser rail_bridge) continue;

                settings.entity = rail_bridge.User.Cost_entity;
                settings.frame = rail_bridge.Variation;
                settings.direction = rail_bridge.Direction;
                settings.position = rail_bridge.User.position;
                settings.invalid = false;

                if (!rail_bridge.CanAddSignal(direction)) settings.invalid = true;

                return settings;
            }
        }

        for (var i = 0; i < build_data.Items.Count; i++)
        {
            if (build_data.Items[i].entity is RailSignalEntity) break;

            if (build_data.Items[i].tile != tile ||
                !build_data.Items[i].Can_build || build_data.Items[i].entity is not RailBridgeEntity) continue;

            settings.entity = build_data.Items[i].entity;
            settings.frame = build_data.Items[i].frame;
            settings.direction = build_data.Items[i].direction;
            settings.position = build_data.Items[i].position;
            settings.invalid = false;

            return settings;
        }

        return settings;
    }

    /// <summary>
    /// Rebuilds the selection from the rectangle between the drag corners. Rotation is reset so the
    /// selection is collected unrotated.
    /// </summary>
    private void UpdateDrag(Vector3 pos)
    {
        build_data.direction = 0;
        build_data.draw_selection_rectangle = true;

        var first = pos;
        var second = last_position;
        // The corners are sorted per axis so the loops run from low to high. Corners (5, 2) and
        // (3, 4) on X and Z scan X 3..5 and Z 2..4, which is 9 tiles including both edges.
        if (first.X > second.X)
        {
            var temp = first.X;
            first.X = second.X;
            second.X = temp;
        }

        if (first.Z > second.Z)
        {
            var temp = first.Z;
            first.Z = second.Z;
            second.Z = temp;
        }

        for (var i = (int)first.X; i <= second.X; i++)
        for (var j = (int)first.Z; j <= second.Z; j++)
        {
            var user = WorldChunkHandler.GetUserOrNull(new Point(i, j));
            // Empty or missing tiles are skipped. Each object on the other tiles may add one or
            // more items.
            if (user is not { objects: { Count: > 0 } }) continue;

            for (var k = 0; k < user.objects.Count; k++) TryAddObject(user.objects[k]);
        }

        build_data.build_cost_ui.AddItems(build_data.Items, true);
        GenerateItems();
    }

    /// <summary>
    /// Moves the collected items into `items` in the order rails, rail bridges, signals, then the
    /// rest, and centers them. Signals must follow track pieces for ValidateSignalFlip, HasRail and
    /// HasRailBridge to find their track first.
    /// </summary>
    private void GenerateItems()
    {
        fliped = false;
        items.Clear();

        var rail_bridges = new GrowArray<BuildItemSettings>();
        var signals = new GrowArray<BuildItemSettings>();
        var others = new GrowArray<BuildItemSettings>();
        for (var i = 0; i < build_data.Items.Count; i++)
        {
            if (build_data.Items[i].entity is RailBridgeEntity) rail_bridges.Add(build_data.Items[i]);
            else if (build_data.Items[i].world_user is IRailsUser) items.Add(build_data.Items[i]);
            else if (build_data.Items[i].world_user is RailSignalUser) signals.Add(build_data.Items[i]);
            else others.Add(build_data.Items[i]);
        }

        items.Add(rail_bridges);
        items.Add(signals);
        items.Add(others);

        // The center is the mean position rounded to whole tiles through (int)(p + 0.5), with Y at
        // 0. For X values 2, 3 and 5, the mean is 3.33 and the center is 3, so the items move to
        // −1, 0 and 2.
        var p = Vector3.Zero;
        for (var i = 0; i < items.Count; i++) p += items[i].position;
        p /= items.Count;
        p.X = (int)(p.X + 0.5f);
        p.Z = (int)(p.Z + 0.5f);
        p.Y = 0;

        for (var i = 0; i < items.Count; i++) items.Items[i].position -= p;
    }

    /// <summary>
    /// Rails are added directly. A station, a platform or a road bridge ramp owned by a station
    /// each bring in the whole station. Other objects are ignored.
    /// </summary>
    private void TryAddObject(WorldUser user)
    {
        if (user is IRailsUser rails)
        {
            AddRail(rails);
        }
        else if (user is StationUser station)
        {
            AddStation(station);
        }
        else if (user is StationPlatformUser platform)
        {
            AddStation(platform.Station);
        }
        else if (user is BridgeRampUser bridge_ramp)
        {
            if (bridge_ramp.data.Parent is StationUser bridge_ramp_station)
            {
                AddStation(bridge_ramp_station);
            }
        }
    }

    /// <summary>
    /// Rail bridge span pieces are also rail users but match neither branch, so a rail bridge is
    /// collected only when the drag covers one of its ramps.
    /// </summary>
    private void AddRail(IRailsUser rail)
    {
        if (rail is RailsUser rails)
        {
            AddRail(rails);
        }
        else if (rail is RailBridgeRampUser ramp)
        {
            AddBridge(ramp);
        }
    }

    /// <summary>
    /// The rail's signals are added right after it.
    /// </summary>
    private void AddRail(RailsUser rail)
    {
        build_data.Items.Add(
            new BuildItemSettings
            {
                world_user = rail,
                tile = rail.tile,
                sprite = Defaults.rails_ui.GetFromVariation(rail.Variation),
                direction = rail.direction,
                position = rail.position,
                frame = rail.Variation,
                entity = rail.entity
            });

        if (rail.signals != null)
            for (var i = 0; i < rail.signals.Length; i++)
                AddSignal(rail.signals[i]);
    }

    /// <summary>
    /// buffer starts as the rail's variation. When the signal has a requirement, its serialized
    /// bytes replace it, and only byte-array buffers are written by GetBytes.
    /// </summary>
    private void AddSignal(RailSignalUser signal, bool bridge = false)
    {
        var item = new BuildItemSettings
        {
            world_user = signal,
            tile = signal.tile,
            sprite = signal.entity.Sprite.Sprite,
            direction = signal.Direction,
            position = signal.position,
            entity = signal.entity,
            buffer = signal.Rail.Variation
        };

        // Signals on a bridge are lifted one unit, the bridge height, and drawn with a sort
        // offset.
        if (bridge)
        {
            item.position += new Vector3(0, 1, 0);
            item.sort_offset = 400f;
        }

        if (signal.requirement != null)
        {
            var data = new SavingStream();
            signal.requirement.GetData(data);
            item.buffer = data.GetBytes();
        }

        build_data.Items.Add(item);
    }

    /// <summary>
    /// Collects a whole rail bridge starting from one ramp. It adds that ramp, follows bridge
    /// connections span by span until a connection is not a bridge, and adds the ramp found there.
    /// The far ramp goes into `ramps` too, so meeting it later in the drag is a no-op.
    /// </summary>
    private void AddBridge(RailBridgeRampUser ramp)
    {
        if (ramps.Contains(_ramp => _ramp == ramp)) return;
        AddRamp(ramp);
        // The last real piece of each ramp is tagged with the string "ramp". GetBytes writes only
        // byte-array buffers, so this tag is not saved.
        AddBufferLast(build_data, "ramp");

        var connection = ramp.Connection_end.Connections[0];

        while (connection.Bridge)
        {
            AddBridge((RailBridgeUser)connection.Parent);
            connection = connection.GetOposite().Connections[0];
        }

        AddRamp((RailBridgeRampUser)connection.Parent);
        AddBufferLast(build_data, "ramp");

        // Flags the far ramp's last piece as the end cap that ApplyRailBridges,
        // GenerateRailBridgeRemoveItems and GetBytes use to close this bridge.
        MarkLast();
    }

    /// <summary>
    /// Adds the bottom, middle and top ramp layers that exist. They share one counter, which tells
    /// each AddItem call how many pieces this ramp has produced.
    /// </summary>
    private void AddRamp(RailBridgeRampUser ramp)
    {
        ramps.Add(ramp);

        var count = 0;
        if (ramp.entity.Ramp_bottom != null)
            BuildRailBridge.AddItem(ramp.tile, ramp.Direction, ramp.entity.Ramp_bottom,
                ramp.entity, build_data.Items, ref count);
        if (ramp.entity.Ramp_middle != null)
            BuildRailBridge.AddItem(ramp.tile, ramp.Direction, ramp.entity.Ramp_middle,
                ramp.entity, build_data.Items, ref count);
        if (ramp.entity.Ramp_top != null)
            BuildRailBridge.AddItem(ramp.tile, ramp.Direction, ramp.entity.Ramp_top,
                ramp.entity, build_data.Items, ref count);
    }

    /// <summary>
    /// The middle layer is added when present. The top layer is added when present or when nothing
    /// was added yet, so every span yields at least one item. Signals on the span follow it.
    /// </summary>
    private void AddBridge(RailBridgeUser bridge)
    {
        var count = 0;
        var graphics_entity = bridge.entity.GetGraphics(bridge.Local_variation);
        if (graphics_entity.Middle != null)
            BuildRailBridge.AddItem(bridge.tile, bridge.Direction, graphics_entity.Middle,
                bridge.entity, build_data.Items, ref count, bridge.Local_variation);
        if (graphics_entity.Top != null || count == 0)
            BuildRailBridge.AddItem(bridge.tile, bridge.Direction, graphics_entity.Top,
                bridge.entity, build_data.Items, ref count, bridge.Local_variation);

        if (bridge.signals != null)
            for (var i = 0; i < bridge.signals.Length; i++)
                AddSignal(bridge.signals[i], true);
    }

    /// <summary>
    /// The station comes before its platforms, road bridges and decor. GenerateRemoveItems needs
    /// that order because it accepts those only after a buildable station.
    /// </summary>
    private void AddStation(StationUser station)
    {
        if (stations.Contains(_station => _station == station)) return;
        stations.Add(station);

        build_data.Items.Add(
            new BuildItemSettings
            {
                world_user = station,
                tile = station.tile,
                sprite = station.entity.Sprite.Sprite,
                direction = station.Direction,
                position = station.position,
                frame = station.Variation,
                entity = station.entity
            });

        for (var i = 0; i < station.platforms.Count; i++) AddStationPlatform(station.platforms[i]);

        for (var i = 0; i < station.bridges.Count; i++) AddBridge(station.bridges[i]);

        for (var i = 0; i < station.man_made.Count; i++) AddManMade(station.man_made[i]);
    }

    private void AddStationPlatform(StationPlatformUser platform)
    {
        build_data.Items.Add(
            new BuildItemSettings
            {
                world_user = platform,
                tile = platform.tile,
                sprite = platform.Entity.Sprite.Sprite,
                direction = platform.Direction,
                position = platform.position,
                frame = platform.tile.Variation,
                entity = platform.Entity
            });
    }

    private void AddManMade(ManMadeDecorUser man_made)
    {
        build_data.Items.Add(
            new BuildItemSettings
            {
                world_user = man_made,
                tile = man_made.tile,
                sprite = man_made.Entity.Sprite.Sprite,
                direction = man_made.Direction,
                position = man_made.position,
                frame = man_made.tile.Variation,
                entity = man_made.Entity
            });
    }

    /// <summary>
    /// A road bridge is added as start ramp, spans and end ramp, and its last real piece is flagged
    /// as the end cap.
    /// </summary>
    private void AddBridge(BridgeData bridge)
    {
        AddBridge(bridge.ramp_start);

        for (var i = 0; i < bridge.bridges.Length; i++) AddBridge(bridge.bridges[i]);

        AddBridge(bridge.ramp_end);

        MarkLast();
    }

    /// <summary>
    /// A ramp adds bottom when present. Top and front are added when present or when nothing has
    /// been added yet.
    /// </summary>
    private void AddBridge(BridgeRampUser bridge)
    {
        var count = 0;

        if (bridge.entity.Ramp_bottom != null)
            BuildRailBridge.AddItem(bridge.tile, bridge.Direction, bridge.entity.Ramp_bottom,
                bridge.entity, build_data.Items, ref count);
        if (bridge.entity.Ramp_top != null || count == 0)
            BuildRailBridge.AddItem(bridge.tile, bridge.Direction, bridge.entity.Ramp_top,
                bridge.entity, build_data.Items, ref count);
        if (bridge.entity.Ramp_front != null || count == 0)
            BuildRailBridge.AddItem(bridge.tile, bridge.Direction, bridge.entity.Ramp_front,
                bridge.entity, build_data.Items, ref count);
    }

    /// <summary>
    /// A span adds bottom when present. Top is added when present or when bottom was missing.
    /// </summary>
    private void AddBridge(BridgeUser bridge)
    {
        var count = 0;

        if (bridge.entity.Bridge_bottom != null)
            BuildRailBridge.AddItem(bridge.tile, bridge.Direction, bridge.entity.Bridge_bottom,
                bridge.entity, build_data.Items, ref count);
        if (bridge.entity.Bridge_top != null || count == 0)
            BuildRailBridge.AddItem(bridge.tile, bridge.Direction, bridge.entity.Bridge_top,
                bridge.entity, build_data.Items, ref count);
    }

    /// <summary>
    /// Sets the end cap flag on the last real item of `items`. Load uses it because there the
    /// pieces go into `items` instead of build_data.Items.
    /// </summary>
    private void MarkLastLocal()
    {
        for (var i = items.Count - 1; i >= 0; i--)
        {
            if (items[i].dummy) continue;
            items.Items[i].buffer_bool = true;
            break;
        }
    }

    /// <summary>
    /// Sets the end cap flag on the last real item of build_data.Items, skipping trailing dummies.
    /// </summary>
    private void MarkLast()
    {
        if (build_data == null) return;

        for (var i = build_data.Items.Count - 1; i >= 0; i--)
        {
            if (build_data.Items[i].dummy) continue;
            build_data.Items[i].buffer_bool = true;
            break;
        }
    }

    /// <summary>
    /// Tags the last real item of build_data.Items with the given buffer, skipping trailing
    /// dummies.
    /// </summary>
    public static void AddBufferLast(BuildData build_data, object buffer)
    {
        for (var i = build_data.Items.Count - 1; i >= 0; i--)
        {
            if (build_data.Items[i].dummy) continue;
            build_data.Items[i].buffer = buffer;
            break;
        }
    }

    /// <summary>
    /// Encodes the current blueprint with a default name, an empty description, the player's name
    /// and the current local time. It returns null while selecting or when nothing is selected.
    /// </summary>
    public string GetCode()
    {
        if (selecting || items == null || items.Count == 0) return null;

        return Convert.ToBase64String(GetBytes("Blueprint", "", GetAuthor(), DateTime.Now));
    }

    public string GetCode(string name, string description, string author, DateTime date)
    {
        if (selecting || items == null || items.Count == 0) return null;

        return Convert.ToBase64String(GetBytes(name, description, author, date));
    }

    private string GetAuthor()
    {
        return SteamManager.GetPlayerName();
    }

    /// <summary>
    /// The clipboard can be busy, so setting it is tried up to 10 times with a 10 ms pause after
    /// each failure. Giving up leaves the clipboard unchanged and raises nothing.
    /// </summary>
    public void Save()
    {
        var str = GetCode();
        if (str == null) return;
        for (var i = 0; i < 10; i++)
        {
            try
            {
                System.Windows.Forms.Clipboard.SetText(str);
            }
            catch
            {
                Thread.Sleep(10);
                continue;
            }

            break;
        }
    }

    /// <summary>
    /// Writes the header (version, name, description, author and UTC date), then a table of the
    /// distinct non-dummy entity names, then one record per non-dummy item. The result is wrapped
    /// with LZ4. Load reads these fields back in the same order.
    /// </summary>
    public byte[] GetBytes(string name, string description, string author, DateTime date)
    {
        var entities = new GrowArray<EntityWithCost>();
        var data = new SavingStream();

        data.Add(Defaults.version);
        data.Add(name);
        data.Add(description);
        data.Add(author);
        data.Add(date.ToUniversalTime().ToBinary());

        for (var i = 0; i < items.Count; i++)
            if (!items[i].dummy && !entities.Contains(e => e == items[i].entity))
                entities.Add(items[i].entity);

        data.Add(entities.Count);
        var encoder = System.Text.Encoding.UTF8.GetEncoder();
        for (var i = 0; i < entities.Count; i++) data.WriteString(entities[i].name, encoder);

        for (var i = 0; i < items.Count; i++)
        {
            if (items[i].dummy) continue;
            // Each record holds the entity's ushort index into the name table, the position, frame
            // mod 256 and direction mod 8. A frame of 300 is saved as 44.
            data.Add((ushort)entities.Find(e => e == items[i].entity));
            data.Add(items[i].position);
            data.Add((byte)(items[i].frame % 256));
            data.Add((byte)(items[i].direction % 8));

            // The end cap flag is how Load tells a bridge's closing ramp from its spans.
            data.Add(items[i].buffer_bool);

            // A byte-array buffer is written as a 1 followed by its length and bytes. Any other
            // buffer, such as a rail variation or a "ramp" tag, is written as a single 0.
            var buffer = items[i].buffer as byte[];
            if (buffer != null)
            {
                data.Add((byte)1);
                data.Add(buffer.Length);
                data.AddBytes(buffer);
            }
            else
            {
                data.Add((byte)0);
            }
        }

        return LZ4.LZ4Codec.Wrap(data.GetBytes());
    }

    /// <summary>
    /// Reads a code from the clipboard. Text shorter than 5 characters is ignored, and any failure
    /// while decoding is swallowed.
    /// </summary>
    public void Load()
    {
        string str = System.Windows.Forms.Clipboard.GetText();
        if (str == null || str.Length < 5) return;

        try
        {
            Load(str);
        }
        catch
        {
            // ignored
        }
    }

    public void Load(string code)
    {
        LoadWithOverride(code);
    }

    /// <summary>
    /// Decodes from Base64, then tries the version in the header. If that throws, it retries as if
    /// written by 0.2.29 and then by 0.2.27. An error from the last attempt, or from Base64
    /// decoding, reaches the caller.
    /// </summary>
    public void LoadWithOverride(string code)
    {
        if (code == "") return;
        var bytes = Convert.FromBase64String(code);
        try
        {
            Load(LZ4.LZ4Codec.Unwrap(bytes), null);
        }
        catch
        {
            try
            {
                Load(LZ4.LZ4Codec.Unwrap(bytes), new Version(0, 2, 29));
            }
            catch
            {
                Load(LZ4.LZ4Codec.Unwrap(bytes), new Version(0, 2, 27));
            }
        }
    }

    /// <summary>
    /// Replaces the blueprint with decoded data. The version in the data is always read first, even
    /// when an override then replaces it. Records whose names match no entity are read in full and
    /// skipped.
    /// </summary>
    public void Load(byte[] data, Version? version_override = null)
    {
        var reading = new ReadingStream(data);

        var version = (Version)reading;
        if (version_override != null) version = version_override.Value;

        // Name, description, author and date are present only from 0.4.1. Older data goes straight
        // to the entity count, and every override used by LoadWithOverride takes that path.
        if (version >= new Version(0, 4, 1))
        {
            // Author info (skip)
            var trash_1 = (string)reading;
            var trash_2 = (string)reading;
            var trash_3 = (string)reading;
            var trash_4 = (long)reading;
        }

        // Each name is resolved through GetEntity, so an unknown name leaves a null slot whose
        // records are skipped.
        var entities = new EntityWithCost[(int)reading];

        var decoder = System.Text.Encoding.UTF8.GetDecoder();
        for (var i = 0; i < entities.Length; i++) entities[i] = GetEntity(reading.ReadString(decoder));

        // Both lists are cleared before the records are read, so a record that throws later leaves
        // whatever was read up to that point.
        items.Clear();
        build_data?.Items.Clear();

        var in_road_bridge = false;
        var in_rail_bridge = false;
        while (!reading.End)
        {
            var entity = entities[(int)reading];
            var pos = (Vector3)reading;
            var frame = (byte)reading;
            var direction = (byte)reading;
            var buffer_bool = (bool)reading;
            var buffer_type = (byte)0;

            // The buffer-type byte exists only after 0.2.28. The 0.2.29 override reads it and the
            // 0.2.27 override does not.
            if (version > new Version(0, 2, 28))
            {
                buffer_type = (byte)reading;
            }

            object buffer_bytes = null;
            if (buffer_type == 1) buffer_bytes = reading.ReadBytes((int)reading);

            if (entity == null) continue;

            var item = new BuildItemSettings
            {
                entity = entity,
                position = pos,
                frame = frame,
                direction = direction,
                buffer = buffer_bytes
            };

            // A coordinate above 8192 aborts the whole load with an exception.
            if (item.position.X > 8192 || item.position.Y > 8192 || item.position.Z > 8192)
                throw new Exception();

            if (item.entity is RailBridgeEntity && version < new Version(0, 4, 0))
            {
                // Rail bridge records from before 0.4.0 have their frame reset to 0.
                item.frame = 0;
            }

            // Rail sprites are only looked up in game.
            if (entity is RailsEntity)
            {
                if (Main.game_state == GameState.InGame)
                    item.sprite = Defaults.rails_ui.GetFromVariation(frame);
                items.Add(item);
            }
            else if (entity is RailSignalEntity signal)
            {
                item.sprite = signal.Sprite.Sprite;
                // Raised signals get the same sort offset that AddSignal gives signals on bridges.
                if (item.position.Y > 0)
                    item.sort_offset = 400f;
                items.Add(item);
            }
            else if (entity is RailBridgeEntity bridge)
            {
                // Bridge records alternate between ramps and spans. The first ramp opens a bridge
                // and the flagged end cap closes it, with the spans in between. For records R, S,
                // S, R(flag), the first R toggles on and adds ramp pieces, each S adds span
                // pieces, and R(flag) toggles off, adds ramp pieces and re-flags the end cap.
                if (!in_rail_bridge || buffer_bool)
                {
                    in_rail_bridge = !in_rail_bridge;
                    var count = 0;
                    if (bridge.Ramp_bottom != null)
                        BuildRailBridge.AddItem(pos, direction, bridge.Ramp_bottom,
                            bridge, items, ref count);
                    if (bridge.Ramp_middle != null)
                        BuildRailBridge.AddItem(pos, direction, bridge.Ramp_middle,
                            bridge, items, ref count);
                    if (bridge.Ramp_top != null)
                        BuildRailBridge.AddItem(pos, direction, bridge.Ramp_top,
                            bridge, items, ref count);

                    if (buffer_bool) MarkLastLocal();
                }
                else
                {
                    var count = 0;
                    var graphics_entity = bridge.GetGraphics(item.frame);
                    if (graphics_entity.Middle != null)
                        BuildRailBridge.AddItem(pos, direction, graphics_entity.Middle,
                            bridge, items, ref count, item.frame);
                    if (graphics_entity.Top != null || count == 0)
                        BuildRailBridge.AddItem(pos, direction, graphics_entity.Top,
                            bridge, items, ref count, item.frame);
                }
            }
            else if (entity is StationEntity station)
            {
                item.sprite = station.Sprite.Sprite;
                items.Add(item);
            }
            else if (entity is StationPlatformEntity platform)
            {
                item.sprite = platform.Sprite.Sprite;
                items.Add(item);
            }
            else if (entity is ManMadeDecorEntity man_made)
            {
                item.sprite = man_made.Sprite.Sprite;
                items.Add(item);
            }
            else if (entity is BridgeEntity bridge_)
            {
                // Road bridges are read with the same open and close toggle, using their own flag,
                // so the two bridge kinds don't disturb each other.
                if (!in_road_bridge || buffer_bool)
                {
                    in_road_bridge = !in_road_bridge;
                    var count = 0;
                    if (bridge_.Ramp_bottom != null)
                        BuildRailBridge.AddItem(pos, direction, bridge_.Ramp_bottom,
                            bridge_, items, ref count);
                    if (bridge_.Ramp_top != null)
                        BuildRailBridge.AddItem(pos, direction, bridge_.Ramp_top,
                            bridge_, items, ref count);
                    if (bridge_.Ramp_front != null)
                        BuildRailBridge.AddItem(pos, direction, bridge_.Ramp_front,
                            bridge_, items, ref count);
                    if (buffer_bool) MarkLastLocal();
                }
                else
                {
                    var count = 0;
                    if (bridge_.Bridge_bottom != null)
                        BuildRailBridge.AddItem(pos, direction, bridge_.Bridge_bottom,
                            bridge_, items, ref count);
                    if (bridge_.Bridge_top != null || count == 0)
                        BuildRailBridge.AddItem(pos, direction, bridge_.Bridge_top,
                            bridge_, items, ref count);
                }
            }
        }

        fliped = false;
        // Any loaded item switches the mode straight to placement. An empty result returns it to
        // selection.
        selecting = items.Count == 0;
    }

    /// <summary>
    /// Looks a saved name up in each catalog in turn: rails, signals, rail bridges, stations,
    /// platforms, decor, then road bridges. The first catalog that yields an entity wins, and null
    /// comes back when none do.
    /// </summary>
    private EntityWithCost GetEntity(string name)
    {
        EntityWithCost entity = Main.data.Rails[name];
        if (entity == null)
        {
            entity = Main.data.RailSignals[name];
            if (entity == null)
            {
                entity = Main.data.RailBridges[name];
                if (entity == null)
                {
                    entity = Main.data.Stations[name];
                    if (entity == null)
                    {
                        entity = Main.data.StationPlatforms[name];
                        if (entity == null)
                        {
                            entity = Main.data.ManMadeDecor[name];
                            if (entity == null) entity = Main.data.Bridges[name];
                        }
                    }
                }
            }
        }

        return entity;
    }
}
