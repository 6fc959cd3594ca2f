/*
 * Builds the tooltip for a wagon entity: the base entity tooltip is filled with train stats in the
 * constructor, then Get tries the cost and upkeep sections in that order.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.World;
using Sweet_Transit.World.User;

namespace Sweet_Transit.UIPresets.Tooltips
{
    public class WagonTooltip : EntityTooltip
    {
        protected WagonTooltip(WagonEntity entity): base(entity)
        {
            TrainStatsTooltip.FillTrainInfo(this, entity);
        }

        public static TooltipPreset Get(WagonEntity entity)
        {
            WagonTooltip tooltip = new WagonTooltip(entity);

            TryAttachCost(tooltip, entity);
            tooltip.TryAttachUpkeep(entity);

            return tooltip;
        }
    }
}
