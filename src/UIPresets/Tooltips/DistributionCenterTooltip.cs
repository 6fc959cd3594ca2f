/*
 * Builds a structure tooltip for a distribution center. The constructor lists its storage through
 * FactoryTooltip.GetStorage, and Get then calls TryAttachUpkeep before returning it.
 */
using Sweet_Transit.Entity;

namespace Sweet_Transit.UIPresets.Tooltips
{
    class DistributionCenterTooltip : StructureTooltip
    {
        protected DistributionCenterTooltip(DistributionCenterEntity entity) : base(entity)
        {
            FactoryTooltip.GetStorage(this, entity.Storage);
        }

        public static TooltipPreset Get(DistributionCenterEntity entity)
        {
            DistributionCenterTooltip distcentertp = new DistributionCenterTooltip(entity);
            distcentertp.TryAttachUpkeep(entity);
            return distcentertp;
        }
    }
}
