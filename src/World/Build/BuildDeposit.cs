/*
 * Places deposit entities as single, rotatable BuildStructure placements with no parent. Each
 * Update refreshes the cost panel with the items to build and to remove. Every placed item becomes
 * a DepositUser on its tile.
 */
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.World.User;
using Microsoft.Xna.Framework;

namespace Sweet_Transit.World.Build
{
	class BuildDeposit : BuildStructure
	{
		public override EntityWithIcon Entity => entity;

		public BuildDeposit (BuildData build_data, DepositEntity entity)
			: base (build_data, entity, false, true, false, null)
		{
			build_data.build_cost_ui.AddLMBToPlace ();
			build_data.build_cost_ui.AddRMBToCancel ();
			build_data.build_cost_ui.AddRotate ();
		}
		public override void Update ()
		{
			base.Update ();
			build_data.build_cost_ui.AddItems (build_data.Items, false);
			build_data.build_cost_ui.AddRemoveItems (build_data.Remove_items);
		}

		protected override WorldUser Get (BuildItemSettings settings) => new DepositUser (settings.tile, settings);
	}
}
