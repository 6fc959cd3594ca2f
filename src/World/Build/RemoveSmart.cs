/*
 * Picks a concrete remove mode for whatever lies under the mouse each time the left button is not
 * held, and forwards Update, Apply and Invalidate to it. GetBuildMode checks the tile's dynamic
 * objects first. It then checks the locked object through city, factory, warehouse, station and
 * other lookups, then the plain objects from last to first, and falls back to rail removal. While
 * the button is held the chosen mode is kept, so a drag stays in one mode. The validation and
 * history flags follow that mode and are false when there is none.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;

namespace Sweet_Transit.World.Build;
/// <summary>
/// Initialize depending on what is behind the mouse.
/// Each build mode object has its own specific remove code.
/// </summary>
public class RemoveSmart : BuildMode
{
	/// <summary>
	/// The mode picked for the object under the cursor. It is null when the tile's locked object
	/// matches no lookup, and then every forwarded call does nothing.
	/// </summary>
	private IBuildMode build_mode;

	public override EntityWithIcon Entity => null;

	public override bool Needs_validation => build_mode != null && build_mode.Needs_validation;
	public override bool Record_history => build_mode != null && build_mode.Record_history;

	public RemoveSmart(BuildData build_data) : base(build_data)
	{
	}

	public override bool NeedsUpdate()
	{
		// While the button is up this always returns true, so the mode is re-picked as the mouse
		// moves. During a hold it updates only when the held mode asks to.
		return Main.mouse.left != STMG.Utility.KeyState.Hold || build_mode != null && build_mode.NeedsUpdate();
	}
	public override void Update()
	{
		if (Main.mouse.left != STMG.Utility.KeyState.Hold)
		{
			// Old tips are cleared before GetBuildMode because remove mode constructors add their
			// own tips; RemoveStructure, for example, adds remove or drag tips and a cancel tip.
			// The remove toggle is added after them.
			build_data.build_cost_ui.RemoveControlTips();
			build_mode = GetBuildMode();
			build_data.build_cost_ui.AddBuildRemoveToggle();
			if (build_mode == null)
				build_data.build_cost_ui.SetDescription(Main.data.Localization.GetBuildMode("tip_no_object"));
		}

		if (build_mode != null)
			build_mode.Update();
	}
	public override void Apply()
	{
		if (build_mode != null)
			build_mode.Apply();
	}
	public override void Invalidate()
	{
		if (build_mode != null)
			build_mode.Invalidate();
	}

	private IBuildMode GetBuildMode()
	{
		User.TileUser user = WorldChunkHandler.GetUser(Main.mouse.mouse_world);
		for (int i = 0; i < user.dynamic_objects.count; i++)
		{
			IBuildMode mode = GetDynamicObjectBuildMode(user.dynamic_objects[i]);
			if (mode != null)
				return mode;
		}

		// A locked object decides the mode alone. If none of its lookups match, null is returned
		// and the plain objects are never tried.
		if (user.objects.Locked != null)
			return GetLockedBuildMode(user.objects.Locked);

		// Plain objects are scanned from the last index down, so the last-added matching object
		// wins. A tile with no match, or with no objects, falls back to rail removal.
		for (int i = user.objects.Count - 1; i >= 0; i--)
		{
			IBuildMode mode = GetObjectBuildMode(user.objects[i]);
			if (mode != null)
				return mode;
		}

		// Default
		return new RemoveRails(build_data);
	}
	private IBuildMode GetDynamicObjectBuildMode(User.WorldUser user)
	{
		return null;
	}
	private IBuildMode GetObjectBuildMode(User.WorldUser user)
	{
		if (user is User.IRailsUser rail)
		{
			// Extra check for signals
			float distance_to_user = Vector3.Distance(user.position, Main.mouse.mouse_world);
			User.RailSignalUser backward = rail.GetSignal(User.SignalDirection.Backward);
			User.RailSignalUser forward = rail.GetSignal(User.SignalDirection.Forward);
			// If either of the rail's signals is nearer to the mouse than the rail's own position,
			// the signal is removed instead of the rail. Example: the rail is 1.0 away and the
			// forward signal is 0.3 away, so RemoveRailSignal is returned.
			if (backward != null && Vector3.Distance(backward.position, Main.mouse.mouse_world) < distance_to_user ||
				forward != null && Vector3.Distance(forward.position, Main.mouse.mouse_world) < distance_to_user)
			{
				return new RemoveRailSignal(build_data);
			}

			return new RemoveRails(build_data);
		}
		if (user is User.RoadUser)
			return new RemoveRoad(build_data);
		if (user is User.ManMadeDecorUser)
			return new RemoveManMadeDecor(build_data);

		return null;
	}
	private IBuildMode GetLockedBuildMode(User.WorldUser user)
	{
		// The first non-null result in the order city, factory, warehouse, station, other is used.
		// A road or bridge ramp is caught by the city lookup before the later lookups see it.
		IBuildMode mode = GetCityBuildMode(user);

		// Remove whole company
		if (mode == null)
			mode = GetFactoryBuildMode(user);

		// Remove warehouse
		if (mode == null)
			mode = GetWarehouseBuildMode(user);

		// Remove station
		if (mode == null)
			mode = GetStationBuildMode(user);

		// Remove train object
		if (mode == null)
			mode = GetLockedOtherBuildMode(user);

		return mode;
	}

	private IBuildMode GetCityBuildMode(User.WorldUser user)
	{
		if (user is User.RoadUser)
			return new RemoveRoad(build_data);
		if (user is User.CityHallUser)
			return new RemoveCity(build_data, true);
		// City buildings go through RemoveStructure, limited to their own type and city, with the
		// city's ConnectionsOnRemove as the remove callback. Residential buildings and decorations
		// allow drag selection. Commercial, service and storage buildings are removed one at a
		// time.
		if (user is User.ResidentialBuildingUser house)
		{
			User.CityHallUser building = house.City;
			return new RemoveStructure(build_data, typeof(User.ResidentialBuildingUser), true, building.ConnectionsOnRemove);
		}
		if (user is User.CommercialBuildingUser store)
		{
			User.CityHallUser building = store.City;
			return new RemoveStructure(build_data, typeof(User.CommercialBuildingUser), false, building.ConnectionsOnRemove);
		}
		if (user is User.ServiceBuildingUser service)
		{
			User.CityHallUser building = service.City;
			return new RemoveStructure(build_data, typeof(User.ServiceBuildingUser), false, building.ConnectionsOnRemove);
		}
		if (user is User.CityDecorationUser decoration)
		{
			User.CityHallUser building = decoration.City;
			return new RemoveStructure(build_data, typeof(User.CityDecorationUser), true, building.ConnectionsOnRemove);
		}
		if (user is User.CityStorageUser storage)
		{
			User.CityHallUser building = storage.City;
			return new RemoveStructure(build_data, typeof(User.CityStorageUser), false, building.ConnectionsOnRemove);
		}
		if (user is User.BridgeRampUser)
		{
			return new RemoveBridge(build_data);
		}

		return null;
	}
	private IBuildMode GetFactoryBuildMode(User.WorldUser user)
	{
		if (user is User.FactoryUser)
		{
			return new RemoveFactory(build_data, true);
		}
		if (user is User.FactoryExpansionUser)
		{
			return new RemoveFactoryExpansionUser(build_data, true);
		}
		if (user is User.PlantationUser)
		{
			return new RemoveFactoryExpansionUser(build_data, true);
		}
		if (user is User.BridgeRampUser)
		{
			return new RemoveBridge(build_data);
		}

		return null;
	}
	private IBuildMode GetWarehouseBuildMode(User.WorldUser user)
	{
		if (user is User.WarehouseUser)
		{
			return new RemoveWarehouse(build_data, true);
		}
		if (user is User.WarehouseExpansionUser expansion)
		{
			User.IWarehouseExpansionHolder building = expansion.Parent;
			return new RemoveStructure(build_data, typeof(User.WarehouseExpansionUser), true, building.ConnectionsOnRemove);
		}
		if (user is User.BridgeRampUser)
		{
			return new RemoveBridge(build_data);
		}

		return null;
	}
	private IBuildMode GetStationBuildMode(User.WorldUser user)
	{
		if (user is User.StationUser)
		{
			return new RemoveStation(build_data);
		}
		if (user is User.StationPlatformUser)
		{
			return new RemoveStationPlatform(build_data);
		}
		if (user is User.BridgeRampUser)
		{
			return new RemoveBridge(build_data);
		}

		return null;
	}
	private IBuildMode GetLockedOtherBuildMode(User.WorldUser user)
	{
		if (user is User.TrainDepotUser)
		{
			return new RemoveRails(build_data);
		}
		if (user is User.RailBridgeRampUser)
		{
			return new RemoveRails(build_data);
		}
		// Deposits can be removed only while the world is in edit mode, and no remove callback is
		// passed for them.
		if (user is User.DepositUser && Main.World.edit_mode)
			// Privilege
			return new RemoveStructure(build_data, typeof(User.DepositUser), false);
		if (user is User.DistributionCenterUser)
		{
			return new RemoveDistributionCenter(build_data);
		}

		return null;
	}
}
