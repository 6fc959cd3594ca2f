/*
 * Build mode for buildings placed around a city hall. Range is the hall's build distance, and each
 * valid placement stores the hall's position in its buffer. GetParent first resolves the hall from
 * that stored position, so replays reach the right hall even if another or none is selected. It
 * falls back to the selected hall. Apply registers the buildable items with that hall and
 * refreshes its connections.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Build
{
    public class BuildCityBuilding : BuildStructure
    {
        private CityBuildingEntity building_entity;

        public override EntityWithIcon Entity => entity;

        /// <summary>
        /// The third base argument is false only for service buildings. Commercial buildings that
        /// need water cannot be dragged, may be placed on water and must start on land.
        /// </summary>
        public BuildCityBuilding(BuildData build_data, CityBuildingEntity entity) : base(build_data, entity, !(entity is ServiceBuildingEntity), true)
        {
            building_entity = entity;
            drag_size_limit = 2;
            if (entity is CommercialBuildingEntity commercial && commercial.Needs_water)
            {
                allow_drag = false;
                can_build_on_water = true;
                starts_at_land = true;
            }

            // The LMB hint follows allow_drag, so a water-bound commercial building shows the
            // place hint instead of the drag hint.
            if (allow_drag) build_data.build_cost_ui.AddLMBToDrag();
            else build_data.build_cost_ui.AddLMBToPlace();
            build_data.build_cost_ui.AddRMBToCancel();
            build_data.build_cost_ui.AddRotate();
        }

        public override void Invalidate()
        {
            base.Invalidate();
        }

        public override void Update()
        {
            // Nothing updates unless the selection's parent is a city hall. Its build distance is
            // set before base.Update so InRange checks use it.
            if (Main.World.selected.User_parent is not CityHallUser city_hall) return;
            build_data.distance = city_hall.GetBuildDistance();
            base.Update();
            build_data.build_cost_ui.AddItems(build_data.Items, false);
            build_data.build_cost_ui.AddRemoveItems(build_data.Remove_items);
        }

        public override void Apply()
        {
            // Without a resolvable city hall nothing is applied, not even base.Apply.
            CityHallUser city_hall = GetParent();
            if (city_hall == null) return;

            var items = build_data.Items;
            base.Apply();
            // Only items that can build are added to the hall and get particles; the rest were
            // still passed through base.Apply.
            for (int i = 0; i < items.Count; i++)
                if (items[i].Can_build)
                { 
                    city_hall.AddBuilding(items[i]);
                    GenerateParticles(items[i]);
                }

            city_hall.ConnectionsOnBuild();
            // Specialization is recomputed only when commercial buildings were placed.
            if (entity is CommercialBuildingEntity) city_hall.UpdateSpecialization();
        }

        public override void ValidateItems()
        {
            base.ValidateItems();
            // When no parent hall can be found, every item is marked invalid after base
            // validation.
            if (GetParent() == null)
                for (int i = 0; i < build_data.Items.Count; i++)
                    build_data.Items.Items[i].invalid = true;
        }

        protected override WorldUser Get(BuildItemSettings settings)
        {
            return null;
        }

        protected override void OnAddStructure(ref BuildItemSettings settings)
        {
            // Items already invalid are left untouched and get no hall position in their buffer.
            if (settings.invalid) return;
            if (Main.World.selected.User_parent is not CityHallUser city_hall) return;

            // Every footprint tile must lie within build_data.distance blocks of the selected
            // hall. The hall position stored in the buffer is read later by GetParent and
            // RemoveAction.
            settings.invalid = !BuildTest.LoopCanBuild(settings.tile, entity.Width, entity.Length, settings.direction, InRange);
            settings.buffer = city_hall.position;
        }

        private bool InRange(TileUser tile)
        {
            return tile.Position.BlockDistance(Main.World.selected.User_parent.position) <= build_data.distance;
        }

        /// <summary>
        /// Only the first item's buffer is consulted, so all items in one operation are assigned to
        /// the same hall.
        /// </summary>
        protected CityHallUser GetParent()
        {
            if (build_data.Items[0].buffer is Vector3 position)
                return WorldChunkHandler.GetUser(position).objects.Locked as CityHallUser;
            return Main.World.selected.User_parent as CityHallUser;
        }
    }
}
