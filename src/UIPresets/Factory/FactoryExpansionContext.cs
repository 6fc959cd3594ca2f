/*
 * Builds the context menu for a factory expansion as a list of stat rows: speed, capacity, amount,
 * workforce, rest speed and requirements. Every stat except requirements is computed from one
 * combined list of upgrades, gathered from each entity the expansion references.
 */
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Upgrades;
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.World.User;
using Sweet_Transit.UIPresets.Tooltips;

namespace Sweet_Transit.UIPresets.Factory
{
    /// <summary>
    /// Context menu preset for factory expansion user type.
    /// </summary>
    public class FactoryExpansionContext : ContextTemplate
    {
        /// <summary>
        /// Reference to user.
        /// </summary>
        private FactoryExpansionUser user;

        /// <summary>
        /// Construct preset.
        /// </summary>
        /// <param name="user">Reference to user.</param>
        public FactoryExpansionContext(FactoryExpansionUser user)
        {
            this.user = user;
            Construct(user.entity.Translated_name, user.entity, 1);
        }

        /// <summary>
        /// Get context body.
        /// </summary>
        /// <returns>COntrol body.</returns>
        protected override IControl GetBody()
        {
            ContextList upgrade_list = new ContextList();
            // Upgrades from all referenced entities are gathered into one flat list, in order.
            GrowArray<IUpgrade> upgrades = new GrowArray<IUpgrade>(8);
            FactoryExpansionEntity entity = (FactoryExpansionEntity)user.entity;
            for (int i = 0; i < entity.Upgrades.Length; i++)
            {
                for (int j = 0; j < entity.Upgrades[i].Entity.Upgrades.Length; j++)
                {
                    upgrades.Add(entity.Upgrades[i].Entity.Upgrades[j]);
                }
            }
            int amount;
            // With a required entity, amount is the number of connected ones. Unless
            // Multiply_by_requirement is set, any positive count becomes 1, so 3 connected gives 1
            // and 0 stays 0. Without a requirement, amount is 1.
            if (entity.Requires.Entity != null)
            {
                amount = user.GetConnecting(entity.Requires.Entity);
                if (!entity.Multiply_by_requirement && amount > 0) amount = 1;
            }
            else amount = 1;
            FactoryExpansionTooltip.GetSpeed(upgrade_list, upgrades);
            FactoryExpansionTooltip.GetCapacity(upgrade_list, upgrades, LabelPresets.Color_gold);
            FactoryExpansionTooltip.GetAmount(upgrade_list, upgrades, LabelPresets.Color_gold, amount);
            // Workforce is always shown with a multiplier of 1, independent of amount.
            FactoryExpansionTooltip.GetWorkforce(upgrade_list, upgrades, LabelPresets.Color_gold, 1);
            FactoryExpansionTooltip.GetRestSpeed(upgrade_list, upgrades);
            FactoryExpansionTooltip.GetRequires(upgrade_list, (FactoryExpansionEntity)user.entity, false);

            return upgrade_list.GetControl();
        }
    }
}
