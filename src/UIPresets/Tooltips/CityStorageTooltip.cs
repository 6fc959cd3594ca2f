/*
 * Builds a structure tooltip for a city storage building. It adds, in order, a localized
 * commercial-limit line with {count} replaced by Commercial_limit, then its storage, its road
 * range, attractiveness and, from Get, TryAttachUpkeep.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;

namespace Sweet_Transit.UIPresets.Tooltips
{
    public class CityStorageTooltip : StructureTooltip
    {
        protected CityStorageTooltip(CityStorageEntity entity) : base(entity)
        {
            AddLine(Main.data.Localization.GetCityUI("commercial_limit").Replace("{count}", entity.Commercial_limit.ToString()));
            ResidentialBuildingTooltip.GetStorage(this, entity.Storage);
            StationTooltip.GetRoadRange(this, entity.Road_range);
        }

        public static TooltipPreset Get(CityStorageEntity entity)
        {
            CityStorageTooltip ware = new CityStorageTooltip(entity);

            ResidentialBuildingTooltip.AddAttractiveness(ware, entity.Attractiveness);
            ware.TryAttachUpkeep(entity);

            return ware;
        }
    }
}
