/*
 * Removes station platform tiles that belong to a single station. Update fills Remove_items in one
 * of three ways: a flood fill over connected platforms in precise mode, a rectangle while the left
 * button is held, or the single tile under the mouse otherwise. The first platform accepted fixes
 * the parent station, and platforms of any other station are rejected. Each item keeps the
 * station's position in buffer, so ValidateItems can recover the parent that Apply needs.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;

namespace Sweet_Transit.World.Build;
public class RemoveStationPlatform : BuildMode
{
	public override EntityWithIcon Entity => null;

	private User.StationUser parent;

	public RemoveStationPlatform(BuildData build_data) : base(build_data)
	{
		build_data.build_cost_ui.AddLMBToDrag();
		build_data.build_cost_ui.AddRMBToCancel();
		build_data.build_cost_ui.AddCtrlSelectChunk();
	}

	public override void Invalidate()
	{
		base.Invalidate();
		parent = null;
	}

	public override void Update()
	{
		last_position = Main.mouse.mouse_world_clamped;

		if (build_data.last_precise)
			UpdatePrecise();
		else if (Main.mouse.left == STMG.Utility.KeyState.Hold)
			UpdateDrag();
		else
			UpdatePan();

		build_data.build_cost_ui.AddRemoveItems(build_data.Remove_items);
	}
	public override void Apply()
	{
		// Without a parent nothing is removed, not even the listed items. The station is detached
		// from roads before base.Apply removes the platforms, and its connection update is queued
		// afterwards.
		if (parent == null)
			return;

		// Remove connection
		parent.RemoveFromRoads();
		base.Apply();
		Main.World.remove_tasks.Add(parent.ConnectionsOnRemove, true);

		// Display particles
		STVisual.Utility.DynamicArray<BuildItemSettings> items = build_data.Remove_items;
		for (int i = 0; i < items.Count; i++)
			if (items[i].world_user.CanDestroy() && !items[i].dummy)
				BuildStructure.GenerateRemoveParticles(items[i].tile);
	}
	public override void ValidateItems()
	{
		if (build_data.Remove_items.Count == 0)
			return;

		base.ValidateItems();

		// Try to get parent from build data
		object buffer = build_data.Remove_items[0].buffer;
		// The parent is recovered in this order. First comes the station locked at the stored
		// buffer position; the current parent is kept if that tile holds no StationUser. Next is
		// the first item's platform parent. Last is the item itself, the selection dummy or the
		// selected object's parent, whichever is a StationUser.
		if (buffer is Vector3 position)
			parent = WorldChunkHandler.GetUser(position).objects.Locked as User.StationUser ?? parent;
		if (parent == null && build_data.Remove_items[0].world_user is User.StationPlatformUser platform)
			parent = platform.parent;
		if (parent != null)
			return;

		parent = build_data.Remove_items[0].world_user as User.StationUser ??
			build_data.selection_dummy as User.StationUser ??
			Main.World.selected.User_parent as User.StationUser;
	}

	private void UpdateDrag()
	{
		// Check if the first placed down tile matches the parent or initialize parent
		User.StationPlatformUser start = WorldChunkHandler.GetUser(Main.mouse.mouse_world_left).objects.Locked as User.StationPlatformUser;
		if (start != null)
			ParentMatches(start);

		// Get selection area
		build_data.draw_selection_rectangle = true;
		// The press point is clamped to a tile, both spans are made absolute, and the start is
		// moved to the smaller corner. Example: pressed at X 5 with the mouse at X 2 gives delta_x
		// 3 and start X 2, so X 2 to 5 are visited.
		Vector3 area_start = WorldChunkHandler.ClampToTile(Main.mouse.mouse_world_left);
		int delta_x = (int)(last_position.X - area_start.X);
		delta_x = delta_x < 0 ? -delta_x : delta_x;
		int delta_z = (int)(last_position.Z - area_start.Z);
		delta_z = delta_z < 0 ? -delta_z : delta_z;
		area_start.X = last_position.X < area_start.X ? last_position.X : area_start.X;
		area_start.Z = last_position.Z < area_start.Z ? last_position.Z : area_start.Z;

		// Both ends are inclusive. z steps through the X offsets and x steps through the Z
		// offsets.
		for (int z = 0; z <= delta_x; z++)
			for (int x = 0; x <= delta_z; x++)
				AddStation(new Vector3(area_start.X + z, 0, area_start.Z + x));
	}
	private void UpdatePan()
	{
		AddStation(last_position);
	}
	private void UpdatePrecise()
	{
		User.TileUser tile = WorldChunkHandler.GetUser(last_position);
		UpdateConnecting(tile);
	}
	/// <summary>
	/// This recursive flood fill stops at tiles without a platform, at tiles already listed, and at
	/// platforms AddStation rejects. So only the connected area of one station is collected.
	/// </summary>
	private void UpdateConnecting(User.TileUser tile)
	{
		// Check if not asphalt
		if (!tile.objects.Has_station_platform)
			return;

		// Check if not already selected
		for (int i = 0; i < build_data.Remove_items.Count; i++)
			if (build_data.Remove_items[i].tile == tile)
				return;

		// Add to the selected list
		if (!AddStation(tile.Position))
			return;

		// Check if touching others and repeat
		if (tile.ConnectionTop != null && tile.ConnectionTop.objects.Has_station_platform)
			UpdateConnecting(tile.ConnectionTop);
		if (tile.ConnectionLeft != null && tile.ConnectionLeft.objects.Has_station_platform)
			UpdateConnecting(tile.ConnectionLeft);
		if (tile.ConnectionRight != null && tile.ConnectionRight.objects.Has_station_platform)
			UpdateConnecting(tile.ConnectionRight);
		if (tile.ConnectionBottom != null && tile.ConnectionBottom.objects.Has_station_platform)
			UpdateConnecting(tile.ConnectionBottom);
	}
	private bool AddStation(Vector3 position)
	{
		User.TileUser user = WorldChunkHandler.GetUser(position);
		// A tile is accepted only if its platform's select user is the parent, or if it is the
		// first platform seen, which then sets the parent.
		if (!user.objects.Has_station_platform || !ParentMatches((User.StationPlatformUser)user.objects.Locked))
			return false;
		AddStation(build_data, user);
		return true;
	}

	public static void AddStation(BuildData build_data, User.TileUser tile)
	{
		// Add remove item
		User.StationPlatformUser platform = (User.StationPlatformUser)tile.objects[0];
		BuildItemSettings settings = new()
		{
			world_user = tile.objects[0],
			position = tile.Position,
			frame = tile.Variation,
			direction = platform.Direction,
			tile = tile,
			buffer = platform.parent.position
		};
		build_data.Remove_items.Add(settings);
	}

	private bool ParentMatches(User.StationPlatformUser user)
	{
		if (user == null)
			return false;
		if (parent != null)
			return user.Get_select_user == parent;
		parent = user.Station;
		return true;
	}
}
