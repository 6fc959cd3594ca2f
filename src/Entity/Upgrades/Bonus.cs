/*
 * Raises the bonus capacity of the one goods named by the definition's goods entry. OnLoadEnd
 * resolves that reference against the loaded data, and Calculate uses it afterwards.
 */
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using STVisual.DefReader;

namespace Sweet_Transit.Entity.Upgrades
{
    public class Bonus : Speed
    {
        public EntityReference<GoodsEntity> Goods { get; private set; }

        /* Constructor */

        public Bonus(DefValueArray definition) : base(definition)
        {
            Goods = new EntityReference<GoodsEntity>(definition.GetString("goods", ""));
        }

        /* Logic */

        public override void OnLoadEnd(Data data)
        {
            Goods.Get(data);
        }

        public override void Calculate(UpgradeValues values, float efficiency = 1)
        {
            // Efficiency is ignored here, so the full Amount goes to the flat value or to the
            // multiplier whatever value the caller passes.
            var g = values.GetBonus(Goods);
            if (Flat)
                g.capacity.flat += Amount;
            else
                g.capacity.multiplier += Amount;
        }
    }
}
