/*
 * City-building mode for decorations that disables drag sizing, adds a variation control and
 * places a plantation dummy for each Growth entry of the entity alongside every placed item.
 */
using Microsoft.Xna.Framework;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Build
{
    public class BuildCityDecoration : BuildCityBuilding
    {
        private CityDecorationEntity entity;
        public BuildCityDecoration(BuildData build_data, CityDecorationEntity entity) : base(build_data, entity)
        {
            this.entity = entity;
            drag_size_limit = 0;
            build_data.build_cost_ui.AddVariation();
        }

        /// <summary>
        /// The base dummies are added first, then one plantation per Growth entry; an empty Growth
        /// array adds none.
        /// </summary>
        protected override void AddDummies(BuildData data, BuildItemSettings settings)
        {
            base.AddDummies(data, settings);
            for (int i = 0; i < entity.Growth.Length; i++)
                BuildPlantation.AddPlantation(data.Items, settings, entity.Growth[i]);
        }
    }
}
