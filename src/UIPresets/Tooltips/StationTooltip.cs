/*
 * Adds the road range in tiles to the structure tooltip for a station; Get then attaches upkeep.
 */
using Sweet_Transit.Entity;
using STMG.UI.Control;
using System;

namespace Sweet_Transit.UIPresets.Tooltips
{
    public class StationTooltip : StructureTooltip
    {
        protected StationTooltip(StationEntity entity) : base(entity)
        {
            GetRoadRange(this, entity.Road_range);
        }

        public static TooltipPreset Get(StationEntity entity)
        {
            StationTooltip preset = new(entity);
            preset.TryAttachUpkeep(entity);
            return preset;
        }
        /// <summary>
        /// Public and static so other tooltips, such as the service building one, add the same
        /// line; the range goes into {range} as a plain integer.
        /// </summary>
        public static void GetRoadRange(TooltipPreset tooltip, int range)
        {
            //Road distance
            string str = Main.data.Localization.GetBuildMode("movement_range_tiles");
            str = str.Replace("{range}", range.ToString());
            tooltip.AddLine(str);
        }
    }
}
