/*
 * Upgradable capacity and amount for one goods type, each stored as a flat value and a multiplier.
 * The constructors seed these from a factory goods entry, a bonus, a plain container or nothing.
 * The Goods reference is cast to GoodsEntity, so it must already be resolved.
 */
using Sweet_Transit.Entity.Goods;

namespace Sweet_Transit.Entity.Upgrades
{
    public class GoodsValues
    {
        internal GoodsEntity Goods { get; private set; }

        internal UpgradeFlatMultValue capacity;
        internal UpgradeFlatMultValue amount;

        public GoodsValues(FactoryGoodsEntity entity)
        {
            this.Goods = (GoodsEntity)entity.Goods;
            capacity = new UpgradeFlatMultValue(entity.Capacity);
            amount = new UpgradeFlatMultValue(entity.Amount);
        }

        public GoodsValues(BonusEntity entity)
        {
            this.Goods = (GoodsEntity)entity.Goods;
            capacity = new UpgradeFlatMultValue(entity.Capacity);
            // A bonus takes its amount from the goods' own Bonus_consumption_rate, not from the
            // bonus entry.
            amount = new UpgradeFlatMultValue(entity.Goods.Entity.Bonus_consumption_rate);
        }

        public GoodsValues(GoodsContainerEntity entity)
        {
            this.Goods = (GoodsEntity)entity.Goods;
            capacity = new UpgradeFlatMultValue(entity.Capacity);
            // Storage containers have only a capacity, so amount starts at 0.
            amount = new UpgradeFlatMultValue(0);
        }

        /// <summary>
        /// Used when an upgrade targets goods that are not listed yet: UpgradeValues.Get creates
        /// and adds this zero-based entry.
        /// </summary>
        public GoodsValues(GoodsEntity goods)
        {
            Goods = goods;
            capacity = new UpgradeFlatMultValue(0);
            amount = new UpgradeFlatMultValue(0);
        }
    }
}
