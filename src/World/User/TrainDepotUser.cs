/*
 * Each piece of a rail-tile train depot is one of these, and every piece of one depot shares a
 * TrainDepot data object whose Front and End members mark its two ends. OnCreate builds two rail
 * connections half a unit either side of the tile, registers a collision box and locks its tile
 * and the two neighbours along its axis; DoDestroy undoes the same steps. Update takes the first
 * queue item flagged deploy and spawns a Train once the start connection's signal segment is free,
 * otherwise it flags a route-blocked problem. Drawing picks front, end or middle sprites, and
 * saving writes a fixed field order that SetData reads back.
 */
using Microsoft.Xna.Framework;
using STMG.Drawing;
using STMG.UI.Control;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.HudInfo;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.UIPresets.TrainDepot;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.TrainData;
using System;
using System.Collections.Generic;

namespace Sweet_Transit.World.User
{
	public class TrainDepotUser : WorldUser, IRailsUser, ISelectable, IWorldUserInfo, IUIDrawUser
	{
		public new TrainDepotEntity Entity { get; private set; }
		public TrainDepot Data { get; private set; }
		/// <summary>
		/// Values 0 to 3; Direction % 2 picks the axis, 0 meaning along X (left and right
		/// neighbours) and 1 along Z (top and bottom).
		/// </summary>
		public byte Direction { get; private set; }
		public RailsConnection Connection_start { get; private set; }
		public RailsConnection Connection_end { get; private set; }
		/// <summary>
		/// Read through Data, so every piece of the same depot sees and changes the same queue.
		/// </summary>
		public GrowArray<TrainQueueItem> queue { get { return Data.queue; } }
		/// <summary>
		/// VIRTUAL ONLY
		/// </summary>
		int IRailsUser.Direction { get { return Direction; } }
		public int Signals { get { return 0; } }
		public int Variation { get { return 0; } }
		/// <summary>
		/// An end piece reports 100 and every other piece 1.
		/// </summary>
		public float Total_distance { get { return (Is_end ? 100 : 1); } }
		public Color Map_color { get { return Entity.Map_color; } }

		/// <summary>
		/// Stays -1 until set by the caller or by SetData; DoDestroy uses it as the index into
		/// Main.World.depots, IsSame compares it between pieces, and old saves number the depot
		/// name with it.
		/// </summary>
		public int global_id = -1;
		private CollisionPosition collision_position;


		public WorldUser User { get { return this; } }
		/// <summary>
		/// Selecting any piece resolves to the depot's front piece, or null when no data is
		/// attached.
		/// </summary>
		public WorldUser Get_select_user { get { return Data == null ? null : Data.Front; } }
		public override WorldUser Get_user { get { return Data == null ? null : Data.Front; } }
		public override EntityWithCost Cost_entity { get { return Entity; } }
		public override TileEntity Get_tile_entity { get { return (TileEntity)Entity.Tile_replace; } }
		public ICollision Collision { get { return RailsEntity.collision; } }

		public bool Connects { get { return true; } set { } }
		/// <summary>
		/// Both flags read Data directly, so pieces without Data go through IsFront and IsEnd
		/// instead.
		/// </summary>
		public bool Is_front { get { return Data.Front == this; } }
		public bool Is_end { get { return Data.End == this; } }
		public bool Needs_connection { get { return false; } }

		public TrainDepotUser() { }
		public TrainDepotUser(TileUser tile, TrainDepot data, BuildItemSettings settings) : base(settings.position, tile)
		{
			Data = data;
			Entity = (TrainDepotEntity)settings.entity;
			global_id = -1;
			Direction = (byte)settings.direction;
		}

		/// <summary>
		/// The front piece also draws the rail cross sprite beneath it and, when trains are queued
		/// but cannot be built, the general problem icon, the same condition ShowTooltip uses.
		/// </summary>
		protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
		{
			IDrawSpriteEntity sprite;
			Vector2 p = camera.WorldToScreen(position);

			if (Is_front)
			{
				Entity.rails.Entity.cross.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite).Draw(layers, p, Color.White, camera.Zoom);
				sprite = Entity.Front.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite);
				if (queue.Count > 0 && !CanBuildTrain())
				{
					WorldProblemIcons.General(this, camera, layers);
				}
			}
			else if (Is_end)
			{
				sprite = Entity.End.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite);
			}
			else
			{
				sprite = Entity.Middle.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite);
			}

			sprite.Draw(layers, p, Color.White, 23, 8, 5, camera.Zoom);
			if (sprite.Has_lights)
			{
				sprite.DrawLights(layers, p, 23, 8, 0, camera.Zoom);
			}
		}

		protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
		{
			var c = BuildData.Color_world_not_important;
			var p = camera.WorldToScreen(position);

			// Build IDs from Rails up show the depot in the collision colour unless a
			// later check overrides it.
			if (build_id >= BuildID.Rails)
			{
				c = BuildData.Color_world_collision;
			}

			// Colour precedence: selection of this depot wins over the remove-mode colour; for
			// example build_id Deco in remove mode on an unselected depot ends as the can-destroy
			// colour.
			if (BuildModeValid())
			{
				if (Main.World.selected.User_parent == Data.Front)
				{
					c = BuildData.Color_world_selection;
				}
				else
				{
					if (build_id >= BuildID.Rails && build_id <= BuildID.Deco)
					{
						if (Main.World.build_data.Remove_mode)
						{
							c = BuildData.Color_world_can_destroy;
						}
					}
				}
			}

			IDrawSpriteEntity sprite;

			if (Is_front)
			{
				Entity.rails.Entity.cross.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite).DrawBuildMode(layers, p, build_id, 2, camera.Zoom);
				sprite = Entity.Front.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite);
			}
			else if (Is_end)
			{
				sprite = Entity.End.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite);
			}
			else
			{
				sprite = Entity.Middle.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite);
			}

			sprite.Draw(layers[23], p, c, camera.Zoom);
		}

		/// <summary>
		/// Draws nothing when the data is missing or already destroyed; the front piece then hands
		/// off to the depot data so the whole depot's ghost is drawn once.
		/// </summary>
		public override void DrawGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color)
		{
			IDrawSpriteEntity sprite;
			IDrawSpriteEntity sprite_2 = null;
			Vector2 p = camera.WorldToScreen(position);

			if (Data == null || Data.Destroyed) { return; }

			if (Is_front)
			{
				sprite = Entity.Front.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite);
			}
			else if (Is_end)
			{
				sprite = Entity.End.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite);
			}
			else
			{
				sprite = Entity.Middle.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite);
			}

			sprite.Draw(layers[2], p, color, camera.Zoom);
			if (sprite_2 != null)
			{
				sprite_2.Draw(layers[2], p, color, camera.Zoom);
			}

			if (Is_front)
			{
				Data.DrawGhost(camera, layers, color);
			}
		}

		/// <summary>
		/// On the front piece's own tile the whole cell is filled flat with the edge colour;
		/// otherwise a 2x2 block is written, with length as the row stride.
		/// </summary>
		public override void DrawMap(Color[] buffer, int offset, int length, TileUser tile)
		{
			if (IsFront() && tile == this.tile)
			{
				DrawMapFlat(buffer, offset, length, Entity.Map_color_edge);
			}
			else
			{
				// Each corner pixel gets the inner colour when the matching diagonal neighbour is
				// locked by a piece of the same depot and the edge colour otherwise, so the
				// depot's outline shows on the map.
				if (LockedIsTheSame(tile.ConnectionTopLeft))
				{
					buffer[offset] = STMG.Utility.ColorUtility.Blend(Entity.Map_color, buffer[offset]);
				}
				else
				{
					buffer[offset] = STMG.Utility.ColorUtility.Blend(Entity.Map_color_edge, buffer[offset]);
				}

				if (LockedIsTheSame(tile.ConnectionBottomLeft))
				{
					buffer[offset + 1] = STMG.Utility.ColorUtility.Blend(Entity.Map_color, buffer[offset + 1]);
				}
				else
				{
					buffer[offset + 1] = STMG.Utility.ColorUtility.Blend(Entity.Map_color_edge, buffer[offset + 1]);
				}

				if (LockedIsTheSame(tile.ConnectionTopRight))
				{
					buffer[offset + length] = STMG.Utility.ColorUtility.Blend(Entity.Map_color, buffer[offset + length]);
				}
				else
				{
					buffer[offset + length] = STMG.Utility.ColorUtility.Blend(Entity.Map_color_edge, buffer[offset + length]);
				}

				if (LockedIsTheSame(tile.ConnectionBottomRight))
				{
					buffer[offset + length + 1] = STMG.Utility.ColorUtility.Blend(Entity.Map_color, buffer[offset + length + 1]);
				}
				else
				{
					buffer[offset + length + 1] = STMG.Utility.ColorUtility.Blend(Entity.Map_color_edge, buffer[offset + length + 1]);
				}
			}
		}

		public void DrawUI(Camera camera, DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, DrawTexture> layer_bottom,
			DrawBatchLayer<STMG.Drawing.VertexPositionColor2Texture, DrawMultiTexture> layer_middle,
			DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, DrawTexture> layer_top, PanelCollisionCollection collisions) { }
		public void DrawUIMap(Camera camera, DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, DrawTexture> layer, PanelCollisionCollection collisions)
		{
			// The map settings choose between drawing the depot name and a plain icon spot.
			if (Main.settings.map_station_names)
			{
				MapUserUI.DrawUIMapName(this, Entity.Map_color_icon_back, Entity.Map_color_icon_trim, Entity.Map_color_icon, Data.name, camera, layer, collisions);
			}
			else
			{
				MapUserUI.DrawUIMapSpot(this, Entity.Map_color_icon_back, Entity.Map_color_icon_trim, Entity.Map_color_icon, GraphicsCollection.Map_icon_train_depot, camera, layer, collisions);
			}
		}
		/// <summary>
		/// Covers the whole depot footprint, not just this tile: with centre (10,0,5), Width 1 and
		/// Length 4 the quad spans x 9.5 to 10.5 and z 3 to 7.
		/// </summary>
		public override void DrawSelectionMap(Camera camera, DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, DrawTexture> layer, Color color)
		{
			DrawSpriteDirectional direction_sprite = GraphicsCollection.Panel_empty.draw_sprites[0];
			// Uses the fifth sprite when the panel has more than one, else the first.
			if (GraphicsCollection.Panel_empty.draw_sprites.Length > 1) { direction_sprite = GraphicsCollection.Panel_empty.draw_sprites[4]; }

			var v = new Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture[4];

			v[0].Color = color;
			v[1].Color = color;
			v[2].Color = color;
			v[3].Color = color;

			v[0].TextureCoordinate = direction_sprite.UV_top_left;
			v[1].TextureCoordinate = direction_sprite.UV_top_right;
			v[2].TextureCoordinate = direction_sprite.UV_bottom_left;
			v[3].TextureCoordinate = direction_sprite.UV_bottom_right;

			var c = Data.Center();
			var w = Data.Width / 2f;
			var h = Data.Length / 2f;
			v[0].Position = new Microsoft.Xna.Framework.Vector3(camera.WorldToScreen(new Microsoft.Xna.Framework.Vector3(c.X - w, 0, c.Z - h)), 0);
			v[1].Position = new Microsoft.Xna.Framework.Vector3(camera.WorldToScreen(new Microsoft.Xna.Framework.Vector3(c.X + w, 0, c.Z - h)), 0);
			v[2].Position = new Microsoft.Xna.Framework.Vector3(camera.WorldToScreen(new Microsoft.Xna.Framework.Vector3(c.X - w, 0, c.Z + h)), 0);
			v[3].Position = new Microsoft.Xna.Framework.Vector3(camera.WorldToScreen(new Microsoft.Xna.Framework.Vector3(c.X + w, 0, c.Z + h)), 0);
			layer.Add(GraphicsCollection.Panel_empty.Texture, v);
		}

		public void DrawPath(Camera camera, DrawSpriteCollectionLayers layers) { }
		public void DrawPath(Camera camera, DrawSpriteCollectionLayers layers, Color color, float sort_offset) { }
		public void DrawPathMap(Camera camera, DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, DrawTexture> layer, Color color) { }
		public void ShowTooltip()
		{
			if (queue.Count > 0 && !CanBuildTrain())
			{
				ProblemTooltips.DepotRouteBlocked(this);
			}
		}

		/// <summary>
		/// A disabled depot or a queue with no deploy item returns before the blocked problem is
		/// registered or cleared, so that flag keeps its last state.
		/// </summary>
		public override void Update()
		{
			if (queue.Count == 0) { return; }

			int item_id = GetNextPossibleTrain();
			if (!Data.enabled || item_id == -1) { return; }

			if (CanBuildTrain())
			{
				// Build runs before RemoveAt because it reads the item by index; with queue
				// [deploy=false, deploy=true] item 1 is built and item 0 stays queued.
				BuildTrain(queue[item_id]);
				queue.RemoveAt(item_id);
				Main.World.Problems.Depot_route_blocked.Unregister(this);
			}
			else
			{
				Main.World.Problems.Depot_route_blocked.Register(this);
			}
		}

		/// <summary>
		/// Returns the index of the first item flagged deploy, or -1 when none is flagged or the
		/// queue is empty.
		/// </summary>
		private int GetNextPossibleTrain()
		{
			for (int i = 0; i < queue.Count; i++)
			{
				if (queue[i].deploy)
				{
					return i;
				}
			}

			return -1;
		}

		private bool LockedIsTheSame(TileUser tile)
		{
			// True only when the tile is locked by a depot piece that shares this piece's data.
			return tile.objects.Locked is TrainDepotUser && ((TrainDepotUser)tile.objects.Locked).Data == Data;
		}

		private void BuildTrain(TrainQueueItem item)
		{
			// The new train starts on the rail linked beyond the depot's exit, at offset 0.
			new Train(item, this.GetEndConnection(), 0);
		}
		public RailsConnection GetEndConnection()
		{
			// Directions 1 and 2 exit through the end connection, 0 and 3 through the start; the
			// first linked connection must exist.
			if (Direction == 1 || Direction == 2)
			{
				return Connection_end.Connections[0];
			}
			else
			{
				return Connection_start.Connections[0];
			}
		}
		public RailsConnection GetEndForBuildConnection()
		{
			// Uses the opposite pairing to GetEndConnection and returns this piece's own
			// connection rather than a linked one.
			if (Direction == 1 || Direction == 2)
			{
				return Connection_start;
			}
			else
			{
				return Connection_end;
			}
		}
		public bool CanBuildTrain()
		{
			// Only the start connection's signal segment is checked, whatever the direction.
			return !destroyed && Connection_start.signal_segment.Valid && !Connection_start.signal_segment.Reserved;
		}

		public override void OnSelect()
		{
			base.OnSelect();
			// Opens the depot panel only once; an open preset panel is closed and reopened against
			// the depot panel.
			if (!Main.World.UIOpen(this))
			{
				Main.World.UIAdd(new UIInstance(instance => TrainDepotUI.Get(instance, this), this));
			}

			if (TrainPresetUI.Opened)
			{
				TrainPresetUI.Close();
				TrainPresetUI.Open(TrainDepotUI.main);
			}
		}

		public override void OnDeselect()
		{
			base.OnDeselect();
			Main.World.UIRemove(this);
		}

		public override void OnCreate(TileUser tile)
		{
			base.OnCreate(tile);
			// Only the front piece with data registers chunk UI, so the depot shows one map entry.
			if (Data != null && Is_front) { tile.AddChunkUI(this); }
			// Connections are built before the collision box and locks, from positions that depend
			// on IsEnd.
			GetConnections();

			// Direction % 2 picks the collision shape for the axis.
			collision_position = new CollisionPosition(position, TrainDepotEntity.Collision[Direction % 2], this);
			Chunk.World.collisions[1].Add(collision_position);

			tile.objects.Locked = this;
			switch (Direction % 2)
			{
				case 0:
					tile.ConnectionLeft.objects.Locked = this;
					tile.ConnectionRight.objects.Locked = this;
					break;
				case 1:
					tile.ConnectionTop.objects.Locked = this;
					tile.ConnectionBottom.objects.Locked = this;
					break;
			}

			// Upkeep is lowered under the depots threshold lock; DoDestroy adds the same amount
			// back.
			lock (Main.World.threshold.Train_depots) { HudInfoUI.upkeep_train_depots -= Entity.Upkeep_coins_cost; }
		}

		protected override void DoDestroy()
		{
			tile.RemoveUser(ref id);
			tile.RemoveChunkUI(this);

			Chunk.World.collisions[1].Remove(collision_position);

			// Removes by global_id, so the id must still match the entry added when the depot was
			// registered.
			Main.World.depots.RemoveAt(global_id);
			Connection_start.Clear();
			Connection_end.Clear();

			tile.objects.Unlock(this);
			switch (Direction % 2)
			{
				case 0:
					tile.ConnectionLeft.objects.Unlock(this);
					tile.ConnectionRight.objects.Unlock(this);
					break;
				case 1:
					tile.ConnectionTop.objects.Unlock(this);
					tile.ConnectionBottom.objects.Unlock(this);
					break;
			}

			lock (Main.World.threshold.Train_depots) { HudInfoUI.upkeep_train_depots += Entity.Upkeep_coins_cost; }

			Data.Destroy();
			Main.World.Problems.Depot_route_blocked.Unregister(this);

			// The upgrade panel closes when the last depot in the world is gone.
			if (Main.World.depots.count == 0)
			{
				TrainUpgradeUI.Close();
			}
		}

		/// <summary>
		/// Refuses while any train is queued, then walks outward from both connections through
		/// neighbouring pieces of the same depot, ANDing each rail check.
		/// </summary>
		public override bool CanDestroy()
		{
			if (queue.Count > 0)
			{
				return false;
			}

			bool result = RailsUtility.CanDestroyRail(this);

			if (Connection_end.Connections != null)
			{
				RailsConnection con = Connection_end.Connections[0].GetOposite();
				// Each walk stops at a piece of another depot or at a connection with no links; in
				// a three-piece depot walked from the middle, each side reaches one neighbour.
				while (true)
				{
					if (con.Parent is TrainDepotUser td && td.Data == Data)
					{
						result &= RailsUtility.CanDestroyRail(td);

						if (con.Connections == null)
						{
							break;
						}
						con = con.Connections[0].GetOposite();
					}
					else
					{
						break;
					}
				}
			}
			if (Connection_start.Connections != null)
			{
				RailsConnection con = Connection_start.Connections[0].GetOposite();
				while (true)
				{
					if (con.Parent is TrainDepotUser td && td.Data == Data)
					{
						result &= RailsUtility.CanDestroyRail(td);

						if (con.Connections == null)
						{
							break;
						}

						con = con.Connections[0].GetOposite();
					}
					else
					{
						break;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// DATA SET ONLY
		/// </summary>
		public void SetDataOnCreate(TrainDepot data)
		{
			Data = data;
		}

		public Vector3 GetRailPosition(float point)
		{
			// Linear in point: 0 gives the start connection, 1 the end, 0.5 the midpoint.
			return (Connection_end.Position - Connection_start.Position) * point + Connection_start.Position;
		}
		public float GetClosestRailPoint(Vector3 position) // Automatically clamped
		{
			// The result is a distance in world units clamped to the piece length, not a 0-to-1
			// fraction; with start.X 4 and length 1, X 4.3 gives 0.3 and X 5.2 gives 1.
			float l = Vector3.Distance(Connection_start.Position, Connection_end.Position);
			switch (Direction % 2)
			{
				case 0:
					// Along X the point is measured from the start connection, so position.X
					// equal to start.X gives 0 before clamping.
					return MathHelper.Clamp(position.X - Connection_start.Position.X, 0, l);
				default:
					return MathHelper.Clamp(position.Z - Connection_start.Position.Z, 0, l);
			}
		}

		private void GetStartEndPositions(out Vector3 out_start, out Vector3 out_end)
		{
			// Both points start at the tile centre and move half a unit either way along the axis.
			out_start = out_end = position;

			switch (Direction % 2)
			{
				case 0:
					out_start += new Vector3(-0.5f, 0, 0);
					out_end += new Vector3(0.5f, 0, 0);
					break;
				case 1:
					out_start += new Vector3(0, 0, -0.5f);
					out_end += new Vector3(0, 0, 0.5f);
					break;
			}

			// An end piece pulls one side back to its centre: direction 2 at (3,0,7) keeps start
			// (2.5,0,7) and sets end to (3,0,7), a length of 0.5.
			if (IsEnd())
			{
				if (Direction == 1 || Direction == 2)
				{
					out_end = position;
				}
				else
				{
					out_start = position;
				}
			}
		}

		/// <summary>
		/// UNLOADED SAVING ONLY
		/// </summary>
		private bool IsEnd()
		{
			if (Data != null)
			{
				return Is_end;
			}

			// Without data, a piece is the end when the neighbour on its direction's end side is
			// not a piece of the same depot; IsFront checks the opposite side.
			switch (Direction)
			{
				case 2:
					return !IsSame(tile.ConnectionBottom);
				case 3:
					return !IsSame(tile.ConnectionLeft);
				case 0:
					return !IsSame(tile.ConnectionTop);
				case 1:
					return !IsSame(tile.ConnectionRight);
				default:
					return false;
			}
		}
		/// <summary>
		/// UNLOADED IN FILE ONLY
		/// </summary>
		/// <returns>True if front</returns>
		private bool IsFront()
		{
			if (Data != null)
			{
				return Is_front;
			}

			// Each direction checks the side opposite to the one IsEnd checks, so a lone piece
			// counts as both front and end.
			switch (Direction)
			{
				case 0:
					return !IsSame(tile.ConnectionBottom);
				case 1:
					return !IsSame(tile.ConnectionLeft);
				case 2:
					return !IsSame(tile.ConnectionTop);
				case 3:
					return !IsSame(tile.ConnectionRight);
				default:
					return false;
			}
		}
		/// <summary>
		/// LOADED AND UNLOADED (SAVING QUESTION)
		/// </summary>
		private bool IsSame(TileUser tile)
		{
			// Only the tile's first object is checked; an empty tile or one led by another type
			// counts as different.
			if (tile.objects.Count > 0)
			{
				if (tile.objects[0] is TrainDepotUser td)
				{
					return td.global_id == global_id;
				}
			}

			return false;
		}

		// UNLOADED
		// VIRTUAL
		public void GetConnections(bool first = true)
		{
			// The first call creates both connections from the computed positions; later calls
			// only refresh them, so the positions are fixed at creation.
			if (destroyed) { return; }

			if (Connection_start == null)
			{
				GetStartEndPositions(out var start, out var end);
				Connection_start = new RailsConnection(this, first, true, start);
				Connection_end = new RailsConnection(this, first, false, end);
			}
			else
			{
				Connection_start.Update(first);
				Connection_end.Update(first);
			}
		}
		/// <summary>
		/// A depot never counts as a connection to a station.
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

		// VIRTUAL
		public RailSignalUser GetSignal(int direction) { return null; }
		/// <summary>
		/// A depot carries no signals; these members satisfy the rails interface with empty
		/// results.
		/// </summary>
		public RailSignalUser GetSignal(SignalDirection direction) { return null; }
		public bool CanAddSignal(int direction) { return false; }
		public void AddSignal(BuildItemSettings settings) { }
		public void DestroySignal(RailSignalUser signal) { }
		public override bool CheckIfValid() { return true; }

		/// <summary>
		/// The context menu is built from the entity and the depot's item list.
		/// </summary>
		public override ContextTemplate GetContextControl() { return new ContextTemplate().Construct(Entity.Translated_name, Entity, Data.Items); }

		public override void GetData(SavingHeader header, SavingStream stream)
		{
			// The fields after the leading 7 must stay in the order SetData reads them: direction,
			// X, Z, id, entity index, front flag.
			stream += (byte)7;
			stream += Direction;
			stream += position.X;
			stream += position.Z;
			stream += global_id;
			stream += header.AddEntity(Entity);
			stream += Is_front;
		}
		public override void GetDataCustom(SavingHeader header, SavingStream stream)
		{
			Data.GetData(header, stream);
		}

		public override void SetData(SavingHeader header, ReadingStream stream)
		{
			Direction = (byte)stream;
			position = new Vector3((float)stream, 0, (float)stream);
			global_id = (int)stream;
			Entity = header.GetEntity<TrainDepotEntity>((int)stream);

			// Only the piece saved as front re-registers the depot in the world list under its
			// saved id.
			if ((bool)stream)
			{
				Main.World.depots.Add(this, global_id);
			}
		}
		public override void SetDataCustom(SavingHeader header, ReadingStream stream)
		{
			TrainDepot data = new TrainDepot();
			data.SetData(header, stream);

			tile.AddChunkUI(this);

			// Saves older than 0.3.5 get a generated name; global_id 0 gives the entity name
			// followed by 1.
			if (header.version < new STVisual.Utility.Version(0, 3, 5))
			{
				data.name = $"{Entity.Translated_name} {global_id + 1}";
			}
		}
	}
}
