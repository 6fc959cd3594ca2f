/*
 * Builds a structure tooltip for a city hall. The constructor lists its storage via
 * ResidentialBuildingTooltip.GetStorage, then Get appends attractiveness and calls TryAttachUpkeep
 * in that order.
 */
using Sweet_Transit.Entity;

namespace Sweet_Transit.UIPresets.Tooltips
{
    public class CityHallTooltip : StructureTooltip
    {
        protected CityHallTooltip(CityHallEntity entity) : base(entity)
        {
            ResidentialBuildingTooltip.GetStorage(this, entity.Storage);
        }

        public static TooltipPreset Get(CityHallEntity entity)
        {
            CityHallTooltip cityh = new CityHallTooltip(entity);

            ResidentialBuildingTooltip.AddAttractiveness(cityh, entity.Attractiveness);
            cityh.TryAttachUpkeep(entity);

            return cityh;
        }
    }
}
