/*
 * Places expansion buildings within reach of the selected warehouse or distribution center and
 * attaches them to it. Update sets the allowed distance from the holder's type and counts the
 * holder's existing copies of this entity into copies. When the entity has a limit, CountCopies
 * adds the buildable placements on top and invalidates the ones past the limit. OnAddStructure
 * writes the holder's position into each item's buffer so that Apply finds the same holder again
 * through GetParent. Apply then attaches every buildable item and refreshes connections and the
 * warehouse HUD.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets.HudInfo;
using Sweet_Transit.World.User;
using STVisual;
using STVisual.Utility;
using System;

namespace Sweet_Transit.World.Build
{
    class BuildWarehouseExpansion : BuildStructure
    {
        /// <summary>
        /// Holds existing plus accepted copies of this entity for the current holder. Only
        /// Invalidate sets it back to zero.
        /// </summary>
        private int copies;
        private WarehouseExpansionEntity Entity_warehouse => (WarehouseExpansionEntity)base.entity;
        public override EntityWithIcon Entity => base.entity;

        public BuildWarehouseExpansion(BuildData build_data, WarehouseExpansionEntity entity) : base(build_data, entity, (entity.Limit != 1), true, false)
        {
            if (allow_drag)
                build_data.build_cost_ui.AddLMBToDrag();
            else
                build_data.build_cost_ui.AddLMBToPlace();

            build_data.build_cost_ui.AddRMBToCancel();
            build_data.build_cost_ui.AddRotate();
        }

        public override void Invalidate()
        {
            base.Invalidate();
            copies = 0;
        }

        public override void Update()
        {
            // Without a selected holder, nothing is counted or drawn.
            if ((Main.World.selected.User_parent is IWarehouseExpansionHolder holder) == false)
                return;

            if (holder is WarehouseUser warehouse)
            {
                // For example, Chunk_radius 2, range level 1 and a chunk size of 16 give a reach
                // of 2 * 16 * 2 = 64. Distribution centers use their radius without the range
                // factor.
                build_data.distance = warehouse.Entity.Chunk_radius * Chunk.chunk_size * (Main.World.Limitations.ST_range_warehouse + 1);
            }
            else if (holder is DistributionCenterUser distribution_center)
            {
                build_data.distance = distribution_center.Entity.Chunk_radius * Chunk.chunk_size;
            }

            GrowArrayRead<WarehouseExpansionUser> expansions = holder.Expansions;
            for (int i = 0; i < expansions.Count; i++)
            {
                if (expansions[i].entity == base.entity)
                {
                    copies++;
                }
            }

            // Existing copies are counted before base.Update, so they are part of the total shown
            // below.
            base.Update();

            // With a limit, the UI shows one line of counted copies against Limit instead of the
            // item list.
            if (Entity_warehouse.Limit > 0)
                build_data.build_cost_ui.AddItem(base.entity.Translated_name, copies, Entity_warehouse.Limit);
            else
                build_data.build_cost_ui.AddItems(build_data.Items);

            build_data.build_cost_ui.AddRemoveItems(build_data.Remove_items);
        }

        protected override WorldUser Get(BuildItemSettings settings)
        {
            // No world user is created here; expansions are attached to the holder in Apply
            // instead.
            return null;
        }

        public override void Apply()
        {
            IWarehouseExpansionHolder warehouse = GetParent();
            if (warehouse == null)
                return; 

            // The item list is taken before base.Apply, and items that cannot be built are
            // skipped.
            DynamicArray<BuildItemSettings> items = build_data.Items;
            base.Apply();

            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Can_build == false)
                    continue;

                warehouse.AddExpansionBuilding(items[i]);
                GenerateParticles(items[i]);
            }

            warehouse.ConnectionsOnBuild();
            HudInfoUI.UI.UpdateWarehouseInfo();
        }

        private IWarehouseExpansionHolder GetParent()
        {
            // Items carry the holder position written by OnAddStructure, so the holder is looked
            // up on that tile's locked object rather than on the current selection.
            if (build_data.Items[0].buffer is Vector3 buffer)
            {
                return WorldChunkHandler.GetUser(buffer).objects.Locked as IWarehouseExpansionHolder;
            }

            return Main.World.selected.User_parent as IWarehouseExpansionHolder;
        }

        protected override void AfterConnectionCheck()
        {
            if (Entity_warehouse.Limit > 0)
                CountCopies();
        }

        private void CountCopies()
        {
            // Sorting comes first, so that once the limit is reached every item from the stopping
            // index on is marked invalid. For example, a limit of 3 with 1 existing copy accepts
            // two buildable items and invalidates the rest.
            connection_checking.Sort();
            int i;
            for (i = 0; i < connection_checking.Count; i++)
            {
                if (connection_checking[i].Can_build == false)
                    continue;

                if (copies >= Entity_warehouse.Limit)
                    break;

                copies++;
            }

            for (int j = i; j < connection_checking.Count; j++)
            {
                connection_checking.MarkInvalid(j);
            }
        }

        protected override void OnAddStructure(ref BuildItemSettings settings)
        {
            if ((Main.World.selected.User_parent is IWarehouseExpansionHolder holder) == false)
            {
                settings.invalid = true;
                return;
            }

            settings.buffer = holder.Get_user.position;
            // Every tile of the footprint must lie within build_data.distance of the selected
            // holder.
            settings.invalid |= !BuildTest.LoopCanBuild(settings.tile, entity.Width, entity.Length, settings.direction, InRange);
        }

        private bool InRange(TileUser tile)
        {
            if (tile == null)
                return false;

            // A missing tile counts as out of range.
            return Vector3Utility.BlockDistance(tile.Position, Main.World.selected.User_parent.position) <= build_data.distance;
        }
    }
}
