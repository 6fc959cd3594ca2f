/*
 * Base speed upgrade. It adds Amount times efficiency to either the flat part or the multiplier of
 * an UpgradeValues target. Subclasses override Calculate to send the same amount to other targets.
 */
using Sweet_Transit.GameData;
using STVisual.DefReader;

namespace Sweet_Transit.Entity.Upgrades
{
    public class Speed : IUpgrade
    {
        public bool Flat { get; private set; }
        public float Amount { get; private set; }

        protected Speed(float amount)
        {
            Amount = amount;
            // Instances built in code are always flat.
            Flat = true;
        }

        internal Speed(DefValueArray definition)
        {
            // Definitions default to flat with amount 0.
            Flat = definition.GetBool("flat", true);
            Amount = definition.GetFloat("amount", 0);
        }

        public virtual void OnLoadEnd(Data data)
        {
        }

        public virtual void Calculate(UpgradeValues values, float efficiency = 1)
        {
            // Additions stack: with base speed 10, a flat +2 and a multiplier upgrade of 0.2 at
            // efficiency 0.5 give (10+2)×1.1 = 13.2.
            if (Flat) values.Speed.flat += Amount * efficiency;
            else values.Speed.multiplier += Amount * efficiency;
        }

        public void AddAmount(float amount)
        {
            Amount += amount;
        }
    }
}
