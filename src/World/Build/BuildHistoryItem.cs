/*
 * Records one build action as the items it placed and the items it removed, so the action can be
 * undone and redone. The public constructor filters the build data, keeping buildable items and
 * removable, non-duplicate removal entries. It also copies tree and decoration details into the
 * removed entries, so they can be matched again once rebuilt. Undo removes what was built and
 * queues a rebuild of what was removed; Redo does the reverse. Before either direction is priced,
 * GetUsers and GetTiles resolve the entries back to live tiles and world objects.
 */
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.World.User;
using System;
using System.Collections.Generic;

namespace Sweet_Transit.World.Build
{
	internal class BuildHistoryItem
	{
		/// <summary>
		/// Undo destroys built and rebuilds removed; Redo does the opposite, so each array must
		/// hold only entries fit for both roles.
		/// </summary>
		private BuildItemSettings[] built, removed;
		public int ID { get; private set; }
		public DateTime Time { get; private set; }

		public BuildHistoryItem(BuildData data, int id)
		{
			ID = id;
			// Time is set here at creation and can be overwritten later through ResetTime or
			// SetTime.
			Time = DateTime.Now;

			built = GetValidBuild(data.Items);
			// GetValidRemove can set invalid on entries inside data.Remove_items through Contains,
			// so the source build data is changed as well.
			removed = GetValidRemove(data.Remove_items);

			for (int i = 0; i < removed.Length; i++)
			{
				if (removed[i].world_user != null)
				{
					// Indexing the array writes into the stored struct, not a copy. Frame,
					// direction and position are saved because GetUsers later matches trees and
					// decorations by exactly these three fields.
					removed[i].entity = removed[i].world_user.Cost_entity;

					if (removed[i].world_user is TreeUser tree)
					{
						removed[i].frame = tree.variation;
						removed[i].direction = tree.direction;
						removed[i].position = tree.position;
					}
					else if (removed[i].world_user is DecoUser deco)
					{
						removed[i].frame = deco.variation;
						removed[i].direction = deco.direction;
						removed[i].position = deco.position;
					}
				}
			}
		}

		/// <summary>
		/// Used by the Separate methods; it takes the arrays as given, with no filtering or
		/// snapshotting.
		/// </summary>
		private BuildHistoryItem(BuildItemSettings[] built, BuildItemSettings[] removed, int id)
		{
			ID = id;
			Time = DateTime.Now;

			this.built = built;
			this.removed = removed;
		}

		/// <summary>
		/// The first pass counts and the second fills, so the array has exact size and keeps the
		/// original order. For example, Can_build values true, false, true give an array of the
		/// first and third items.
		/// </summary>
		private static BuildItemSettings[] GetValidBuild(DynamicArray<BuildItemSettings> items)
		{
			//get valid count
			int iv_count = 0;
			for (int i = 0; i < items.Count; i++)
			{
				if (items[i].Can_build)
				{
					iv_count++;
				}
			}

			//fill valid
			BuildItemSettings[] iv = new BuildItemSettings[iv_count];
			for (int i = 0, pos = 0; i < items.Count; i++)
			{
				if (items[i].Can_build)
				{
					iv[pos++] = items[i];
				}
			}

			return iv;
		}

		/// <summary>
		/// The count and fill passes must agree even though Contains marks entries invalid. For
		/// three entries with the same world user, the count pass keeps index 0, then invalidates 0
		/// and 1, giving a count of 1. The fill pass then skips 0 and 1 as invalid, and index 2
		/// passes, so exactly one entry is written.
		/// </summary>
		private static BuildItemSettings[] GetValidRemove(DynamicArray<BuildItemSettings> items)
		{
			//get valid count
			int iv_count = 0;
			for (int i = 0; i < items.Count; i++)
			{
				if (ValidRemoveItem(items[i]) && !Contains(items, i))
				{
					iv_count++;
				}
			}

			//fill valid
			BuildItemSettings[] iv = new BuildItemSettings[iv_count];
			for (int i = 0, pos = 0; i < items.Count; i++)
			{
				if (ValidRemoveItem(items[i]) && !Contains(items, i))
				{
					iv[pos++] = items[i];
				}
			}

			return iv;
		}

		/// <summary>
		/// Treats an item as a duplicate when an earlier item not yet marked invalid refers to the same world user. It
		/// also marks that earlier item invalid, so the first of the pair drops out of later
		/// Can_build checks, while the later one passes this test.
		/// </summary>
		private static bool Contains(DynamicArray<BuildItemSettings> items, int id)
		{
			// Entries without a world user, such as tile or upgrade history entries, never count
			// as duplicates.
			if (items[id].world_user == null) { return false; }

			for (int i = 0; i < id; i++)
			{
				if (!items[i].invalid && items[i].world_user == items[id].world_user)
				{
					items.Items[i].invalid = true;
					return true;
				}
			}

			return false;
		}

		private static bool ValidRemoveItem(BuildItemSettings item)
		{
			// To be removable, an entry must be buildable and either have a destroyable world user
			// or carry tile or upgrade history in its buffer.
			return item.Can_build && ((item.world_user != null && item.world_user.CanDestroy()) || item.buffer is BuildTileHistory || item.buffer is UpgradeModeHistory);
		}

		public void ResetTime()
		{
			Time = DateTime.Now;
		}

		public void SetTime(BuildHistoryItem item)
		{
			Time = item.Time;
		}

		public BuildHistoryItem SeparateRemoveItems(Type type)
		{
			GrowArray<BuildItemSettings> remaining = new GrowArray<BuildItemSettings>(8);
			GrowArray<BuildItemSettings> separated = new GrowArray<BuildItemSettings>(8);
			for (int i = 0; i < removed.Length; i++)
			{
				// Matches the entity's exact runtime type, so subclasses of type stay behind. The
				// new entry has no built items and reuses this ID, and its Time is the current
				// time unless SetTime copies it.
				if (removed[i].entity != null && removed[i].entity.GetType() == type)
				{
					separated.Add(removed[i]);
					continue;
				}

				remaining.Add(removed[i]);
			}
			removed = remaining.ToArray();

			return new BuildHistoryItem(Array.Empty<BuildItemSettings>(), separated.ToArray(), ID);
		}

		public BuildHistoryItem SeparateRemoveItemsByUser(Type type)
		{
			GrowArray<BuildItemSettings> remaining = new GrowArray<BuildItemSettings>(8);
			GrowArray<BuildItemSettings> separated = new GrowArray<BuildItemSettings>(8);
			for (int i = 0; i < removed.Length; i++)
			{
				// Same split as SeparateRemoveItems, but matched on the world user's exact type;
				// entries with a null world user stay here.
				if (removed[i].world_user != null && removed[i].world_user.GetType() == type)
				{
					separated.Add(removed[i]);
					continue;
				}

				remaining.Add(removed[i]);
			}
			removed = remaining.ToArray();

			return new BuildHistoryItem(Array.Empty<BuildItemSettings>(), separated.ToArray(), ID);
		}

		public void Undo()
		{
			// Removal runs at once, while the rebuild is queued on the world's remove_tasks. The
			// final flag is true for undo and false for redo.
			BuildByHistory.Remove(built, true);
			Main.World.remove_tasks.Add(() => BuildByHistory.Build(removed, true), true);
		}

		public void Redo()
		{
			BuildByHistory.Remove(removed, false);
			Main.World.remove_tasks.Add(() => BuildByHistory.Build(built, false), true);
		}

		public void GetUndoCost(BuildCost cost)
		{
			// Built entries will be destroyed, so their world users are resolved; removed entries
			// will be rebuilt, so their tiles are resolved. Both calls write into the arrays
			// before they are wrapped for costing.
			GetUsers(built);
			GetTiles(removed);

			cost.AddBuildCost(new DynamicArray<BuildItemSettings>(removed));
			cost.AddRemoveCost(new DynamicArray<BuildItemSettings>(built));
		}

		public void GetRedoCost(BuildCost cost)
		{
			GetUsers(removed);
			GetTiles(built);

			cost.AddBuildCost(new DynamicArray<BuildItemSettings>(built));
			cost.AddRemoveCost(new DynamicArray<BuildItemSettings>(removed));
		}

		public bool IsUpgrade()
		{
			// Only the first entry of each array is checked.
			return (built.Length > 0 && built[0].buffer is UpgradeModeHistory) || (removed.Length > 0 && removed[0].buffer is UpgradeModeHistory);
		}

		public bool Valid()
		{
			return (built.Length + removed.Length) > 0;
		}

		public void PlaySound(bool undo)
		{
			// An entry with nothing built is a pure removal, so the sounds swap: undoing it plays
			// the build sound, and redoing it plays the sell sound.
			if (built.Length == 0) { undo = !undo; }
			if (undo)
			{
				InputManager.VibrateRemove();
				Defaults.sound_sell.PlayUI();
			}
			else
			{
				InputManager.VibrateBuild();
				Defaults.sound_build.PlayUI();
			}
		}

		private static void GetTiles(BuildItemSettings[] items)
		{
			if (items.Length == 0) { return; }
			// Upgrade entries get their world users resolved as well, not just their tiles.
			if (items[0].buffer is UpgradeModeHistory)
			{
				GetUsers(items);
				return;
			}

			for (int i = 0; i < items.Length; i++)
			{
				// Only missing tiles are looked up; tiles already stored are kept.
				if (items[i].Can_build && items[i].tile == null)
				{
					items[i].tile = WorldChunkHandler.GetUserOrNull(items[i].position);
				}
			}
		}

		/// <summary>
		/// Each buildable entry is resolved in order: first its tile by position, then a locked
		/// object whose cost entity matches, then, for rail signals, a signal by direction, and
		/// otherwise a scan of the tile's objects.
		/// </summary>
		public static void GetUsers(BuildItemSettings[] items)
		{
			for (int i = 0; i < items.Length; i++)
			{
				if (items[i].Can_build)
				{
					if(items[i].tile == null)
					{
						items[i].tile = WorldChunkHandler.GetUserOrNull(items[i].position);
					}
					if(items[i].tile != null)
					{
						// If a locked object exists but its cost entity differs, world_user is
						// left unchanged and no other search runs.
						WorldUser dynamic = items[i].tile.objects.Locked;
						if (dynamic != null)
						{
							if (dynamic.Cost_entity == items[i].entity)
							{
								items[i].world_user = dynamic;
							}
						}
						else if(items[i].entity is RailSignalEntity)
						{
							if (items[i].world_user is IRailsUser _temp)
							{
								// The current world user's rail variation is saved into buffer
								// before world_user is replaced by the found signal.
								items[i].buffer = _temp.Variation;
							}
							for(int j = 0; j < items[i].tile.objects.Count; j++)
							{
								if(items[i].tile.objects[j] is IRailsUser rails && rails.Signals > 0)
								{
									items[i].world_user = rails.GetSignal(items[i].direction);
									// A null from GetSignal keeps the scan going to other rails on
									// the tile.
									if (items[i].world_user != null) { break; }
								}
							}
						}
						else
						{
							for (int j = 0; j < items[i].tile.objects.Count; j++)
							{
								// The first object that matches both the entity and its type check
								// wins. Roads and man-made decor match by type alone, bridges also
								// by direction, rails and rail bridges by variation and direction,
								// and trees and decorations by variation, direction and exact
								// position.
								if (items[i].tile.objects[j].Cost_entity == items[i].entity)
								{
									WorldUser tile_object = items[i].tile.objects[j];

									if (tile_object is IRailsUser rails && rails.Variation == items[i].frame && rails.Direction == items[i].direction)
									{
										// For rails, the stored user is rails.User rather than the
										// tile object itself.
										items[i].world_user = rails.User;
										break;
									}
									else if (tile_object is RailBridgeUser rails_bridge && rails_bridge.Local_variation == items[i].frame && rails_bridge.Direction == items[i].direction)
									{
										items[i].world_user = rails_bridge;
										break;
									}
									else if (tile_object is BridgeUser bridge && bridge.Direction == items[i].direction)
									{
										items[i].world_user = bridge;
										break;
									}
									else if (tile_object is RoadUser road)
									{
										items[i].world_user = road;
										break;
									}
									else if (tile_object is TreeUser tree && tree.variation == items[i].frame && tree.direction == items[i].direction && tree.position == items[i].position)
									{
										items[i].world_user = tree;
										break;
									}
									else if (tile_object is DecoUser deco && deco.variation == items[i].frame && deco.direction == items[i].direction && deco.position == items[i].position)
									{
										items[i].world_user = deco;
										break;
									}
									else if (tile_object is ManMadeDecorUser man)
									{
										items[i].world_user = man;
										break;
									}
								}
							}
						}
					}
				}
			}
		}
	}
}
