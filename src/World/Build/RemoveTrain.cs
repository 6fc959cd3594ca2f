/*
 * Removes the train on the rail connection nearest the mouse and lists its name and wagons in the
 * cost UI. It updates only when the mouse moves and records no history.
 */
using Sweet_Transit.Entity;
namespace Sweet_Transit.World.Build;
public class RemoveTrain : BuildMode
{
	public override EntityWithIcon Entity => null;

	public override bool Record_history => false;

	public RemoveTrain(BuildData build_data) : base(build_data)
	{
		build_data.build_cost_ui.AddLMBToRemove();
		build_data.build_cost_ui.AddRMBToCancel();
	}

	public override bool NeedsUpdate()
	{
		return last_position != Main.mouse.mouse_world;
	}
	public override void Update()
	{
		last_position = Main.mouse.mouse_world;
		User.RailsConnection rail = BuildRails.GetClosestConnection(last_position, WorldChunkHandler.GetUser(last_position));
		// Nothing is added when no connection is found or when its signal segment holds no train.
		if (rail?.signal_segment.Train == null)
			return;
		User.Train train = rail.signal_segment.Train;
		AddTrain(build_data, train);
		build_data.build_cost_ui.AddRemoveItem(train.name, 0);
		build_data.build_cost_ui.AddRemoveItems(train.wagons, train.wagons.Length);
	}

	private void AddTrain(BuildData build_data, User.Train train)
	{
		// Add remove item
		BuildItemSettings settings = new()
		{
			world_user = train,
			position = train.position,
			tile = train.tile
		};
		build_data.Remove_items.Add(settings);
	}
}
