/*
 * Places a warehouse and refuses placement once a warehouse already exists. Each frame it rebuilds
 * the cost list and marks the coverage circle around the first placed item. It also shows a tip
 * when that spot lies inside another building's block range. The control hints are added once in
 * the constructor, while Update redraws the cost lines after base.Update.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets;
using Sweet_Transit.World.User;
using STVisual;

namespace Sweet_Transit.World.Build
{
    public class BuildWarehouse : BuildStructure
    {
        private WarehouseEntity entity => (WarehouseEntity)base.entity;
        public override EntityWithIcon Entity => entity;

        public BuildWarehouse(BuildData build_data, WarehouseEntity entity) : base(build_data, entity, false, true, false) 
        {
            build_data.build_cost_ui.AddLMBToPlace();
            build_data.build_cost_ui.AddRMBToCancel();
            build_data.build_cost_ui.AddRotate();
        }

        public override void Update()
        {
            // The search runs before base.Update with a radius of Chunk_block_radius chunks in
            // world units, so the nearest blocking user is known when the tip is chosen below.
            BuildFactory.BlockUser block_user = BuildFactory.GetNearestBlockRange(build_data, true, (entity.Chunk_block_radius * Chunk.chunk_size));

            base.Update();

            build_data.Cost.Clear();
            build_data.build_cost_ui.AddItems(build_data.Items);
            build_data.build_cost_ui.AddRemoveItems(build_data.Remove_items);

            if (build_data.Items.Count == 0)
                return;

            // The first item's X and Z are packed into one vector with the coverage radius as the
            // third component. For example, Chunk_radius 2, range level 1 and a chunk size of 16
            // give 2 * 16 * (1 + 1) = 64.
            build_data.Building_range = new Vector3(build_data.Items[0].position.X, build_data.Items[0].position.Z, entity.Chunk_radius * Chunk.chunk_size * (Main.World.Limitations.ST_range_warehouse + 1));

            if (block_user.user != null && BuildTest.IsInBlockRange(build_data.Items[0].position, Main.World.build_data.Block_range))
            {
                string msg = Main.data.Localization.GetBuildMode("tip_too_close");
                build_data.build_cost_ui.SetDescription(msg.Replace("{name}", block_user.user.Cost_entity.Translated_name));
            }
        }

        public override void Apply()
        {
            base.Apply();

            // When a warehouse exists after placement and build mode is on, build mode is toggled.
            if (Main.World.warehouse != null && Main.World.Build_mode)
                Main.World.ToggleBuildMode();
        }

        protected override WorldUser Get(BuildItemSettings settings)
        {
            return new WarehouseUser(settings.tile, settings);
        }

        protected override void OnAddStructure(ref BuildItemSettings settings)
        {
            // The |= keeps any earlier invalid flag. Outside edit mode, placement is also refused
            // during a scenario tutorial.
            settings.invalid |= (Main.World.warehouse != null || !BuildTest.Structure(settings.tile, entity, settings.position, settings.direction, can_build_on_land, can_build_on_water) ||
                (!Main.World.edit_mode && Main.World.Tutorial is Tutorial.ScenarioSystem));
        }
    }
}
