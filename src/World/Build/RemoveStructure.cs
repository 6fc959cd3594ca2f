/*
 * Removes structures of one given type that belong to the same parent as the first one picked. It
 * drags a rectangle when that is allowed, and otherwise takes the single tile under the mouse.
 * With validation set, Apply opens a confirmation UI instead of removing, and history is recorded
 * only without validation. After a removal it makes particles, queues the optional on_remove
 * callback and refreshes the city's specialization when commercial buildings were removed.
 */
using System;
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;

namespace Sweet_Transit.World.Build;
public class RemoveStructure : BuildMode
{
	public bool Validation { get; private set; }
	public override EntityWithIcon Entity => null;

	public override bool Needs_validation => Validation;
	public override bool Record_history => !Needs_validation;

	/// <summary>
	/// The select user of the first accepted structure. ParentMatches sets it and Invalidate clears
	/// it, so every later tile in the same selection must share it.
	/// </summary>
	protected User.WorldUser parent;
	private readonly Type remove_type;
	private readonly bool allow_drag;
	private readonly Action on_remove;

	public RemoveStructure(BuildData build_data, Type remove_type, bool allow_drag, Action on_remove = null, bool validation = false) : base(build_data)
	{
		this.remove_type = remove_type;
		this.allow_drag = allow_drag;
		this.on_remove = on_remove;
		Validation = validation;

		if (allow_drag)
			build_data.build_cost_ui.AddLMBToDrag();
		else
			build_data.build_cost_ui.AddLMBToRemove();
		build_data.build_cost_ui.AddRMBToCancel();
	}

	public override void Invalidate()
	{
		base.Invalidate();
		parent = null;
	}

	public override void Update()
	{
		last_position = Main.mouse.mouse_world_clamped;

		// When drag is not allowed, holding the button still targets only the tile under the
		// mouse.
		if (Main.mouse.left == STMG.Utility.KeyState.Hold && allow_drag)
			UpdateDrag();
		else
			AddStructure(last_position);

		// Do singular preset
		if (build_data.Remove_items.Count == 1 && build_data.Remove_items[0].Can_build && build_data.Remove_items[0].world_user.CanDestroy())
		{
			// When exactly one buildable, destroyable item is listed and it is a factory, station,
			// city hall or warehouse, the cost UI shows its name alone instead of the item list.
			if (build_data.Remove_items[0].world_user is User.FactoryUser factory)
			{
				build_data.build_cost_ui.AddRemoveItem(factory.entity.Translated_name, 0);
				return;
			}
			if (build_data.Remove_items[0].world_user is User.StationUser station)
			{
				build_data.build_cost_ui.AddRemoveItem((string)station.Name, 0);
				return;
			}
			if (build_data.Remove_items[0].world_user is User.CityHallUser city)
			{
				build_data.build_cost_ui.AddRemoveItem(city.name, 0);
				return;
			}
			if (build_data.Remove_items[0].world_user is User.WarehouseUser warehouse)
			{
				build_data.build_cost_ui.AddRemoveItem(warehouse.entity.Translated_name, 0);
				return;
			}
		}

		// For bridges or specific cases
		build_data.build_cost_ui.AddRemoveItems(build_data.Remove_items);
	}
	public override void Apply()
	{
		if (Validation)
		{
			UIPresets.BuildMode.RemovealValidationUI.Create();
			return;
		}

		base.Apply();
		STVisual.Utility.DynamicArray<BuildItemSettings> items = build_data.Remove_items;
		for (int i = 0; i < items.Count; i++)
			if (!items[i].dummy && items[i].world_user != null && items[i].world_user.CanDestroy())
				GenerateParticles((User.StructureUser)items[i].world_user);

		// The callback is queued only when something was listed to remove.
		if (build_data.Remove_items.Count > 0 && on_remove != null)
			Main.World.remove_tasks.Add(on_remove, true);

		// Update city specialization
		if (remove_type == typeof(User.CommercialBuildingUser) && parent is User.CityHallUser city)
			city.UpdateSpecialization();
	}

	protected void GenerateParticles(User.StructureUser user)
	{
		BuildStructure.GenerateParticles(user.entity, user.tile, user.Direction, GameData.Defaults.particle_remove);
	}

	private void UpdateDrag()
	{
		// Check if the first placed down tile matches the parent or initialize parent
		ISelectable start = WorldChunkHandler.GetUser(Main.mouse.mouse_world_left).objects.Locked as ISelectable;
		if (start != null)
			ParentMatches(start);

		// Get selection area
		build_data.draw_selection_rectangle = true;
		BuildData.GetRectangle(out Vector3 start2, out Vector3 end);
		// The deltas span the rectangle from GetRectangle and both ends are inclusive, so a press
		// and release on one tile visits it once. z steps through X offsets and x through Z
		// offsets.
		int delta_x = (int)(end.X - start2.X);
		int delta_z = (int)(end.Z - start2.Z);

		// Add items in building grid based pattern
		for (int z = 0; z <= delta_x; z++)
			for (int x = 0; x <= delta_z; x++)
				AddStructure(new Vector3(start2.X + z, 0, start2.Z + x));
	}
	protected virtual void AddStructure(Vector3 position)
	{
		User.TileUser t = WorldChunkHandler.GetUser(position);
		// A tile is added only if its locked object is a StructureUser of remove_type or a
		// subclass of it, and shares the parent.
		if (t.objects.Locked == null || !typeof(User.StructureUser).IsAssignableFrom(t.objects.Locked.GetType()))
			return;

		// Check if it matches the provided parent structure to only remove objects related to the building
		User.StructureUser user = t.objects.Locked as User.StructureUser;
		if (!remove_type.IsAssignableFrom(user.GetType()) || !ParentMatches(t.objects.Locked as ISelectable))
			return;

		AddStructure(build_data, user, parent);
	}
	internal static void AddStructure(BuildData build_data, User.StructureUser user, User.WorldUser parent)
	{
		// Add remove item
		BuildItemSettings settings = new()
		{
			world_user = user,
			position = user.position,
			tile = user.tile,
			frame = user.Variation,
			direction = user.Direction,
		};
		// The parent's position is kept in buffer; with no parent, buffer is left unset.
		if (parent != null)
			settings.buffer = parent.position;

		// Searching from the back with CompareUser skips a user that is already listed, so the
		// same structure met again is listed once.
		if (build_data.Remove_items.ContainsFromBack(settings, CompareUser))
			return;

		build_data.Remove_items.Add(settings);
	}

	/// <summary>
	/// Two settings count as equal when they refer to the same world_user object, whatever their
	/// other fields hold.
	/// </summary>
	public static Func<BuildItemSettings, BuildItemSettings, bool> CompareUser = new Func<BuildItemSettings, BuildItemSettings, bool>((a, b) => a.world_user == b.world_user);

	private bool ParentMatches(ISelectable user)
	{
		if (user == null)
			return false;
		if (parent != null)
			return user.Get_select_user == parent;
		parent = user.Get_select_user;
		return true;
	}
}
