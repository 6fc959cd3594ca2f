/*
 * Holds one UpgradeValues seeded from the base stats of a factory, warehouse or distribution
 * center. Each Calculate overload folds a list of expansions or upgrades into it. Nothing is reset
 * between calls, so calling an overload twice applies its items twice.
 */
using STVisual.Utility;
using Sweet_Transit.World.User;

namespace Sweet_Transit.Entity.Upgrades
{
    public class UpgradeCalculator
    {
        public UpgradeValues Upgrade_values { get; private set; }

        public UpgradeCalculator(FactorySettings settings, FactoryEntity entity)
        {
            Upgrade_values = new UpgradeValues(settings, entity);
        }

        public UpgradeCalculator(WarehouseEntity entity)
        {
            Upgrade_values = new UpgradeValues(entity);
        }

        public UpgradeCalculator(DistributionCenterEntity entity)
        {
            Upgrade_values = new UpgradeValues(entity);
        }

        public void Calculate(GrowArray<FactoryExpansionUser> items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                // Only connected expansions count. One that needs a road and has none is skipped
                // entirely.
                if (items[i].Connects)
                {
                    FactoryExpansionEntity expansion = (FactoryExpansionEntity)items[i].entity;
                    if (expansion.Needs_road && !items[i].Has_road) continue;
                    if (expansion.Requires.Entity != null)
                    {
                        // The number of required entities connected to this expansion sets the
                        // factor.
                        int count = items[i].GetConnecting(expansion.Requires.Entity);
                        if (count > 0)
                        {
                            // With Multiply_by_requirement and 3 connected requirements, the
                            // factor is 3; without it, any count above zero gives 1.
                            if (expansion.Multiply_by_requirement)
                            {
                                expansion.Apply(Upgrade_values, count);
                            }
                            else
                            {
                                expansion.Apply(Upgrade_values, 1);
                            }
                        }
                        else
                        {
                            // With no requirement connected, Apply is still called, but with
                            // factor 0.
                            expansion.Apply(Upgrade_values, 0);
                        }
                    }
                    else
                    {
                        // Expansions without a requirement always apply with factor 1.
                        expansion.Apply(Upgrade_values, 1);
                    }
                }
            }
        }

        public void Calculate(GrowArray<FactoryUpgradeEntity> items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                // Upgrades apply without conditions, with factor 1.
                items[i].Apply(Upgrade_values, 1);
            }
        }

        public void Calculate(GrowArray<WarehouseExpansionUser> items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                // Warehouse expansions only need to be connected, and their Apply takes no factor.
                if (items[i].Connects)
                {
                    ((WarehouseExpansionEntity)items[i].entity).Apply(Upgrade_values);
                }
            }
        }
    }
}
