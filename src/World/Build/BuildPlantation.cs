/*
 * Plantation build mode that adds preview dummies on top of the factory-expansion dummies. It adds
 * trunk and leaf items for the plantation's tree at each grow location, plus an animal item when
 * the item has no sprite. All these items are dummies, so they carry sprites but fail Can_build
 * and are skipped by building, costs and history.
 */
using Microsoft.Xna.Framework;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Build
{
	internal class BuildPlantation : BuildFactoryExpansion
	{
		private PlantationEntity plantation_entity;

		public BuildPlantation(BuildData build_data, PlantationEntity entity)
			: base(build_data, entity)
		{
			plantation_entity = entity;
		}

		protected override void AddDummies(BuildData data, BuildItemSettings settings)
		{
			base.AddDummies(data, settings);
			AddPlantation(data.Items, settings, plantation_entity.Growth);

			//add animals if no sprite is available
			if(settings.sprite == null && plantation_entity.Animals != null)
			{
				// The animal dummy uses frame 0 and direction 2 and has no tree entity, so its
				// entity is null.
				AddPlantation(settings.position, settings.tile, plantation_entity.Animals[0].Entity.Idle.Sprite, 0, 2, settings.invalid, data.Items);
			}
		}

		public static void AddPlantation(GrowArray<BuildItemSettings> data, BuildItemSettings settings, TreeGrowLocations entity)
		{
			if (entity.Grow_locations.Length == 0) { return; }

			TreeEntity tree = entity.Tree.Entity;
			// The layout is chosen by frame modulo the layout count; frame 5 with 3 layouts uses
			// layout 2.
			GrowLocations locs = entity.Grow_locations[settings.frame % entity.Grow_locations.Length];
			for (int i = 0; i < locs.Positions; i++)
			{
				// Locations holds Positions entries per direction, one block after another; with 4
				// positions, direction 1 uses indices 4 to 7.
				int j = i + settings.direction * locs.Positions;

				//create position
				Vector3 pos = new Vector3(settings.position.X + locs.Locations[j].X, 0, settings.position.Z + locs.Locations[j].Y);

				//create variation
				int variation = settings.frame + settings.tile.Variation + i;
				// For example, frame 3, tile variation 10 and i 1 give variation 14 and direction
				// 1.
				int direction = variation % 13;

				//dummy tree
				if (tree.Foliage.Trunk != null)
				{
					AddPlantation(pos, settings.tile, tree.Foliage.Trunk.Sprite, variation, direction, settings.invalid, data, tree);
				}
				if (tree.Foliage.Leafs != null)
				{
					AddPlantation(pos, settings.tile, tree.Foliage.Leafs, variation, direction, settings.invalid, data, tree);
				}
			}
		}

		private static void AddPlantation(Vector3 position, TileUser tile, DynamicSprite sprite, int variation, int direction, bool invalid, GrowArray<BuildItemSettings> data, TreeEntity tree = null)
		{
			BuildItemSettings item = new BuildItemSettings();
			item.entity = tree;
			item.frame = variation;
			item.direction = direction;
			item.tile = tile;
			item.sprite = sprite;
			item.position = position;
			item.dummy = true;
			// Dummies copy the parent's invalid flag, so the preview shows the same validity as
			// the item it belongs to.
			item.invalid = invalid;

			data.Add(item);
		}
	}
}
