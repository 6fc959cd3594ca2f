/*
 * Places one piece of rail track on a bridge over a tile, either land or water, and lets it act as
 * a normal rail segment. The constructor or SetData sets entity, Local_variation and Direction
 * first. OnCreate then builds the two RailsConnection end points, registers the collision and
 * counts the bridge in the world threshold. DoDestroy undoes each of those steps. The signals
 * array holds at most two signals and is shared by the draw methods, GetSignal, the add and remove
 * methods and saving.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STMG.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.World.Build;
using System;

namespace Sweet_Transit.World.User
{
	public class RailBridgeUser : WorldUser, ICollisionCheckUser, IRailsUser, IWaterLandUser
	{
		/// <summary>
		/// Entity of this user.
		/// </summary>
		public RailBridgeEntity entity;
		/// <summary>
		/// Bridge variation.
		/// </summary>
		public byte Local_variation;
		/// <summary>
		/// Null when there are no signals, never an empty array: AddSignal grows it by one and
		/// DestroySignal sets it back to null when the last one is removed.
		/// </summary>
		public RailSignalUser[] signals;
		/// <summary>
		/// Created and added to the world collision list at index 1 in OnCreate, and removed from
		/// that same list in DoDestroy.
		/// </summary>
		public CollisionPosition collision_position;

		public WorldUser User => this;

		/// <summary>
		/// Together with Local_variation this picks the sprites, collision shape and rail geometry;
		/// an even value means the track runs along X in GetClosestRailPoint.
		/// </summary>
		public int Direction { get; private set; }

		/// <summary>
		/// Reports the entity's bridge variation, which is saved to disk; Local_variation is the
		/// value that selects graphics and rail length.
		/// </summary>
		public int Variation => entity.Bridge_variation;

		public float Total_distance => RailsUser.GetDistance(Local_variation);

		public int Signals => signals == null ? 0 : signals.Length;
		/// <summary>
		/// Both ends stay null until GetConnections first runs, so GetRailPosition,
		/// GetClosestRailPoint, CanDestroy and DoDestroy need OnCreate to have run.
		/// </summary>
		public RailsConnection Connection_start { get; private set; }
		public RailsConnection Connection_end { get; private set; }
		/// <summary>
		/// Built anew on every access; OnCreate reads it once when creating collision_position.
		/// </summary>
		public ICollision Collision => RailsEntity.GetCollision(Local_variation, Direction);
		bool IWaterLandUser.Can_be_on_land => true;
		bool IWaterLandUser.Can_be_on_water => true;
		public Color Map_color => entity.Map_color;
		public override EntityWithCost Cost_entity => entity;

		/// <summary>
		/// Parameterles constructor for easier saving and loading.
		/// </summary>
		public RailBridgeUser() { }
		/// <summary>
		/// Non-default constructor that initializes the entity with the specified data.
		/// </summary>
		/// <param name="settings">Initialization information.</param>
		public RailBridgeUser(BuildItemSettings settings) : base(settings.position, settings.tile)
		{
			// set direction and initialize variations.
			Local_variation = (byte)settings.frame;
			// The cast throws if the settings carry any other entity type.
			entity = (RailBridgeEntity)settings.entity;
			Direction = settings.direction;
		}
		protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
		{
			layers.has_bridge = true;

			Vector2 screen = camera.WorldToScreen(position);
			RailBridgeGraphicsEntity graphics = entity.GetGraphics(Local_variation);

			// The support is drawn only when this bridge is the tile's sole object; middle and top
			// are drawn whenever present, and only the top gets DrawFlag.Bridge.
			if (tile.objects.Count == 1)
				graphics.Support?.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite).
					Draw(layers, screen, Color.White, 23, 8, 5, camera.Zoom);
			graphics.Middle?.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite).
				Draw(layers, screen, Color.White, 23, 8, 5, camera.Zoom);
			graphics.Top?.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite).
				Draw(layers, screen, Color.White, 23, 8, 5, camera.Zoom, 0, DrawFlag.Bridge);

			// The water mask goes into layer 10 when this tile or its t_bottom neighbour is water.
			if (tile.Is_water || tile[ChunkDrawHelper.t_bottom].Is_water)
				if (graphics.Water_mask != null)
					graphics.Water_mask.Sprite.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite).
						Draw(layers[10], screen, Color.White, camera.Zoom);

			if (signals != null)
				for (int i = 0; i < signals.Length; i++)
					signals[i].Draw(camera, layers);

		}
		protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
		{
			layers.has_bridge = true;

			// draw graphics
			Color color = BuildData.Color_world_collision;
			Vector2 screen = camera.WorldToScreen(position);
			RailBridgeGraphicsEntity graphics = entity.GetGraphics(Local_variation);

			// select color based on build mode.
			if (build_id == BuildID.RailSignal)
			{
				// The pattern variable entity hides the field, hence this.entity. The bridge is
				// highlighted only when it has room for a signal and the chosen build item is
				// either not a signal or a signal that ContainsBridge this bridge's entity.
				if (Signals != 2
					&& (Main.World.build_data.entity is not RailSignalEntity entity
					|| entity.ContainsBridge(this.entity)))
					color = BuildData.Color_world_selection;
				else color = BuildData.Color_world_collision;
			}
			else if (build_id == BuildID.Rails)
				color = BuildData.Color_world_not_important;
			else if (Main.World.build_data.Remove_mode && CanDestroy() && build_id >= BuildID.RailBridge)
				color = BuildData.Color_world_can_destroy;

			if (tile.objects.Count == 1)
				graphics.Support?.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite).
					Draw(layers[23], screen, color, camera.Zoom);
			graphics.Middle?.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite).
				Draw(layers[23], screen, color, camera.Zoom);
			graphics.Top?.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite).
				Draw(layers[23], screen, color, camera.Zoom, 0, DrawFlag.Bridge);

			if (signals != null)
			{
				for (int i = 0; i < signals.Length; i++)
					signals[i].DrawBuildMode(camera, layers, build_id);

				// The arrow for the first signal is drawn one unit above the bridge, with that
				// signal's Direction plus 4.
				if (build_id <= BuildID.RailBridge)
				{
					Vector3 pos = position;
					pos.Y += 1f;
					RailsUtility.DrawSignalDirection(this, camera, layers, signals[0].Direction + 4, pos);
				}
			}

			// Rails mode shows reservation state, while other build ids up to RailBridge show
			// plain signal segments. In both, each sublayer of a layered visualization is drawn,
			// then the base sprite, each sorted by its negated first Sort_offset times zoom.
			if (build_id == BuildID.Rails)
			{
				if (graphics.Visualization is SpriteEntityLayers layers_path)
					for (int i = 0; i < layers_path.layers.Length; i++)
					{
						RailsUtility.DrawSignalSegmentsReservation(this, layers_path.layers[i].Sprite, camera, layers[23],
							screen, -layers_path.layers[i].Sort_offset[0] * camera.Zoom);
					}
				RailsUtility.DrawSignalSegmentsReservation(this, graphics.Visualization.Sprite, 
					camera, layers[23], screen, -graphics.Visualization.Sort_offset[0] * camera.Zoom);
			}
			else if (build_id <= BuildID.RailBridge)
			{
				if (graphics.Visualization is SpriteEntityLayers layers_path)
					for (int i = 0; i < layers_path.layers.Length; i++)
					{
						RailsUtility.DrawSignalSegments(this, layers_path.layers[i].Sprite, 
							camera, layers[23], screen, -layers_path.layers[i].Sort_offset[0] * camera.Zoom);
					}
				RailsUtility.DrawSignalSegments(this, graphics.Visualization.Sprite, camera, 
					layers[23], screen, -graphics.Visualization.Sort_offset[0] * camera.Zoom);
			}
		}
		/// <summary>
		/// The ghost tints every part with the given color in layer 2, and its top sprite carries
		/// no Bridge flag.
		/// </summary>
		public override void DrawGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color)
		{
			Vector2 screen = camera.WorldToScreen(position);
			RailBridgeGraphicsEntity graphics = entity.GetGraphics(Local_variation);

			if (tile.objects.Count == 1)
				graphics.Support?.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite).
					Draw(layers[2], screen, color, camera.Zoom);
			graphics.Middle?.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite).
				Draw(layers[2], screen, color, camera.Zoom);
			graphics.Top?.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite).
				Draw(layers[2], screen, color, camera.Zoom);

			if (signals != null)
				for (int i = 0; i < signals.Length; i++)
					signals[i].DrawGhost(camera, layers, color);
		}
		/// <summary>
		/// Draws the reservation state of the track outside build mode, with the same layer and
		/// sort rules as DoDrawBuildMode.
		/// </summary>
		public void DrawPath(Camera camera, DrawSpriteCollectionLayers layers)
		{
			RailBridgeGraphicsEntity graphics = entity.GetGraphics(Local_variation);
			if (graphics.Visualization is SpriteEntityLayers layers_path)
				for (int i = 0; i < layers_path.layers.Length; i++)
				{
					RailsUtility.DrawSignalSegmentsReservation(this, layers_path.layers[i].Sprite, camera, layers[23],
						camera.WorldToScreen(position), -layers_path.layers[i].Sort_offset[0] * camera.Zoom);
				}
			RailsUtility.DrawSignalSegmentsReservation(this, graphics.Visualization.Sprite, camera, layers[23],
				camera.WorldToScreen(position), -graphics.Visualization.Sort_offset[0] * camera.Zoom);
		}
		/// <summary>
		/// Like DrawPath above, but draws plain segments in a fixed color, adding sort_offset to
		/// each computed sort value.
		/// </summary>
		public void DrawPath(Camera camera, DrawSpriteCollectionLayers layers, Color color, float sort_offset)
		{
			RailBridgeGraphicsEntity graphics = entity.GetGraphics(Local_variation);
			if (graphics.Visualization is SpriteEntityLayers layers_path)
				for (int i = 0; i < layers_path.layers.Length; i++)
				{
					RailsUtility.DrawSignalSegments(this, layers_path.layers[i].Sprite, camera,
						layers[23], camera.WorldToScreen(position), color, -layers_path.layers[i].Sort_offset[0] * camera.Zoom + sort_offset);
				}
			RailsUtility.DrawSignalSegments(this, graphics.Visualization.Sprite, camera, layers[23],
				camera.WorldToScreen(position), color, -graphics.Visualization.Sort_offset[0] * camera.Zoom + sort_offset);
		}
		public void DrawPathMap(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color)
		{
			RailBridgeGraphicsEntity graphics = entity.GetGraphics(Local_variation);
			// The map visualization always uses frame 0, rotated by Direction.
			graphics.Visualization_map.Draw(layer, 0, Direction, camera.WorldToScreen(position), color,
					camera.Zoom, ChunkDrawHelper.direction_sprite);
		}
		public void DrawCollision(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color)
		{
			collision_position.Draw(camera, layer, color);
		}
		public override void DrawMap(Color[] buffer, int offset, int length, TileUser tile)
		{
			Color color = entity.Map_color;
			// A bridge with signals shows the first signal's map color blended with its own.
			if (signals != null)
				color = ColorUtility.Blend(signals[0].entity.Map_color, color);
			RailsUser.DrawMap(buffer, offset, length, Local_variation, Direction, color);
		}
		public override bool CheckIfValid()
		{
			return !entity.Dummy;
		}
		/// <summary>
		/// point is a fraction of the track, as RailPosition passes point divided by
		/// Total_distance; Y is forced to 1 so positions sit on the bridge deck.
		/// </summary>
		public Vector3 GetRailPosition(float point)
		{
			Vector3 res = RailsUser.GetRailPosition(point, Connection_start.Position, Local_variation, Direction);
			res.Y = 1f;
			return res;
		}
		/// <summary>
		/// Returns the distance along the track from the start connection. Straight pieces project
		/// onto the axis: start X 10, position X 10.3 and Total_distance 1 give 0.3.
		/// </summary>
		public float GetClosestRailPoint(Vector3 position)
		{
			switch (Local_variation)
			{
			case 0:
				if (Direction % 2 == 0) // x direction
					return MathHelper.Clamp(position.X - Connection_start.Position.X, 0f, Total_distance);
				else return MathHelper.Clamp(position.Z - Connection_start.Position.Z, 0f, Total_distance);
			// Curves measure from the end: an offset of (0.2, 0, -0.4) becomes (0.2, 0.4),
			// averaging 0.3, so with Total_distance 1 the result is 1 - 0.3 = 0.7.
			case 1:
				position -= Connection_end.Position;
				if (position.X < 0f)
					position.X = -position.X;
				if (position.Z < 0f)
					position.Z = -position.Z;
				position.X = Total_distance - (position.X + position.Z) / 2f * Total_distance;
				return MathHelper.Clamp(position.X, 0f, Total_distance);
			// This ratio of straight-line distances is not clamped, so points beyond the end give
			// more than Total_distance; unlisted variations give 0.
			case 2:
			case 3:
				float distance = Vector3.Distance(Connection_start.Position, Connection_end.Position);
				float dist_pos = Vector3.Distance(Connection_start.Position, position);
				return dist_pos / distance * Total_distance;
			}
			return 0f;
		}
		/// <summary>
		/// The first call creates both ends; later calls only refresh them through Update(first). A
		/// destroyed bridge is skipped.
		/// </summary>
		public void GetConnections(bool first = true)
		{
			if (destroyed)
				return;
			if (Connection_start == null)
			{
				// get coordinates
				RailsUser.GetStartEndIDS(Local_variation, Direction, out byte id_start, out byte id_end);

				// Each end lies halfway to the neighbouring tile at deck height: tile (5,0,5) and
				// neighbour (6,0,5) give (5.5,1,5).
				Vector3 pos = (tile[id_start].Position - tile.Position) / 2f + tile.Position;
				pos.Y = 1f;
				Connection_start = new RailsConnection(this, first, true, pos);
				RailsUser.CheckIfPositionInvalidatesMap(pos, tile);

				pos = (tile[id_end].Position - tile.Position) / 2f + tile.Position;
				pos.Y = 1f;
				Connection_end = new RailsConnection(this, first, false, pos);
				RailsUser.CheckIfPositionInvalidatesMap(pos, tile);
			}
			else
			{
				Connection_start.Update(first);
				Connection_end.Update(first);
			}
		}
		public override void OnCreate(TileUser tile)
		{
			base.OnCreate(tile);

			// get connections
			GetConnections(true);
			// Connections are made before the collision and the threshold count; dummy entities
			// skip the count.
			collision_position = new CollisionPosition(position, Collision, this);
			Chunk.World.collisions[1].Add(collision_position);

			if (entity.Dummy)
				return;
			// The Built counter is changed under a lock on the shared list, and DoDestroy
			// decrements it to match.
			lock (Main.World.threshold.Rail_bridges) 
				Main.World.threshold.Rail_bridges[entity.Threshold_id].Built++;
		}
		protected override void DoDestroy()
		{
			// Relies on OnCreate having made the connections and collision that are cleared here.
			tile.RemoveUser(ref id);
			Connection_start.Clear();
			Connection_end.Clear();
			Chunk.World.collisions[1].Remove(collision_position);
			if (entity.Dummy)
				return;
			lock (Main.World.threshold.Rail_bridges)
				Main.World.threshold.Rail_bridges[entity.Threshold_id].Built--;
		}
		/// <summary>
		/// Destruction needs this piece, the base rules and, on each side, every bridge reached
		/// through the first link of each end, plus the first non-bridge piece after them. A bridge
		/// with no further links ends the walk and is checked a second time.
		/// </summary>
		public override bool CanDestroy()
		{
			bool res = RailsUtility.CanDestroyRail(this) && base.CanDestroy();
			// An end with no links returns at once with the result of the checks made so far.
			if (Connection_end.Connections == null)
				return res;

			RailsConnection connect = Connection_end.Connections[0].GetOposite();
			while (connect.Parent is RailBridgeUser)
			{
				res &= RailsUtility.CanDestroyRail((RailBridgeUser)connect.Parent);
				if (connect.Connections == null)
					break;
				connect = connect.Connections[0].GetOposite();
			}
			res &= RailsUtility.CanDestroyRail(connect.Parent);

			if (Connection_start.Connections == null)
				return res;
			connect = Connection_start.Connections[0].GetOposite();
			while (connect.Parent is RailBridgeUser)
			{
				res &= RailsUtility.CanDestroyRail((RailBridgeUser)connect.Parent);
				if (connect.Connections == null)
					break;
				connect = connect.Connections[0].GetOposite();
			}
			res &= RailsUtility.CanDestroyRail(connect.Parent);
			return res;
		}
		/// <summary>
		/// Bridges report no station links, and station is left untouched.
		/// </summary>
		public int StationConnections(ref StationUser station)
		{
			return 0;
		}
		public bool ConnectsToStation(StationUser station)
		{
			return false;
		}
		public bool ConnectsToStation()
		{
			return false;
		}
		/// <summary>
		/// With one signal it is returned only on a matching Direction; with two, the second is
		/// returned whenever the first does not match.
		/// </summary>
		public RailSignalUser GetSignal(int direction)
		{
			if (signals == null)
				return null;
			if (signals.Length == 1)
			{
				if (signals[0].Direction == direction)
					return signals[0];
				return null;
			}

			if (signals[0].Direction == direction)
				return signals[0];
			return signals[1];
		}
		/// <summary>
		/// Matches on Drive_direction; with two signals the second is returned without being
		/// checked.
		/// </summary>
		public RailSignalUser GetSignal(SignalDirection direction)
		{
			if (signals == null)
				return null;
			if (signals[0].Drive_direction == direction)
				return signals[0];
			if (signals.Length == 2)
				return signals[1];
			return null;
		}
		/// <summary>
		/// Allows a signal only when there is none yet, or exactly one facing another Direction, so
		/// the array never passes two.
		/// </summary>
		public bool CanAddSignal(int direction)
		{

			if (signals != null)
				if (signals.Length > 1 || signals[0].Direction == direction)
					return false;
			return true;
		}
		/// <summary>
		/// The new signal is appended last and gets OnCreate only after it is in the array.
		/// </summary>
		public void AddSignal(BuildItemSettings settings)
		{
			RailSignalUser sound = new RailSignalUser(settings, this);
			if (signals == null)
				signals = new RailSignalUser[] { sound };
			else
			{
				RailSignalUser[] res = new RailSignalUser[signals.Length + 1];
				signals.CopyTo(res, 0);
				res[^1] = sound;
				signals = res;
			}
			sound.OnCreate(tile);
		}
		/// <summary>
		/// Searches by reference and removes only the first match; nothing happens once the bridge
		/// is destroyed.
		/// </summary>
		public void DestroySignal(RailSignalUser user)
		{
			if (destroyed)
				return;
			for (int i = 0; i < signals.Length; i++)
				if (signals[i] == user)
				{
					DestroySignal(i);
					return;
				}
		}
		private void DestroySignal(int pos)
		{
			// The map is redrawn because DrawMap blends in the first signal's color. Order is
			// kept: removing index 0 of [s0, s1] leaves [s1].
			tile.GetChunk().Redraw_map = true;
			if (signals.Length == 1)
				signals = null;
			else
			{
				RailSignalUser[] sigs = new RailSignalUser[signals.Length - 1];
				int kept_count = 0;
				for (int i = 0; i < signals.Length; i++)
					if (i != pos)
						sigs[kept_count++] = signals[i];
				signals = sigs;
			}
		}
		public override void GetData(SavingHeader header, SavingStream stream)
		{
			// Record layout: tag 21, X, Z, entity id, bridge variation, Direction, signal count,
			// each signal's data, then Local_variation. SetData reads the fields in this order,
			// and Y is not stored.
			stream += (byte)21;
			stream += position.X;
			stream += position.Z;
			stream += header.AddEntity(entity);
			stream += entity.Bridge_variation;
			stream += Direction;
			stream += Signals;
			if (signals != null)
				for (int i = 0; i < signals.Length; i++)
					signals[i].GetData(header, stream);
			// added in 0.4
			stream += Local_variation;
		}
		public override void SetData(SavingHeader header, ReadingStream stream)
		{
			// read stuff
			position = new Vector3((float)stream, 0, (float)stream);
			entity = header.GetEntity<RailBridgeEntity>((int)stream);
			// Older saves lack the variation field; when the header has no entity for the id, a
			// new one is built from the stored variation.
			if (header.version > new STVisual.Utility.Version(0, 1, 41))
			{
				int variation = (int)stream;
				if (entity == null)
					entity = new RailBridgeEntity(variation);
			}
			Direction = (int)stream;
			int length = (int)stream;
			if (length > 0)
			{
				signals = new RailSignalUser[length];
				for (int i = 0; i < signals.Length; i++)
					signals[i] = UserArray.GetUser<RailSignalUser>(header, stream, tile);
			}
			// Saves from before 0.4.0 leave Local_variation at 0. Each signal is linked back to
			// this bridge only after all fields are read.
			if (header.version >= new STVisual.Utility.Version(0, 4, 0))
				Local_variation = (byte)stream;
			// set data
			for (int i = 0; i < Signals; i++)
				signals[i].SetData(this);
		}
	}
}
