/*
 * Lays track between two points the player picks with the mouse. Each Update reads the cursor into
 * start and end helper arrows on the calling thread, then queues Loop on a background worker. Loop
 * turns the helpers into start and end pieces and runs two searches at once, one out from each
 * end, through the nested State machine. When either search reaches its goal, or one search steps
 * onto a tile already closed by the other, FillBuildData walks the parent chains into
 * build_data.Items with validity and cost. Apply then places the pieces and rebuilds the signal
 * segments and train reservations they touch.
 */
using System;
using Microsoft.Xna.Framework;
using STVisual.Utility;
using STMG.Utility;
using Sweet_Transit.Threading;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.TrainAndRoute;
using Sweet_Transit.World;
using Sweet_Transit.World.User;
using Sweet_Transit.Entity;
using StrConversions = Sweet_Transit.UIPresets.StrConversions;

namespace Sweet_Transit.World.Build {
	/// <summary>
	/// Build mode for rails. The fields below are shared between the UI thread (GetTargetLocations,
	/// Invalidate) and the background Loop, which is why the open sets and build_data are locked
	/// around their use.
	/// </summary>
	public class BuildRails : BuildMode {

		/// <summary>
		/// Stays in 1..255 once IncrementNoPath has run, because that method skips 0; every static
		/// Apply bumps it.
		/// </summary>
		public static byte No_path_id = 1;

		public override EntityWithIcon Entity { get => entity; }
		private RailsEntity entity;

		//For path find
		private float total_dist, dist;
		/// <summary>
		/// Cycles Invalid, Recalculate, Calculating, Calculated, Valid; InvalidatePathFinding can
		/// drop it back to Invalid from any state.
		/// </summary>
		private State state;
		/// <summary>
		/// Together with the base last_position, the cursor target NeedsUpdate compares against; -1
		/// means the target was a tile centre with no connection direction.
		/// </summary>
		private int last_direction;

		/// <summary>
		/// The first tile the path finder uses at each end, derived from the helpers by
		/// GetSettingsFromTarget.
		/// </summary>
		private BuildItemSettings start, end;
		/// <summary>
		/// Arrow helpers under the cursor; buffer 1f marks a helper aimed at a tile centre rather
		/// than a connection point.
		/// </summary>
		private BuildItemSettings target_start, target_end;

		/// <summary>
		/// End search state, grown from end toward start; its closed set is also what the start
		/// search looks up to detect a meeting.
		/// </summary>
		private BuildRailsPathHash end_open_set;
		private System.Collections.Generic.HashSet<BuildRailsPathNode> end_closed_set;
		private BuildRailsPathNode end_current_node;
		
		/// <summary>
		/// Start search state, the mirror of the end search fields above.
		/// </summary>
		private BuildRailsPathHash start_open_set;
		private System.Collections.Generic.HashSet<BuildRailsPathNode> start_closed_set;
		private BuildRailsPathNode start_current_node;
		/// <summary>
		/// Set while a Loop call is running so other queued calls return at once.
		/// </summary>
		private bool thread_locked;

		/// <summary>
		/// Recalculate asks Loop to rebuild the end pieces, Calculating runs the searches,
		/// Calculated means a path was found and FillBuildData has not yet filled it in, and Valid
		/// means Items hold the result.
		/// </summary>
		private enum RailsBuildState {
			Invalid,
			Recalculate,
			Calculating,
			Calculated,
			Valid
		}

		/// <summary>
		/// Both closed sets use SameNodeComparer, so Contains and the meeting test look nodes up by
		/// that comparer rather than by reference.
		/// </summary>
		public BuildRails(BuildData build_data, RailsEntity entity):base(build_data) {
			this.entity = entity; 
			state = new State();
			start_open_set = new BuildRailsPathHash();
			start_closed_set = new System.Collections.Generic.HashSet<BuildRailsPathNode>(new BuildRailsPathHash.SameNodeComparer());
			end_open_set = new BuildRailsPathHash();
			end_closed_set = new System.Collections.Generic.HashSet<BuildRailsPathNode>(new BuildRailsPathHash.SameNodeComparer());
			// Adds the control hints shown in the cost panel; all four calls are skipped when
			// build_data is null.
			build_data?.build_cost_ui.AddLMBToDrag();
			build_data?.build_cost_ui.AddRMBToCancel();
			build_data?.build_cost_ui.AddCtrlForPrecise();
			build_data?.build_cost_ui.AddAltForStraight();
		}

		/// <summary>
		/// Example: 255 + 1 is 256, % 256 gives 0, which is then replaced with 1, so the id never
		/// holds 0. The route tracer is invalidated with every bump.
		/// </summary>
		public static void IncrementNoPath() {
			No_path_id = (byte)((No_path_id + 1) % 256);
			if(No_path_id == 0)
				No_path_id = 1;
			RoutesUI.InvalidateTracer();
		}

		/// <summary>
		/// Recomputes the snapped cursor target and reports a change only when its position or
		/// direction differs from the values GetTargetLocations last stored.
		/// </summary>
		public override bool NeedsUpdate() {
			var position = GetTargetPoint(Main.mouse.mouse_world, out TileUser tile, out int direction);
			return last_position != position || last_direction != direction;
		}

		/// <summary>
		/// Helper targets are refreshed here, then the path search runs on a background task
		/// through Loop.
		/// </summary>
		public override void Update() {
			GetTargetLocations();
			ThreadWorker.Background_tasks.Add(Loop, true);
		}

		/// <summary>
		/// Bridge pieces are held back and placed in one ApplyRailBridges batch after all plain
		/// rails; among bridge items with frame 4, buffer_bool alternates false, true, false and so
		/// on.
		/// </summary>
		public override void Apply() {
			base.Apply();
			var items = build_data.Items;
			var rails = new GrowArray<IRailsUser>();
			var bridges = new DynamicArray<BuildItemSettings>();
			var parity = false;
			for(int i = 0; i < items.Count; i++) {
				if(items[i].Can_build) {
					if(items[i].entity is RailBridgeEntity) {
						if(items[i].frame == 4) {
							items.Items[i].buffer_bool = parity;
							parity = !parity;
						}
						bridges.Add(items[i]);
						continue;
					}
					// Each plain piece becomes a RailsUser; only pieces the tile accepts through
					// AddRail join the list that gets signal updates.
					RailsUser user = new RailsUser(items[i].tile, items[i]);
					BuildStructure.GenerateBuildParticles(user.tile);
					if(items[i].tile.AddRail(user))
						rails.Add(user);
					// A placed piece also consumes its matching limitation entry so it cannot be
					// laid twice.
					if(build_data.limitation != null)
						RemoveLimitation(items[i]);
				}
			}
			Apply(rails);
			if(bridges.Count > 0) {
				// Items are cleared before the bridge batch so that ApplyRailBridges does not see
				// the rails just placed.
				Build_data.Items.Clear();
				BlueprintMode.ApplyRailBridges(Build_data, bridges, 0, bridges.Count);
			}
		}

		/// <summary>
		/// Rebuilds the signalling around freshly placed rails. The order matters: trains in
		/// affected segments release their reservations before those segments are invalidated, new
		/// segments are built from the rails, and only after colours and sections exist do all
		/// trains re-reserve, then all paths.
		/// </summary>
		public static void Apply(GrowArray<IRailsUser> rails) {
			var signals = new GrowArray<SignalSegment>();
			var trains = new GrowArray<Train>();
			for(int i = 0; i < rails.Count; i++) {
				// Collects the segments next to both ends of each new rail, before they are
				// replaced.
				rails[i].Connection_start.GetSignalSegmentForInfo(signals);
				rails[i].Connection_end.GetSignalSegmentForInfo(signals);
			}
			for(int i = 0; i < signals.Count; i++) {
				signals[i].GetTrains(trains);
			}
			for(int i = 0; i < trains.Count; i++) {
				trains[i].Unreserve();
				trains[i].Navigation.UnreservePath();
			}
			for(int i = 0; i < signals.Count; i++) {
				signals[i].Invalidate();
			}
			signals.Clear();
			// The segment list is reused for the new segments built from each rail's two
			// connections.
			for(int i = 0; i < rails.Count; i++) {
				RailsUtility.GetSignalSegment(rails[i]);
				signals.AddSingle(rails[i].Connection_start.signal_segment.Segment);
				signals.AddSingle(rails[i].Connection_end.signal_segment.Segment);
			}
			for(int i = 0; i < signals.Count; i++) {
				signals[i].GetColor();
				signals[i].CalculateSections();
			}
			// Every train re-reserves before any path re-reserves, in two separate passes.
			for(int i = 0; i < trains.Count; i++) {
				trains[i].Rereserve();
			}
			for(int i = 0; i < trains.Count; i++) {
				trains[i].Navigation.RereservePath();
			}
			IncrementNoPath();
		}

		/// <summary>
		/// Clears the stored target so the next NeedsUpdate compares against zero and -1, and
		/// cancels any search.
		/// </summary>
		public override void Invalidate() {
			last_position = Vector3.Zero;
			last_direction = -1;
			InvalidatePathFinding();
		}

		/// <summary>
		/// Rechecks stored items, for example after the world changed under a held plan; a missing
		/// tile is looked up again from the item position.
		/// </summary>
		public override void ValidateItems() {
			var items = build_data.Items;
			for(int i = 0; i < items.Count; i++) {
				if(items[i].tile == null) {
					items[i].tile = WorldChunkHandler.GetUser(items[i].position);
				}
				items[i].invalid = !BuildTest.Rails(items[i].tile, items[i].direction, items[i].frame);
				if(items[i].Can_build)
					AddRemoveObjects(build_data, items[i]);
			}
		}

		/// <summary>
		/// Only the open sets are cleared here, under their locks; the closed sets are cleared by
		/// InitialisePathFinding.
		/// </summary>
		private void InvalidatePathFinding() {
			if(end_open_set != null) {
				lock(end_open_set)
					end_open_set.Clear();
				lock(start_open_set)
					start_open_set.Clear();
			}
			state.Set(RailsBuildState.Invalid);
		}

		/// <summary>
		/// Runs on a background worker. Holding the build_data lock keeps the item list stable
		/// while it is changed. A recalculation only starts while the left button is held, and
		/// letting go while a path is in progress or shown resets everything through Invalidate.
		/// </summary>
		private void Loop() {
			lock(this) {
				if(thread_locked)
					return;
				thread_locked = true;
			}
			lock(build_data) {
				if(state == RailsBuildState.Recalculate && Main.mouse.left == KeyState.Hold)
					RecalculateRails();
				if(state == RailsBuildState.Valid || state == RailsBuildState.Calculating || state == RailsBuildState.Calculated) {
					if(Main.mouse.left == KeyState.Up)
						Invalidate();
				}
				if(state == RailsBuildState.Calculating || state == RailsBuildState.Calculated)
					CalculatePath(build_data);
			}
			// Cleared after the build_data lock is released, so a queued Loop can start only after
			// this pass ends.
			thread_locked = false;
		}

		/// <summary>
		/// Both ends are converted before the state check, because GetSettingsFromTarget drops the
		/// state to Invalid when a neighbour tile is missing. Then this returns without starting a
		/// search.
		/// </summary>
		private void RecalculateRails() {
			start = GetSettingsFromTarget(target_start, true);
			end = GetSettingsFromTarget(target_end, false);
			build_data.debug = true;
			if(state != RailsBuildState.Recalculate)
				return;
			InitialisePathFinding();
			state.Set(RailsBuildState.Calculating);
		}

		/// <summary>
		/// Builds the first piece for one end. The tile is the neighbour of the helper tile in the
		/// arrow's direction: 0 bottom, 1 bottom-left, 2 left, 3 top-left, 4 top, 5 top-right, 6
		/// right, 7 bottom-right. The end side is turned 4 steps to face back toward the start.
		/// </summary>
		private BuildItemSettings GetSettingsFromTarget(BuildItemSettings helper, bool inverted) {
			var item = new BuildItemSettings() {
				entity = helper.entity
			};
			// For a tile-centre helper the helper tile is kept in buffer; later checks test buffer
			// is TileUser to tell the two kinds of end apart.
			if((float)helper.buffer == 1f)
				item.buffer = helper.tile;
			item.tile = helper.tile;
			switch((helper.direction + (inverted ? 0 : 4)) % 8) {
				case 0:
					item.tile = helper.tile.ConnectionBottom;
					break;
				case 1:
					item.tile = helper.tile.ConnectionBottomLeft;
					break;
				case 2:
					item.tile = helper.tile.ConnectionLeft;
					break;
				case 3:
					item.tile = helper.tile.ConnectionTopLeft;
					break;
				case 4:
					item.tile = helper.tile.ConnectionTop;
					break;
				case 5:
					item.tile = helper.tile.ConnectionTopRight;
					break;
				case 6:
					item.tile = helper.tile.ConnectionRight;
					break;
				case 7:
					item.tile = helper.tile.ConnectionBottomRight;
					break;
			}
			if(item.tile != null)
				item.position = item.tile.Position;
			else
				state.SetIf(RailsBuildState.Invalid, RailsBuildState.Recalculate);
			// Even arrow directions give a straight piece (frame 0) and odd ones a diagonal (frame
			// 1). Example: direction 3 gives frame 1, then 3/2 = 1, plus 1 for odd = 2, plus 2 mod
			// 4 = 0. Direction 4 gives frame 0 and piece direction 0.
			item.frame = helper.direction % 2;
			item.direction = helper.direction / 2;
			if(item.frame == 1)
				item.direction = (item.direction + 1) % 4;
			item.direction = (item.direction + 2) % 4;
			item.sprite = Defaults.rails_ui.GetFromVariation(item.frame);
			return item;
		}

		/// <summary>
		/// While the button is up, only the start arrow follows the cursor. While it is held, the
		/// start stays put and the end arrow follows, and the state is set to Recalculate so the
		/// next Loop rebuilds the path.
		/// </summary>
		private void GetTargetLocations() {
			var position = GetTargetPoint(Main.mouse.mouse_world, out TileUser tile, out int direction);
			last_position = position;
			last_direction = direction;
			build_data.Helpers.Clear();
			// Clearing target_end.tile marks that no end exists yet.
			if(Main.mouse.left != KeyState.Hold) {
				SetTargetDirectionArrow(ref target_start, true, position, tile, position, direction);
				target_end.tile = null;
				if((float)target_start.buffer == 1f) {
					target_start.sprite = Defaults.arrow_all.sprite;
				}
				build_data.Helpers.Add(target_start);
				InvalidatePathFinding();
				return;
			}
			// A hold with no start (the press went to a panel that closed under it, before the tool
			// had a point) lays nothing.
			if(target_start.tile != null) {
				SetTargetDirectionArrow(ref target_end, false, position, tile, target_start.position, direction);
				// A tile-centre start has no fixed direction, so it is turned toward the end: the
				// angle from GetAngle is scaled by 8 and rounded to a direction index.
				if((float)target_start.buffer == 1f) {
					if(target_start.position == target_start.tile.Position) 
						target_start.sprite = Defaults.arrow_end.sprite;
					else
						target_start.sprite = Defaults.arrow_start.sprite;
					target_start.direction = (int)Math.Round(8 * UserBase.GetAngle(target_start.position, target_end.position));
				}
				if((float)target_end.buffer == 1f) {
					target_end.sprite = null;
				}
				build_data.Helpers.Add(target_start);
				build_data.Helpers.Add(target_end);
				InvalidatePathFinding();
				state.Set(RailsBuildState.Recalculate);
			}
		}

		/// <summary>
		/// With a connection direction, the arrow sits on the precise point with that direction and
		/// buffer 0. Without one (-1), it sits on the tile centre, aims from position toward
		/// target, and gets buffer 1.
		/// </summary>
		private void SetTargetDirectionArrow(ref BuildItemSettings settings, bool start, Vector3 position, TileUser tile, Vector3 target, int direction) {
			// The flag is flipped only while choosing the sprite, so a point on the tile centre
			// swaps start and end sprites; it is flipped back before the end-side reversal below.
			if(position == tile.Position)
				start = !start;
			settings.sprite = start ? Defaults.arrow_start.sprite : Defaults.arrow_end.sprite;
			settings.tile = tile;
			if(direction != -1) {
				settings.position = position;
				settings.direction = direction;
				settings.buffer = 0f;
			} else {
				settings.position = tile.Position;
				settings.direction = (int)Math.Round(8 * UserBase.GetAngle(position, target));
				settings.buffer = 1f;
			}
			if(position == tile.Position)
				start = !start;
			// End arrows are turned half a circle. Example: direction 2 becomes (2 + 4) % 8 = 6.
			if(!start)
				settings.direction = (settings.direction + 4) % 8;
		}

		/// <summary>
		/// Picks where the cursor points. The precise key snaps to the half-tile grid, Alt while
		/// dragging snaps to a straight or 45 degree line, and otherwise the point snaps to the
		/// nearest existing rail end near the cursor, or to the tile centre when there is none.
		/// </summary>
		private Vector3 GetTargetPoint(Vector3 position, out TileUser tile, out int direction) {
			tile = WorldChunkHandler.GetUser(position);
			if(Main.keys.BuildPrecise())
				return GetTargetPointPrecise(position, tile, out direction);
			direction = -1;
			if(Main.keys.Alt && Main.mouse.left == KeyState.Hold) {
				position = GetStraightRails(tile.Position);
				tile = WorldChunkHandler.GetUser(position);
				return tile.Position;
			}
			var connection = GetClosestConnection(position, tile);
			if(connection == null) {
				return tile.Position;
			}
			// Two passes check the closest connection and then its opposite end of the same piece.
			for(int i = 0; i < 2; i++) {
				// For an open end or a locked tile, the target is half a tile past the connection,
				// measured away from the centre of the piece's tile, so new track continues
				// outward.
				if(connection.Connections == null || connection.Parent.User.tile.objects.Locked != null) {
					position = connection.Parent.User.tile.Position - connection.Position;
					position.Normalize();
					position = (connection.Position - position * 0.5f);
					tile = WorldChunkHandler.GetUser(position);
					position = GetTargetPointPrecise(connection.Position, tile, out direction);
					return position;
				}
				// Next to a signalled piece whose neighbour has no signals, the target moves to
				// the neighbour's tile when it faces the start.
				if(connection.Parent.Signals > 0 && connection.Connections[0].Parent.Signals == 0 && DirectionMatches(connection.Position, tile.Position)) {
					tile = connection.Connections[0].Parent.User.tile;
					position = GetTargetPointPrecise(connection.Position, tile, out direction);
					return position;
				}
				connection = connection.GetOposite();
			}

			var parent_tile = tile;
			var parent_position = tile.Position;
			var parent_direction = -1;
			// Both passes above swapped ends twice, so this loop again starts from the original
			// connection. It returns the first end whose tile faces the start; otherwise it keeps
			// the last end within 0.5 of the cursor, and failing that the tile centre with -1.
			for(int i = 0; i < 2; i++) {
				var target_tile = tile;
				if(target_tile != connection.Parent.User.tile) {
					var target_tile_position = connection.Position - connection.Parent.User.position;
					// A connection at the piece's own centre has no outward direction to step
					// along.
					if(target_tile_position == Vector3.Zero) {
						direction = -1;
						return tile.Position;
					}
					target_tile_position.Normalize();
					target_tile_position = target_tile_position * 0.5f + connection.Position;
					target_tile = WorldChunkHandler.GetUser(target_tile_position);
				}

				var test_position = GetTargetPointPrecise(connection.Position, target_tile, out direction);
				if(DirectionMatches(target_tile.Position, connection.Position)) {
					tile = target_tile;
					return test_position;
				}
				if(Vector3.Distance(position, connection.Position) <= 0.5f) {
					parent_tile = target_tile;
					parent_position = test_position;
					parent_direction = direction;
				}
				connection = connection.GetOposite();
			}
			direction = parent_direction;
			tile = parent_tile;
			return parent_position;
		}

		/// <summary>
		/// Snaps relative to mouse_world_left. When one axis offset is more than twice the other,
		/// the point goes onto that axis line; otherwise it lands on a 45 degree diagonal whose
		/// length is the rounded average. Example with the anchor at the origin and pos (5, 0, 3):
		/// 2.5 &gt; 3 and 1.5 &gt; 5 both fail, length = (int)(4 + 0.5) = 4, giving (4, 0, 4).
		/// </summary>
		private Vector3 GetStraightRails(Vector3 pos) {
			var position_x = new Vector3(pos.X, 0, Main.mouse.mouse_world_left.Z);
			var position_z = new Vector3(Main.mouse.mouse_world_left.X, 0, pos.Z);
			float dist_x = Vector3.Distance(Main.mouse.mouse_world_left, position_x);
			float dist_z = Vector3.Distance(Main.mouse.mouse_world_left, position_z);
			if(dist_x / 2 > dist_z)
				return position_x;
			if(dist_z / 2 > dist_x)
				return position_z;
			if(dist_x == 0 || dist_z == 0)
				return pos;
			float length = (int)((dist_x + dist_z) / 2 + 0.5f);
			position_x = (position_x - Main.mouse.mouse_world_left) / dist_x * length;
			position_z = (position_z - Main.mouse.mouse_world_left) / dist_z * length;
			return Main.mouse.mouse_world_left + position_x + position_z;
		}

		/// <summary>
		/// Always true while the button is up. While dragging, true when pos lies within 90 degrees
		/// of the start arrow as seen from tile_pos, meaning the dot product is not negative.
		/// </summary>
		private bool DirectionMatches(Vector3 pos, Vector3 tile_pos) {
			if(Main.mouse.left == KeyState.Up)
				return true;
			var dir_pos = pos - tile_pos;
			dir_pos.Normalize();
			var dir_target = target_start.position - tile_pos;
			dir_target.Normalize();
			return Vector3.Dot(dir_pos, dir_target) >= 0;
		}

		/// <summary>
		/// Searches the tile and its eight neighbours; ties keep the first connection found.
		/// Returns null when no rail end passes the filter in AddRailConnection.
		/// </summary>
		public static RailsConnection GetClosestConnection(Vector3 position, TileUser tile) {
			DynamicArray<RailsConnection> Connections = new DynamicArray<RailsConnection>();
			AddRailConnectionsFromTile(Connections, tile);
			for(int i = 0; i < 8; i++)
				AddRailConnectionsFromTile(Connections, tile[i]);
			if(Connections.Count == 0)
				return null;
			var closest = Connections[0];
			float dist = Vector3.Distance(position, Connections[0].Position);
			for(int i = 1; i < Connections.Count; i++) {
				float d = Vector3.Distance(position, Connections[i].Position);
				if(d < dist) {
					dist = d;
					closest = Connections[i];
				}
			}
			return closest;
		}

		/// <summary>
		/// A locked rail object replaces the tile's object scan. A depot offers only its build end,
		/// and only when it is the front part.
		/// </summary>
		private static void AddRailConnectionsFromTile(DynamicArray<RailsConnection> Connections, TileUser tile) {
			if(tile == null)
				return;
			if(tile.objects.Locked is IRailsUser) {
				var user = (IRailsUser)tile.objects.Locked;
				if(user is TrainDepotUser depot) {
					if(depot.Is_front)
						AddRailConnection(Connections, depot.GetEndForBuildConnection());
					return;
				}
				AddRailConnection(Connections, user.Connection_start);
				AddRailConnection(Connections, user.Connection_end);
				return;
			}
			if(!tile.objects.Has_rails)
				return;
			for(int i = 0; i < tile.objects.Count; i++) {
				if(tile.objects[i] is IRailsUser) {
					var user = (IRailsUser)tile.objects[i];
					AddRailConnection(Connections, user.Connection_start);
					AddRailConnection(Connections, user.Connection_end);
				}
			}
		}

		/// <summary>
		/// Keeps only ends at ground level or below that lie within 0.75 of mouse_world; the
		/// distance uses mouse_world even when GetClosestConnection was given another position.
		/// </summary>
		private static void AddRailConnection(DynamicArray<RailsConnection> Connections, RailsConnection connection) {
			if(connection.Position.Y > 0 || Vector3.Distance(connection.Position, Main.mouse.mouse_world) > 0.75f)
				return;
			Connections.Add(connection);
		}

		/// <summary>
		/// Snaps the offset from the tile centre to the half-tile grid and names the resulting edge
		/// or corner point. Example: offset (0.3, 0, -0.6) snaps to (0.5, 0, -0.5), so X &gt; 0 and
		/// Z &lt; 0 give direction 1. Math.Round rounds halves to even, so an offset of 0.25 maps
		/// to 0.
		/// </summary>
		internal static Vector3 GetTargetPointPrecise(Vector3 position, TileUser tile, out int direction) {
			if(tile == null) {
				direction = -1;
				return position;
			}
			position -= tile.Position;
			var center = position;
			center.X = (float)Math.Round(center.X * 2) * 0.5f;
			center.Z = (float)Math.Round(center.Z * 2) * 0.5f;
			center.Y = 0f;
			// The centre itself has no direction, so it is pushed half a tile along the larger
			// offset axis; X and Z can therefore never both be 0 below.
			if(center == Vector3.Zero) {
				if(Math.Abs(position.X) > Math.Abs(position.Z)) {
					if(position.X < 0)
						center.X -= 0.5f;
					else
						center.X += 0.5f;
				} else {
					if(position.Z < 0)
						center.Z -= 0.5f;
					else
						center.Z += 0.5f;
				}
			}
			if(center.X < 0) {
				if(center.Z < 0)
					direction = 3;
				else if(center.Z == 0)
					direction = 4;
				else
					direction = 5;
			} else if(center.X == 0) {
				if(center.Z < 0)
					direction = 2;
				else
					direction = 6;
			} else {
				if(center.Z < 0)
					direction = 1;
				else if(center.Z == 0)
					direction = 0;
				else
					direction = 7;
			}
			return tile.Position + center;
		}

		/// <summary>
		/// Runs the search while Calculating and both seed nodes exist. The progress fields and
		/// text are then reset, and a found path is turned into items.
		/// </summary>
		private void CalculatePath(BuildData build_data) {
			if(end_current_node != null && start_current_node != null && state == RailsBuildState.Calculating)
				PerformPathFindingCalculations();
			dist = total_dist = 0;
			build_data.build_cost_ui.SetDescription("");
			if(state == RailsBuildState.Calculated)
				FillBuildData(build_data);
		}

		/// <summary>
		/// Seeds both searches. Each seed is marked start so it is never emitted as an item. The
		/// start seed's direction is turned by 2 to face along the path. GetPreciseTargetDistance
		/// is symmetric, so both goal costs hold the same straight-line distance that dist and
		/// total_dist start from.
		/// </summary>
		private void InitialisePathFinding() {
			end_open_set.Clear();
			end_closed_set.Clear();
			BuildRailsPathNode end_current_node = new BuildRailsPathNode() {
				variation = end.frame,
				direction = end.direction % 4,
				tile = end.tile,
				start = true
			};
			end_current_node.goal_cost = GetPreciseTargetDistance(start.tile.Position, end.tile.Position);
			this.end_current_node = end_current_node;

			lock(start_open_set)
				start_open_set.Clear();
			lock(start_closed_set)
				start_closed_set.Clear();
			BuildRailsPathNode start_current_node = new BuildRailsPathNode() {
				variation = start.frame,
				direction = (start.direction + 2) % 4,
				tile = start.tile,
				start = true
			};
			start_current_node.goal_cost = GetPreciseTargetDistance(end.tile.Position, start.tile.Position);
			this.start_current_node = start_current_node;

			//Initial dist calculation
			if(end_current_node.goal_cost > start_current_node.goal_cost)
				dist = start_current_node.goal_cost;
			else
				dist = end_current_node.goal_cost;
			total_dist = dist;

			// When both ends are tile centres, any straight or diagonal piece that fits on the
			// start tile is offered as an extra first step of the start search.
			if(end.buffer is TileUser && (float)target_start.buffer == 1f) {
				AddStartNode(start_current_node, target_start.tile, 0, 0, start_open_set);
				AddStartNode(start_current_node, target_start.tile, 0, 1, start_open_set);
				AddStartNode(start_current_node, target_start.tile, 0, 2, start_open_set);
				AddStartNode(start_current_node, target_start.tile, 0, 3, start_open_set);
				AddStartNode(start_current_node, target_start.tile, 1, 0, start_open_set);
				AddStartNode(start_current_node, target_start.tile, 1, 1, start_open_set);
				AddStartNode(start_current_node, target_start.tile, 1, 2, start_open_set);
				AddStartNode(start_current_node, target_start.tile, 1, 3, start_open_set);
			}
		}

		private void AddStartNode(BuildRailsPathNode parent, TileUser tile, int variation, int direction, BuildRailsPathHash hash) {
			if(!BuildTest.Rails(tile, direction, variation))
				return;
			BuildRailsPathNode node = new BuildRailsPathNode() {
				variation = variation,
				direction = direction,
				parent = parent,
				tile = tile
			};
			// Each extra seed starts with 1.5 less goal cost than the start seed.
			node.goal_cost = parent.goal_cost - 1.5f;
			hash.Add(node);
		}

		/// <summary>
		/// valid 1 means the end search reached the start and only its chain is walked, 2 means the
		/// start search reached the end, and 3 means the searches met and both chains are walked.
		/// Walking sets both current nodes to null, so CalculatePath will not search again until a
		/// new initialisation.
		/// </summary>
		private void FillBuildData(BuildData build_data) {
			byte valid = 0;
			if(end_current_node != null && end_current_node.Compare(start, false))
				valid = 1;
			if(start_current_node != null && start_current_node.Compare(end, true))
				valid = 2;
			if(valid == 0)
				valid = 3;
			Main.keys.ToggleBreakpoint();
			lock(build_data.update_lock) {
				if((valid & 1) > 0) {
					while(end_current_node != null) {
						if(!end_current_node.start) {
							var item = new BuildItemSettings() {
								direction = end_current_node.direction,
								sprite = Defaults.rails_ui.GetFromVariation(end_current_node.variation),
								position = end_current_node.tile.Position,
								frame = end_current_node.variation,
								tile = end_current_node.tile,
								entity = entity
							};
							// A piece is invalid when the rail test fails or its chunk may not be
							// built on.
							item.invalid = !BuildTest.Rails(item.tile, item.direction, item.frame) || !item.tile.CanChunkBuild();
							if(build_data.limitation != null)
								ValidateLimitation(ref item);
							build_data.Items.Add(item);
							if(item.Can_build)
								AddRemoveObjects(build_data, item);
						}
						if(end_current_node == null)
							return;
						end_current_node = end_current_node.parent;
					}
				}
			}
			lock(build_data.update_lock) {
				if((valid & 2) > 0) {
					while(start_current_node != null) {
						if(!start_current_node.start) {
							var item = new BuildItemSettings() {
								direction = start_current_node.direction,
								sprite = Defaults.rails_ui.GetFromVariation(start_current_node.variation),
								position = start_current_node.tile.Position,
								frame = start_current_node.variation,
								tile = start_current_node.tile,
								entity = entity
							};
							item.invalid = !BuildTest.Rails(item.tile, item.direction, item.frame) || !item.tile.CanChunkBuild();
							if(build_data.limitation != null)
								ValidateLimitation(ref item);
							build_data.Items.Add(item);
							if(item.Can_build)
								AddRemoveObjects(build_data, item);
						}
						if(start_current_node == null)
							return;
						start_current_node = start_current_node.parent;
					}
				}
			}
			build_data.debug = false;
			// Cost is the entity cost times the number of pieces that can be built; invalid pieces
			// stay in Items for display but are not counted.
			int build_ammount = 0;
			for(int i = 0; i < build_data.Items.Count; i++) {
				if(build_data.Items[i].Can_build)
					build_ammount++;
			}
			build_data.Cost.AddBuildCost(entity);
			build_data.Cost.Multiplty(build_ammount);
			build_data.build_cost_ui.AddItem(entity.Translated_name, build_ammount);
			build_data.build_cost_ui.AddRemoveItems(build_data.Remove_items);
			build_data.border.Clear();
			build_data.border.Add(build_data.Items, false);
			// The result only becomes Valid if no Invalidate came in while filling; otherwise
			// everything is reset.
			if(!state.SetIf(RailsBuildState.Valid, RailsBuildState.Calculated))
				Invalidate();
		}

		/// <summary>
		/// Straight and diagonal pieces (frame 0 or 1) are compared with direction mod 2, so
		/// directions 0 and 2 match, as do 1 and 3. The item stays valid only if a non-dummy
		/// limitation entry matches entity, tile, frame and direction.
		/// </summary>
		private void ValidateLimitation(ref BuildItemSettings item) {
			if(item.frame <= 1)
				item.direction %= 2;
			for(int i = 0; i < build_data.limitation.Count; i++) {
				if(!build_data.limitation[i].dummy &&
					build_data.limitation[i].entity == entity &&
					build_data.limitation[i].tile == item.tile &&
					build_data.limitation[i].frame == item.frame &&
					build_data.limitation[i].direction == item.direction)
					return;
			}
			item.invalid = true;
		}

		/// <summary>
		/// Uses the same direction folding as ValidateLimitation and removes only the first match;
		/// dummy entries are not skipped here.
		/// </summary>
		private void RemoveLimitation(BuildItemSettings item) {
			if(item.frame <= 1)
				item.direction %= 2;
			for(int i = 0; i < build_data.limitation.Count; i++) {
				if(build_data.limitation[i].entity == entity &&
					build_data.limitation[i].tile == item.tile &&
					build_data.limitation[i].frame == item.frame &&
					build_data.limitation[i].direction == item.direction) {
					build_data.limitation.RemoveAt(i);
					return;
				}
			}
		}

		/// <summary>
		/// Marks whatever overlaps this piece's collision shape for removal, so it shows in the
		/// cost and is cleared when the piece is laid.
		/// </summary>
		public static void AddRemoveObjects(BuildData build_data, BuildItemSettings settings) {
			var collision = RailsEntity.GetCollision(settings.frame, settings.direction);
			build_data.AddRemoveObjects(collision, settings.position);
		}

		/// <summary>
		/// Alternates one step of each search until the state leaves Calculating, the world is
		/// saving or unloaded, or both searches run dry. The end search is skipped when the end
		/// arrow is a tile centre. Every 50 steps progress is shown once more than 50 units are
		/// covered. Example: total_dist 200 and dist 120 give 1 - 0.6, shown as 40%.
		/// </summary>
		private void PerformPathFindingCalculations() {
			int i = 0;
			while(state == RailsBuildState.Calculating && WorldMaker.Saving == 0 && Main.World != null && Main.World.loaded) {
				if((float)target_end.buffer != 1f && end_current_node != null)
					end_current_node = PerformPathFindDirection(end_open_set, end_closed_set, end_current_node, start, start_closed_set);
				if(state == RailsBuildState.Calculating && start_current_node != null)
					start_current_node = PerformPathFindDirection(start_open_set, start_closed_set, start_current_node, end, end_closed_set, true);
				if(start_current_node == null && end_current_node == null)
					return;
				if(++i % 50 == 0) {
					i = 0;
					if(end_current_node != null && end_current_node.goal_cost < dist)
						dist = end_current_node.goal_cost;
					if(start_current_node != null && start_current_node.goal_cost < dist)
						dist = start_current_node.goal_cost;
					if(total_dist - dist > 50)
						build_data.build_cost_ui.SetDescription(StrConversions.Percent(1f - dist / total_dist));
					else
						build_data.build_cost_ui.SetDescription("");
				}
			}
		}

		/// <summary>
		/// One step of one search. The current node closes, then three outcomes are checked:
		/// reaching the goal, meeting the other search's closed set, or expanding neighbours and
		/// popping the next node. Returns null when this search has nothing left or another step
		/// already finished the search.
		/// </summary>
		private BuildRailsPathNode PerformPathFindDirection(BuildRailsPathHash open_set, System.Collections.Generic.HashSet<BuildRailsPathNode> closed_set, BuildRailsPathNode current_node, BuildItemSettings goal, System.Collections.Generic.HashSet<BuildRailsPathNode> reference, bool inverted = false) {
			closed_set.Add(current_node);
			if(current_node.Compare(goal, inverted)) {
				if(state != RailsBuildState.Calculating)
					return null;
				state.Set(RailsBuildState.Calculated);
				// For a connection-point goal the reached node is marked start so it is not
				// emitted; for a tile-centre goal it is laid as well.
				if(!(goal.buffer is TileUser))
					current_node.start = true;
				// The other search's node is cleared so FillBuildData walks only this chain.
				if(inverted)
					end_current_node = null;
				else
					this.start_current_node = null;
				return current_node;
			}
			// Meeting the other search: its node's parent becomes that side's chain head so the
			// shared tile is emitted only once, by this side.
			var symmetric = current_node.CompareSymmetric(reference, 10);
			if(symmetric != null) {
				if(state != RailsBuildState.Calculating)
					return null;
				if(inverted)
					end_current_node = symmetric.parent;
				else
					this.start_current_node = symmetric.parent;
				state.Set(RailsBuildState.Calculated);
				return current_node;
			}
			var nodes = GetNeighbours(current_node);
			if(nodes != null) {
				for(int i = 0; i < nodes.Length; i++) {
					if(!closed_set.Contains(nodes[i])) {
						// Path cost adds 1 per straight step, 1.414 per diagonal step and 1.5 per
						// corner step; goal cost is the straight-line distance to the goal tile.
						nodes[i].path_cost = current_node.path_cost + GetRailDistance(nodes[i].variation);
						nodes[i].goal_cost = GetPreciseTargetDistance(nodes[i].tile.Position, goal.tile.Position);
						nodes[i].parent = current_node;
						lock(open_set)
							open_set.Add(nodes[i]);
					}
				}
			}
			lock(open_set) {
				if(open_set.Empty) {
					current_node = null;
					return null;
				}
				current_node = open_set.PopLast();
			}
			return current_node;
		}

		private static float GetRailDistance(int variation) {
			switch(variation) {
				case 0:
					return 1f;
				case 1:
					return 1.414f;
				default:
					return 1.5f;
			}
		}

		/// <summary>
		/// Corners (variations 2 and 3) only come from AddCross or AddDiagonal, so they always have
		/// the parent that AddCornerA and AddCornerB read. Other variations give null.
		/// </summary>
		private static BuildRailsPathNode[] GetNeighbours(BuildRailsPathNode node) {
			if(node.variation == 0)
				return AddCross(node.direction, node.tile);
			else if(node.variation == 1)
				return AddDiagonal(node.direction, node.tile);
			else if(node.variation == 2)
				return AddCornerA(node);
			else if(node.variation == 3)
				return AddCornerB(node);
			return null;
		}

		/// <summary>
		/// From a straight piece heading 0 top, 1 right, 2 bottom or 3 left, it offers the next
		/// tile in that heading as two corners (sides 1) and a straight piece, each only if the
		/// rail test passes.
		/// </summary>
		private static BuildRailsPathNode[] AddCross(int direction, TileUser tile) {
			var nodes = new System.Collections.Generic.List<BuildRailsPathNode>();
			switch(direction) {
				case 0:
					if(BuildTest.Rails(tile.ConnectionTop, 1, 2, false))
						nodes.Add(new BuildRailsPathNode() { variation = 2, direction = 1, tile = tile.ConnectionTop, sides = 1 });
					if(BuildTest.Rails(tile.ConnectionTop, 0, 3, false))
						nodes.Add(new BuildRailsPathNode() { variation = 3, direction = 0, tile = tile.ConnectionTop, sides = 1 });
					if(BuildTest.Rails(tile.ConnectionTop, direction, 0, false))
						nodes.Add(new BuildRailsPathNode() { variation = 0, direction = direction, tile = tile.ConnectionTop });
					break;
				case 1:
					if(BuildTest.Rails(tile.ConnectionRight, 2, 2, false))
						nodes.Add(new BuildRailsPathNode() { variation = 2, direction = 2, tile = tile.ConnectionRight, sides = 1 });
					if(BuildTest.Rails(tile.ConnectionRight, 1, 3, false))
						nodes.Add(new BuildRailsPathNode() { variation = 3, direction = 1, tile = tile.ConnectionRight, sides = 1 });
					if(BuildTest.Rails(tile.ConnectionRight, direction, 0, false))
						nodes.Add(new BuildRailsPathNode() { variation = 0, direction = direction, tile = tile.ConnectionRight });
					break;
				case 2:
					if(BuildTest.Rails(tile.ConnectionBottom, 2, 3, false))
						nodes.Add(new BuildRailsPathNode() { variation = 3, direction = 2, tile = tile.ConnectionBottom, sides = 1 });
					if(BuildTest.Rails(tile.ConnectionBottom, 3, 2, false))
						nodes.Add(new BuildRailsPathNode() { variation = 2, direction = 3, tile = tile.ConnectionBottom, sides = 1 });
					if(BuildTest.Rails(tile.ConnectionBottom, direction, 0, false))
						nodes.Add(new BuildRailsPathNode() { variation = 0, direction = direction, tile = tile.ConnectionBottom });
					break;
				case 3:
					if(BuildTest.Rails(tile.ConnectionLeft, 3, 3, false))
						nodes.Add(new BuildRailsPathNode() { variation = 3, direction = 3, tile = tile.ConnectionLeft, sides = 1 });
					if(BuildTest.Rails(tile.ConnectionLeft, 0, 2, false))
						nodes.Add(new BuildRailsPathNode() { variation = 2, direction = 0, tile = tile.ConnectionLeft, sides = 1 });
					if(BuildTest.Rails(tile.ConnectionLeft, direction, 0, false))
						nodes.Add(new BuildRailsPathNode() { variation = 0, direction = direction, tile = tile.ConnectionLeft });
					break;
			}
			return nodes.ToArray();
		}

		/// <summary>
		/// From a diagonal heading 0 top-left, 1 top-right, 2 bottom-right or 3 bottom-left, it
		/// offers two corners (sides 2) and a diagonal in the same heading; a null tile gives null.
		/// </summary>
		private static BuildRailsPathNode[] AddDiagonal(int direction, TileUser tile) {
			if(tile == null)
				return null;
			var nodes = new System.Collections.Generic.List<BuildRailsPathNode>();
			switch(direction) {
				case 0:
					if(BuildTest.Rails(tile.ConnectionTopLeft, 3, 2, false))
						nodes.Add(new BuildRailsPathNode() { variation = 2, direction = 3, tile = tile.ConnectionTopLeft, sides = 2 });
					if(BuildTest.Rails(tile.ConnectionTopLeft, 1, 3, false))
						nodes.Add(new BuildRailsPathNode() { variation = 3, direction = 1, tile = tile.ConnectionTopLeft, sides = 2 });
					if(BuildTest.Rails(tile.ConnectionTopLeft, direction, 1, false))
						nodes.Add(new BuildRailsPathNode() { variation = 1, direction = direction, tile = tile.ConnectionTopLeft });
					break;
				case 1:
					if(BuildTest.Rails(tile.ConnectionTopRight, 0, 2, false))
						nodes.Add(new BuildRailsPathNode() { variation = 2, direction = 0, tile = tile.ConnectionTopRight, sides = 2 });
					if(BuildTest.Rails(tile.ConnectionTopRight, 2, 3, false))
						nodes.Add(new BuildRailsPathNode() { variation = 3, direction = 2, tile = tile.ConnectionTopRight, sides = 2 });
					if(BuildTest.Rails(tile.ConnectionTopRight, direction, 1, false))
						nodes.Add(new BuildRailsPathNode() { variation = 1, direction = direction, tile = tile.ConnectionTopRight });
					break;
				case 2:
					if(BuildTest.Rails(tile.ConnectionBottomRight, 3, 3, false))
						nodes.Add(new BuildRailsPathNode() { variation = 3, direction = 3, tile = tile.ConnectionBottomRight, sides = 2 });
					if(BuildTest.Rails(tile.ConnectionBottomRight, 1, 2, false))
						nodes.Add(new BuildRailsPathNode() { variation = 2, direction = 1, tile = tile.ConnectionBottomRight, sides = 2 });
					if(BuildTest.Rails(tile.ConnectionBottomRight, direction, 1, false))
						nodes.Add(new BuildRailsPathNode() { variation = 1, direction = direction, tile = tile.ConnectionBottomRight });
					break;
				case 3:
					if(BuildTest.Rails(tile.ConnectionBottomLeft, 0, 3, false))
						nodes.Add(new BuildRailsPathNode() { variation = 3, direction = 0, tile = tile.ConnectionBottomLeft, sides = 2 });
					if(BuildTest.Rails(tile.ConnectionBottomLeft, 2, 2, false))
						nodes.Add(new BuildRailsPathNode() { variation = 2, direction = 2, tile = tile.ConnectionBottomLeft, sides = 2 });
					if(BuildTest.Rails(tile.ConnectionBottomLeft, direction, 1, false))
						nodes.Add(new BuildRailsPathNode() { variation = 1, direction = direction, tile = tile.ConnectionBottomLeft });
					break;
			}
			return nodes.ToArray();
		}

		/// <summary>
		/// A corner joins a straight side to a diagonal side. The parent's tile shows which side
		/// was entered. Example: direction 0 entered from the bottom-left continues straight to the
		/// right (AddCross 1), otherwise it continues diagonally toward the bottom-left
		/// (AddDiagonal 3).
		/// </summary>
		private static BuildRailsPathNode[] AddCornerA(BuildRailsPathNode node) {
			switch(node.direction) {
				case 0:
					if(node.parent.tile == node.tile.ConnectionBottomLeft)
						return AddCross(1, node.tile);
					return AddDiagonal(3, node.tile);
				case 1:
					if(node.parent.tile == node.tile.ConnectionTopLeft)
						return AddCross(2, node.tile);
					return AddDiagonal(0, node.tile);
				case 2:
					if(node.parent.tile == node.tile.ConnectionTopRight)
						return AddCross(3, node.tile);
					return AddDiagonal(1, node.tile);
				case 3:
					if(node.parent.tile == node.tile.ConnectionBottomRight)
						return AddCross(0, node.tile);
					return AddDiagonal(2, node.tile);
			}
			return null;
		}

		/// <summary>
		/// Mirror of AddCornerA for the other corner shape. Example: direction 0 entered from the
		/// top-right continues straight down (AddCross 2), otherwise diagonally toward the
		/// top-right (AddDiagonal 1).
		/// </summary>
		private static BuildRailsPathNode[] AddCornerB(BuildRailsPathNode node) {
			switch(node.direction) {
				case 0:
					if(node.parent.tile == node.tile.ConnectionTopRight)
						return AddCross(2, node.tile);
					return AddDiagonal(1, node.tile);
				case 1:
					if(node.parent.tile == node.tile.ConnectionBottomRight)
						return AddCross(3, node.tile);
					return AddDiagonal(2, node.tile);
				case 2:
					if(node.parent.tile == node.tile.ConnectionBottomLeft)
						return AddCross(0, node.tile);
					return AddDiagonal(3, node.tile);
				case 3:
					if(node.parent.tile == node.tile.ConnectionTopLeft)
						return AddCross(1, node.tile);
					return AddDiagonal(0, node.tile);
			}
			return null;
		}

		/// <summary>
		/// Distance on the ground plane, ignoring Y. Example: (0, 0) to (3, 4) gives 5.
		/// </summary>
		public static float GetPreciseTargetDistance(Vector3 start, Vector3 end) {
			return (float)Math.Sqrt(Math.Pow((start.X - end.X), 2) + Math.Pow((start.Z - end.Z), 2));
		}

		/// <summary>
		/// Sum of axis offsets, truncated. Example: (0, 0) to (3, 4) gives 7.
		/// </summary>
		public static int GetTargetDistance(Vector3 start, Vector3 end) {
			return (int)(Math.Abs(start.X - end.X) + Math.Abs(start.Z - end.Z));
		}

		/// <summary>
		/// Returns b when the two are equal.
		/// </summary>
		private static float Max(float a, float b) {
			if(a > b)
				return a;
			return b;
		}

		/// <summary>
		/// Guards the build state with a lock so the UI thread and the background Loop can both
		/// change it.
		/// </summary>
		private class State {

			private RailsBuildState state;

			public void Set(RailsBuildState state) {
				lock(this)
					this.state = state;
			}

			/// <summary>
			/// Compare-and-set: changes the state only if it still equals condition, and reports
			/// whether it did. Callers use this so a change from the other thread is not
			/// overwritten.
			/// </summary>
			public bool SetIf(RailsBuildState state, RailsBuildState condition) {
				lock(this) {
					if(this.state == condition) {
						this.state = state;
						return true;
					}
				}
				return false;
			}

			/// <summary>
			/// Lets the code write state == RailsBuildState.X directly; this read does not take the
			/// lock.
			/// </summary>
			public static implicit operator RailsBuildState(State state) {
				return state.state;
			}
		}
	}
}
