/*
 * Holds the users placed on one tile, plus an optional locked user and a byte of flags summarising
 * rails, bridges, roads and particle blocking. The array is reallocated on each add or remove.
 * Each user's id equals its index: adding, removing and compacting renumber ids, and a user
 * cleared by this array gets -1. While a user is locked, Add and AddBack do nothing, and changing
 * the lock destroys the items unless the new locked user is the first one. Flags are ORed in on
 * add and recomputed by UpdateFlags after removals and loading. Saving writes the count then each
 * user, and loading rebuilds the array through GetUser.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.CustomGraphics.Drawing;
using STMG.Drawing;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.Entity;
using System;

namespace Sweet_Transit.World.User
{
	public struct UserArray
	{
		/// <summary>
		/// Owning tile; also the lock object for array changes and the tile handed to users on
		/// create, map drawing and load.
		/// </summary>
		private readonly TileUser tile;
		private WorldUser[] items;
		private WorldUser locked;

		/// <summary>
		/// Bit 0 rails, bit 1 rail bridge, bits 2-3 bridge kind (00 beam, 01 arch, 10 trestle), bit
		/// 4 bridge direction, bit 5 bridge user, bit 6 road, bit 7 blocks particles.
		/// </summary>
		private byte flags;

		public WorldUser Locked
		{
			get => locked;
			set
			{
				if (locked == value)
					return;

				// Graphics need invalidating if either the old or the new locked user has a tile
				// entity.
				bool tree = locked != null && locked.Get_tile_entity != null;
				locked = value;
				tree |= locked != null && locked.Get_tile_entity != null;

				// When the new locked user is not items[0], including when it is null, every item
				// is destroyed and the array emptied.
				if (!ThisLocked)
					Clear();

				tile.UpdateCanBuild();

				// Full graphics invalidation only once the world has loaded; otherwise only the
				// chunk map is marked for redraw.
				if (tree && Main.World.loaded)
					tile.InvalidateGraphics();
				else
					tile.GetChunk().Redraw_map = true;
			}
		}

		public int Count
		{
			get
			{
				if (items == null)
					return 0;
				else
					return items.Length;
			}
		}

		public bool Has_rails
		{
			get => (flags & 0b00000001) == 0b00000001;
			private set
			{
				if (value)
					flags |= 0b00000001;
				else
					flags &= 0b11111110;
			}
		}

		public bool Has_rail_bridge => (flags & 0b00000010) == 0b00000010;

		/// <summary>
		/// True whenever bits 2 and 3 are clear, so it is also true on tiles with no bridge; check
		/// Has_rail_bridge first.
		/// </summary>
		public bool Has_beam_bridge => (flags & 0b00001100) == 0b00000000;
		public bool Has_arch_bridge => (flags & 0b00001100) == 0b00000100;
		public bool Has_trestle_bridge => (flags & 0b00001100) == 0b00001000;

		public int Bridge_direction
		{
			get
			{
				if ((flags & 0b00010000) > 0)
					return 1;
				else
					return 0;
			}
		}

		public bool Has_bridge => (flags & 0b00100000) > 0;

		public bool Has_road => (flags & 0b01000000) > 0;

		public bool Block_particles => (flags & 0b10000000) > 0;

		public bool Has_station_platform => Locked is StationPlatformUser;

		/// <summary>
		/// True only when the locked user is also the first item.
		/// </summary>
		public bool ThisLocked => items != null && items[0] == locked;

		public bool Empty => items == null;

		public UserArray(TileUser tile)
		{
			this.tile = tile;
			items = null;
			locked = null;

			flags = 0;
		}

		/// <summary>
		/// No bounds checks; indexing an empty array throws because items is null.
		/// </summary>
		public WorldUser this[int i]
		{
			get => items[i];
		}

		public void Add(WorldUser item)
		{
			// Ignored while a user is locked; ForceAdd bypasses this.
			if (locked != null)
				return;
			ForceAdd(item);
		}

		public void AddBack(WorldUser item)
		{
			if (locked != null)
				return;
			ForceAddBack(item);
		}

		public void ForceAdd(WorldUser item)
		{
			lock (tile)
			{
				if (items == null)
					items = new WorldUser[] { item };
				else
				{
					var new_array = new WorldUser[items.Length + 1];
					items.CopyTo(new_array, 0);
					new_array[items.Length] = item;

					items = new_array;
				}

				// The new user gets the last index as id; existing ids are unchanged.
				item.id = items.Length - 1;
				FinishAdd(item);
			}
		}

		public void ForceAddBack(WorldUser item)
		{
			lock (tile)
			{
				if (items == null)
					items = new WorldUser[] { item };
				else
				{
					var new_array = new WorldUser[items.Length + 1];
					items.CopyTo(new_array, 1);
					new_array[0] = item;

					items = new_array;

					// Prepending shifts every existing user by one, so each of their ids is
					// rewritten.
					for (int i = 1; i < items.Length; i++)
						items[i].id = i;
				}

				item.id = 0;
				FinishAdd(item);
			}
		}

		/// <summary>
		/// Only sets flag bits, never clears them, so it fits additions only.
		/// </summary>
		private void FinishAdd(WorldUser item)
		{
			if (item is BridgeUser bridge)
			{
				flags |= 0b00100000;
				if (bridge.entity.Block_particles)
					flags |= 0b10000000;
			}
			else if (item is RoadUser)
				flags |= 0b01000000;
			else if (item is TrainDepotUser || item is ManMadeDecorUser)
				flags |= 0b10000000;

			if (item is not IRailsUser rails)
				return;

			Has_rails = true;

			// Rail variations above 4 are bridges; SetBridgeFlags records their kind and
			// direction.
			if (rails.Variation > 4)
				SetBridgeFlags(rails);
		}

		/// <summary>
		/// Removes the given user.
		/// </summary>
		/// <param name="id">The id to remove.</param>
		public void RemoveAt(ref int id)
		{
			// An id of -1 marks a user already taken out, so nothing is removed.
			if (id == -1)
				return;

			if (items == null)
				return;

			// With one user the array and all flags are reset without checking the id.
			if (items.Length == 1)
			{
				items = null;
				flags = 0;
				return;
			}

			lock (tile)
			{
				var new_array = new WorldUser[items.Length - 1];
				// Copies every user except the one at id and renumbers the rest; removing id 1
				// from [a, b, c] gives [a, c] with c's id becoming 1.
				for (int i = 0, j = 0; i < items.Length; i++)
				{
					if (id != i)
					{
						new_array[j] = items[i];
						new_array[j].id = j++;
					}
				}
				items = new_array;
			}

			// Flags are rebuilt from the remaining users only if any flag was set.
			if (Has_rail_bridge || Has_bridge || Has_road || Has_rails || Block_particles)
				UpdateFlags();
		}

		/// <summary>
		/// Clears all users in this array.
		/// </summary>
		public void Clear()
		{
			lock (tile)
			{
				if (items != null)
				{
					// If the first user already has id -1 the users are treated as already being
					// cleared, and the method returns leaving items and flags as they are.
					if (items[0].id == -1)
						return;

					for (int i = 0; i < items.Length; i++)
					{
						// The id is set to -1 before Destroy, so any RemoveAt with this id during
						// Destroy returns at once.
						items[i].id = -1;
						items[i].Destroy();
					}
				}
				flags = 0;
				items = null;
			}
		}

		/// <summary>
		/// Clears all users in this array depending on the given function.
		/// </summary>
		public void Clear(Func<WorldUser, bool> check)
		{
			lock (tile)
			{
				if (items == null)
					return;

				// Keeps users for which check returns true; three users with the middle one
				// rejected leave new_count 2, and CleanUp yields two users with ids 0 and 1.
				int new_count = items.Length;
				for (int i = 0; i < items.Length; i++)
				{
					if (!check(items[i]))
					{
						items[i].id = -1;
						items[i].Destroy();
						// Removed slots are set to null here and compacted by CleanUp, which also
						// renumbers the ids of the remaining users.
						items[i] = null;
						new_count--;
					}
				}

				if (new_count == items.Length)
					return;

				if (new_count == 0)
				{
					flags = 0;
					items = null;
					return;
				}
				CleanUp(new_count);
				UpdateFlags();
			}
		}

		public void DestroyNonWaterUsers()
		{
			// A locked water user keeps everything on the tile; otherwise the locked user is
			// destroyed and only items that can be on water remain.
			if (locked != null)
			{
				if (IsWaterUser(locked))
					return;

				locked?.Destroy();
			}

			Clear(IsWaterUser);
		}

		public void DestroyNonLandUsers()
		{
			// Destroys the locked user unless it can stand on land, then removes items that
			// cannot.
			DestroyLockedNonLand();

			Clear(IsLandUser);
		}

		public void DestroyLockedNonLand()
		{
			if (locked != null)
			{
				if (IsLandUser(locked))
					return;

				locked?.Destroy();
			}
		}

		private static bool IsWaterUser(WorldUser user)
		{
			return user is IWaterLandUser water_land_user && water_land_user.Can_be_on_water;
		}

		private static bool IsLandUser(WorldUser user)
		{
			// Users that do not implement IWaterLandUser count as land users.
			return user is not IWaterLandUser water_land_user || water_land_user.Can_be_on_land;
		}

		public void DestroyNonMountainUsers()
		{
			// Nothing is removed if a mountain user is locked or is the first item.
			if (locked is MountainUser || items != null && items[0] is MountainUser)
				return;

			locked?.Destroy();
			Clear();
		}

		public void Draw(Camera camera, DrawSpriteCollectionLayers layers)
		{
			if (items == null)
				return;

			var count = items.Length;
			for (int i = 0; i < count; i++)
				items[i].Draw(camera, layers);
		}

		public void DrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, Build.BuildID build_id)
		{
			if (items == null)
				return;

			var count = items.Length;
			for (int i = 0; i < count; i++)
				items[i].DrawBuildMode(camera, layers, build_id);
		}

		public void DrawUI(Camera camera, DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer)
		{
			if (items == null)
				return;

			var count = items.Length;
			for (int i = 0; i < count; i++)
				items[i].DrawUI(camera, layer);
		}

		public void DrawCollisions(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color)
		{
			if (items == null)
				return;

			var count = items.Length;
			for (int i = 0; i < count; i++)
			{
				if (items[i] is ICollisionCheckUser user)
					user.DrawCollision(camera, layer, color);
			}
		}

		public void DrawWalkingNodes(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer)
		{
			if (items == null)
				return;

			var count = items.Length;
			for (int i = 0; i < count; i++)
			{
				// Only the first matching type in this chain handles each user, so the order
				// decides which DrawWalkingNodes runs when a user matches several.
				if (items[i] is CityBuildingUser user)
				{
					user.DrawWalkingNodes(camera, layer);
				}
				else if (items[i] is IRoadUser road_user)
				{
					road_user.DrawWalkingNodes(camera, layer);
				}
				else if (items[i] is CityHallUser cityhall)
				{
					cityhall.DrawWalkingNodes(camera, layer);
				}
				else if (items[i] is StationUser station)
				{
					station.DrawWalkingNodes(camera, layer);
				}
				else if (items[i] is BridgeRampUser bridge)
				{
					bridge.DrawWalkingNodes(camera, layer);
				}
				else if (items[i] is FactoryExpansionUser factory_expansion)
				{
					factory_expansion.DrawWalkingNodes(camera, layer);
				}
				else if (items[i] is FactoryUser factory_user)
				{
					factory_user.DrawWalkingNodes(camera, layer);
				}
				else if (items[i] is DistributionCenterUser distribution_center)
				{
					distribution_center.DrawWalkingNodes(camera, layer);
				}
				else if (items[i] is StationPlatformUser station_platform)
				{
					station_platform.DrawWalkingNodes(camera, layer);
				}
			}
		}

		public void DrawMap(Color[] buffer, int offset, int length)
		{
			if (items == null)
				return;

			for (int i = 0; i < items.Length; i++)
				items[i].DrawMap(buffer, offset, length, tile);
		}

		public void DrawRailsMap(Color[] buffer, int offset, int length)
		{
			if (items == null)
				return;

			for (int i = 0; i < items.Length; i++)
			{
				// Only rail users contribute to the rails map.
				if (items[i] is IRailsUser)
					items[i].DrawMap(buffer, offset, length, tile);
			}
		}

		public bool Contains(Type type)
		{
			if (items != null)
			{
				var count = items.Length;
				for (int i = 0; i < count; i++)
				{
					// IsAssignableFrom also matches interfaces and base types, unlike Get.
					if (type.IsAssignableFrom(items[i].GetType()))
						return true;
				}
			}
			return false;
		}

		public WorldUser Get(Type type)
		{
			if (items != null)
			{
				var count = items.Length;
				for (int i = 0; i < count; i++)
				{
					// Matches the exact type or a subclass; an interface type never matches here.
					if (items[i].GetType().IsSubclassOf(type) || items[i].GetType() == type)
						return items[i];
				}
			}
			return null;
		}

		public void Unlock(WorldUser user)
		{
			// Throws when asked to unlock a user that is neither the locked one nor destroyed;
			// otherwise the lock is cleared through the Locked setter with its clearing rules.
			if (locked != user && !user.destroyed)
				throw new Exception("Something went wrong, this sould always be positive");
			Locked = null;
		}

		/// <summary>
		/// Runs each user's OnCreate with this tile.
		/// </summary>
		public void OnCreate()
		{
			if (items != null)
			{
				for (int i = 0; i < items.Length; i++)
					items[i].OnCreate(tile);
			}
		}

		private void CleanUp(int new_count)
		{
			// Compacts out the null slots left by Clear(check) and sets each kept user's id to its
			// new index.
			var new_array = new WorldUser[new_count];

			for (int i = 0, j = 0; i < items.Length; i++)
			{
				if (items[i] != null)
				{
					new_array[j] = items[i];
					new_array[j].id = j++;
				}
			}

			items = new_array;
		}

		private void UpdateFlags()
		{
			// Recomputed from scratch over all items, unlike FinishAdd, which only ORs bits in.
			flags = 0;

			if (items == null)
				return;

			for (int i = 0; i < items.Length; i++)
			{
				if (items[i] is BridgeUser bridge)
				{
					flags |= 0b00100000;
					if (bridge.entity.Block_particles)
						flags |= 0b10000000;
				}
				else if (items[i] is RoadUser)
					flags |= 0b01000000;
				else if (items[i] is TrainDepotUser || items[i] is ManMadeDecorUser)
					flags |= 0b10000000;

				if (items[i] is not IRailsUser rails)
					continue;

				Has_rails = true;
				// A rail bridge sets the bridge flags and the scan goes on over the remaining
				// users.
				if (rails.Variation > 4)
				{
					SetBridgeFlags(rails);
					continue;
				}
			}
		}

		private void SetBridgeFlags(IRailsUser user)
		{
			// Rail bridges block particles; an odd direction sets the bridge direction bit, so
			// Bridge_direction returns 1.
			flags |= 0b10000000;
			if (user.Direction % 2 == 1)
				flags |= 0b00010000;

			// Bridge kind bits are cleared before the new kind is written.
			flags &= 0b11110011;

			// A rail bridge on a tile with more than one user sets the world's Over achievement
			// flag.
			if (Count > 1)
				Main.World.Achievements.flags.Over = true;

			// Variation 6 marks arch, 7 trestle, and any other (5 or above 7) beam; each case also
			// sets the rail bridge bit.
			switch (user.Variation)
			{
				case 6:
					flags |= 0b00000110;
					break;
				case 7:
					flags |= 0b00001010;
					break;
				default:
					flags |= 0b00000010;
					break;
			}
		}

		public void CheckIfValid(GrowArray<IRailsUser> invalid_rails)
		{
			if (items == null)
				return;

			// Iterates from the end so unvisited indices stay valid if a Destroy shrinks the
			// array; invalid rails are collected for the caller instead of destroyed.
			for (int i = items.Length - 1; i >= 0; i--)
			{
				if (!items[i].CheckIfValid())
				{
					if (items[i] is IRailsUser rails)
						invalid_rails.Add(rails);
					else
						items[i].Destroy();
				}
			}
		}

		public TileEntity GetRailsVisualEntity()
		{
			// Returns the first rails user's replacement tile entity, or null if none has one.
			for (int i = 0; i < items.Length; i++)
			{
				if (items[i] is RailsUser rails && rails.entity.Tile_replace.Entity != null)
					return rails.entity.Tile_replace.Entity;
			}
			return null;
		}

		public WorldUser GetFirst()
		{
			if (items != null)
				return items[0];
			else
				return null;
		}

		/// <summary>
		/// Writes the count, even 0, followed by each user's own record; SetData reads them back in
		/// the same order.
		/// </summary>
		public void GetData(SavingHeader header, SavingStream stream)
		{
			stream += Count;
			if (items != null)
			{
				for (int i = 0; i < items.Length; i++)
					items[i].GetData(header, stream);
			}
		}

		public void SetData(SavingHeader header, ReadingStream stream)
		{
            // A count of 0 leaves the array empty and the flags untouched.
            int count = (int)stream;
			if (count == 0)
				return;

            items = new WorldUser[count];
			int read_count = 0;
			for (int i = 0; i < count; i++)
			{
				// Each record starts with the user id byte that GetUser consumes.
				var user = GetUser<WorldUser>(header, stream, tile);

				items[i] = user;
				items[i].id = i;
				read_count++;
			}
			if (read_count != count)
				CleanUp(read_count);

			// Flags are rebuilt because loading bypasses FinishAdd.
			UpdateFlags();
		}

		public static T GetUser<T>(SavingHeader header, ReadingStream stream, TileUser tile) where T : WorldUser
		{
			// Creates the user from its id byte and assigns the tile before SetData, so the user's
			// load code can use it.
			T user = (T)UserGet.ByID((byte)stream);
			user.tile = tile;
			user.SetData(header, stream);
			return user;
		}
	}
}
