/*
 * Builds a structure tooltip for a city decoration. The constructor adds its storage, then Get
 * appends attractiveness and calls TryAttachUpkeep, so the lines appear in that order.
 */
using Sweet_Transit.Entity;

namespace Sweet_Transit.UIPresets.Tooltips
{
    class CityDecorationTooltip : StructureTooltip
    {
        protected CityDecorationTooltip(CityDecorationEntity entity) : base(entity)
        {
            ResidentialBuildingTooltip.GetStorage(this, entity.Storage);
        }

        public static TooltipPreset Get(CityDecorationEntity entity)
        {
            CityDecorationTooltip cityh = new CityDecorationTooltip(entity);

            ResidentialBuildingTooltip.AddAttractiveness(cityh, entity.Attractiveness);
            cityh.TryAttachUpkeep(entity);

            return cityh;
        }
    }
}
