/*
 * Adds to the amount of one goods, on the output side when Output is set and on the input side
 * otherwise. The constructors hand everything to Capacity, and only Calculate differs from it.
 */
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using STVisual.DefReader;

namespace Sweet_Transit.Entity.Upgrades
{
    public class Amount : Capacity
    {
        /* Constructor */

        internal Amount(DefValueArray definition) : base(definition)
        {
        }

        public Amount(float amount, bool output, GoodsEntity goods) : base(amount, output, goods)
        {
        }

        /* Logic */

        public override void Calculate(UpgradeValues values, float efficiency = 1)
        {
            // Unlike Capacity, Amount is scaled by efficiency. For example, Amount 2 at efficiency
            // 0.5 adds 1 to the flat value or to the multiplier.
            var g = Output ? values.GetOutput(Goods) : values.GetInput(Goods);
            if (Flat)
                g.amount.flat += Amount * efficiency;
            else
                g.amount.multiplier += Amount * efficiency;
        }
    }
}
