/*
 * Extends the entity tooltip with the footprint as width x length, such as "3x2" for width 3 and
 * length 2, then attaches upkeep in Get.
 */
using Sweet_Transit.Entity;

namespace Sweet_Transit.UIPresets.Tooltips
{
    public class StructureTooltip : EntityTooltip
    {
        protected StructureTooltip(StructureEntity entity) : base(entity)
        {
            AddLine($"{entity.Width}x{entity.Length}");
        }

        public static TooltipPreset Get(StructureEntity entity)
        {
            StructureTooltip preset = new(entity);
            preset.TryAttachUpkeep(entity);
            return preset;
        }
    }
}
