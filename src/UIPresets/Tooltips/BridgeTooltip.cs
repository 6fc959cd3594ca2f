/*
 * Builds an entity tooltip for rail and road bridges: the constructor adds one localized length
 * line with {min} and {max} replaced by the entity's length limits, and each Get then calls
 * TryAttachUpkeep.
 */
using Sweet_Transit.Entity;

namespace Sweet_Transit.UIPresets.Tooltips
{
    public class BridgeTooltip : EntityTooltip
    {
        protected BridgeTooltip(EntityWithIcon entity, int min_length, int max_length) : base(entity)
        {
            AddSize(min_length, max_length);
        }

        public static TooltipPreset Get(RailBridgeEntity entity)
        {
            BridgeTooltip tp = new BridgeTooltip(entity, entity.Min_length, entity.Max_length);
            tp.TryAttachUpkeep(entity);
            return tp;
        }
        /// <summary>
        /// Does the same work as the RailBridgeEntity overload, reading Min_length and Max_length
        /// from a BridgeEntity.
        /// </summary>
        public static TooltipPreset Get(BridgeEntity entity)
        {
            BridgeTooltip tp = new BridgeTooltip(entity, entity.Min_length, entity.Max_length);
            tp.TryAttachUpkeep(entity);
            return tp;
        }
        private void AddSize(int min_length, int max_length)
        {
            string text = Main.data.Localization.GetBuildMode("bridge_length").
                Replace("{min}", min_length.ToString()).Replace("{max}", max_length.ToString());

            AddLine(text, 50);
        }
    }
}
