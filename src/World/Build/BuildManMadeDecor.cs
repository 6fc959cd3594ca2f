/*
 * Build mode that places man-made decor on rail tiles next to a station. Update finds the station
 * from the selection, sets the allowed distance, and adds one item per tile, either under the
 * cursor or across a dragged rectangle. Each item is marked invalid when Valid rejects its tile.
 * Apply finds the station again from the position stored in the first item's buffer, lets the base
 * class destroy removal items, adds a decor user on each buildable tile, and then refreshes the
 * station's connections.
 */
using Microsoft.Xna.Framework;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Build
{
	public class BuildManMadeDecor : BuildMode
	{
		private StationUser station;
		private ManMadeDecorEntity entity;

		public override EntityWithIcon Entity { get { return entity; } }

		public BuildManMadeDecor(BuildData build_data, ManMadeDecorEntity entity)
			: base(build_data)
		{
			this.entity = entity;
			build_data.build_cost_ui.AddLMBToDrag();
			build_data.build_cost_ui.AddRMBToCancel();
			build_data.build_cost_ui.AddRotate();
		}

		public override void Update()
		{
			// selection_dummy takes precedence over the selected user's parent; with no station,
			// no items are added in this update.
			station = build_data.selection_dummy as StationUser ?? Main.World.selected.User_parent as StationUser;
			if (station == null) { return; }

			last_position = Main.mouse.mouse_world_clamped;
			// The allowed distance is the station's chunk radius times chunk_size; for example,
			// radius 2 allows twice chunk_size.
			build_data.distance = station.entity.Chunk_radius * Chunk.chunk_size;
			if (Main.mouse.left == STMG.Utility.KeyState.Hold)
			{
				UpdateDrag();
			}
			else
			{
				UpdatePan();
			}

			build_data.build_cost_ui.AddItems(build_data.Items, false);
			build_data.build_cost_ui.AddRemoveItems(build_data.Remove_items);
		}

		public override void Apply()
		{
			StationUser station = GetParent() as StationUser;
			if (station == null) { return; }
			// The base Apply runs only once a station is confirmed, so nothing is destroyed when
			// the parent is missing.
			base.Apply();

			DynamicArray<BuildItemSettings> items = build_data.Items;
			for (int i = 0; i < items.Count; i++)
			{
				if (items[i].Can_build)
				{
					items[i].tile.AddUser(new ManMadeDecorUser(items[i]));
					BuildStructure.GenerateBuildParticles(items[i].tile);
				}
			}
			
			station.ConnectionsOnBuild();
		}

		public override void ValidateItems()
		{
			station = GetParent() as StationUser;
			if (station == null)
			{
				for (int i = 0; i < build_data.Items.Count; i++)
				{
					// Writes through Items because the entries are structs; every item becomes
					// invalid, so Apply places nothing.
					build_data.Items.Items[i].invalid = true;
				}
				return;
			}

			for (int i = 0; i < build_data.Items.Count; i++)
			{
				// Replaces the selected parent that AddDecor stored with the station that was
				// found.
				build_data.Items[i].world_user = station;
			}
		}

		public bool HasParentAround(TileUser tile)
		{
			// Uses the station field from the latest Update or ValidateItems call.
			return IsParent(tile.ConnectionLeft, station) || IsParent(tile.ConnectionRight, station) || IsParent(tile.ConnectionTop, station) || IsParent(tile.ConnectionBottom, station);
		}

		private WorldUser GetParent()
		{
			// Reads only the first item, so Items must not be empty. Its buffer holds the station
			// position that AddDecor set, and the station is looked up as the locked object on
			// that tile.
			if (build_data.Items[0].buffer is Vector3 position)
			{
				return WorldChunkHandler.GetUser(position).objects.Locked;
			}
			else
			{
				return Main.World.selected.User_parent;
			}
		}

		private void UpdateDrag()
		{
			build_data.draw_selection_rectangle = true;
			BuildData.GetRectangle(out Vector3 p0, out Vector3 p1);
			// Sizes are truncated to int and the loops include both ends, so p0 equal to p1 gives
			// one tile, and a span of 2 gives three columns.
			int size_x = (int)(p1.X - p0.X);
			int size_z = (int)(p1.Z - p0.Z);

			for (int x = 0; x <= size_x; x++)
			{
				for (int z = 0; z <= size_z; z++)
				{
					AddDecor(new Vector3(p0.X + x, 0, p0.Z + z));
				}
			}
		}

		private void UpdatePan()
		{
			AddDecor(last_position);
		}

		private void AddDecor(Vector3 position)
		{
			TileUser tile = WorldChunkHandler.GetUser(position);
			BuildItemSettings data = new BuildItemSettings();
			data.entity = entity;
			data.sprite = entity.Sprite.Sprite;
			data.position = tile.Position;
			data.frame = tile.Variation;
			data.tile = tile;
			data.world_user = Main.World.selected.User_parent;
			data.direction = build_data.direction;
			// station must be non-null here; Update returns before reaching this when no station
			// is found.
			data.buffer = station.position;
			data.invalid = !Valid(tile, station);

			// Only water and mountain tiles get a tip; other rejections show no description.
			if (data.invalid)
			{
				if(data.tile.Is_water)
				{
					build_data.build_cost_ui.TrySetDescription(Main.data.Localization.GetBuildMode("tip_water"));
				}
				else if(data.tile.Is_mountain)
				{
					build_data.build_cost_ui.TrySetDescription(Main.data.Localization.GetBuildMode("tip_mountain"));
				}
			}

			build_data.Items.Add(data);
		}

		internal static bool Valid(TileUser tile, StationUser station)
		{
			// These are the basic tile checks; with no station, they are the only ones that apply.
			bool invalid = !tile.Can_build || tile.objects.Locked != null || tile.Is_at_the_edge || tile.objects.Has_rail_bridge || tile.objects.Block_particles;
			if (station == null) { return !invalid; }

			// With a station, the tile must lie within range by block distance, carry rails with
			// no signals, and border a tile belonging to the station.
			if (Vector3Utility.BlockDistance(tile.Position, station.position) > station.entity.Chunk_radius * Chunk.chunk_size || !tile.objects.Has_rails || tile.GetRailsUser().Signals > 0)
			{
				invalid = true;
			}

			return !invalid && HasParentAround(tile, station);
		}

		private static bool IsParent(TileUser tile, ISelectable parent)
		{
			if (tile != null)
			{
				if (tile.objects.Locked is ISelectable selectable)
				{
					// A neighbour counts only when its locked object selects to this exact
					// station, compared by reference.
					return selectable.Get_select_user == parent;
				}
			}
			return false;
		}

		private static bool HasParentAround(TileUser tile, StationUser station)
		{
			return IsParent(tile.ConnectionLeft, station) || IsParent(tile.ConnectionRight, station) || IsParent(tile.ConnectionTop, station) || IsParent(tile.ConnectionBottom, station);
		}
	}
}
