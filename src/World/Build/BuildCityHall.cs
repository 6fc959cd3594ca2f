/*
 * Build mode for a single city hall. Update looks for the nearest user within the chunk block
 * radius and publishes the new hall's range circle. It shows a too-close tip when that user exists
 * and the placement lies in the block range. Apply refreshes station capacity afterwards, and
 * placement is refused once the city count reaches its limit.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Build
{
    public class BuildCityHall : BuildStructure
    {
        public override EntityWithIcon Entity => entity;

        public BuildCityHall(BuildData build_data, CityHallEntity entity) : base(build_data, entity, false, true)
        {
            build_data.build_cost_ui.AddLMBToPlace();
            build_data.build_cost_ui.AddRMBToCancel();
            build_data.build_cost_ui.AddRotate();

            TryToSelect(entity.Build_next);
        }

        public override void Update()
        {
            var entity = (CityHallEntity)this.entity;
            // The search radius is Chunk_block_radius chunks converted to tiles with
            // Chunk.chunk_size.
            var user = BuildFactory.GetNearestBlockRange(build_data, false, entity.Chunk_block_radius * Chunk.chunk_size);

            base.Update();
            build_data.build_cost_ui.AddItems(build_data.Items, false);
            build_data.build_cost_ui.AddRemoveItems(build_data.Remove_items);

            // Returns before reading Items[0], so the range circle and tip need at least one item.
            if (build_data.Items.Count == 0) return;
            // Building_range packs the item's X and Z with a radius in its third component. That
            // radius is Chunk_radius chunks scaled by (ST_range_settlement + 1), so a setting of 0
            // gives the plain radius and 1 doubles it.
            build_data.Building_range = new Vector3(build_data.Items[0].position.X, build_data.Items[0].position.Z, entity.Chunk_radius * Chunk.chunk_size * (Main.World.Limitations.ST_range_settlement + 1f));

            if (user.user != null && BuildTest.IsInBlockRange(build_data.Items[0].position, Main.World.build_data.Block_range))
            {
                string _closeTo = Main.data.Localization.GetBuildMode("tip_too_close");
                // The {name} placeholder in the localized tip is replaced with the nearby user's
                // translated cost-entity name.
                build_data.build_cost_ui.SetDescription(_closeTo.Replace("{name}", user.user.Cost_entity.Translated_name));
            }
        }

        public override void Apply()
        {
            base.Apply();
            Main.World.UpdateStationCapacity();
        }

        protected override void OnAddStructure(ref BuildItemSettings settings)
        {
            // Placement is marked invalid once cities.count equals byte.MaxValue (255).
            if (Main.World.cities.count == byte.MaxValue)
                settings.invalid = true;
        }
        protected override WorldUser Get(BuildItemSettings settings)
        {
            return new CityHallUser(settings.tile, settings);
        }
    }
}
