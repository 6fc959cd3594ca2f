/*
 * Changes power production or power consumption, as a flat addition or as a multiplier. The
 * production and flat entries choose which, and both default to true. Amount is read as a power
 * value into a long. OnLoadEnd does nothing because there is no reference to resolve.
 */
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using STVisual.DefReader;

namespace Sweet_Transit.Entity.Upgrades
{
    public class Electricity : IUpgrade
    {
        public bool Flat { get; private set; }
        public long Amount { get; private set; }
        public bool Production { get; private set; }

        /* Constructor */

        internal Electricity(DefValueArray definition)
        {
            Flat = definition.GetBool("flat", true);
            Amount = definition.GetPower("amount");
            Production = definition.GetBool("production", true);
        }

        /* Logic */

        public virtual void OnLoadEnd(Data data)
        {
        }

        public virtual void Calculate(UpgradeValues values, float efficiency = 1)
        {
            if (Production)
            {
                if (Flat)
                {
                    // The flat sum is a long, so the product is computed in double and truncated.
                    // Amount 1000 at efficiency 0.75 adds 750, and a product of 0.9 adds 0.
                    values.Power_production.flat += (long)(Amount * (double)efficiency);
                }
                else
                {
                    // The multiplier takes the float product of Amount and efficiency, with no
                    // truncation.
                    values.Power_production.multiplier += Amount * efficiency;
                }
            }
            else
            {
                if (Flat)
                {
                    // Same truncation as for production: the double product is cut to a whole long
                    // before it is added.
                    values.Power_consumption.flat += (long)(Amount * (double)efficiency);
                }
                else
                {
                    values.Power_consumption.multiplier += Amount * efficiency;
                }
            }
        }
    }
}
