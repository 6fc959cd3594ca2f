/*
 * Removes trees under a small circle at the mouse: any tree, or only trees of the given entity.
 * Apply plays a sell sound at a limited rate.
 */
using Sweet_Transit.Entity;
namespace Sweet_Transit.World.Build;
public class RemoveTree : BuildMode
{
	/// <summary>
	/// A circle of radius 0.25, tested against the first collision layer at the mouse position.
	/// </summary>
	private static Entity.Collision.ICollision collision = new Entity.Collision.CollisionCircle(0.25f);
	private readonly Entity.TreeEntity entity;
	private float last_sound;

	public override EntityWithIcon Entity => null;
	public override bool Record_history => false;

	public RemoveTree(BuildData build_data, Entity.TreeEntity entity) : base(build_data)
	{
		this.entity = entity;
		build_data.build_cost_ui.AddLMBToDrag();
		build_data.build_cost_ui.AddRMBToCancel();
	}

	public override bool NeedsUpdate()
	{
		return last_position != Main.mouse.mouse_world;
	}

	public override void Update()
	{
		last_position = Main.mouse.mouse_world;
		STVisual.Utility.DynamicArray<Entity.Collision.CollisionPosition> users = collision.GetCollisions(Main.World.collisions[0], last_position);
		for (int i = 0; i < users.Count; i++)
			if (CanRemove((User.WorldUser)users[i].user))
				AddTree(users[i].user as User.TreeUser);

		// Add build preview so the client sees remove value
		build_data.build_cost_ui.AddItems(build_data.Items, false);
		build_data.build_cost_ui.AddRemoveItems(build_data.Remove_items);
	}
	public override void Apply()
	{
		for (int i = 0; i < build_data.Remove_items.Count; i++)
		{
			// Only the first destroyable, non-dummy item is handled. It records history unless
			// tips are blocked, and then the loop ends. The sound plays only if last_sound is
			// below the current time plus Second_factor, and last_sound then moves 0.2 ahead.
			// Example: when Seconds_passed plus Second_factor is 10, last_sound becomes 10.2, so
			// an Apply at 10.1 stays silent.
			if (build_data.Remove_items[i].world_user != null && build_data.Remove_items[i].world_user.CanDestroy() && !build_data.Remove_items[i].dummy)
			{
				if (!build_data.build_cost_ui.block_tips)
					build_data.history.Record(build_data, -1);
				if (last_sound >= Main.World.time.Seconds_passed + Main.World.time.Second_factor)
					break;
				last_sound = Main.World.time.Seconds_passed + Main.World.time.Second_factor + 0.2f;
				GameData.Defaults.sound_sell.PlayUI();
				break;
			}
		}

		base.Apply();
	}

	private bool CanRemove(User.WorldUser user)
	{
		if (!(user is User.TreeUser tree))
			return false;

		// Any tree should work in painting mode
		if (entity == null || build_data.last_precise)
			return true;

		// Otherwise only trees whose entity is the one this mode was created with qualify.
		return tree.entity == entity;
	}
	private void AddTree(User.TreeUser user)
	{
		AddTree(user, build_data);
	}
	internal static void AddTree(User.TreeUser user, BuildData build_data)
	{
		if (user == null)
			return;

		// Add remove item
		BuildItemSettings settings = new()
		{
			world_user = user,
			entity = user.Cost_entity,
			position = user.position,
			frame = user.variation,
			direction = user.direction
		};
		// Cost_entity is stored as the item's entity. AddSingle with BuildItemSettings.Compare is
		// used rather than a plain Add, because the same tree can be under the circle on
		// successive Updates.
		build_data.Remove_items.AddSingle(settings, BuildItemSettings.Compare);
	}
}
