/*
 * Runs the build mode that places rail signals on track, either as one signal under the cursor or
 * as an evenly spaced row along a dragged stretch of rail. On each mouse move, Update first tries
 * a drag and otherwise falls back to single placement. Both paths find a rail near the cursor,
 * work out the signal's world position and its 0–7 direction slot with GetPosition, and queue
 * BuildItemSettings in build_data.Items, with arrow helper dummies for rails that have no signals
 * yet. ValidateItems rechecks the queued items against the current world. Apply adds the signals,
 * then rebuilds the affected signal segments and train reservations. A single item carrying a
 * SignalChangeHistory buffer swaps an existing signal's entity instead of adding a new one.
 */
using Microsoft.Xna.Framework;
using STMG.Utility;
using STVisual;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;
namespace Sweet_Transit.World.Build
{
    internal class BuildRailSignal : BuildMode
    {
        /// <summary>
        /// Offsets from the rail tile's position used by GetPosition: straight rails shift along
        /// one axis and diagonal rails shift on both X and Z.
        /// </summary>
        private const float offset_straight = 0.4f;
        private const float offset_diagonal = 0.25f;
        /// <summary>
        /// Corner rails (variations 2 and 3) put a Backward signal at an inner spot made of the a/b
        /// pair and a Forward signal at the outer spot, shifted by offset_corner_outer on both
        /// axes.
        /// </summary>
        private const float offset_corner_inner_a = 0.45f;
        private const float offset_corner_inner_b = 0.1f;
        private const float offset_corner_outer = 0.2f;
        /// <summary>
        /// Signal type being placed; on bridge decks AddSignal uses the entity returned by
        /// entity.GetBridgeSignalEntity.
        /// </summary>
        RailSignalEntity entity = null;
        public override EntityWithIcon Entity => entity;

        /// <summary>
        /// Stores the entity both here and on build_data so shared build code sees it, and
        /// registers the control hints that the cost UI shows.
        /// </summary>
        public BuildRailSignal(BuildData build_data, RailSignalEntity entity) : base(build_data)
        {
            this.entity = entity;
            build_data.entity = entity;
            build_data.build_cost_ui.AddLMBToDrag();
            build_data.build_cost_ui.AddRMBToCancel();
            build_data.build_cost_ui.AddCtrlUntilSignal();
        }
        /// <summary>
        /// Recompute only when the cursor's world position has changed since the last Update, which
        /// refreshes last_position.
        /// </summary>
        public override bool NeedsUpdate()
        {
            return last_position != Main.mouse.mouse_world;
        }
        public override void Update()
        {
            last_position = Main.mouse.mouse_world;
            // While the left button is held, a successful drag ends the update. When the drag
            // fails and the cursor has left the tile of the clamped mouse_world_left position, the
            // update also ends, which keeps any error tip UpdateDrag set. Single placement runs
            // only when the cursor is still on that tile.
            if (Main.mouse.left == KeyState.Hold && (UpdateDrag() || Main.mouse.mouse_world_clamped != WorldChunkHandler.ClampToTile(Main.mouse.mouse_world_left)))
            {
                return;
            }
            UpdatePlace();
            // Nothing could be queued, so fall back to the generic no-rail tip.
            if (build_data.Items.Count == 0)
            {
                build_data.build_cost_ui.TrySetDescription(Main.data.Localization.GetBuildMode("tip_no_rail"));
            }
        }
        public override void Apply()
        {
            DynamicArray<BuildItemSettings> items = build_data.Items;
            GrowArray<SignalSegment> segments = new GrowArray<SignalSegment>(8);
            GrowArray<Train> trains = new GrowArray<Train>(8);
            // Replacement case built by UpdatePlace: exactly one item, bound to an existing signal
            // and carrying a history. Only the signal's entity is swapped, so no segments or
            // trains are recomputed. The swap is skipped if the signal was destroyed in the
            // meantime or the item is not buildable.
            if (items.Count == 1 && items[0].world_user is RailSignalUser signal && items[0].buffer is SignalChangeHistory)
            {
                SignalChangeHistory history = (SignalChangeHistory)items[0].buffer;
                if (!signal.destroyed && items[0].Can_build)
                {
                    signal.ChangeEntity(history.New_entity);
                }
                return;
            }
            // Adds each buildable item's signal to its rail, resolved again through GetRail in
            // case the stored rail was destroyed.
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Can_build)
                {
                    IRailsUser rail = GetRail(items[i]);
                    if (rail != null)
                    {
                        // The segments at both ends of the rail are recorded before AddSignal
                        // changes the rail. AddSingle with SignalSegment.Compare keeps each
                        // segment only once when neighbouring items share it.
                        segments.AddSingle(rail.Connection_start.signal_segment.Segment, SignalSegment.Compare);
                        segments.AddSingle(rail.Connection_end.signal_segment.Segment, SignalSegment.Compare);
                        rail.AddSignal(items[i]);
                        ParticleCollectionItem item_small = new ParticleCollectionItem(GameData.Defaults.particle_build_small);
                        ParticleCollectionUser.Create(items[i].position, items[i].world_user.tile, item_small);
                        // Under a limitation list, each built item uses up its matching entry.
                        if (build_data.limitation != null)
                        {
                            RemoveLimitation(items[i]);
                        }
                        continue;
                    }
                }
            }
            // Collects the trains on every affected segment so their reservations can be rebuilt.
            for (int i = 0; i < segments.Count; i++)
            {
                segments[i].GetTrains(trains);
            }
            // Trains release their block and path reservations before any segment is invalidated,
            // and reserve again only after new sections have been calculated further down.
            for (int i = 0; i < trains.Count; i++)
            {
                trains[i].Unreserve();
                trains[i].Navigation.UnreservePath(true);
            }
            // The count is read once, so if Invalidate appends to the list the appended segments
            // are not invalidated here. The next loop reads Count on every pass and still
            // recolours them and recalculates their sections.
            for (int i = 0, count = segments.Count; i < count; i++)
            {
                segments[i].Invalidate(segments);
            }
            for (int i = 0; i < segments.Count; i++)
            {
                segments[i].GetColor();
                segments[i].CalculateSections();
            }
            // Every train's own reservation is restored before any navigation path is re-reserved;
            // the two passes keep that order.
            for (int i = 0; i < trains.Count; i++)
            {
                trains[i].Rereserve();
            }
            for (int i = 0; i < trains.Count; i++)
            {
                trains[i].Navigation.RereservePath(true);
            }
            BuildRails.IncrementNoPath();
        }
        public override void ValidateItems()
        {
            DynamicArray<BuildItemSettings> items = build_data.Items;
            // An empty Items list means the item lives in Remove_items, as after FlipHistory, so
            // validation works on that list instead.
            if (items.Count == 0)
            {
                items = build_data.Remove_items;
            }
            // Replacement check: the item must still match an existing signal on its tile at the
            // same position. It is copied into Items when that list is empty, so that Apply finds
            // it.
            if (items.Count == 1 && items[0].buffer is SignalChangeHistory history)
            {
                TileUser user = items[0].tile;
                if (build_data.Items.Count == 0)
                {
                    build_data.Items.Add(items[0]);
                }
                // Only the first rail on the tile that holds a signal is examined, first its
                // Forward signal and then its Backward one. The break stops the search there.
                for (int i = 0; i < user.objects.Count; i++)
                {
                    if (user.objects[i] is IRailsUser rail && rail.Signals > 0)
                    {
                        RailSignalUser signal = rail.GetSignal(SignalDirection.Forward);
                        if (signal != null && signal.position == items[0].position)
                        {
                            // A replacement that would set the same entity the signal already has
                            // is invalid, because it would change nothing.
                            items[0].invalid = signal.entity == history.New_entity;
                            items[0].world_user = signal;
                            return;
                        }
                        signal = rail.GetSignal(SignalDirection.Backward);
                        if (signal != null && signal.position == items[0].position)
                        {
                            items[0].invalid = signal.entity == history.New_entity;
                            items[0].world_user = signal;
                            return;
                        }
                        break;
                    }
                }
                // No signal at the item's position, so the replacement can no longer apply.
                items[0].invalid = true;
                return;
            }
            // Normal placement: an item is invalid when its chunk cannot be built on or when its
            // rail already has a signal in that direction slot.
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].world_user is IRailsUser rail && rail != null)
                {
                    items[i].invalid = !rail.User.tile.CanChunkBuild() || rail.GetSignal(items[i].direction) != null;
                    continue;
                }
                // The int buffer holds the rail variation stored by AddSignal. It is used to find
                // the rail again on the tile and rebind world_user to it, and the item stays
                // invalid if no rail of that variation remains.
                if (items[i].buffer is int variaton)
                {
                    if (items[i].tile != null)
                    {
                        items[i].invalid = true;
                        for (int j = 0; j < items[i].tile.objects.Count; j++)
                        {
                            if (items[i].tile.objects[j] is IRailsUser test && test.Variation == variaton)
                            {
                                items[i].invalid = !test.User.tile.CanChunkBuild() || test.GetSignal(items[i].direction) != null;
                                items[i].world_user = test.User;
                                break;
                            }
                        }
                    }
                    else
                    {
                        items[i].invalid = true;
                    }
                    continue;
                }
                // Items with neither a rail nor a stored variation cannot be placed.
                items[i].invalid = true;
            }
        }
        /// <summary>
        /// For a single replacement item in Remove_items, stores the flipped history and makes the
        /// item's entity that history's New_entity. A later ValidateItems/Apply then targets the
        /// other entity of the pair.
        /// </summary>
        public void FlipHistory()
        {
            if (build_data.Remove_items.Count == 1 && build_data.Remove_items[0].buffer is SignalChangeHistory history)
            {
                build_data.Remove_items.Items[0].buffer = history.Flip();
                build_data.Remove_items.Items[0].entity = history.New_entity;
            }
        }
        /// <summary>
        /// Resolves the rail for an item in order: the stored rail if it still exists, then the
        /// rail of a stored signal, and finally a fresh lookup at the item's position that includes
        /// neighbouring tiles.
        /// </summary>
        private IRailsUser GetRail(BuildItemSettings settings)
        {
            if (settings.world_user is IRailsUser rail && !rail.User.destroyed)
            {
                return rail;
            }
            if (settings.world_user is RailSignalUser signal && signal.Rail != null && !signal.Rail.User.destroyed)
            {
                return signal.Rail;
            }
            return GetRail(WorldChunkHandler.GetUser(settings.position), settings.position);
        }
        /// <summary>
        /// Single placement at the cursor. It needs a placeable rail, and on a bridge deck
        /// (variation above 4) the entity must support that bridge. Variation 4 rails get no signal
        /// and no tip. The bridge and two-signal tips are set, but placement still continues.
        /// </summary>
        private void UpdatePlace()
        {
            TileUser tile = WorldChunkHandler.GetUser(Main.mouse.mouse_world_clamped);
            IRailsUser rail = GetRail(tile, Main.mouse.mouse_world_clamped);
            if (rail == null || !CanPlaceSignal(rail.User.tile))
            {
                GetTileErrorTip(tile);
                return;
            }
            if ((rail.Variation > 4 && !entity.ContainsBridge(((RailBridgeUser)rail).entity)))
            {
                build_data.build_cost_ui.SetDescription(Main.data.Localization.GetBuildMode("tip_signal_bridge"));
                return;
            }
            if (rail.Variation == 4)
            {
                return;
            }
            if (tile.objects.Has_bridge)
            {
                build_data.build_cost_ui.SetDescription(Main.data.Localization.GetBuildMode("tip_no_rail"));
            }
            else if (rail.Signals == 2)
            {
                build_data.build_cost_ui.SetDescription(Main.data.Localization.GetBuildMode("tip_rail_two_signals"));
            }
            // Replace is allowed here, so a slot that holds a signal of a different type can still
            // produce an item.
            UpdatePlaceClosest(rail, last_position, true, true);
            // When the single queued item lands on a slot that already has a signal, it becomes a
            // replacement. It binds to that signal, records a SignalChangeHistory, and the cost UI
            // lists the old signal as removed.
            if (build_data.Items.Count == 1)
            {
                RailSignalUser signal = rail.GetSignal(build_data.Items[0].direction);
                if (signal != null)
                {
                    build_data.Items[0].invalid = false;
                    build_data.Items[0].world_user = signal;
                    build_data.Items[0].buffer = new SignalChangeHistory(build_data.Items[0]);
                    build_data.build_cost_ui.AddItems(build_data.Items);
                    build_data.build_cost_ui.AddRemoveItem(signal.entity.Translated_name, 1);
                    return;
                }
            }
            build_data.build_cost_ui.AddItems(build_data.Items);
        }
        /// <summary>
        /// If the tile itself has no rail, the eight neighbours are checked and the rail nearest to
        /// pos wins. closest starts at 1, so only neighbours whose position is within 1 unit count.
        /// With "?? rail", a neighbour that returns null keeps the earlier choice. Example: top at
        /// 0.6 sets closest to 0.6, then left at 0.8 returns null and top is kept.
        /// </summary>
        private static IRailsUser GetRail(TileUser tile, Vector3 pos)
        {
            IRailsUser rail = GetRail(tile);
            if (rail == null)
            {
                float closest = 1f;
                rail = TryGetRail(pos, tile.ConnectionTopLeft, ref closest) ?? rail;
                rail = TryGetRail(pos, tile.ConnectionTop, ref closest) ?? rail;
                rail = TryGetRail(pos, tile.ConnectionTopRight, ref closest) ?? rail;
                rail = TryGetRail(pos, tile.ConnectionLeft, ref closest) ?? rail;
                rail = TryGetRail(pos, tile.ConnectionRight, ref closest) ?? rail;
                rail = TryGetRail(pos, tile.ConnectionBottomLeft, ref closest) ?? rail;
                rail = TryGetRail(pos, tile.ConnectionBottom, ref closest) ?? rail;
                rail = TryGetRail(pos, tile.ConnectionBottomRight, ref closest) ?? rail;
            }
            return rail;
        }
        /// <summary>
        /// On a tile with a rail bridge, a ground rail (variation below 4) is swapped for the
        /// bridge deck rail. The scan from index 1 stops at the first object whose variation is
        /// above 4.
        /// </summary>
        private static IRailsUser GetRail(TileUser tile)
        {
            IRailsUser rail = tile.GetRailsUser();
            if (tile.objects.Has_rail_bridge && rail.Variation < 4)
            {
                for (int i = 1; i < tile.objects.Count; i++)
                {
                    rail = (IRailsUser)tile.objects[i];
                    if (rail.Variation > 4)
                    {
                        break;
                    }
                }
            }
            return rail;
        }
        /// <summary>
        /// Neighbour tiles that are null or at the edge are ignored. A distance equal to closest
        /// still qualifies, so a later neighbour wins ties. The bound only tightens when a rail is
        /// actually found.
        /// </summary>
        private static IRailsUser TryGetRail(Vector3 pos, TileUser tile, ref float closest)
        {
            if (tile != null && !tile.Is_at_the_edge)
            {
                float dist = Vector3.Distance(pos, tile.Position);
                if (dist > closest)
                {
                    return null;
                }
                IRailsUser rail = GetRail(tile);
                if (rail != null)
                {
                    closest = dist;
                }
                return rail;
            }
            return null;
        }
        /// <summary>
        /// Picks the tip for a tile where no signal can go: no rails or a bridge above, or rails
        /// that share the tile with other objects.
        /// </summary>
        private void GetTileErrorTip(TileUser tile)
        {
            if (!tile.objects.Has_rails || tile.objects.Has_bridge)
            {
                build_data.build_cost_ui.SetDescription(Main.data.Localization.GetBuildMode("tip_no_rail"));
            }
            else if (tile.objects.Count > 1)
            {
                build_data.build_cost_ui.SetDescription(Main.data.Localization.GetBuildMode("tip_single_rail"));
            }
        }
        /// <summary>
        /// Tries the slot nearer to target, with ties going to Backward. replace also accepts a
        /// slot whose signal is of another type. With simple, or with no replace, a blocked nearer
        /// Forward slot returns Forward without trying Backward. Otherwise Backward is tried, then
        /// Forward as a fallback. The returned direction is the side chosen, even when nothing was
        /// added, and drags use it as their starting direction.
        /// </summary>
        private SignalDirection UpdatePlaceClosest(IRailsUser rail, Vector3 target, bool replace, bool simple = false)
        {
            // The out values are the 0–7 direction slots that CanAddSignal and GetSignal take, not
            // SignalDirection values.
            Vector3 pos_0 = GetPosition(rail, SignalDirection.Forward, out int offset_signal_direction_forward);
            Vector3 pos_1 = GetPosition(rail, SignalDirection.Backward, out int offset_signal_direction_backward);
            float dist_0 = Vector3.Distance(target, pos_0);
            float dist_1 = Vector3.Distance(target, pos_1);
            if (dist_0 < dist_1)
            {
                if (rail.CanAddSignal(offset_signal_direction_forward) || (replace && rail.GetSignal(offset_signal_direction_forward) is RailSignalUser forward && forward.entity != entity))
                {
                    AddSignal(rail, pos_0, offset_signal_direction_forward);
                    return SignalDirection.Forward;
                }
                else if (!replace || simple)
                {
                    return SignalDirection.Forward;
                }
            }
            if (rail.CanAddSignal(offset_signal_direction_backward) || (replace && rail.GetSignal(offset_signal_direction_backward) is RailSignalUser backward && !SameEntity(backward.entity)))
            {
                AddSignal(rail, pos_1, offset_signal_direction_backward);
            }
            else if (simple)
            {
                return SignalDirection.Backward;
            }
            else if (rail.CanAddSignal(offset_signal_direction_forward) || (replace && rail.GetSignal(offset_signal_direction_forward) is RailSignalUser forward && !SameEntity(forward.entity)))
            {
                AddSignal(rail, pos_0, offset_signal_direction_forward);
                return SignalDirection.Forward;
            }
            return SignalDirection.Backward;
        }
        /// <summary>
        /// A signal counts as the same type when it is this entity or the signal entity of any of
        /// its bridge variants.
        /// </summary>
        private bool SameEntity(RailSignalEntity entity)
        {
            if (this.entity == entity)
            {
                return true;
            }
            if (this.entity.Bridges != null)
            {
                for (int i = 0; i < this.entity.Bridges.Length; i++)
                {
                    if ((entity == this.entity.Bridges[i].Signal.Entity))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// The drag runs between the rail at the current cursor and the rail at mouse_world_left.
        /// It fails if the two points coincide or share a tile, if either end has no placeable
        /// rail, or if either end is a bridge the entity does not support.
        /// </summary>
        private bool UpdateDrag()
        {
            Vector3 start_position = Main.mouse.mouse_world_clamped;
            Vector3 end_position = WorldChunkHandler.ClampToTile(Main.mouse.mouse_world_left);
            TileUser start_tile = WorldChunkHandler.GetUser(start_position);
            TileUser end_tile = WorldChunkHandler.GetUser(end_position);
            IRailsUser start = GetRail(start_tile, Main.mouse.mouse_world_clamped);
            IRailsUser end = GetRail(end_tile, Main.mouse.mouse_world_left);
            if (end_position == Main.mouse.mouse_world_clamped || start == null || end == null || !CanPlaceSignal(start.User.tile) || !CanPlaceSignal(end.User.tile) || start_tile == end_tile)
            {
                return false;
            }
            if ((start.Variation > 4 && !entity.ContainsBridge(((RailBridgeUser)start).entity)) || (end.Variation > 4 && !entity.ContainsBridge(((RailBridgeUser)end).entity)))
            {
                build_data.build_cost_ui.SetDescription(Main.data.Localization.GetBuildMode("tip_signal_bridge"));
                return false;
            }
            // The walk starts from the rail at mouse_world_left, so signals are spaced outward
            // from that point. distance is the number of rail steps to the cursor's rail.
            if (!GetDragDirectionAndDistance(end, start, out bool inverted, out int distance))
            {
                build_data.build_cost_ui.SetDescription(Main.data.Localization.GetBuildMode("tip_no_path"));
                return false;
            }
            // The tip shows the rails between two signals. Example: distance 4 gives amount 3.
            if (distance > 1)
            {
                string description = Main.data.Localization.GetBuildMode("signals_space");
                description = description.Replace("{amount}", (distance - 1).ToString());
                build_data.build_cost_ui.SetDescription(description);
            }
            UpdateDragPopulate(end, inverted, distance);
            build_data.build_cost_ui.AddItems(build_data.Items);
            return true;
        }
        /// <summary>
        /// Walks both ways from start and keeps the shorter walk that reaches end. Example: 7 steps
        /// one way and 3 the other gives distance 3 with inverted true. A walk that fails returns 0
        /// and is ignored. If both fail, the method returns false.
        /// </summary>
        private bool GetDragDirectionAndDistance(IRailsUser start, IRailsUser end, out bool inverted, out int distance)
        {
            inverted = false;
            distance = LoopGetRail(start, end, inverted);
            int backwards = LoopGetRail(start, end, !inverted);
            if (backwards != 0 && (backwards < distance || distance == 0))
            {
                distance = backwards;
                inverted = !inverted;
            }
            if (distance == 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Follows the first connection out of each rail for at most 100 steps and returns the step
        /// count on reaching end's tile, or 0 if it fails. The walk stops on any tile that holds
        /// more than the rail, except a rail plus its bridge.
        /// </summary>
        private int LoopGetRail(IRailsUser start, IRailsUser end, bool inverted)
        {
            for (int i = 0; i < 100; i++)
            {
                if (start == null || (start.User.tile.objects.Count > 1 && (start.User.tile.objects.Count != 2 || !start.User.tile.objects.Has_rail_bridge)))
                {
                    break;
                }
                if (start.User.tile == end.User.tile)
                {
                    return i;
                }
                IRailsUser next;
                if (inverted)
                {
                    if (start.Connection_start.Connections == null)
                    {
                        break;
                    }
                    next = start.Connection_start.Connections[0].Parent;
                    // End tells whether the next rail was entered at its end. If so, the next step
                    // leaves through its start, which keeps the walk moving in one direction.
                    inverted = start.Connection_start.Connections[0].End;
                }
                else
                {
                    if (start.Connection_end.Connections == null)
                    {
                        break;
                    }
                    next = start.Connection_end.Connections[0].Parent;
                    inverted = start.Connection_end.Connections[0].End;
                }
                start = next;
            }
            return 0;
        }
        /// <summary>
        /// Places a signal on the start rail, then walks on along the track and queues a signal
        /// every distance rails. The walk does not stop at the cursor. It continues until a switch,
        /// a loop back to start, an unsupported bridge, an existing signal (unless the precise key
        /// is held) or a branch ahead.
        /// </summary>
        private void UpdateDragPopulate(IRailsUser start, bool inverted, int distance)
        {
            RailsConnection connection = inverted ? start.Connection_start : start.Connection_end;
            SignalDirection last_direction = UpdatePlaceClosest(start, Main.mouse.mouse_world_left, false, true);
            int dist = 0;
            // The walk goes on only while the next joint links to exactly one rail, so it stops at
            // a switch.
            while (connection.Connections != null && connection.Connections[0].Connections.Length == 1)
            {
                connection = connection.Connections[0].GetOposite();
                if (connection.Parent == start)
                {
                    break;
                }
                // dist counts rails since the last signal and resets to 0 on every distance-th
                // rail. The placement call then gets place = true. Example: distance 3 places on
                // the 3rd, 6th, 9th rail.
                dist++;
                if (dist == distance)
                {
                    dist = 0;
                }
                // connection.GetOposite().Connections[0].Parent is the rail just left.
                // GetNextDirection needs it to keep the signal side consistent across the joint.
                if (!UpdateDragPopulateNextDirection(dist == 0, connection.Parent, connection.GetOposite().Connections[0].Parent, ref last_direction))
                {
                    break;
                }
                // Without the precise key, a rail that already has both signals, or a signal in
                // the slot about to be used, ends the drag there.
                if (connection.Parent.Signals > 0 && !Main.keys.BuildPrecise(KeyState.Hold))
                {
                    if (connection.Parent.Signals == 2)
                    {
                        break;
                    }
                    GetPosition(connection.Parent, last_direction, out int signal_direction);
                    if (connection.Parent.GetSignal(signal_direction) != null)
                    {
                        break;
                    }
                }
                if (connection.Connections_safe > 1)
                {
                    break;
                }
            }
        }
        /// <summary>
        /// Updates the running direction for this rail and computes its slot. It returns false only
        /// for a bridge or ramp the entity does not support. A signal is added only on spacing
        /// steps where the rail is alone on its tile or is a bridge deck and the slot is free.
        /// </summary>
        private bool UpdateDragPopulateNextDirection(bool place, IRailsUser rail, IRailsUser last_rail, ref SignalDirection last_direction)
        {
            GetNextDirection(rail, last_rail, ref last_direction);
            Vector3 position = GetPosition(rail, last_direction, out int offset_signal_direction);
            if ((rail.Variation > 4 && !entity.ContainsBridge(((RailBridgeUser)rail).entity)) || (rail.Variation == 4 && !entity.ContainsBridge(((RailBridgeRampUser)rail).entity)))
            {
                return false;
            }
            if (place && ((rail.User.tile.objects.Count == 1 || rail is RailBridgeUser) && rail.CanAddSignal(offset_signal_direction)))
            {
                AddSignal(rail, position, offset_signal_direction);
            }
            return true;
        }
        /// <summary>
        /// A tile with a rail bridge always qualifies. Otherwise it needs rails that are alone on
        /// the tile or paired only with a bridge, and the tile must not be locked.
        /// </summary>
        private static bool CanPlaceSignal(TileUser tile)
        {
            if (tile.objects.Has_rail_bridge)
            {
                return true;
            }
            return tile.objects.Has_rails && (tile.objects.Count == 1 || (tile.objects.Count == 2 && tile.objects.Has_bridge)) && tile.objects.Locked == null;
        }
        /// <summary>
        /// A bridge deck is positioned by its local variation and raised to Y = 1 so the signal
        /// sits on the deck.
        /// </summary>
        internal static Vector3 GetPosition(IRailsUser rail, SignalDirection direction, out int signal_direction)
        {
            Vector3 position;
            if (rail is RailBridgeUser bridge)
            {
                position = GetPosition(bridge.Local_variation, rail.User.position, rail.Direction, direction, out signal_direction);
                position.Y = 1f;
            }
            else
            {
                position = GetPosition(rail.Variation, rail.User.position, rail.Direction, direction, out signal_direction);
            }
            return position;
        }
        /// <summary>
        /// Returns the rail position shifted to the signal's side and outputs its direction slot.
        /// Forward and Backward slots on a straight rail are 4 apart. Example: variation 0 at X =
        /// 10, rail_direction 1, Forward gives X = 10.4 and slot 2. Any variation other than 0–3
        /// returns the position unchanged with slot 0.
        /// </summary>
        internal static Vector3 GetPosition(int variation, Vector3 position, int rail_direction, SignalDirection direction, out int signal_direction)
        {
            signal_direction = 0;
            switch (variation)
            {
                case 0:
                    if (rail_direction % 2 == 0)
                    {
                        position.Z += direction == SignalDirection.Forward ? offset_straight : -offset_straight;
                        signal_direction = direction == SignalDirection.Forward ? 0 : 4;
                    }
                    else
                    {
                        position.X += direction == SignalDirection.Forward ? offset_straight : -offset_straight;
                        signal_direction = direction == SignalDirection.Forward ? 2 : 6;
                    }
                    break;
                case 1:
                    if (rail_direction % 2 == 0)
                    {
                        // For rail_direction 0 or 2 the diagonal runs +X/−Z. Forward moves by
                        // (+0.25, −0.25) with slot 3, and Backward moves by the opposite offset
                        // with slot 7.
                        position.Z -= direction == SignalDirection.Forward ? offset_diagonal : -offset_diagonal;
                        position.X += direction == SignalDirection.Forward ? offset_diagonal : -offset_diagonal;
                        signal_direction = direction == SignalDirection.Forward ? 3 : 7;
                    }
                    else
                    {
                        position.Z += direction == SignalDirection.Forward ? offset_diagonal : -offset_diagonal;
                        position.X += direction == SignalDirection.Forward ? offset_diagonal : -offset_diagonal;
                        signal_direction = direction == SignalDirection.Forward ? 1 : 5;
                    }
                    break;
                // Corner, variation 2. Example: rail_direction 0 Backward shifts X by +0.45 and Z
                // by +0.1 with slot 2, while Forward shifts both axes by −0.2 with slot 5.
                case 2:
                    switch (rail_direction)
                    {
                        case 0:
                            if (direction == SignalDirection.Forward)
                            {
                                signal_direction = 5;
                                position.X -= offset_corner_outer;
                                position.Z -= offset_corner_outer;
                            }
                            else
                            {
                                signal_direction = 2;
                                position.X += offset_corner_inner_a;
                                position.Z += offset_corner_inner_b;
                            }
                            break;
                        case 1:
                            if (direction == SignalDirection.Forward)
                            {
                                signal_direction = 7;
                                position.X -= offset_corner_outer;
                                position.Z += offset_corner_outer;
                            }
                            else
                            {
                                signal_direction = 4;
                                position.X += offset_corner_inner_b;
                                position.Z -= offset_corner_inner_a;
                            }
                            break;
                        case 2:
                            if (direction == SignalDirection.Forward)
                            {
                                signal_direction = 1;
                                position.X += offset_corner_outer;
                                position.Z += offset_corner_outer;
                            }
                            else
                            {
                                signal_direction = 6;
                                position.X -= offset_corner_inner_a;
                                position.Z -= offset_corner_inner_b;
                            }
                            break;
                        case 3:
                            if (direction == SignalDirection.Forward)
                            {
                                signal_direction = 3;
                                position.X += offset_corner_outer;
                                position.Z -= offset_corner_outer;
                            }
                            else
                            {
                                signal_direction = 0;
                                position.X -= offset_corner_inner_b;
                                position.Z += offset_corner_inner_a;
                            }
                            break;
                    }
                    break;
                // Corner, variation 3: the same scheme with its own slots and offsets mirrored to
                // the other side of the bend.
                case 3:
                    switch (rail_direction)
                    {
                        case 0:
                            if (direction == SignalDirection.Forward)
                            {
                                signal_direction = 4;
                                position.X -= offset_corner_outer;
                                position.Z -= offset_corner_outer;
                            }
                            else
                            {
                                signal_direction = 1;
                                position.X += offset_corner_inner_b;
                                position.Z += offset_corner_inner_a;
                            }
                            break;
                        case 1:
                            if (direction == SignalDirection.Forward)
                            {
                                signal_direction = 6;
                                position.X -= offset_corner_outer;
                                position.Z += offset_corner_outer;
                            }
                            else
                            {
                                signal_direction = 3;
                                position.X += offset_corner_inner_a;
                                position.Z -= offset_corner_inner_b;
                            }
                            break;
                        case 2:
                            if (direction == SignalDirection.Forward)
                            {
                                signal_direction = 0;
                                position.X += offset_corner_outer;
                                position.Z += offset_corner_outer;
                            }
                            else
                            {
                                signal_direction = 5;
                                position.X -= offset_corner_inner_b;
                                position.Z -= offset_corner_inner_a;
                            }
                            break;
                        case 3:
                            if (direction == SignalDirection.Forward)
                            {
                                signal_direction = 2;
                                position.X += offset_corner_outer;
                                position.Z -= offset_corner_outer;
                            }
                            else
                            {
                                signal_direction = 7;
                                position.X -= offset_corner_inner_a;
                                position.Z += offset_corner_inner_b;
                            }
                            break;
                    }
                    break;
            }
            return position;
        }
        /// <summary>
        /// Flips Forward/Backward when the rail's local orientation is reversed relative to the
        /// previous rail at their joint, so consecutive signals guard the same travel direction.
        /// Ramps (variation 4) follow the straight rule. Example: a straight rail after a variation
        /// 2 corner with direction 0 or 3 flips.
        /// </summary>
        internal static void GetNextDirection(IRailsUser rail, IRailsUser last_rail, ref SignalDirection direction)
        {
            int variation = rail is RailBridgeUser bridge ? bridge.Local_variation : rail.Variation;
            int last_variation = last_rail is RailBridgeUser last_bridge ? last_bridge.Local_variation : last_rail.Variation;
            int current_direction = rail.Direction;
            int last_direction = last_rail.Direction;
            switch (variation)
            {
                case 0:
                case 4:
                    if ((last_variation == 2 && (last_direction == 0 || last_direction == 3)) || (last_variation == 3 && (last_direction == 0 || last_direction == 1)))
                    {
                        direction = Flip(direction);
                    }
                    break;
                case 1:
                    if ((last_variation > 1 && (last_direction == 0 || last_direction == 1)))
                    {
                        direction = Flip(direction);
                    }
                    break;
                case 2:
                    if ((last_variation == 1 && (current_direction == 0 || current_direction == 1)) || ((last_variation == 0 || last_variation == 4) && (current_direction == 0 || current_direction == 3)) || (last_variation == 2 && current_direction == (last_direction + 2) % 4))
                    {
                        direction = Flip(direction);
                    }
                    break;
                case 3:
                    if (((last_variation < 2 || last_variation == 4) && (current_direction == 0 || current_direction == 1)) || (last_variation == 3 && current_direction == (last_direction + 2) % 4))
                    {
                        direction = Flip(direction);
                    }
                    break;
            }
        }
        private static SignalDirection Flip(SignalDirection direction)
        {
            return direction == SignalDirection.Forward ? SignalDirection.Backward : SignalDirection.Forward;
        }
        /// <summary>
        /// A bridge deck (variation above 4) receives the bridge-specific signal entity matching
        /// that bridge.
        /// </summary>
        private void AddSignal(IRailsUser rail, Vector3 position, int direction)
        {
            if (rail.Variation > 4)
            {
                RailBridgeUser bridge_rail = (RailBridgeUser)rail;
                AddSignal(entity.GetBridgeSignalEntity(bridge_rail.entity), rail, position, direction);
            }
            else
            {
                AddSignal(entity, rail, position, direction);
            }
        }
        /// <summary>
        /// Builds the queued item. frame picks the sprite variant. buffer stores the rail's
        /// variation so ValidateItems can find the rail again. An item is invalid when its chunk
        /// cannot be built on or when no limitation entry matches.
        /// </summary>
        private void AddSignal(RailSignalEntity entity, IRailsUser rail, Vector3 position, int direction)
        {
            BuildItemSettings settings = default;
            settings.entity = entity;
            settings.sprite = entity.Sprite.Sprite;
            settings.direction = direction;
            settings.position = position;
            settings.frame = rail is RailBridgeUser bridge ? bridge.Local_variation : rail.Variation;
            settings.world_user = rail.User;
            settings.invalid = !rail.User.tile.CanChunkBuild();
            settings.buffer = rail.Variation;
            if (build_data.limitation != null)
            {
                ValidateLimitation(ref settings);
            }
            // Only a rail without signals gets the direction arrow helper, which shows which way
            // the new signal points.
            if (rail.Signals == 0)
            {
                AddDirectionDummy(settings, rail);
            }
            build_data.Items.Add(settings);
        }
        /// <summary>
        /// Corner rails use the a/b arrow sprites, chosen by the parity of the signal slot and
        /// turned to the rail's direction. Other rails use the plain arrow turned to the slot plus
        /// 4. Example: slot 2 gives arrow direction 6. Arrows on bridges are raised to Y = 1.
        /// </summary>
        private void AddDirectionDummy(BuildItemSettings settings, IRailsUser rail)
        {
            BuildItemSettings dummy = default;
            dummy.dummy = true;
            dummy.position = rail.User.position;
            if (settings.frame == 2)
            {
                if (settings.direction % 2 == 0)
                {
                    dummy.sprite = GameData.Defaults.arrow_one_direction_a_inv.sprite;

                }
                else
                {
                    dummy.sprite = GameData.Defaults.arrow_one_direction_a.sprite;
                }
                dummy.direction = rail.Direction;
            }
            else if (settings.frame == 3)
            {
                if (settings.direction % 2 == 0)
                {
                    dummy.sprite = GameData.Defaults.arrow_one_direction_b_inv.sprite;

                }
                else
                {
                    dummy.sprite = GameData.Defaults.arrow_one_direction_b.sprite;
                }
                dummy.direction = rail.Direction;
            }
            else
            {
                dummy.sprite = GameData.Defaults.arrow_one_direction.sprite;
                dummy.direction = settings.direction + 4;
            }
            if (rail is RailBridgeUser)
            {
                dummy.position.Y = 1f;
            }
            build_data.Helpers.Add(dummy);
        }
        /// <summary>
        /// With a limitation list, only an item that matches an entry's entity, tile and direction
        /// stays buildable.
        /// </summary>
        private void ValidateLimitation(ref BuildItemSettings settings)
        {
            for (int i = 0; i < build_data.limitation.Count; i++)
            {
                if (build_data.limitation[i].entity == settings.entity && build_data.limitation[i].tile == settings.world_user.tile && build_data.limitation[i].direction == settings.direction)
                {
                    return;
                }
            }
            settings.invalid = true;
        }
        /// <summary>
        /// Consumes only the first entry that matches, so duplicate entries each allow one build.
        /// </summary>
        private void RemoveLimitation(BuildItemSettings settings)
        {
            for (int i = 0; i < build_data.limitation.Count; i++)
            {
                if (build_data.limitation[i].entity == settings.entity && build_data.limitation[i].tile == settings.world_user.tile && build_data.limitation[i].direction == settings.direction)
                {
                    build_data.limitation.RemoveAt(i);
                    return;
                }
            }
        }
    }
}
