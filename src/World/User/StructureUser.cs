/*
 * Places a rectangular structure on the tile grid and keeps it tied to its footprint: OnCreate
 * locks every covered tile to this user, adds the entity's pollution per tile and registers a
 * collision shape, and DoDestroy undoes those three steps in reverse. Every footprint walk swaps
 * width and length for odd directions with SwapByDirection, finds the top-left tile with
 * GetOffsetTile, then steps down with ConnectionBottom and across with ConnectionRight. The same
 * Direction and Variation choose the sprites for normal, build-mode, ghost and minimap drawing. A
 * one-tile ring around the footprint is scanned for connected roads. The entity, size, direction
 * and variation are written to save data and read back in the same order.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STMG.UI.Control;
using STMG.Utility;
using STVisual.Utility;
using System;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.UIPresets;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.Walkers;

namespace Sweet_Transit.World.User
{
	/// <summary>
	/// Buildings, Depots, Stations, <see cref="Decoration"/>....
	/// Basically everything which has a square foundation, and every multi-tile <see cref="Road"/>
	/// </summary>
	public class StructureUser : WorldUser, ICollisionCheckUser
	{
		/// <summary>
		/// Shared definition that supplies size, sprites, collision shapes, pollution and map
		/// colours; it is replaced in SetData when the saved size does not match.
		/// </summary>
		public StructureEntity entity;
		/// <summary>
		/// Set only by SetSprites when NeedsWaterMask is true, so it stays null for entities
		/// without a water mask.
		/// </summary>
		protected IDrawSpriteDirectional mask;
		/// <summary>
		/// Created in OnCreate from the direction-dependent Collision and removed from the world's
		/// entity collisions in DoDestroy.
		/// </summary>
		public CollisionPosition collision_position;
		
		public byte Direction { get; protected set; }
		public byte Variation { get; private set; }
		public ICollision Collision
		{
			get
			{
				// Direction wraps over the available shapes: with two shapes, direction 3 uses
				// index 1, and with one shape every direction shares it.
				return entity.Collision[Direction % entity.Collision.Length];
			}
		}

		/// <inheritdoc/>
		public override EntityWithCost Cost_entity
		{
			get
			{
				return entity;
			}
		}

		/// <inheritdoc/>
		public override TileEntity Get_tile_entity => (TileEntity)entity.Tile_replace;

		public int Width
		{
			get
			{
				// Odd directions (1 and 3) turn the footprint a quarter turn, so a 3-wide, 5-long
				// entity reports Width 5 here.
				if (Direction % 2 != 0) return entity.Length;
				return entity.Width;
			}
		}
		public int Length
		{
			get
			{
				// Mirrors Width: even directions keep entity.Length, and odd ones take
				// entity.Width, so the 3x5 example reports Length 3 at direction 1.
				if (Direction % 2 != 1) return entity.Length;
				return entity.Width;
			}
		}

		/// <summary>
		/// Decides whether to draw <see cref="StructureEntity.Particles"/> and the sprite's lights
		/// </summary>
		protected virtual bool draw_particles { get { return true; } }
		
		protected IControl ui, ui_far;

		public StructureUser() { }
		public StructureUser(TileUser tile, BuildItemSettings settings) : base(settings.position, tile)
		{
			entity = (StructureEntity)settings.entity;
			// Any direction is reduced to 0-3; the frame is cast straight to byte, so values above
			// 255 wrap.
			Direction = (byte)(settings.direction % 4);
			Variation = (byte)settings.frame;
		}
		
		/// <inheritdoc/>
		protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
		{
			// Drawing order is ground patch, sprite with shadows, lights, particles, water mask,
			// then ambience sounds, all anchored at the same screen point.
			Vector2 v = camera.WorldToScreen(position);
			if(entity.Ground_patch != null)
			{
				IDrawSpriteDirectional s = entity.Ground_patch.GetDrawSprite(Variation, Direction, ChunkDrawHelper.direction_sprite);
				// Ground_patch_above chooses whether the patch goes on the upper decal layer or
				// the normal one.
				s.Draw(layers[(byte)(entity.Ground_patch_above ? DrawLayers.DecalsTop : DrawLayers.Decals)], v, Color.White, 
					camera.Zoom, 0, DrawFlag.None);
			}
			if (entity.Sprite != null)
			{
				IDrawSpriteEntity s = entity.Sprite.GetDrawSprite(Variation, Direction, ChunkDrawHelper.direction_sprite);
				s.Draw(layers, v, Color.White, 
					(byte)DrawLayers.EntityMiddle, (byte)DrawLayers.ShadowsEntityMiddle, (byte)DrawLayers.ShadowsGroundEntity,
					camera.Zoom, 0, DrawFlag.None);

				// Lights need both a sprite that has them and draw_particles, so a subclass
				// returning false there hides lights and particles together.
				if (s.Has_lights && draw_particles)
				{
					s.DrawLights(layers, v, (byte)DrawLayers.EntityMiddle, (byte)DrawLayers.ShadowsEntityMiddle, Variation,
						camera.Zoom, 0, DrawFlag.None);
				}
			}
			if(entity.Particles != null && draw_particles)
			{
				for (int i = 0; i < entity.Particles.Length; i++)
				{
					entity.Particles[i].Draw(camera, layers, position, Direction, Variation, 1f);
				}
			}
			if(mask != null)
				mask.Draw(layers[(byte)DrawLayers.WaterInfo], v, Color.White, 
					camera.Zoom, 0, DrawFlag.None);
			// Ambience is added to the frame's sound list on each draw call, using the sound
			// entity's id and the structure's ambience strength.
			if (DrawSounds())
			{
				if (entity.Ambience_day.Entity != null)
					layers.sound_list.AddAmbienceDay(entity.Ambience_day.Entity.id, entity.Ambience_strength);
				if (entity.Ambience_night.Entity != null)
					layers.sound_list.AddAmbienceNight(entity.Ambience_night.Entity.id, entity.Ambience_strength);
			}
		}
		/// <summary>
		/// Decides whether to play static sounds like <see cref="StructureEntity.Ambience_day"/>
		/// </summary>
		protected virtual bool DrawSounds()
        {
			return true;
        }
		/// <inheritdoc/>
		protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
		{
			Color color = BuildData.Color_world_not_important;
			// Build ids whose byte value is 3 or more tint the structure in the collision colour;
			// lower ids leave it in the neutral colour.
			if ((byte)build_id >= 3) color = BuildData.Color_world_collision;
			DrawBuildMode(camera, layers, color);
		}
		/// <summary>
		/// Draws this structure in Build-Mode using the specified colour
		/// </summary>
		protected void DrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, Color color)
		{
			Vector2 v = camera.WorldToScreen(position);
			if (entity.Sprite != null)
				entity.Sprite.GetDrawSprite(Variation, Direction, ChunkDrawHelper.direction_sprite).Draw(layers[(byte)DrawLayers.EntityMiddle], v, color,
					camera.Zoom, 0, DrawFlag.None);
			if (mask != null)
				mask.Draw(layers[(byte)DrawLayers.WaterInfo], v, Color.White,
					camera.Zoom, 0, DrawFlag.None);
		}
		/// <summary>
		/// Returns the colour a structure is tinted with in Build-Mode
		/// </summary>
		/// <param name="parent">This structure's <see cref="WorldUser.User_parent"/></param>
		public static Color GetBuildModeColor(WorldUser parent, BuildID build_id, WorldUser user)
		{
			Color color = BuildData.Color_world_not_important;
			// Pollution view: positive pollution blends toward the remove colour and negative
			// pollution toward the helper colour by its magnitude, so pollution 0.5 gives a colour
			// halfway between neutral and remove; non-structures and zero pollution stay neutral.
			if (build_id == BuildID.Pollution) 
			{ 
				StructureUser struc_user = user as StructureUser;
				if(struc_user == null)
					return color;

				if (struc_user.entity.Pollution > 0)
				{
					return Color.Lerp(color, BuildData.Color_remove, struc_user.entity.Pollution);
				}
				if (struc_user.entity.Pollution < 0)
				{
					return Color.Lerp(color, BuildData.Color_helpers, -struc_user.entity.Pollution);
				}
				return color;
			}
			// Outside remove mode, ids of 3 and above show as collisions; in remove mode, users
			// that cannot be destroyed do.
			if (((byte)build_id >= 3 && !Main.World.build_data.Remove_mode) || (Main.World.build_data.Remove_mode && !user.CanDestroy()))
				color = BuildData.Color_world_collision;
			// Upgrade outside remove mode always resets to neutral, and the else keeps the
			// valid-user rules below from overriding that.
			if(build_id == BuildID.Upgrade && !Main.World.build_data.Remove_mode)
				color = BuildData.Color_world_not_important;
			else if (user.BuildModeValid())
			{
				// For ids of 6 and above, or general removal, users under the current selection's
				// parent are highlighted, others show as destroyable in remove mode, and the rest
				// show as collisions.
				if (((byte)build_id >= 6 || Main.World.build_data.remove_general))
				{
					if (Main.World.selected.User_parent == parent)
						color = BuildData.Color_world_selection;
					else if (Main.World.build_data.Remove_mode)
						color = BuildData.Color_world_can_destroy;
					else color = BuildData.Color_world_collision;
				}
			}
			return color;
		}

		/// <inheritdoc/>
		public override void DrawSelectionMap(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color)
		{
			// Uses the first panel sprite, or the fifth when the panel has more than one sprite,
			// as the texture for the flat selection quad.
			var s = GraphicsCollection.Panel_empty.draw_sprites[0];
			if (GraphicsCollection.Panel_empty.draw_sprites.Length >  1)
				s = GraphicsCollection.Panel_empty.draw_sprites[4];
			
			VertexPositionColorTexture[] v = new VertexPositionColorTexture[4];
			v[0].Color = color;
			v[1].Color = color;
			v[2].Color = color;
			v[3].Color = color;
			v[0].TextureCoordinate = s.UV_top_left;
			v[1].TextureCoordinate = s.UV_top_right;
			v[2].TextureCoordinate = s.UV_bottom_left;
			v[3].TextureCoordinate = s.UV_bottom_right;
			// Corners lie at ground height Y = 0 and use the rotated Width and Length; at X = 10
			// with Width 3 the quad spans X 8.5 to 11.5. Vertex order matches the UV order of
			// top-left, top-right, bottom-left, bottom-right.
			v[0].Position = new Vector3(camera.WorldToScreen(new Vector3(position.X - Width / 2f, 0, position.Z - Length / 2f)), 0);
			v[1].Position = new Vector3(camera.WorldToScreen(new Vector3(position.X + Width / 2f, 0, position.Z - Length / 2f)), 0);
			v[2].Position = new Vector3(camera.WorldToScreen(new Vector3(position.X - Width / 2f, 0, position.Z + Length / 2f)), 0);
			v[3].Position = new Vector3(camera.WorldToScreen(new Vector3(position.X + Width / 2f, 0, position.Z + Length / 2f)), 0);
			layer.Add(GraphicsCollection.Panel_empty.Texture, v);
		}

		/// <inheritdoc/>
		public override void SetSprites()
		{
			// The mask is cached at the current variation and direction, so later draws keep using
			// those until SetSprites runs again.
			if(NeedsWaterMask())
				mask = entity.Water_mask.Sprite.GetDrawSprite(Variation, Direction, ChunkDrawHelper.direction_sprite);
		}

		/// <inheritdoc/>
		public override void DrawMap(Color[] buffer, int offset, int length, TileUser tile)
		{
			// Each tile fills a 2x2 pixel block, where length is the buffer's row stride: +1 pairs
			// with the bottom connections and +length with the right ones. A pixel gets the full
			// map colour when the diagonal neighbour on that side is locked to this same
			// structure, and the edge colour otherwise, which outlines the structure on the map.
			if (tile.ConnectionTopLeft.objects.Locked == this)
			{
				buffer[offset] = ColorUtility.Blend(entity.Map_color, buffer[offset]);
			}
			else
			{
				buffer[offset] = ColorUtility.Blend(entity.Map_color_edge, buffer[offset]);
			}
			if (tile.ConnectionBottomLeft.objects.Locked == this)
			{
				buffer[offset + 1] = ColorUtility.Blend(entity.Map_color, buffer[offset + 1]);
			}
			else
			{
				buffer[offset + 1] = ColorUtility.Blend(entity.Map_color_edge, buffer[offset + 1]);
			}
			if (tile.ConnectionTopRight.objects.Locked == this)
			{
				buffer[offset + length] = ColorUtility.Blend(entity.Map_color, buffer[offset + length]);
			}
			else
			{
				buffer[offset + length] = ColorUtility.Blend(entity.Map_color_edge, buffer[offset + length]);
			}
			if (tile.ConnectionBottomRight.objects.Locked == this)
			{
				buffer[offset + length + 1] = ColorUtility.Blend(entity.Map_color, buffer[offset + length + 1]);
			}
			else
			{
				buffer[offset + length + 1] = ColorUtility.Blend(entity.Map_color_edge, buffer[offset + length + 1]);
			}
		}

		/// <summary>
		/// Decides whether a <see cref="IDrawSpriteDirectional"/> is created for <see cref="StructureEntity.Water_mask"/>
		/// </summary>
		protected virtual bool NeedsWaterMask()
		{
			// Subclasses override this to skip the mask even when the entity defines one.
			if (entity.Water_mask == null) return false;
			return true;
		}
		/// <summary>
		/// Draws a transparent sprite of this structure
		/// </summary>
		public override void DrawGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color)
		{
			// Drawn only on the rails-middle shadow layer, with the caller's tint and without
			// shadows, lights or particles.
			if (entity.Sprite != null)
				entity.Sprite.GetDrawSprite(Variation, Direction, ChunkDrawHelper.direction_sprite).Draw(layers[(byte)DrawLayers.ShadowsRailsMiddle], 
					camera.WorldToScreen(position), color,
					camera.Zoom, 0, DrawFlag.None);
		}
		/// <summary>
		/// Draws the structure's collision
		/// </summary>
		public virtual void DrawCollision(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color)
        {
			collision_position.Draw(camera, layer, color);
        }
		/// <inheritdoc/>
		protected override void DoDestroy()
		{
			// Runs OnCreate's steps in reverse. It uses the same entity size and direction as
			// MarkLocked, so the same tiles are unlocked and the same pollution is subtracted.
			RemoveLocked(tile, entity.Width, entity.Length, Direction, this);
			tile.RemoveUser(ref id);
			Chunk.World.collisions[(byte)CollisionLayer.Entities].Remove(collision_position);
		}
		/// <inheritdoc/>
		public override void OnCreate(TileUser tile)
		{
			// The base setup runs first. Locking then happens before the collision is built, so
			// the collision takes the direction current at creation.
			base.OnCreate(tile);
			MarkLocked(tile, entity.Width, entity.Length, Direction, this);
			collision_position = new CollisionPosition(position, Collision, this);
			Chunk.World.collisions[(byte)CollisionLayer.Entities].Add(collision_position);
		}
		
		#region Tiles
		/// <summary>
		/// Returns the top left tile of this structure
		/// </summary>
		/// <param name="user">The
		/// Top-left corner of this structure should the direction be <c>0</c> (right-top)</param>
		public static TileUser GetOffsetTile(TileUser user, int width, int length, int direction)
		{
			// For directions 0 and 1, each half-size is n/2; for 2 and 3 it is (n-1)/2. The two
			// differ only for even sizes: width 4 steps 2 tiles up at direction 0 but 1 at
			// direction 2, while width 5 steps 2 either way. Any other direction value leaves the
			// counts unhalved.
			switch (direction)
			{
				case 0:
				case 1://Left
					width /= 2;
					length /= 2;
					break;
				case 2://Bottom
				case 3://Right
					width = (width - 1) / 2;
					length = (length - 1) / 2;
					break;
			}
			// Walking off the grid returns null. Callers pass dimensions that have already been
			// swapped for the direction.
			for (int i = 0; i < width; i++)
			{
				user = user.ConnectionTop;
				if (user == null) return null;
			}
			for (int i = 0; i < length; i++)
			{
				user = user.ConnectionLeft;
				if (user == null) return null;
			}
			return user;
		}
		/// <summary>
		/// <see cref="BuildStructure.GetOffset"/>
		/// </summary>
		public static void SwapByDirection(ref int width, ref int length, int direction)
        {
			// Only odd directions swap, so 3x5 at direction 1 becomes 5x3 and stays 3x5 at
			// directions 0 and 2.
			if (direction % 2 == 1)
			{
				int swap = width;
				width = length;
				length = swap;
			}
		}
		/// <summary>
		/// Calls <see cref="TileUser.Redraw_map"/> on this structure's <see cref="TileUser"/>s
		/// </summary>
        public void RedrawMap()
        {
			RedrawMap(tile, entity.Width, entity.Length, Direction);
		}
		/// <summary>
		/// Calls <paramref name="action"/> on this structure's <see cref="TileUser"/>s
		/// </summary>
		public void InvokeOnTiles(Action<TileUser> action)
        {
			// The whole footprint must exist on the grid; otherwise GetOffsetTile returns null and
			// the walk below has no start tile.
			int width = entity.Width;
			int length = entity.Length;
			SwapByDirection(ref width, ref length, Direction);
			TileUser tile = GetOffsetTile(this.tile, width, length, Direction);
			// The outer loop moves down one row per width step and the inner loop moves right one
			// tile per length step, matching the top and left moves GetOffsetTile made.
			for (int i = 0; i < width; i++)
			{
				TileUser tile_right = tile;
				for (int k = 0; k < length; k++)
				{
					action.Invoke(tile_right);
					tile_right = tile_right.ConnectionRight;
				}
				tile = tile.ConnectionBottom;
			}
		}
		/// <summary>
		/// Calls <see cref="TileUser.Redraw_map"/> on the structure's <see cref="TileUser"/>s
		/// </summary>
		public static void RedrawMap(TileUser user, int width, int length, int direction)
		{
			SwapByDirection(ref width, ref length, direction);
			user = GetOffsetTile(user, width, length, direction);
			for (int i = 0; i < width; i++)
			{
				TileUser tile_right = user;
				for (int k = 0; k < length; k++)
				{
					// Flags the chunk of every covered tile so the minimap is rebuilt there,
					// including chunks that a footprint crossing a chunk border only partly
					// covers.
					tile_right.GetChunk().Redraw_map = true;
					tile_right = tile_right.ConnectionRight;
				}
				user = user.ConnectionBottom;
			}
		}
		/// <summary>
		/// Locks the structure's <see cref="TileUser"/>s to <paramref name="lock_user"/> and adds its pollution
		/// </summary>
		public static void MarkLocked(TileUser user, int width, int length, int direction, StructureUser lock_user)
		{
			SwapByDirection(ref width, ref length, direction);
			user = GetOffsetTile(user, width, length, direction);
			for (int i = 0; i < width; i++)
			{
				TileUser tile_right = user;
				for (int k = 0; k < length; k++)
				{
					tile_right.objects.Locked = lock_user;
					// Pollution is added once per tile: a 2x3 structure with pollution 0.5 adds
					// 0.5 at each of 6 tile positions.
					Main.World.pollution.AddChange(new Vector2(tile_right.X, tile_right.Y), lock_user.entity.Pollution);
					tile_right = tile_right.ConnectionRight;
				}
				user = user.ConnectionBottom;
			}
		}
		/// <summary>
		/// Unlocks the structure's <see cref="TileUser"/>s from <paramref name="lock_user"/> and removes its pollution
		/// </summary>
		public static void RemoveLocked(TileUser user, int width, int length, int direction, StructureUser lock_user)
		{
			SwapByDirection(ref width, ref length, direction);
			user = GetOffsetTile(user, width, length, direction);
			for (int i = 0; i < width; i++)
			{
				TileUser tile_right = user;
				for (int k = 0; k < length; k++)
				{
					// Subtracts exactly what MarkLocked added for the same size and direction, so
					// creating and then destroying a structure nets zero pollution.
					tile_right.objects.Unlock(lock_user);
					Main.World.pollution.AddChange(new Vector2(tile_right.X, tile_right.Y), -lock_user.entity.Pollution);
					tile_right = tile_right.ConnectionRight;
				}
				user = user.ConnectionBottom;
			}
		}
        #endregion

        /// <inheritdoc/>
        public override bool CheckIfValid()
		{
			// Dummy entities never count as valid.
			return !entity.Dummy;
		}

		/// <summary>
		/// Returns the connected <see cref="Road"/>s
		/// </summary>
		public GrowArray<IRoadUser> GetRoads(WorldUser parent)
		{
			var roads = new GrowArray<IRoadUser>(8);
			// Grows the box by one tile on every side so the walk visits the surrounding ring
			// rather than the footprint itself.
			int width = entity.Width + 2;
			int length = entity.Length + 2;
			SwapByDirection(ref width, ref length, Direction);
			TileUser tile = GetOffsetTile(this.tile, width, length, Direction);

			for (int i = 0; i < width; i++)
			{
				// The first and last rows scan their inner tiles from column 1 to length-2,
				// leaving out the corners. Row 0 then continues from the right-hand corner down
				// the right column's inner tiles. Middle rows check only the left column. A 2x2
				// entity gives a 4x4 box and 8 ring tiles: 2 top, 2 right, 2 bottom and 2 left.
				if (i == 0 || i == width - 1)
				{
					TileUser tile_right = tile.ConnectionRight;
					for (int k = 2; k < length; k++)
					{
						IRoadUser con = tile_right.GetRoadUser();
						if (con != null && !con.Get_user.destroyed)
						{
							// A null parent accepts every road; otherwise only roads selected
							// under that parent are kept.
							if (con.Get_select_user == parent || parent == null)
								roads.AddSingle(con);
						}
						tile_right = tile_right.ConnectionRight;
					}
					if(i == 0)
					{
						tile_right = tile_right.ConnectionBottom;
						for (int k = 2; k < width; k++)
						{
							IRoadUser con = tile_right.GetRoadUser();
							if (con != null && !con.Get_user.destroyed)
							{
								if (con.Get_select_user == parent || parent == null)
									roads.AddSingle(con);
							}
							tile_right = tile_right.ConnectionBottom;
						}
					}
				}
				else
				{
					IRoadUser con = tile.GetRoadUser();
					if (con != null) 
					{
						if (con.Get_select_user == parent || parent == null)
							roads.AddSingle(con);
					}
				}
				tile = tile.ConnectionBottom;
			}

			return roads;
		}
		protected bool HasARoad(WorldUser parent)
        {
			// Same ring walk as GetRoads, but it stops at the first match. Here a null parent
			// matches only roads whose select user is also null.
			int width = entity.Width + 2;
			int length = entity.Length + 2;
			SwapByDirection(ref width, ref length, Direction);
			TileUser tile = GetOffsetTile(this.tile, width, length, Direction);

			for (int i = 0; i < width; i++)
			{
				if (i == 0 || i == width - 1)
				{
					TileUser tile_right = tile.ConnectionRight;
					for (int k = 2; k < length; k++)
					{
						IRoadUser con = tile_right.GetRoadUser();
						if (con != null && con.Get_select_user == parent)
							return true;
						tile_right = tile_right.ConnectionRight;
					}
					if (i == 0)
					{
						tile_right = tile_right.ConnectionBottom;
						for (int k = 2; k < width; k++)
						{
							IRoadUser con = tile_right.GetRoadUser();
							if (con != null && con.Get_select_user == parent)
								return true;
							tile_right = tile_right.ConnectionBottom;
						}
					}
				}
				else
				{
					IRoadUser con = tile.GetRoadUser();
					if (con != null && con.Get_select_user == parent)
						return true;
				}
				tile = tile.ConnectionBottom;
			}
			return false;
		}
		/// <summary>
		/// Can only be called during build-mode.
		/// </summary>
		public void ChangeDirection(int direction)
		{
			if (direction == Direction) return;
			TileUser tile;
			// For non-square entities the requested direction is ignored: the structure always
			// flips by 2, so Direction 1 becomes 3, and buildings that need water cannot rotate at
			// all.
			if (entity.Width != entity.Length)
			{
				if(entity is CommercialBuildingEntity building && building.Needs_water) 
					return;
				direction = Direction + 2;
				tile = BuildStructure.GetOffset(direction % 4, Direction, this.tile, entity);
			}
			else
			{
				// An odd-sided square keeps its centre tile in every direction, so only the
				// direction changes. An even-sided square shifts its anchor, so GetOffset finds
				// the new tile.
				if (entity.Width % 2 == 1)
				{
					Direction = (byte)(direction % 4);
					return;
				}
				tile = BuildStructure.GetOffset(direction % 4, Direction, this.tile, entity);
			}
			// Moves this user from the old anchor tile to the new one; tile locks, collision and
			// the cached mask are left unchanged.
			this.tile.RemoveUser(ref id);
			tile.objects.ForceAdd(this);
			this.tile = tile;
			Direction = (byte)(direction % 4);
		}
		/// <summary>
		/// Changes this structure's sprite variation to a new one
		/// </summary>
		/// <remarks>
		/// Can only be called during build-mode.</remarks>
		public void ChangeVariation(int variation)
		{
			// Wraps at 255, so the values run 0-254 and a key press at 254 goes to 0.
			Variation = (byte)(variation % 255);
		}

		/// <summary>
		/// Lets the player rotate this structure or change its variation with keys
		/// </summary>
		public override void UpdateControl()
		{
			if (Main.keys.RotateLeft(KeyState.Pressed))
			{
				// RotateLeft counts up with 3 wrapping to 0 and RotateRight counts down with 0
				// wrapping to 3; only one action is handled per call.
				int direction = Direction == 3 ? 0 : Direction + 1;
				ChangeDirection(direction);
			}
			else if (Main.keys.RotateRight(KeyState.Pressed))
			{
				int direction = Direction == 0 ? 3 : Direction - 1;
				ChangeDirection(direction);
			}
			else if (Main.keys.ChangeVariation(KeyState.Pressed))
			{
				ChangeVariation(Variation + 1);
			}
		}
		protected virtual Type GetEntityType()
        {
			// SetData rebuilds entities through this type, so an override must name a type with an
			// (int, int) constructor.
			return typeof(StructureEntity);
        }
		/// <summary>
		/// Clamps the position to the structure's collision
		/// </summary>
		public Vector3 ClampToCollision(Vector3 pos)
		{
			if(Direction % 2 == 0)
			{
				// Clamps to the footprint rectangle centred on position, swapped for odd
				// directions; with Width 4 at X = 10, an X of 13 becomes 12. Y is then forced to
				// ground level.
				pos.X = MathHelper.Clamp(pos.X, position.X - entity.Width / 2f, position.X + entity.Width / 2f);
				pos.Z = MathHelper.Clamp(pos.Z, position.Z - entity.Length / 2f, position.Z + entity.Length / 2f);
			}
			else
            {
				pos.X = MathHelper.Clamp(pos.X, position.X - entity.Length / 2f, position.X + entity.Length / 2f);
				pos.Z = MathHelper.Clamp(pos.Z, position.Z - entity.Width / 2f, position.Z + entity.Width / 2f);
			}
			pos.Y = 0;
			return pos;
		}
		public WalkingNode[] GetEntrances(WalkingNodeSystem walker_nodes)
		{
			return GetEntrances(walker_nodes, entity.Entrances, Variation, Direction);
		}

		#region Handling

		/// <inheritdoc/>
		public override void GetData(SavingHeader header, SavingStream stream)
		{
			// Writes the type tag, X, Z, entity index, width, length, direction and variation;
			// SetData reads the same fields from X onward, without the tag. Width and length are
			// stored as bytes, so sizes over 255 do not round-trip.
			stream += StructureType.Structure;
			stream += position.X;
			stream += position.Z;
			stream += header.AddEntity(entity);
			stream += (byte)entity.Width;
			stream += (byte)entity.Length;
			stream += Direction;
			stream += Variation;
		}
		/// <inheritdoc/>
		public override void SetData(SavingHeader header, ReadingStream stream)
		{
			// Relies on the stream converting implicitly and on C# evaluating arguments left to
			// right, so X is read before Z, and width before length.
			position = new Vector3(stream, 0, stream);
			entity = header.GetEntity<StructureEntity>((int)stream);
			byte width = stream, length = stream;
			Direction = stream;
			Variation = stream;
			// If the entity is missing or its size no longer matches the save, a new entity of
			// GetEntityType is built with the saved size, so the footprint, locks and pollution
			// cover the same tiles as before.
			if (entity == null || width != entity.Width || length != entity.Length)
			{
				var constructor = GetEntityType().GetConstructor(new Type[] { typeof(int), typeof(int) });
				entity = (StructureEntity)constructor.Invoke(new object[] { (int)width, (int)length });
			}
		}
		#endregion

	}
}
