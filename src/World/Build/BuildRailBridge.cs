/*
 * Runs interactive placement of a rail bridge: a three-tile ramp at each end with bridge tiles
 * between, previewed while the left mouse button is held and committed by Apply. Update chooses
 * either a straight axis-aligned drag (Straight entities, or Alt held) or a point drag that
 * records a tile path in points and may bend by 45 degrees. Both fill build_data.Items through
 * AddRamp and AddBridgeTiles, clear the shared valid flag on any failed test, and set parts to the
 * middle tile count plus two. ValidateItems re-checks a finished item list, and Apply turns the
 * items into ramp and bridge tile users, then rebuilds the affected signal segments while the
 * trains on them drop and later restore their reservations.
 */
using Microsoft.Xna.Framework;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.GameData;
using Sweet_Transit.World.User;
using System;
using Vector3 = Microsoft.Xna.Framework.Vector3;

namespace Sweet_Transit.World.Build
{
    public class BuildRailBridge : BuildMode
    {
        public override EntityWithIcon Entity => entity;
        /// <summary>
        /// Supplies the length limits, ramp sprites, bridge graphics per variation and
        /// Bridge_variation used by every test below.
        /// </summary>
        private RailBridgeEntity entity;

        /// <summary>
        /// holding mirrors the left button as of the last Update; valid is reset to true at the
        /// start of Update and ValidateItems, then ANDed with each placement test, so one failure
        /// invalidates the whole preview.
        /// </summary>
        private bool holding, valid;
        /// <summary>
        /// Number of tiles Apply turns into users: middle bridge tiles plus the two ramps, or -1
        /// when ValidateItems routes Apply to the blueprint path.
        /// </summary>
        private int parts;
        /// <summary>
        /// Tile-clamped path of the point drag, from the press point to the cursor; null for
        /// Straight entities, which is how the other methods detect straight-only mode.
        /// </summary>
        private GrowArray<Vector3> points;

        /// <summary>
        /// Registers the mouse and Alt hints, and allocates the path buffer only for entities that
        /// may bend.
        /// </summary>
        public BuildRailBridge(BuildData build_data, RailBridgeEntity entity) : base(build_data)
        {
            this.entity = entity;
            build_data.build_cost_ui.AddLMBToDrag();
            build_data.build_cost_ui.AddRMBToCancel();
            build_data.build_cost_ui.AddAltForStraight();
            if(!entity.Straight)
                points = new GrowArray<Vector3>(8);
        }

        /// <summary>
        /// Rebuilds also when the button state flips, so both pressing and releasing refresh the
        /// preview even if the base mode sees no change.
        /// </summary>
        public override bool NeedsUpdate() => base.NeedsUpdate() || holding != (Main.mouse.left == KeyState.Down);

        public override void Update()
        {
            // Per-frame state is reset here; the drag methods below only clear valid or raise
            // parts from these starting values.
            last_position = Main.mouse.mouse_world_clamped;
            holding = Main.mouse.left == KeyState.Down;
            valid = true;
            parts = 0;
            if (holding)
            {
                // Alt forces the straight drag even for entities that keep a path, and leaves the
                // path itself untouched.
                if(points == null || Main.keys.Alt)
                    UpdateDrag();
                else
                    UpdatePointDrag();
            }
            else
            {
                build_data.build_cost_ui.SetDescription(Main.data.Localization.GetBuildMode("tip_drag_to_build"));
                // Releasing the button drops the path, so the next press starts a new one from its
                // own point.
                points?.Clear();
                AddHelperAnyDirection(last_position);
            }
        }

        /// <summary>
        /// Edit mode lifts the upper length limit; the minimum from the entity still applies.
        /// </summary>
        private int Max_length => Main.World.edit_mode ? int.MaxValue : entity.Max_length;
        /// <summary>
        /// Values follow GetDirection and GetCenter: Up is -X, Down is +X, Right is +Z, Left is -Z,
        /// so (d + 2) % 4 gives the opposite direction and d % 2 tells the X axis (even) from the Z
        /// axis (odd).
        /// </summary>
        public enum Direction
        {
            Up,
            Right,
            Down,
            Left
        }

        /// <summary>
        /// Commits the preview: first buildable tile and tile parts-1 become ramp users, the ones
        /// between become bridge users, then signal segments and train reservations are rebuilt
        /// around them.
        /// </summary>
        public override void Apply()
        {
            if (!valid || build_data.Items.Count == 0)
                return;
            // parts is -1 only when ValidateItems found more than one buffered item; those lists
            // go to the blueprint builder instead of the loop below.
            if (parts == -1)
            {
                // Items are copied before the list is cleared because ApplyRailBridges works from
                // the copy.
                DynamicArray<BuildItemSettings> to_build = new DynamicArray<BuildItemSettings>(build_data.Items, 8);
                Build_data.Items.Clear();
                BlueprintMode.ApplyRailBridges(Build_data, to_build, 0, to_build.Count, false);
                return;
            }
            base.Apply();

            DynamicArray<BuildItemSettings> tiles = build_data.Items;
            GrowArray<SignalSegment> new_segments = new GrowArray<SignalSegment>(8);
            GrowArray<Train> trains = new GrowArray<Train>(8);
            RailBridgeRampUser end_connection = null;
            // i walks the item list and j counts the items that can be built, so skipped items
            // never shift which ones become ramps; the loop ends once parts items are placed.
            for (int i = 0, j = 0; j < parts; i++)
            {
                if (!tiles[i].Can_build)
                    continue;
                // Stored positions are flattened to ground height before users are created from
                // them.
                tiles.Items[i].position.Y = 0;
                if (j == 0)
                {
                    // Ramp tiles replace the tile's user, and the signal segment next to the
                    // ramp's start connection is collected so it gets rebuilt below.
                    RailBridgeRampUser user = new RailBridgeRampUser(tiles[i]);
                    tiles[i].tile.SetUser(user);
                    user.Connection_start.GetSignalSegmentForInfo(new_segments);
                    GenerateParticles(tiles[i]);
                }
                else if (j == parts - 1)
                {
                    RailBridgeRampUser user = new RailBridgeRampUser(tiles[i]);
                    tiles[i].tile.SetUser(user);
                    user.Connection_start.GetSignalSegmentForInfo(new_segments);
                    GenerateParticles(tiles[i]);
                    // Kept so its own segment can be computed once all users exist.
                    end_connection = user;
                }
                else
                {
                    // Existing rails or road stay under the bridge: the bridge user is added
                    // beside them instead of replacing them.
                    if (tiles[i].tile.objects.Has_rails || tiles[i].tile.objects.Has_road)
                        tiles[i].tile.AddUser(new RailBridgeUser(tiles[i]));
                    else
                        tiles[i].tile.SetUser(new RailBridgeUser(tiles[i]));
                    BuildStructure.GenerateBuildParticles(tiles[i].tile);
                }
                j++;
            }

            //Update Segments
            for(int i = 0; i < new_segments.Count; i++)
                new_segments[i].GetTrains(trains);
            // Trains on the touched segments drop their reservations and planned paths before the
            // segments are invalidated, and re-reserve only after colors and sections are
            // recomputed, so every reservation is rebuilt against the new layout.
            for (int i = 0; i < trains.Count; i++)
            {
                trains[i].Unreserve();
                trains[i].Navigation.UnreservePath(true);
            }
            // The bound is read once, so entries appended to the list during this loop, if any,
            // are not visited here but are still recolored below.
            for (int i = 0, j = new_segments.Count; i < j; i++)
                new_segments[i].Invalidate(new_segments);
            // The end ramp's segment is computed from scratch and added to the list, so it also
            // gets a color and sections.
            RailsUtility.GetSignalSegment(end_connection);
            new_segments.AddSingle(end_connection.Connection_start.signal_segment.Segment);
            for(int i = 0; i < new_segments.Count; i++)
            {
                new_segments[i].GetColor();
                new_segments[i].CalculateSections();
            }
            for(int i = 0; i < trains.Count; i++)
                trains[i].Rereserve();
            for (int i = 0; i < trains.Count; i++)
                trains[i].Navigation.RereservePath(true);

            BuildRails.IncrementNoPath();
        }

        /// <summary>
        /// Re-checks an item list that already exists, counting tiles by their non-dummy items, and
        /// applies the ramp test to the first and last of them and the bridge test to the rest.
        /// </summary>
        public override void ValidateItems()
        {
            base.ValidateItems();
            valid = true;

            int buffers = 0;
            parts = 0;
            // parts counts every item that can be built, and buffers counts those that carry the
            // buffer mark set by AddBufferLast after each ramp.
            for (int i = 0; i < build_data.Items.Count; i++)
            {
                if (!build_data.Items[i].Can_build)
                    continue;
                if (build_data.Items.Items[i].buffer_bool)
                    buffers++;
                parts++;
            }
            // Only the first item placed on a tile is non-dummy (see AddItem), so k steps once per
            // tile; k == 0 and k == parts - 1 pick the ramps.
            for (int i = 0, j = 0, k = 0; i < build_data.Items.Count; i++)
            {
                if (build_data.Items[i].dummy)
                    continue;
                j++;
                valid &= build_data.Items[i].tile != null && build_data.Items[i].tile.CanChunkBuild();
                if (k == 0 || k == parts - 1)
                    valid &= ValidRamp(build_data.Items[i]);
                else if (build_data.Items[i].entity is RailBridgeEntity rail_bridge)
                    valid &= BuildTest.RailBridge(build_data.Items[i].tile, rail_bridge.Bridge_variation, build_data.Items[i].direction, build_data.Items[i].frame);
                k++;
                if (!valid)
                    break;
            }
            // Outside edit mode a bridge type whose threshold is still locked cannot be placed,
            // whatever the tiles allow.
            if(!Main.World.edit_mode && build_data.Items[0].entity != null && !Main.World.threshold.Rail_bridges[build_data.Items[0].entity.Threshold_id].Unlocked)
                valid = false;
            // More than one buffered item overrides every result above: the list counts as valid
            // and parts = -1 sends Apply to the blueprint path.
            if (buffers > 1)
            {
                valid = true;
                parts = -1;
            }

            ValidatePointDrag();
        }

        /// <summary>
        /// A ramp covers its own tile and the two neighbours along its axis, Top and Bottom for
        /// even (X axis) directions and Left and Right for odd ones, so particles appear on all
        /// three.
        /// </summary>
        private void GenerateParticles(BuildItemSettings settings)
        {
            BuildStructure.GenerateBuildParticles(settings.tile);
            if (settings.direction % 2 == 0)
            {
                BuildStructure.GenerateBuildParticles(settings.tile.ConnectionTop);
                BuildStructure.GenerateBuildParticles(settings.tile.ConnectionBottom);
            }
            else
            {
                BuildStructure.GenerateBuildParticles(settings.tile.ConnectionLeft);
                BuildStructure.GenerateBuildParticles(settings.tile.ConnectionRight);
            }
        }

        /// <summary>
        /// Extends or trims the path toward the cursor, rebuilds the whole preview from the path,
        /// then queues the objects to clear.
        /// </summary>
        private void UpdatePointDrag()
        {
            AddPoint(last_position);
            ConstructFromPoints();
            ValidatePointDrag();
        }

        /// <summary>
        /// Marks every item invalid when the preview failed; otherwise queues removal of whatever
        /// stands where the bridge goes and lists it in the cost panel.
        /// </summary>
        private void ValidatePointDrag()
        {
            if(!valid)
            {
                for (int i = 0; i < build_data.Items.Count; i++)
                    build_data.Items[i].invalid = true;
                return;
            }
            for (int i = 0, j = 0; i < build_data.Items.Count; i++)
            {
                if (!build_data.Items[i].Can_build || build_data.Items[i].dummy)
                    continue;
                // Ramps clear a three-tile strip along their direction; middle tiles use the rail
                // rule for a single tile.
                if (j == 0 || j == parts - 1)
                    AddRemoveObjects(build_data.Items[i].position, 3, (Direction)build_data.Items[i].direction, build_data);
                else
                    BuildRails.AddRemoveObjects(build_data, build_data.Items[i]);
                j++;
            }
            build_data.build_cost_ui.AddRemoveItems(build_data.Remove_items);
        }

        /// <summary>
        /// Moves the path one tile at a time toward pos, recursing until it arrives or a step is
        /// refused; helper = true only probes and never truncates the path.
        /// </summary>
        private void AddPoint(Vector3 pos, bool helper = false)
        {
            if (points.Count == 0)
            {
                points.AddSingle(GetPoint(pos), ComparePoints);
                return;
            }

            // The second point is one unit step from the first toward pos, clamped to a tile, so
            // the first step fixes the start direction without jumping.
            if(points.Count == 1 && points[0] != pos)
            {
                pos -= points[0];
                pos.Normalize();
                pos += points[0];
                points.AddSingle(GetPoint(pos), ComparePoints);
                return;
            }

            // Dragging back onto an existing point cuts the path after it, which lets the user
            // shorten or undo turns.
            for (int i = 0; i < points.Count; i++)
            {
                if (points[i] != pos)
                    continue;
                if (!helper)
                    points.Count = i + 1;
                return;
            }

            // Both directions are unit vectors, so equal vectors mean the cursor lies straight
            // ahead of the last step.
            Vector3 prev_dir = points[points.Count - 1] - points[points.Count - 2];
            Vector3 new_dir = pos - points[points.Count - 1];
            prev_dir.Normalize();
            new_dir.Normalize();
            if (prev_dir == new_dir)//Straight
            {
                // When AddSingle returns true a new tile was appended and the method recurses
                // toward pos; when it returns false it stops, which ends the recursion.
                if (points.AddSingle(GetPoint(points.Last + new_dir), ComparePoints))
                    AddPoint(pos);
                return;
            }
            // Pulling straight back through the start along a single row or column resets the path
            // to its first point and restarts it in the new direction, flipping the bridge around
            // its start.
            if(prev_dir == -new_dir && PointsInLine(pos, points[points.Count - 1]) && PointsInLine(pos, points[0]) && PointsInLine(points[0], points[points.Count - 1]))
            {
                points.Count = 1;
                AddPoint(GetPoint(points.Last + new_dir));
                return;
            }
            // No turns before the path has more than five points, so the straight stretch for the
            // start ramp is not bent.
            if (points.Count <= 5) //Ramp take 3 tiles, + end + start
                return;
            // A dot product above 0.5 allows only 45 degree turns: straight (1,0,0) against
            // diagonal (0.707,0,0.707) gives 0.707 and is accepted, while a right angle gives 0
            // and is refused.
            if (Vector3.Dot(prev_dir, new_dir) > 0.5f) //Curve dir
            {
                if (points.AddSingle(GetPoint(points.Last + new_dir), ComparePoints))
                    AddPoint(pos);
                return;
            }

            // A sharper turn is retried from the second-last point: if the cursor is within 45
            // degrees of the step before it, the last point is replaced by a step from the
            // second-last point toward the cursor; this branch does not recurse.
            prev_dir = points[points.Count - 2] - points[points.Count - 3];
            new_dir = pos - points[points.Count - 2];
            prev_dir.Normalize();
            new_dir.Normalize();
            if (Vector3.Dot(prev_dir, new_dir) > 0.5f) //Curve dir
            {
                points.Count--;
                points.AddSingle(GetPoint(points[points.Count - 1] + new_dir), ComparePoints);
            }
        }

        private Vector3 GetPoint(Vector3 pos) => WorldChunkHandler.ClampToTile(pos);
        /// <summary>
        /// Height is ignored, so two points on the same tile count as duplicates whatever their Y.
        /// </summary>
        private bool ComparePoints(Vector3 a, Vector3 b) => a.X == b.X && a.Z == b.Z;

        /// <summary>
        /// Rebuilds build_data.Items from the path in order: start ramp, one bridge tile per middle
        /// point, end ramp. amount counts tiles, starting at 6 for the two ramps.
        /// </summary>
        private void ConstructFromPoints()
        {
            if(points.Count <= 1)
            {
                build_data.build_cost_ui.SetDescription(Main.data.Localization.GetBuildMode("tip_drag_to_build"));
                AddHelperAnyDirection(last_position);
                valid = false;
                return;
            }

            // The direction of the first step decides the start ramp's orientation; the length
            // GetDirection reports here is overwritten.
            Vector3 end = points[1];
            Direction dir = GetDirection(points[0], ref end, out int amount);
            // offset_start is the index of the first path point after the start ramp, from 0 to 3.
            int offset_start = AddStartRampFromPoints(dir);
            if (build_data.Items.Count == 0)
            {
                valid = false;
                return;
            }

            // The end ramp is added once only to find where the middle stops; truncating Items
            // back to the saved count removes its items, and they are added again after the middle
            // tiles so the list order stays start, middle, end.
            amount = build_data.Items.Count;
            int offset_end = AddEndFromPoints(offset_start);
            build_data.Items.Count = amount;
            amount = 6;

            for (int i = offset_start; i < offset_end; i++)
            {
                TileUser current = WorldChunkHandler.GetUser(points[i]);
                // The incoming direction is measured from the last item already added, flattened,
                // so the first middle tile measures from the start ramp and each later one from
                // the tile before it.
                Vector3 new_dir = build_data.Items.Last.position;
                new_dir.Y = 0;
                Vector3 tile_pos = points[i];
                new_dir = tile_pos - new_dir;
                // The last path point has no successor, so it reuses the incoming direction and is
                // treated as straight.
                Vector3 next_dir = i < points.Count - 1 ? points[i + 1] - tile_pos : new_dir;
                new_dir.Normalize();
                next_dir.Normalize();
                // Equal unit directions mean a straight piece: direction 0 or 1 chooses the axis
                // and variation 0 is orthogonal, variation 1 diagonal, with the sign pattern
                // picking which diagonal.
                if (new_dir == next_dir)
                {
                    if (new_dir.X == 0 || new_dir.Z == 0)
                    {
                        if (new_dir.Z == 0)
                            AddBridgeTiles(current, 1, 0, 0);
                        else
                            AddBridgeTiles(current, 1, 1, 0);
                    }
                    else //Diagonal
                    {
                        if ((new_dir.X > 0 && new_dir.Z > 0) || (new_dir.X < 0 && new_dir.Z < 0))
                            AddBridgeTiles(current, 1, 0, 1);
                        else
                            AddBridgeTiles(current, 1, 1, 1);
                    }
                }
                else
                {
                    // A bend needs the next tile to exist; when it does not, the whole preview is
                    // invalid and the loop stops.
                    TileUser next = WorldChunkHandler.GetUserOrNull(points[i] + next_dir);
                    if (next == null)
                    {
                        valid = false;
                        break;
                    }
                    //new_dir contain prev direction
                    if (new_dir.X != 0 && new_dir.Z != 0) //Diagonal
                    {
                        if ((new_dir.X > 0 && new_dir.Z > 0) || (new_dir.X < 0 && new_dir.Z < 0))
                        {
                            if (current.ConnectionTop == next)
                                AddBridgeTiles(current, 1, 3, 2);
                            else if (current.ConnectionLeft == next)
                                AddBridgeTiles(current, 1, 1, 3);
                            else if (current.ConnectionRight == next)
                                AddBridgeTiles(current, 1, 3, 3);
                            else //Bottom
                                AddBridgeTiles(current, 1, 1, 2);
                        }
                        else //-x +z
                        {
                            if (current.ConnectionTop == next)
                                AddBridgeTiles(current, 1, 2, 3);
                            else if (current.ConnectionLeft == next)
                                AddBridgeTiles(current, 1, 2, 2);
                            else if (current.ConnectionRight == next)
                                AddBridgeTiles(current, 1, 0, 2);
                            else //Bottom
                                AddBridgeTiles(current, 1, 0, 3);
                        }
                    }
                    else if (new_dir.Z != 0)
                    {
                        if (current.ConnectionTopLeft == next)
                            AddBridgeTiles(current, 1, 3, 3);
                        else if(current.ConnectionTopRight == next)
                            AddBridgeTiles(current, 1, 2, 2);
                        else if (current.ConnectionBottomLeft == next)
                            AddBridgeTiles(current, 1, 0, 2);
                        else //Bottom
                            AddBridgeTiles(current, 1, 1, 3);
                    }
                    else //new_dir.X != 0
                    {
                        if (current.ConnectionTopLeft == next)
                            AddBridgeTiles(current, 1, 1, 2);
                        else if (current.ConnectionTopRight == next)
                            AddBridgeTiles(current, 1, 0, 3);
                        else if (current.ConnectionBottomLeft == next)
                            AddBridgeTiles(current, 1, 2, 3);
                        else //Bottom
                            AddBridgeTiles(current, 1, 3, 2);
                    }
                }
                amount++;
            }

            // Adds the end ramp items for real, after the middle tiles.
            AddEndFromPoints(offset_start);
            // The forward and turn arrows only show while the bridge can still grow.
            if (amount < Max_length)
                AddHelperPoints();

            // Example: 4 middle points give amount 10 and parts 6, the four bridge tiles plus two
            // ramps; the same tile count is checked against the length limits and billed.
            parts = amount - 6 + 2;
            valid &= amount <= Max_length && amount >= entity.Min_length;
            if (valid)
                build_data.build_cost_ui.AddItem(entity.Translated_name, amount, false);
        }

        /// <summary>
        /// Places the start ramp so its three tiles lie on a straight stretch, shifting it back
        /// behind points[0] as needed, and returns how many path points the ramp covers (3 -
        /// shift).
        /// </summary>
        private int AddStartRampFromPoints(Direction direction)
        {
            int r = 0;
            // Looks up to four tiles behind the first point for a spot whose three tiles ahead are
            // dry; r becomes the number of tiles it moved back, 0 when the first point already
            // works or nothing is found.
            Vector3 pos_start = ValidateStartPosition(points[0], ref r, direction, 4);
            // With a shift of r the ramp covers points[0] up to points[2 - r], so only the first 4
            // - r points must be free of diagonal steps; for example r = 1 puts the ramp one tile
            // back and returns 2, so the middle starts at points[2].
            if (r > 0 && (points.Count > 4 - r && PointsInLine(0, 4 - r) || points.Count <= 4 - r))
            {
                TileUser start = WorldChunkHandler.GetUser(pos_start);
                AddRamp(start, direction, false);
                return 3 - r;
            }
            // Without a shift the ramp starts at points[0] when the opening points have no
            // diagonal step, and covers points[0] to points[2].
            if(points.Count > 4 && PointsInLine(0, 4) || (points.Count <= 3 && PointsInLine(0, points.Count - 1) || (points.Count == 4 && PointsInLine(0, 3))))
            {
                TileUser start = WorldChunkHandler.GetUser(points[0]);
                AddRamp(start, direction, false);
                return 3;
            }
            // Otherwise the ramp is moved back along the opposite direction by one, two or three
            // tiles, covering fewer path points, so a turn near the start never falls on it.
            if(PointsInLine(0, 3))
            {
                Direction dir = (Direction)(((int)direction + 2) % 4);
                TileUser start = GetNext(WorldChunkHandler.GetUser(points[0]), dir);
                AddRamp(start, direction, false);
                return 2;
            }
            if (PointsInLine(0, 2))
            {
                Direction dir = (Direction)(((int)direction + 2) % 4);
                TileUser start = GetNext(GetNext(WorldChunkHandler.GetUser(points[0]), dir), dir);
                AddRamp(start, direction, false);
                return 1;
            }
            {
                Direction dir = (Direction)(((int)direction + 2) % 4);
                TileUser start = GetNext(GetNext(GetNext(WorldChunkHandler.GetUser(points[0]), dir), dir), dir);
                AddRamp(start, direction, false);
                return 0;
            }
        }

        /// <summary>
        /// Places the end ramp so its three tiles are straight and returns the index after the last
        /// middle point; the ramp moves forward past the last point when the path bends close to
        /// the end.
        /// </summary>
        private int AddEndFromPoints(int offset_start)
        {
            // Converts the start ramp's return value into how many tiles that ramp stands behind
            // points[0], which changes how many points a path needs before it is long enough.
            offset_start = 3 - offset_start;
            // When the tail is straight the ramp covers the last three points, starting at
            // points[Count - 3].
            if ((points.Count == 6 - offset_start && PointsInLine(points.Count - 4, points.Count - 1)) || points.Count > 6 - offset_start && PointsInLine(points.Count - 5, points.Count - 1))
            {
                Vector3 end = points[points.Count - 1];
                Direction dir = GetDirection(points[points.Count - 3], ref end, out int amount);
                TileUser current = WorldChunkHandler.GetUser(points[points.Count - 3]);
                AddRamp(current, dir, true);
                return points.Count - 3;
            }
            // With a shorter straight tail the ramp starts one, two or three tiles later, running
            // past the last point, and the returned index grows by one each time.
            if (points.Count > 4 && PointsInLine(points.Count - 4, points.Count - 1))
            {
                Vector3 end = points[points.Count - 1];
                Direction dir = GetDirection(points[points.Count - 3], ref end, out int amount);
                TileUser current = GetNext(WorldChunkHandler.GetUser(points[points.Count - 3]), dir);
                AddRamp(current, dir, true);
                return points.Count - 2;
            }
            if (points.Count > 3 && PointsInLine(points.Count - 3, points.Count - 1))
            {
                Vector3 end = points[points.Count - 1];
                Direction dir = GetDirection(points[points.Count - 3], ref end, out int amount);
                TileUser current = GetNext(GetNext(WorldChunkHandler.GetUser(points[points.Count - 3]), dir), dir);
                AddRamp(current, dir, true);
                return points.Count - 1;
            }
            if (points.Count > 3 && PointsInLine(points.Count - 2, points.Count - 1))
            {
                Vector3 end = points[points.Count - 1];
                Direction dir = GetDirection(points[points.Count - 2], ref end, out int amount);
                TileUser current = GetNext(WorldChunkHandler.GetUser(points[points.Count - 1]), dir);
                AddRamp(current, dir, true);
                return points.Count;
            }
            // No straight tail at all leaves no place for a ramp, so the preview is invalid.
            valid = false;
            return points.Count;
        }

        /// <summary>
        /// True when the two points share a row or a column.
        /// </summary>
        private bool PointsInLine(Vector3 a, Vector3 b) => a.X == b.X || a.Z == b.Z;

        /// <summary>
        /// Checks that every consecutive pair from start to end (inclusive) shares X or Z, so no
        /// step in that range is diagonal; a negative start is treated as 0.
        /// </summary>
        private bool PointsInLine(int start, int end)
        {
            if (start < 0)
                start = 0;
            for (int i = start; i < end; i++)
            {
                if (points[i].X != points[i + 1].X && points[i].Z != points[i + 1].Z)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Straight drag: length runs from the press tile to the cursor along the dominant axis, is
        /// at least 6 and is clamped to the entity limits, then it is built as ramp, length - 6
        /// bridge tiles, ramp.
        /// </summary>
        private void UpdateDrag()
        {
            Vector3 start_position = WorldChunkHandler.ClampToTile(Main.mouse.mouse_world_left);
            // A press without movement shows only the hint and the all-directions arrow, with no
            // items.
            if(start_position == last_position)
            {
                build_data.build_cost_ui.SetDescription(Main.data.Localization.GetBuildMode("tip_drag_to_build"));
                AddHelperAnyDirection(last_position);
                return;
            }
            Vector3 end_position = new Vector3(last_position.X, last_position.Y, last_position.Z); //Copy
            // Example: press at (0,0,0), cursor at (0,0,9.4) gives direction Right and length 10,
            // so 4 bridge tiles and parts = 6.
            Direction direction = GetDirection(start_position, ref end_position, out int length);
            length = Math.Max(length, 6);
            // Both ends may be pushed outward, up to five tiles, to reach dry ground for the
            // ramps; each tile moved is added to length before the clamp.
            start_position = ValidateStartPosition(start_position, ref length, direction); //Update length
            ValidateEndPosition(end_position, ref length, direction);
            length = Math.Clamp(length, entity.Min_length, Max_length);
            parts = length - 6 + 2;
            TileUser next = WorldChunkHandler.GetUser(start_position);
            // Each Add call returns the tile just past what it placed, which chains the three
            // pieces; a null tile off the map makes the later calls no-ops.
            next = AddRamp(next, direction, false);
            next = AddBridgeTiles(next, length - 6, direction);
            next = AddRamp(next, direction, true);
            if(length < entity.Max_length)
                AddHelperForward(start_position, next);

            if (!valid)
            {
                for (int i = 0; i < build_data.Items.Count; i++)
                    build_data.Items[i].invalid = true;
                return;
            }
            // The object removal rectangle spans the whole bridge, centered on the middle of its
            // length.
            AddRemoveObjects(GetCenter(start_position, length, direction), length, direction, build_data);
            build_data.build_cost_ui.AddItem(entity.Translated_name, length, false);
            build_data.build_cost_ui.AddRemoveItems(build_data.Remove_items);
        }

        private void AddHelperAnyDirection(Vector3 position) => AddHelperAnyDirection(build_data, position);

        /// <summary>
        /// Adds an arrow that points every way at position, shown while no direction is chosen yet.
        /// </summary>
        internal static void AddHelperAnyDirection(BuildData build_data, Vector3 position)
        {
            BuildItemSettings item = default;
            item.tile = WorldChunkHandler.GetUser(position);
            item.position = position;
            item.sprite = Defaults.arrow_all.sprite;
            build_data.Helpers.Add(item);
        }

        private void AddHelperForward(Vector3 start, TileUser end) => AddHelperForward(build_data, start, end);

        /// <summary>
        /// Adds an end arrow on the tile past the bridge, aimed from the start tile; nothing is
        /// added when the bridge ran off the map.
        /// </summary>
        internal static void AddHelperForward(BuildData build_data, Vector3 start, TileUser end)
        {
            if (end == null)
                return;
            BuildItemSettings item = default;
            item.tile = end;
            item.position = BuildRails.GetTargetPointPrecise(end.Position, WorldChunkHandler.GetUser(start), out int direction);
            item.sprite = Defaults.arrow_end.sprite;
            item.direction = direction + 4;
            build_data.Helpers.Add(item);
        }

        /// <summary>
        /// Adds the helper arrows at the end of the path: one straight ahead and, where the path
        /// would accept it, one for each side turn.
        /// </summary>
        private void AddHelperPoints()
        {
            Vector3 dir = points.Last - points[points.Count - 2];
            BuildItemSettings item = default;
            item.tile = WorldChunkHandler.GetUser(points.Last);
            item.position = BuildRails.GetTargetPointPrecise(points.Last, WorldChunkHandler.GetUser(points[points.Count - 2]), out int direction) + dir;
            item.sprite = Defaults.arrow_end.sprite;
            item.direction = direction + 4;
            build_data.Helpers.Add(item);
            dir.Normalize();
            // Crossing Up with the last step gives the horizontal direction at right angles to it,
            // used to find the tiles on either side.
            Vector3 moveU = Vector3.Cross(Vector3.Up, dir);
            BuildItemSettings below = default;
            below.tile = item.tile;
            below.sprite = Defaults.arrow_start.sprite;
            BuildItemSettings above = default;
            above.tile = item.tile;
            above.sprite = Defaults.arrow_start.sprite;
            // After a diagonal step the side candidates sit one step ahead and one step to the
            // side; each is kept only when GetTargetPointPrecise reports a non-negative direction.
            if (dir.X != 0 && dir.Z != 0)
            {
                below.position = BuildRails.GetTargetPointPrecise(points.Last, WorldChunkHandler.GetUserOrNull(points.Last + moveU + dir), out direction);
                below.direction = direction;
                above.position = BuildRails.GetTargetPointPrecise(points.Last, WorldChunkHandler.GetUserOrNull(points.Last - moveU + dir), out direction);
                above.direction = direction;
                if(below.direction >= 0)
                    build_data.Helpers.Add(below);
                if(above.direction >= 0)
                    build_data.Helpers.Add(above);
                return;
            }
            below.position = BuildRails.GetTargetPointPrecise(points.Last, WorldChunkHandler.GetUserOrNull(points.Last + moveU), out direction);
            below.direction = direction;
            above.position = BuildRails.GetTargetPointPrecise(points.Last, WorldChunkHandler.GetUserOrNull(points.Last - moveU), out direction);
            above.direction = direction;
            Vector3 backup_pos = points.Last;
            // After an axis step each side is probed with a helper AddPoint; the arrow is shown
            // only if that moved the last point, and the last point is restored afterwards so the
            // probe leaves the path as it was.
            AddPoint(backup_pos + moveU, true);
            if(backup_pos != points.Last && below.direction >= 0)
                build_data.Helpers.Add(below);
            points[points.Count - 1] = backup_pos;
            AddPoint(backup_pos - moveU, true);
            if (backup_pos != points.Last && above.direction >= 0)
                build_data.Helpers.Add(above);
            points[points.Count - 1] = backup_pos;
        }

        /// <summary>
        /// The start is searched in the direction opposite to the drag, the end in the drag
        /// direction.
        /// </summary>
        private static Vector3 ValidateStartPosition(Vector3 start, ref int length, Direction direction, int max = 5) => ValidatePosition(start, ref length, (Direction)(((int)direction + 2) % 4), max);
        private static Vector3 ValidateEndPosition(Vector3 end, ref int length, Direction direction, int max = 5) => ValidatePosition(end, ref length, direction, max);

        /// <summary>
        /// Walks up to max tiles from pos along direction and returns the first tile whose three
        /// tiles facing back toward the bridge are dry, adding the number of steps to length;
        /// returns pos and leaves length unchanged when none is found or the map ends.
        /// </summary>
        private static Vector3 ValidatePosition(Vector3 pos, ref int length, Direction direction, int max = 5)
        {
            TileUser next = WorldChunkHandler.GetUser(pos);
            if (next == null)
                return pos;
            Direction invert = (Direction)(((int)direction + 2) % 4);
            for (int i = 0; i < max; i++)
            {
                if (next == null)
                    return pos;
                if (ValidRamp(next.Position, invert))
                {
                    length += i;
                    return next.Position;
                }
                else
                    next = GetNext(next, direction);
            }
            return pos;
        }

        /// <summary>
        /// Tests an existing ramp item: the tile must exist and not be at the map edge, the tile
        /// and both axis neighbours must pass the base test, and a 3 by 1 strip (1 by 3 on the Z
        /// axis) must not collide with collision layer 1.
        /// </summary>
        public static bool ValidRamp(BuildItemSettings settings)
        {
            if (settings.tile == null || settings.tile.Is_at_the_edge)
                return false;
            bool test = BuildTest.Base(settings.tile, true);
            VectorRectangle rect;
            if (settings.direction % 2 == 0)
            {
                test &= BuildTest.Base(settings.tile.ConnectionTop, true);
                test &= BuildTest.Base(settings.tile.ConnectionBottom, true);
                rect = new VectorRectangle(3, 1);
                test &= !(new CollisionRectangle(rect).Collides(Main.World.collisions[1], settings.position));
            }
            else
            {
                test &= BuildTest.Base(settings.tile.ConnectionLeft, true);
                test &= BuildTest.Base(settings.tile.ConnectionRight, true);
                rect = new VectorRectangle(1, 3);
                test &= !(new CollisionRectangle(rect).Collides(Main.World.collisions[1], settings.position));
            }
            return test;
        }

        /// <summary>
        /// True only when pos and the next two tiles along direction exist and none of them is
        /// water.
        /// </summary>
        private static bool ValidRamp(Vector3 pos, Direction direction)
        {
            TileUser next = WorldChunkHandler.GetUser(pos);

            if (next == null || next.Is_water)
                return false;
            for (int i = 0; i < 2; i++)
            {
                next = GetNext(next, direction);

                if (next == null || next.Is_water)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Tests and adds one bridge tile; length is not used here. In point mode the tile must not
        /// overlap anything already placed.
        /// </summary>
        private void AddBridgeTiles(TileUser tile, int length, int direction, int variation)
        {
            valid &= BuildTest.RailBridge(tile, entity.Bridge_variation, direction, variation) && tile.CanChunkBuild() && (points == null || !Intersects(tile));
            // When the failure is a tile with signalled rails, the hint explains that instead of
            // showing a generic one.
            if(!valid && tile.objects.Has_rails && tile.objects[0] is RailsUser rails && rails.Signals > 0)
                build_data.build_cost_ui.SetDescription(Main.data.Localization.GetBuildMode("tip_bridge_over_signal"));
            if (entity.Bridge_variation == 7 && tile.objects.Has_road)
                valid = false;

            // id makes only the first item on the tile non-dummy; the support goes only on tiles
            // without rails, and the top is added even when its sprite is null if nothing else
            // was, so every tile gets exactly one non-dummy item.
            int id = 0;
            var graph = entity.GetGraphics(variation);
            if (graph.Support != null && !tile.objects.Has_rails)
                AddItem(tile, direction, graph.Support, entity, build_data.Items, ref id, variation);
            if (graph.Middle != null)
                AddItem(tile, direction, graph.Middle, entity, build_data.Items, ref id, variation);
            if (graph.Top != null || id == 0) //side redundancy
                AddItem(tile, direction, graph.Top, entity, build_data.Items, ref id, variation);
        }

        /// <summary>
        /// Adds length straight tiles starting at tile and returns the tile after them, or null as
        /// soon as the run leaves the map.
        /// </summary>
        private TileUser AddBridgeTiles(TileUser tile, int length, Direction direction)
        {
            if (tile == null)
                return tile;
            for (int i = 0; i < length; i++)
            {
                AddBridgeTiles(tile, length, (int)direction, 0);
                tile = GetNext(tile, direction);
                if (tile == null)
                    return null;
            }
            return tile;
        }

        /// <summary>
        /// Tests three tiles from tile along direction, puts the ramp items on the middle one, and
        /// returns the tile after the third. flip marks the end ramp: its items face back by adding
        /// 2 to the direction, and only it checks overlap with earlier items.
        /// </summary>
        private TileUser AddRamp(TileUser tile, Direction direction, bool flip)
        {
            if(tile == null)
                return tile;
            bool water = tile.Is_water;
            valid &= RampValid(tile, flip);
            tile = GetNext(tile, direction);
            if (tile == null)
                return null;
            valid &= RampValid(tile, flip);
            water |= tile.Is_water;

            int id = 0;
            if (entity.Ramp_bottom != null)
                AddItem(tile, (int)direction + (flip ? 2 : 0), entity.Ramp_bottom, entity, build_data.Items, ref id, 0);
            if (entity.Ramp_middle != null)
                AddItem(tile, (int)direction + (flip ? 2 : 0), entity.Ramp_middle, entity, build_data.Items, ref id, 0);
            if (entity.Ramp_top != null || id == 0) //side redundancy
                AddItem(tile, (int)direction + (flip ? 2 : 0), entity.Ramp_top, entity, build_data.Items, ref id, 0);
            // The buffer mark put on the last item here is what ValidateItems counts.
            BlueprintMode.AddBufferLast(build_data, "ramp");
            // The collision box is just under 3 by 1 tiles, presumably so touching neighbours do
            // not count, and is turned to lie along the ramp.
            VectorRectangle rect = new VectorRectangle(0.95f, 2.95f);
            if (direction == 0 || direction == Direction.Down)
                rect = new VectorRectangle(2.95f, 0.95f);
            CollisionPosition collis = new CollisionPosition(tile.Position, new CollisionRectangle(rect), null);
            valid &= !BuildTest.Collides(collis);
            tile = GetNext(tile, direction);
            valid &= RampValid(tile, flip);
            water |= tile?.Is_water ?? false;
            if(water)
                build_data.build_cost_ui.SetDescription(Main.data.Localization.GetBuildMode("tip_ramp_water"));
            return GetNext(tile, direction);
        }

        /// <summary>
        /// A ramp tile must pass the base test and allow chunk building; the end ramp in point mode
        /// must also not overlap the start ramp or any placed item.
        /// </summary>
        private bool RampValid(TileUser tile, bool full)
        {
            if (!BuildTest.Base(tile, true) || !tile.CanChunkBuild())
                return false;
            if (full && points != null && Intersects(tile))
                return false;
            return true;
        }

        /// <summary>
        /// The first item sits on the start ramp's middle tile, so that tile plus its two axis
        /// neighbours are the start ramp; every other item's tile is then compared by reference.
        /// </summary>
        private bool Intersects(TileUser tile)
        {
            if (build_data.Items[0].tile == tile)
                return true;
            if(build_data.Items[0].direction % 2 == 1)
            {
                if(build_data.Items[0].tile.ConnectionLeft == tile)
                    return true;
                if (build_data.Items[0].tile.ConnectionRight == tile)
                    return true;
            }
            else
            {
                if (build_data.Items[0].tile.ConnectionTop == tile)
                    return true;
                if (build_data.Items[0].tile.ConnectionBottom == tile)
                    return true;
            }
            for(int i = 1; i < build_data.Items.Count; i++)
            {
                if (build_data.Items[i].tile == tile)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Adds one item on the tile's position and increments id, so calls after the first on the
        /// same tile add dummy items.
        /// </summary>
        public static void AddItem(TileUser tile, int direction, SpriteEntity sprite, EntityWithCost entity, GrowArray<BuildItemSettings> items, ref int id, int variation = 0)
        {
            AddItem(tile, tile.Position, direction, sprite, entity, items, variation, id > 0);
            id++;
        }

        public static void AddItem(Vector3 position, int direction, SpriteEntity sprite, EntityWithCost entity, GrowArray<BuildItemSettings> items, ref int id, int variation = 0)
        {
            AddItem(null, position, direction, sprite, entity, items, variation, id > 0);
            id++;
        }

        /// <summary>
        /// Builds one preview item; frame carries the bridge variation, and dummy marks items that
        /// share a tile with an earlier one.
        /// </summary>
        public static void AddItem(TileUser tile, Vector3 position, int direction, SpriteBase sprite, EntityWithCost entity, GrowArray<BuildItemSettings> items, int variation = 0, bool dummy = false)
        {
            BuildItemSettings item = default;
            item.direction = direction;
            item.sprite = sprite;
            item.position = position;
            item.tile = tile;
            item.entity = entity;
            item.dummy = dummy;
            item.frame = variation;
            items.Add(item);
        }

        /// <summary>
        /// Moves start along direction by half the length minus half a tile; for length 10 going
        /// Right from Z = 0 that is 4.5, halfway between the first and the tenth tile.
        /// </summary>
        public static Vector3 GetCenter(Vector3 start_position, int length, Direction direction)
        {
            switch (direction)
            {
                case Direction.Down: start_position.X += length / 2f - 0.5f; break;
                case Direction.Up: start_position.X -= length / 2f - 0.5f; break;
                case Direction.Left: start_position.Z -= length / 2f - 0.5f; break;
                case Direction.Right: start_position.Z += length / 2f - 0.5f; break;
            }
            return start_position;
        }

        /// <summary>
        /// Maps a direction to the matching neighbour; a null tile or unknown value returns null,
        /// so chained calls stop quietly at the map edge.
        /// </summary>
        public static TileUser GetNext(TileUser current, Direction direction)
        {
            if (current == null)
                return null;
            switch (direction)
            {
                case Direction.Down: return current.ConnectionBottom;
                case Direction.Up: return current.ConnectionTop;
                case Direction.Left: return current.ConnectionLeft;
                case Direction.Right: return current.ConnectionRight;
                default: return null;
            }
        }

        /// <summary>
        /// Queues removal of whatever lies in a size by 1 rectangle along the bridge axis around
        /// center.
        /// </summary>
        public static void AddRemoveObjects(Vector3 center, int size, Direction direction, BuildData build_data)
        {
            VectorRectangle rect;
            if (direction == Direction.Left || direction == Direction.Right)
                rect = new VectorRectangle(1, size);
            else
                rect = new VectorRectangle(size, 1);
            ICollision collider = new CollisionRectangle(rect);
            build_data.AddRemoveObjects(collider, center);
        }

        /// <summary>
        /// Picks the axis with the larger offset, snaps last_position onto the start's row or
        /// column on that axis, and returns the inclusive tile count: start (0,0,0) to (0,0,4.3)
        /// gives length 5 and Right, while a tie of X and Z picks the X axis.
        /// </summary>
        public static Direction GetDirection(Vector3 start_position, ref Vector3 last_position, out int length)
        {
            Vector3 dif = (start_position - last_position);
            if (Math.Abs(dif.X) < Math.Abs(dif.Z)) //Vertical
            {
                last_position.X = start_position.X;
                length = (int)Math.Abs(dif.Z) + 1;
                if (dif.Z < 0)
                    return Direction.Right;
                else
                    return Direction.Left;
            }
            last_position.Z = start_position.Z;
            length = (int)Math.Abs(dif.X) + 1;
            if (dif.X > 0)
                return Direction.Up;
            else
                return Direction.Down;
        }
    }
}
