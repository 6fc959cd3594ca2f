using Microsoft.Xna.Framework;

namespace Sweet_Transit.World.Build;
/// <summary>
/// Removes a whole station: platforms, bridges and man-made decor go first, the station user last.
/// </summary>
public class RemoveStation : RemoveStructure
{
	public override bool Record_history => false;

	/// <summary>
	/// Validation defaults to true, so the first Apply only opens the confirmation UI.
	/// </summary>
	public RemoveStation(BuildData build_data, bool validation = true) : base(build_data, typeof(User.StationUser), true, null, validation)
	{}

	public override void Apply()
	{
		if (Validation)
		{
			base.Apply();
			return;
		}

		// Check if it has components, then try to remove them and record history first
		User.StationUser station = build_data.Remove_items[0].world_user as User.StationUser;
		// The target can already be gone by the time the confirmed removal runs.
		if (station == null || station.destroyed)
			return;
		if (station.platforms.Count + station.bridges.Count + station.man_made.Count > 0)
		{
			// Every part is recorded under the same history id, so undoing restores the station
			// and its parts together.
			int next_id = build_data.history.Next_ID;
			build_data.Remove_items.Clear();

			// Remove bridges
			for (int i = 0; i < station.bridges.Count; i++)
			{
				RemoveBridge.AddBridge(build_data, station.bridges[i]);
				build_data.history.Record(build_data, next_id);
				build_data.Remove_items.Clear();
			}

			// Remove stops
			if (station.platforms.Count > 0)
			{
				for (int i = 0; i < station.platforms.Count; i++)
					RemoveStationPlatform.AddStation(build_data, station.platforms[i].tile);
				build_data.history.Record(build_data, next_id);
				build_data.Remove_items.Clear();
			}

			// Remove man made
			if (station.man_made.Count > 0)
			{
				for (int i = 0; i < station.man_made.Count; i++)
					RemoveManMadeDecor.AddManMade(Build_data, station.man_made[i]);
				build_data.history.Record(build_data, next_id);
				build_data.Remove_items.Clear();
			}

			// Remove station user itself at the end
			GetStationUser(station.tile, out BuildItemSettings settings);
			build_data.Remove_items.Add(settings);
			build_data.history.Record(build_data, next_id);
		}
		else if (Record)
		{
			build_data.history.Record(build_data, -1);
		}

		// Continue with same code as base.Apply()
		base.Apply();

		// Since a user was added, we dont know what it was (could be RemoveStructure from build mode add)
		Main.World.ValidateRouteProblems();
		BuildRails.IncrementNoPath();
	}
	protected override void AddStructure(Vector3 position)
	{
		// Get main out of lockedobjects indicating that this tile is part of a station
		User.TileUser user = WorldChunkHandler.GetUser(position);
		if (!GetStationUser(user, out BuildItemSettings settings))
			return;

		build_data.Remove_items.Add(settings);
	}
	private bool GetStationUser(User.TileUser tile, out BuildItemSettings settings)
	{
		ISelectable selectable = tile.objects.Locked as ISelectable;
		settings = new BuildItemSettings();
		if (!(selectable?.Get_select_user is User.StationUser user))
			return false;
		settings = new BuildItemSettings()
		{
			world_user = user,
			position = user.position,
			entity = user.entity,
			tile = user.tile,
			direction = user.Direction,
		};

		// Add buffer if needed for buffering remove point
		ITransferPoint attached = user.GetAttached();
		if (attached != null)
			settings.buffer = attached;

		// Check if it was already added as part of the station
		if (build_data.Remove_items.ContainsFromBack(settings, CompareUser))
			return false;

		return true;
	}
}
