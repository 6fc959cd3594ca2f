/*
 * Places distribution centres as single rotatable structures and offers the entity's Build_next as
 * a follow-up. Each Update shows a building range around the first preview item and warns when the
 * cursor is too close to a blocking city or factory.
 */
using STMG.Utility;
using Sweet_Transit.World.User;
using Microsoft.Xna.Framework;

namespace Sweet_Transit.World.Build
{
	class BuildDistributionCenter : BuildStructure
	{
		public override Entity.EntityWithIcon Entity => entity;

		private readonly Entity.DistributionCenterEntity distribution_entity;

		public BuildDistributionCenter (BuildData build_data, Entity.DistributionCenterEntity entity) : base (build_data, entity, false, true, false, null)
		{
			distribution_entity = entity;

			build_data.build_cost_ui.AddLMBToPlace ();
			build_data.build_cost_ui.AddRMBToCancel ();
			build_data.build_cost_ui.AddRotate ();

			TryToSelect (entity.Build_next);
		}
		public override void Invalidate ()
		{
			base.Invalidate ();
		}
		public override void Update ()
		{
			// Runs before base.Update. The search also stores the nearest blocker's range in
			// build_data through SetBlockRange.
			var nearest_block = BuildFactory.GetNearestBlockRange (build_data, true);

			base.Update ();

			build_data.build_cost_ui.AddItems (build_data.Items, false);
			build_data.build_cost_ui.AddRemoveItems (build_data.Remove_items);

			if (build_data.Items.Count > 0)
				build_data.Building_range = new (build_data.Items[0].position.X, build_data.Items[0].position.Z, distribution_entity.Chunk_radius * Chunk.chunk_size);

			if (nearest_block.user != null && BuildTest.IsInBlockRange (build_data.Items[0].position, Main.World.build_data.Block_range))
			{
				string str = Main.data.Localization.GetBuildMode ("tip_too_close");
				// Fills the {name} slot of the localised tip with the blocker's translated name.
				build_data.build_cost_ui.SetDescription (str.Replace ("{name}", nearest_block.user.Cost_entity.Translated_name));
			}
		}

		protected override void OnAddStructure (ref BuildItemSettings settings)
		{
			base.OnAddStructure (ref settings);
		}
		protected override WorldUser Get (BuildItemSettings settings) => new DistributionCenterUser (settings.tile, settings);
	}
}
