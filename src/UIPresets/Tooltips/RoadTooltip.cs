/*
 * Adds a line to the entity tooltip giving the road's movement range as a percentage; Get then
 * attaches upkeep.
 */
using STMG.UI.Control;
using System;

namespace Sweet_Transit.UIPresets.Tooltips
{
    public class RoadTooltip : EntityTooltip
    {
        protected RoadTooltip(Entity.RoadEntity entity) : base(entity)
        {
            string str = Main.data.Localization.GetBuildMode("movement_range");
            // The cast truncates: a Range_factor of 1.25 shows 125, and 0.999 shows 99.
            str = str.Replace("{range}", ((int)(entity.Range_factor * 100)).ToString());
            AddLine(str);
        }

        public static TooltipPreset Get(Entity.RoadEntity entity)
        {
            RoadTooltip preset = new(entity); 
            preset.TryAttachUpkeep(entity);
            return preset;
        }
    }
}
