/*
 * Runs one rail tile that either spawns trains or removes them, depending on whether it holds a
 * queue of items. Each Update with a queue, Produce advances a timer and, when it finishes, walks
 * the queue from last, creating trains on the start connection until the start signal segment is
 * occupied. Without a queue, Consume destroys a train once both its ends sit on this rail past the
 * map edge. On select, GetDestinations builds VisualDestination arrows from this spawner's routes
 * and from other spawners' routes that pass through it, and DrawDestinations draws them by share.
 * GetData and SetData must keep the same field order.
 */
using System;
using System.Collections.Generic;
using STMG.Drawing;
using STMG.Utility;
using STVisual.Utility;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.GameData;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.Debug;
using Timer = STVisual.Utility.Timer;
using StrConversions = Sweet_Transit.UIPresets.StrConversions;
namespace Sweet_Transit.World.User
{
	//Train spawner class
	public class TrainSpawnerUser : WorldUser, IRailsUser, ISelectable, IWorldUserInfo, IUIDrawUser
	{
		/// <summary>
		/// A polyline from a start position through the position of each route stop, with a weight
		/// used for arrow width and the percentage label.
		/// </summary>
		private struct VisualDestination
		{
			public TrainRoute Route { get; private set; }
			public float strength;
			/// <summary>
			/// points[0] is the start and points[i + 1] is route stop i, so the array holds
			/// route.Count + 1 points.
			/// </summary>
			private Vector3[] points;
			private bool valid;
			/// <summary>
			/// Starts at 0, so the first Draw runs Validate, which sets it to BuildRails.No_path_id
			/// and stops further validation of this instance.
			/// </summary>
			private int id;
			public Vector3 Start => points[0];
			public VisualDestination(Vector3 start, TrainRoute route)
			{
				Route = route;
				strength = 1f;
				points = new Vector3[route.Count + 1];
				points[0] = start;
				valid = false;
				id = 0;
				for (int i = 0; i < route.Count; i++)
				{
					// Stops on rails use the rail user's position, otherwise the station user's
					// position.
					if (route[i].Rails != null)
					{
						points[i + 1] = route[i].Rails.User.position;
					}
					else
					{
						points[i + 1] = route[i].Station.User.position;
					}
				}
			}
			public bool Valid() => valid;
			public void Draw(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float total)
			{
				if (id != BuildRails.No_path_id)
				{
					Validate();
				}
				for (int i = 0; i < points.Length - 1; i++)
				{
					// Width grows with strength and shrinks with zoom; a leg that failed
					// validation is drawn red with the lower value and the last flag set.
					AnimatedArrow.Draw(camera, layer, points[i], points[i + 1], (valid ? LabelPresets.Color_gold : LabelPresets.Color_red), 0.15f * strength / camera.Zoom, (valid ? 1f : 0.2f), !valid);
					// Label is this destination's share of all strengths, e.g. strengths 1 and 0.5
					// give a total of 1.5 and ratios 0.67 and 0.33.
					string text = StrConversions.Percent(strength / total);
					// Midpoint of the leg, raised 2 units in Y, projected to the screen.
					Vector2 label_center = camera.WorldToScreen((points[i + 1] - points[i]) / 2f + points[i] + Vector3.UnitY * 2f);
					Vector2 label_size = GraphicsCollection.Font_default_bold.MeasureString(text, Main.settings.ui_zoom_map, large: true) * 1.4f;
					GraphicsCollection.Panel_challenge_shadow.Draw(layer, new VectorRectangle(label_size.X, label_size.Y).Offset(label_center.X, label_center.Y), Color.White, Main.settings.ui_zoom_map * 0.5f);
					GraphicsCollection.Font_default_bold.DrawStringCenter(layer, text, label_center, LabelPresets.Color_gold, Main.settings.ui_zoom_map);
				}
			}
			private void Validate()
			{
				// If the route is missing or its stop count changed since construction, return
				// without touching id, so the next Draw tries again.
				if (Route == null || points.Length - 1 != Route.Count)
				{
					return;
				}
				valid = false;
				// Marked checked before path finding, so a failure at any leg leaves the arrow
				// invalid without retrying each frame.
				id = BuildRails.No_path_id;
				// Requires the user at points[0] to be a TrainSpawnerUser; its start connection
				// seeds the first leg.
				RailsConnection connection = ((WorldChunkHandler.GetUser(points[0]).GetRailsUser() as TrainSpawnerUser)!).GetStartConnection();
				for (int i = 0; i < points.Length - 1; i++)
				{
					// Each leg path-finds from the previous leg's end connection; rail stops pass
					// both rails and station, others only the station, and the returned node's
					// connection starts the next leg.
					Node product = ((Route[i].Rails != null) ? TrainPathFinding.PathFind(null, connection, Route[i].Rails, Route[i].Station) : TrainPathFinding.PathFind(null, connection, Route[i].Station));
					if (product == null)
					{
						return;
					}
					connection = product.connection;
				}
				valid = true;
			}
			/// <summary>
			/// Equality is by route reference only; the start point is ignored.
			/// </summary>
			public bool Compare(VisualDestination destination) => Route == destination.Route;
			public static bool Same(VisualDestination a, VisualDestination b) => a.Compare(b);
		}

		//Rail entity
		public RailsEntity Entity { get; private set; }
		//timer for next train spawn
		public Timer Timer { get; private set; }
		//if spawner, saves the trains to spawn
		public GrowArray<TrainQueueItem> items;
		//last spawned train to know what to spawn next
		public int last = 0;
		/// <summary>
		/// Trains removed by Consume; cleared by Reset.
		/// </summary>
		public int counter = 0;
		/// <summary>
		/// Even values lay the rail along X, odd values along Z.
		/// </summary>
		private byte direction;
		//position of collision
		public CollisionPosition collision_position;
		//Spawner connection
		public RailsConnection Connection_start { get; private set; }
		public RailsConnection Connection_end { get; private set; }

		/// <summary>
		/// Filled by GetDestinations on select and cleared on deselect.
		/// </summary>
		private GrowArray<VisualDestination> destinations;

		public WorldUser Get_select_user => this;
		bool ISelectable.Connects { get; set; }
		public bool Needs_connection => false;
		/// <summary>
		/// A null queue makes this an exit that consumes trains.
		/// </summary>
		public bool Spawner => items != null;
		public override EntityWithCost Cost_entity => Entity;
		public override TileEntity Get_tile_entity => Entity.Tile_replace.Entity;
		public ICollision Collision => BridgeEntity.Collision;

		public bool enabled = true;
		//Other
		public WorldUser User
		{
			get
			{
				return this;
			}
		}

		/// <summary>
		/// How far the connection on an open side reaches beyond the tile.
		/// </summary>
		public float Total_distance { get => 1000f; }
		public int Variation { get => 0; }
		public int Direction { get => direction; }
		public int Signals { get => 0; }
		public Color Map_color { get => Entity.Map_color; }
		/// <summary>
		/// Sets a default entity and a zero timer; SetData later replaces position, direction,
		/// Timer and Entity.
		/// </summary>
		public TrainSpawnerUser()
		{
			Entity = Main.data.Rails[0];
			Timer = new Timer(0f);
			destinations = new GrowArray<VisualDestination>(4);
		}
		public TrainSpawnerUser(BuildItemSettings settings) : base(settings.position, settings.tile)
		{
			Entity = settings.entity as RailsEntity ?? Main.data.Rails[0];
			direction = (byte)settings.direction;
			Timer = new Timer(0f);
			destinations = new GrowArray<VisualDestination>(4);
		}
		//Draw function
		protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
		{
			Entity.cross.GetDrawSprite(0, Direction, ChunkDrawHelper.direction_sprite).Draw(layers, camera.WorldToScreen(position), Color.White, camera.Zoom);
		}
		public void DrawDestinations(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer)
		{
			// Sum of strengths, the denominator for each arrow's percentage.
			float total = 0f;
			for (int i = 0; i < destinations.Count; i++)
			{
				total += destinations[i].strength;
			}
			for (int i = 0; i < destinations.Count; i++)
			{
				// Called through Items so the changes Validate makes to valid and id stay on the
				// stored element.
				destinations.Items[i].Draw(camera, layer, total);
			}
		}
		//Draw function - building
		protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
		{
			Entity.cross.GetDrawSprite(0, Direction, ChunkDrawHelper.direction_sprite).DrawBuildMode(layers, camera.WorldToScreen(position), build_id, 2, camera.Zoom);
		}
		public void DrawPath(Camera camera, DrawSpriteCollectionLayers layers)
		{
			DrawRailSpriteEntity drawSprite = Entity.cross.GetDrawSprite(tile.Variation, direction, ChunkDrawHelper.direction_sprite);
			RailsUtility.DrawSignalSegmentsReservation(this, drawSprite.Entity.Visualization, camera, layers[Sublayers.Train_Construction], camera.WorldToScreen(position));
		}
		public void DrawPath(Camera camera, DrawSpriteCollectionLayers layers, Color color, float sort_offset)
		{
			DrawRailSpriteEntity drawSprite = Entity.cross.GetDrawSprite(tile.Variation, direction, ChunkDrawHelper.direction_sprite);
			RailsUtility.DrawSignalSegments(this, drawSprite.Entity.Visualization, camera, layers[Sublayers.Train_Construction], camera.WorldToScreen(position), color, sort_offset);
		}
		public void DrawPathMap(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color)
		{
			DrawRailSpriteEntity railSprite = Entity.cross.GetDrawSprite(tile.Variation, direction, ChunkDrawHelper.direction_sprite);
			railSprite.Entity.Visualization_map.Draw(layer, 0, direction, camera.WorldToScreen(position), color, camera.Zoom, ChunkDrawHelper.direction_sprite);
		}
		public void DrawUI(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer_bottom, DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer_middle, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer_top, PanelCollisionCollection collisions)
		{
			// Spawners show the entrance icon and colour, exits the exit ones.
			Color color = (Spawner ? Defaults.color_entrance_icon : Defaults.color_exit_icon);
			SpriteDirectional spriteDirectional = (Spawner ? GraphicsCollection.Icon_entrance : GraphicsCollection.Icon_exit);
			float scale = Main.settings.ui_zoom_map;
			// Below the zoom threshold the icon shrinks in proportion, e.g. at half the threshold
			// it is half of ui_zoom_map.
			if (camera.Zoom < Defaults.map_zoom_ui_scale_until * Camera.ZoomFactor())
			{
				scale = camera.Zoom / (Defaults.map_zoom_ui_scale_until * Camera.ZoomFactor()) * Main.settings.ui_zoom_map;
			}
			if (Main.World.selected.User_parent == this)
			{
				// Selected icons pulse by up to 10 percent; a hovered icon is drawn fixed at 1.2
				// times.
				scale *= 1f + (float)Math.Sin(Main.World.Real_time_total * 3f) * 0.1f;
			}
			else if (Main.World.selected.Hover != null && Main.World.selected.Hover.Get_select_user == this)
			{
				scale *= 1.2f;
			}
			spriteDirectional.Draw(layer_bottom, 0, 0, camera.WorldToScreen(GetIconPosition()), color, scale);
		}
		public void DrawUIMap(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, PanelCollisionCollection collisions)
		{
			MapUserUI.DrawUIMapSpot(this, Defaults.color_map_icon_back, Spawner ? Defaults.color_entrance_icon : Defaults.color_exit_icon, Spawner ? Defaults.color_entrance_icon : Defaults.color_exit_icon, Spawner ? GraphicsCollection.Map_icon_entrance : GraphicsCollection.Map_icon_exit, camera, layer, collisions, GetIconPosition(0f));
		}
		//Draw map function
		public override void DrawMap(Color[] buffer, int offset, int length, TileUser tile)
		{
			// Blends a 2 by 2 block: offset, offset + 1, and the same two pixels one row of length
			// further on.
			buffer[offset] = ColorUtility.Blend(Entity.Map_color, buffer[offset]);
			buffer[offset + 1] = ColorUtility.Blend(Entity.Map_color, buffer[offset + 1]);
			buffer[offset + length] = ColorUtility.Blend(Entity.Map_color, buffer[offset + length]);
			buffer[offset + length + 1] = ColorUtility.Blend(Entity.Map_color, buffer[offset + length + 1]);
		}
		//manages the time of the spawner
		public override void Update()
		{
			// Spawners only produce while enabled and the start segment is free; exits check that
			// segment for a train to remove.
			if (items != null && Connection_start.signal_segment.Train == null && enabled)
			{
				Produce();
				return;
			}
			if (items == null)
			{
				Train disp = Connection_start.signal_segment.Train;
				if (disp != null)
				{
					Consume(disp);
				}
			}
		}
		private void Produce()
		{
			// Progress grows by Frame_speed / 60 per update.
			Timer.progress += Main.World.time.Frame_speed / 60f;
			if (!Timer.Finished)
			{
				return;
			}
			// Reset before the preset and route check, so a world without them still waits a full
			// period before trying again.
			Timer.progress = 0f;
			if (Main.World.train_presets.Count == 0 || Main.World.routes.Count == 0)
			{
				return;
			}
			// Tries at most items.Count entries starting at last, wrapping to 0, and stops once a
			// new train occupies the start segment; e.g. with 3 items and last at 2 it tries item
			// 2, then 0, then 1.
			for (int i = 0; i < items.Count; i++)
			{
				SpawnTrain(last++);
				if (last >= items.Count)
				{
					last = 0;
				}
				if (Connection_start.signal_segment.Train != null)
				{
					break;
				}
			}
		}
		private void SpawnTrain(int id)
		{
			// Modulo keeps the index inside the queue.
			TrainQueueItem item = items[id % items.Count];
			if (!item.deploy || item.route == null)
			{
				return;
			}
			Train train = new Train(item, GetStartConnection(), 3f);
			train.Navigation.TrySetMaxSpeed();
			train.fuel.Fill();
			for (int i = 0; i < train.wagons.Length; i++)
			{
				// Wagons with capacity and a cargo lock start full.
				if (train.wagons[i].Goods.Capacity > 0 && train.wagons[i].GetCargoLock() != null)
				{
					train.wagons[i].Goods.Fill(0, train.wagons[i].Goods.Capacity);
				}
			}
		}
		private void Consume(Train train, float dist = 2f)
		{
			// Removes only a train on a route whose current node is this rail, with front and back
			// both on this rail and more than dist outside the map.
			if (train.Navigation.Route != null && train.Navigation.Current_node.Rails == this && train.Real_front.OutOfMapDistance() > dist && train.Real_back.OutOfMapDistance() > dist && train.Real_front.Rail == this && train.Real_back.Rail == this)
			{
				// Queued in remove_tasks instead of destroyed during the update.
				Main.World.remove_tasks.Add(train.Destroy, true);
				counter++;
			}
		}
		public override void OnCreate(TileUser tile)
		{
			base.OnCreate(tile);
			// Connections are built before the tile is locked and collision is added.
			GetConnections(true);
			tile.objects.Locked = this;
			collision_position = new CollisionPosition(tile.Position, Collision, this);
			Chunk.World.collisions[(int)CollisionLayer.Entities].Add(collision_position);
			tile.AddChunkUI(this);
			// The shared spawner list is locked for both add and remove.
			lock (Main.World.train_spawners)
			{
				Main.World.train_spawners.Add(this);
			}
		}
		/// <summary>
		/// Only removable in edit mode.
		/// </summary>
		public override bool CanDestroy() => Main.World.edit_mode;
		protected override void DoDestroy()
		{
			tile.RemoveUser(ref id);
			tile.RemoveChunkUI(this);
			tile.objects.Locked = null;
			Chunk.World.collisions[(int)CollisionLayer.Entities].Remove(collision_position);
			lock (Main.World.train_spawners)
			{
				Main.World.train_spawners.Remove(this);
			}
		}
		public override bool CheckIfValid()
		{
			return true;
		}
		public Vector3 GetRailPosition(float point)
		{
			// Linear interpolation: 0 gives the start connection, 1 the end.
			return (Connection_end.Position - Connection_start.Position) * point + Connection_start.Position;
		}
		public float GetClosestRailPoint(Vector3 position)
		{
			float length = Vector3.Distance(Connection_start.Position, Connection_end.Position);
			// Even directions measure along X, odd along Z, clamped to 0 through the rail length.
			if (Direction % 2 == 0)
			{
				return MathHelper.Clamp(position.X - Connection_start.Position.X, 0f, length);
			}
			return MathHelper.Clamp(position.Z - Connection_start.Position.Z, 0f, length);
		}
		public void GetConnections(bool first = true)
		{
			if (destroyed)
			{
				return;
			}
			// The first call creates both connections; later calls update them.
			if (Connection_start == null)
			{
				GetStartEndPositions(out var start, out var end);
				Connection_start = new RailsConnection(this, first, start: true, start);
				Connection_end = new RailsConnection(this, first, start: false, end);
			}
			else
			{
				Connection_start.Update(first);
				Connection_end.Update(first);
			}
		}
		private RailsConnection GetStartConnection()
		{
			// Returns the connection opposite the side without a neighbour, the same side test
			// GetStartEndPositions uses.
			if (Direction % 2 == 0)
			{
				if (tile.ConnectionTop == null)
				{
					return Connection_end;
				}
				return Connection_start;
			}
			if (tile.ConnectionLeft == null)
			{
				return Connection_end;
			}
			return Connection_start;
		}
		private Vector3 GetIconPosition(float animation = 1f)
		{
			// Bob height follows WorldProblemIcons opacity; the map passes animation 0 to keep the
			// icon still.
			float bob_height = WorldProblemIcons.GetOpacity() * animation * 0.3f;
			if (Direction % 2 == 0)
			{
				// The icon sits half a tile toward the side without a neighbour.
				if (tile.ConnectionTop == null)
				{
					return position + new Vector3(-0.5f, bob_height, 0f);
				}
				return position + new Vector3(0.5f, bob_height, 0f);
			}
			if (tile.ConnectionLeft == null)
			{
				return position + new Vector3(0f, bob_height, -0.5f);
			}
			return position + new Vector3(0f, bob_height, 0.5f);
		}
		private void GetStartEndPositions(out Vector3 start, out Vector3 end)
		{
			start = (end = position);
			switch (Direction % 2)
			{
				case 0:
					// A side without a neighbour reaches Total_distance out, otherwise half a
					// tile; e.g. x = 10 with no top gives start x = -989.5, and a bottom neighbour
					// gives end x = 10.5.
					start += ((tile.ConnectionTop == null) ? new Vector3(-Total_distance + 0.5f, 0f, 0f) : new Vector3(-0.5f, 0f, 0f));
					end += ((tile.ConnectionBottom == null) ? new Vector3(Total_distance - 0.5f, 0f, 0f) : new Vector3(0.5f, 0f, 0f));
					break;
				case 1:
					start += ((tile.ConnectionLeft == null) ? new Vector3(0f, 0f, -Total_distance + 0.5f) : new Vector3(0f, 0f, -0.5f));
					end += ((tile.ConnectionRight == null) ? new Vector3(0f, 0f, Total_distance - 0.5f) : new Vector3(0f, 0f, 0.5f));
					break;
			}
		}
		public override void OnSelect()
		{
			base.OnSelect();
			// The panel opens only in edit mode and when not already open; destinations are
			// gathered either way.
			if (!Main.World.UIOpen(this) && Main.World.edit_mode)
			{
				Main.World.UIAdd(new UIInstance((UIInstance instance) => (TrainSpawnerUI.Get(instance, this)), this));
			}
			GetDestinations();
		}
		public override void OnDeselect()
		{
			base.OnDeselect();
			Main.World.UIRemove(this);
			destinations.Clear();
		}
		private void GetDestinations()
		{
			// Starts at 1 so new entries, created at strength 1, are never above it.
			float max_strength = 1f;
			if (items != null)
			{
				for (int k = 0; k < items.Count; k++)
				{
					if (items[k].route != null)
					{
						// This spawner's queue items are grouped by route reference, and each
						// repeat raises strength by 1.
						int existing = destinations.Find((VisualDestination _dest) => _dest.Route == items[k].route);
						if (existing >= 0)
						{
							destinations.Items[existing].strength++;
							if (destinations.Items[existing].strength > max_strength)
							{
								max_strength = destinations[existing].strength;
							}
						}
						else
						{
							destinations.Add(new VisualDestination(position, items[k].route));
						}
					}
				}
			}
			// Adds routes from other spawners that stop on this rail, grouped by route and start
			// position.
			for (int i = 0; i < Main.World.train_spawners.Count; i++)
			{
				if (Main.World.train_spawners[i] == this || !Main.World.train_spawners[i].Spawner)
				{
					continue;
				}
				for (int j = 0; j < Main.World.train_spawners[i].items.Count; j++)
				{
					TrainQueueItem packet = Main.World.train_spawners[i].items[j];
					if (packet.route != null && RouteGoesHere(packet.route))
					{
						Vector3 _start = Main.World.train_spawners[i].position;
						int existing = destinations.Find((VisualDestination _dest) => _dest.Route == packet.route && _start == _dest.Start);
						if (existing >= 0)
						{
							destinations.Items[existing].strength++;
							if (destinations.Items[existing].strength > max_strength)
							{
								max_strength = destinations[existing].strength;
							}
						}
						else
						{
							destinations.Add(new VisualDestination(Main.World.train_spawners[i].position, packet.route));
						}
					}
				}
			}
			// Scales so the most frequent destination has strength 1, e.g. counts 3 and 1 become 1
			// and 0.33.
			for (int l = 0; l < destinations.Count; l++)
			{
				destinations.Items[l].strength /= max_strength;
			}
		}
		private bool RouteGoesHere(TrainRoute route)
		{
			for (int i = 0; i < route.Count; i++)
			{
				if (route[i].Rails == this)
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Clears the removal count, queue position and timer progress.
		/// </summary>
		public void Reset()
		{
			counter = 0;
			last = 0;
			Timer.progress = 0f;
		}
		/// <summary>
		/// Counts arrows that passed validation, which happens only once they have been drawn.
		/// </summary>
		public int Valid()
		{
			int count = 0;
			for (int i = 0; i < destinations.Count; i++)
			{
				if (destinations[i].Valid())
				{
					count++;
				}
			}
			return count;
		}

		public void ShowTooltip()
		{
		}

		public int StationConnections(ref StationUser station)
		{
			return 0;
		}
		//Do rails connect to given station?
		public bool ConnectsToStation(StationUser station)
		{
			return false;
		}
		//Do rails connect to given station?
		public bool ConnectsToStation()
		{
			return false;
		}
		//Get a signal rail user in a given direction?
		public RailSignalUser GetSignal(int direction)
		{
			return null;
		}
		//Get a signal rail user in a given direction?
		public RailSignalUser GetSignal(SignalDirection direction)
		{
			return null;
		}
		//Can place a signal in a given direciton?
		public bool CanAddSignal(int direction)
		{
			return false;
		}
		//Add a signal in a given direction?
		public void AddSignal(BuildItemSettings settings)
		{
		}
		//Destroy a signal
		public void DestroySignal(RailSignalUser signal)
		{
		}

		//User data is to be saved
		public override void GetData(SavingHeader header, SavingStream stream)
		{
			// A tag byte written ahead of the fields; SetData begins reading at position.
			stream += (byte)29;
			stream += position.X;
			stream += position.Z;
			stream += direction;
			stream += Timer.goal;
			stream += Timer.progress;
			stream += header.AddEntity(Entity);
			// An exit writes a count of 0, which SetData reads back as a null queue.
			stream += items != null ? items.Count : 0;
			if (items != null)
			{
				for (int i = 0; i < items.Count; i++)
				{
					items[i].GetData(header, stream);
				}
			}
		}
		//Train spawner
		public override void SetData(SavingHeader header, ReadingStream stream)
		{
			// Reads X then Z in the order written; Y is always 0.
			position = new Vector3((float)stream, 0f, (float)stream);
			direction = (byte)stream;
			Timer = new Timer((float)stream);
			Timer.progress = (float)stream;
			// An unresolved entity keeps the current one.
			Entity = header.GetEntity<RailsEntity>((int)stream) ?? Entity;
			int item_count = (int)stream;
			if (item_count > 0)
			{
				items = new GrowArray<TrainQueueItem>(8);
				for (int i = 0; i < item_count; i++)
				{
					items.Add(new TrainQueueItem(header, stream));
				}
				if (items.Count == 0)
				{
					items = null;
				}
			}
		}
	}
}
