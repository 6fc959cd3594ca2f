/*
 * Places expansion buildings for the factory currently selected as User_parent. Dragging is
 * allowed unless Limit is 1. Update sets the allowed distance to the factory's production range
 * and counts the existing expansions of this kind. OnAddStructure then invalidates items outside
 * that range or short of resources, and AfterConnectionCheck caps the buildable items so the total
 * stays within Limit. Apply attaches items to the factory instead of creating standalone users.
 */
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.World.User;
using System;
using Microsoft.Xna.Framework;

namespace Sweet_Transit.World.Build
{
	class BuildFactoryExpansion : BuildStructure
	{
		public override EntityWithIcon Entity => entity;

		private readonly FactoryExpansionEntity expansion_entity;

		/// <summary>
		/// Invalidate resets it to zero. Update adds expansions already on the factory, and
		/// CountCopies adds accepted previews.
		/// </summary>
		private int copies;

		public BuildFactoryExpansion (BuildData build_data, FactoryExpansionEntity entity)
			: base (build_data, entity, entity.Limit != 1, true, false,
				 Main.World.selected.User_parent)
		{
			expansion_entity = entity;

			if (allow_drag)
				build_data.build_cost_ui.AddLMBToDrag ();
			else
				build_data.build_cost_ui.AddLMBToPlace ();

			build_data.build_cost_ui.AddRMBToCancel ();
			build_data.build_cost_ui.AddCtrlForAnywhere ();
			build_data.build_cost_ui.AddRotate ();
		}
		public override void Invalidate ()
		{
			base.Invalidate ();
			copies = 0;
		}

		public override void Update ()
		{
			// Nothing is previewed unless a factory is selected.
			if (Main.World.selected.User_parent is not FactoryUser factory)
				return;

			build_data.distance = (factory.entity as FactoryEntity).Chunk_radius * Chunk.chunk_size
				* (Main.World.Limitations.ST_range_production + 1);		// Bonus

			for (int i = 0; i < factory.Settings.Expansion.Count; i++)
				if (factory.Settings.Expansion[i].entity == entity)
					copies++;

			base.Update ();

			if (expansion_entity.Limit > 0)
				build_data.build_cost_ui.AddItem (entity.Translated_name, copies, expansion_entity.Limit);
			else
				build_data.build_cost_ui.AddItems (build_data.Items, false);

			build_data.build_cost_ui.AddRemoveItems (build_data.Remove_items);
		}

		protected override WorldUser Get (BuildItemSettings settings)
		{
			// Expansions never become standalone world users; Apply hands them to the factory.
			return null;
		}
		public override void Apply ()
		{
			var factory = GetFactory ();

			if (factory == null)
				return;

			var items = build_data.Items;
			int count = 0;

			base.Apply ();

			for (int i = 0; i < items.Count; i++)
			{
				if (items[i].Can_build)
				{
					factory.AddExpansionBuilding (items[i]);
					GenerateParticles (items[i]);
					count++;
				}
			}

			factory.Settings.ConnectionsOnBuild ();

			// Once the limit is reached by a placement that built something, building moves on to
			// the Build_next entity.
			if (copies == expansion_entity.Limit && expansion_entity.Build_next.Entity != null && count > 0)
				BuildStreamline.GetNext (expansion_entity.Build_next.Entity);
		}

		private FactoryUser GetFactory ()
		{
			// The parent position stored by OnAddStructure finds the factory through its tile
			// lock. The current selection is used otherwise.
			if (build_data.Items[0].buffer is Vector3 v)
				return WorldChunkHandler.GetUser(v).objects.Locked as FactoryUser;

			return Main.World.selected.User_parent as FactoryUser;
		}

		protected override void OnAddStructure (ref BuildItemSettings settings)
		{
			settings.frame = settings.tile.Variation;
			settings.buffer = Main.World.selected.User_parent.position;

			if (settings.invalid)
				return;

			if (settings.Can_build && expansion_entity.Resource != null
				&& !GetResources (entity, settings.position, settings.direction, expansion_entity.Resource))
				settings.invalid = true;

			// Every tile under the rotated footprint must lie within build_data.distance of the
			// parent factory.
			settings.invalid |= !BuildTest.LoopCanBuild (settings.tile, entity.Width, entity.Length, settings.direction, InRange);
		}
		private bool InRange (TileUser tile) => Vector3Utility.BlockDistance (tile.Position, Main.World.selected.User_parent.position) <= build_data.distance;

		protected override void AfterConnectionCheck ()
		{
			if (expansion_entity.Limit > 0)
				CountCopies ();
		}

		/// <summary>
		/// Example: Limit 3 with 1 existing copy and four buildable candidates after sorting. The
		/// first two raise copies to 3, the loop breaks at the third, and the third and fourth are
		/// marked invalid. Unbuildable entries before the break are passed over without counting.
		/// </summary>
		private void CountCopies ()
		{
			connection_checking.Sort ();

			int i = 0;

			for (; i < connection_checking.Count; i++)
				if (connection_checking[i].Can_build)
					if (copies >= expansion_entity.Limit)
						break;
					else
						copies++;

			//For rest of them
			for (; i < connection_checking.Count; i++)
				connection_checking.MarkInvalid (i);
		}
	}
}
