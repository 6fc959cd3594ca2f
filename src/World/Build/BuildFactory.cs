/*
 * Places factories and hosts the shared search for the nearest city or factory whose block radius
 * limits building. When a factory needs a deposit and at least one such deposit exists, each
 * preview must sit on a matching deposit and snaps to that deposit's position, tile and direction.
 * Update shows the production range and, while the deposit check is active outside edit mode,
 * invalidates every item that is too close to a blocker.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.World.User;
using System;

namespace Sweet_Transit.World.Build
{
	class BuildFactory : BuildStructure
	{
		public override EntityWithIcon Entity => factory_entity;

		private readonly FactoryEntity factory_entity;
		private readonly bool check_for_deposit;

		public BuildFactory (BuildData build_data, FactoryEntity entity) : base
			(build_data, entity, false, entity.Can_build_on_land, entity.Can_build_on_water, null)
		{
			factory_entity = entity;

			// The check applies only if at least one deposit of the required kind has been built
			// in the world.
			check_for_deposit = entity.Deposit.Entity != null && Main.World.threshold.Deposits[entity.Deposit.Entity.Threshold_id].Built > 0;

			build_data.build_cost_ui.AddLMBToPlace ();
			build_data.build_cost_ui.AddRMBToCancel ();
			build_data.build_cost_ui.AddRotate ();

			TryToSelect (factory_entity.Build_next);
		}

		public override void Update ()
		{
			// Adds this factory's own block radius, so blockers are found whenever the two block
			// zones would meet.
			var nearest_block = GetNearestBlockRange (build_data, true, factory_entity.Chunk_block_radius * Chunk.chunk_size);

			base.Update ();

			build_data.build_cost_ui.AddItems (build_data.Items, false);
			build_data.build_cost_ui.AddRemoveItems (build_data.Remove_items);

			if (build_data.Items.Count == 0)
				return;

			// Example: Chunk_radius 2 with ST_range_production 1 gives 2 × 2 = 4 chunks of range.
			if (factory_entity.Chunk_radius > 0)
				build_data.Building_range = new (build_data.Items[0].position.X, build_data.Items[0].position.Z, factory_entity.Chunk_radius * Chunk.chunk_size
					* (Main.World.Limitations.ST_range_production + 1));

			if (nearest_block.user != null && BuildTest.IsInBlockRange(build_data.Items[0].position, Main.World.build_data.Block_range))
			{
				string str = Main.data.Localization.GetBuildMode ("tip_too_close");
				build_data.build_cost_ui.SetDescription (str.Replace ("{name}", nearest_block.user.Cost_entity.Translated_name));

				// In edit mode, or for factories without the deposit check, the tip is shown but
				// items stay valid.
				if (check_for_deposit && !Main.World.edit_mode)
					for (int i = 0; i < build_data.Items.Count; i++)
						build_data.Items[i].invalid = true;
			}
		}
		protected override WorldUser Get (BuildItemSettings settings) => new FactoryUser (settings.tile, settings);

		protected override void OnAddStructure (ref BuildItemSettings settings)
		{
			settings.buffer = 1f;

			if (check_for_deposit)
			{
				// A matching deposit overrides any earlier invalid flag and moves the item onto
				// the deposit. A deposit of another kind leaves the item untouched. A tile locked
				// by anything else, or nothing, is invalid outside edit mode.
				if (settings.tile.objects.Locked is DepositUser deposit)
				{
					if (deposit.entity == factory_entity.Deposit.Entity)
					{
						settings.invalid = false;
						settings.position = deposit.position;
						settings.tile = deposit.tile;
						settings.direction = deposit.Direction;
					}
				}
				else if (!Main.World.edit_mode)
					settings.invalid = true;
			}

			if (factory_entity.Sprite == null)
				settings.sprite = factory_entity.Animation;

			// Only still-buildable items are tested, and a failed resource check invalidates them.
			if (settings.Can_build && factory_entity.Resource != null
				&& !GetResources (entity, settings.position, settings.direction, factory_entity.Resource))
				settings.invalid = true;
		}

		protected override void AddDummies (BuildData data, BuildItemSettings settings)
		{
			base.AddDummies (data, settings);

			// A factory with both a sprite and an animation gets the animation as an extra dummy
			// layer, passed with 0 and the item's direction.
			if (factory_entity.Sprite != null)
			{
				if (factory_entity.Animation != null)
					build_data.Items.Add (GetDummy (settings.position, settings.tile, settings.invalid, settings.direction, 0, factory_entity.Animation));

			}
		}

		/// <summary>
		/// Candidate blocker with its block radius in world units.
		/// </summary>
		public struct BlockUser
		{
			public WorldUser user;
			public float range;

			/// <summary>
			/// Compares distances to the edge of each block zone rather than to the centres.
			/// Example: A is 50 away with range 20, giving 30, and b is 40 away with range 5,
			/// giving 35, so A is closer. An empty b always loses.
			/// </summary>
			public bool Closer (Vector3 position, BlockUser b)
			{
				if (b.user == null)
					return true;

				return (Vector3.Distance (user.position, position) - range)
					< (Vector3.Distance (b.user.position, position) - b.range);
			}
		}

		/// <summary>
		/// Returns an empty result in edit mode. Otherwise it measures from position, or from the
		/// mouse when position is null, and seeds the search with the warehouse if it has a block
		/// radius.
		/// </summary>
		public static BlockUser GetNearestBlockRange (BuildData build_data, bool not_city = true, float added_distance = 0, Vector3? position = null)
		{
			BlockUser nearest = new ();

			if (Main.World.edit_mode)
				return nearest;

			Vector3 pos = position ?? Main.mouse.mouse_world;

			if (Main.World.warehouse != null && Main.World.warehouse.Entity.Chunk_block_radius > 0)
			{
				nearest.user = Main.World.warehouse;
				nearest.range = Main.World.warehouse.Entity.Chunk_block_radius * Chunk.chunk_size;
			}

			// The city list has gaps: i walks the slots while c counts the non-null ones, and the
			// loop stops once c reaches count.
			for (int i = 0, c = 0; c < Main.World.cities.count; i++)
				if (Main.World.cities[i] != null)
				{
					c++;

					var city = Main.World.cities[i].entity as CityHallEntity;

					// With no added distance, a city is skipped if it has no block radius, or if
					// not_city is false and the city does not block cities.
					if (added_distance == 0 && (city.Chunk_block_radius == 0 || (!not_city && !city.Block_cities)))
						continue;

					BlockUser user = new ()
					{
						user = Main.World.cities[i],
						range = city.Chunk_block_radius * Chunk.chunk_size + added_distance
					};

					if (user.Closer (pos, nearest))
						nearest = user;
				}

			for (int i = 0, c = 0; c < Main.World.factories.count; i++)
				if (Main.World.factories[i] != null)
				{
					c++;

					var factory = Main.World.factories[i].entity as FactoryEntity;

					if (factory.Chunk_block_radius + added_distance <= 0)
						continue;

					BlockUser user = new ()
					{
						user = Main.World.factories[i],
						range = added_distance + factory.Chunk_block_radius * Chunk.chunk_size
					};

					if (user.Closer (pos, nearest))
						nearest = user;
				}

			// Only a found blocker is stored, and only when build_data is given.
			if (nearest.user != null && build_data != null)
				build_data.SetBlockRange (nearest.user, nearest.range);

			return nearest;
		}
	}
}
