/*
 * Goods container entry (goods type and capacity) that also carries an amount per production,
 * which defaults to 1 when read from a definition. The two array builders build one entry per
 * definition child. They differ only when the definition is missing: one returns an empty array,
 * the other the caller's fallback.
 */
using STVisual.DefReader;

namespace Sweet_Transit.Entity.Goods
{
    public class FactoryGoodsEntity : GoodsContainerEntity
    {
        public float Amount { get; private set; }

        public FactoryGoodsEntity(DefValueArray definition) : base(definition)
        {
            // A missing "amount" key gives 1, not 0.
            Amount = definition.GetFloat("amount", 1);
        }

        public FactoryGoodsEntity(GoodsEntity goods, int capacity, float amount) : base(goods, capacity)
        {
            Amount = amount;
        }

        public static FactoryGoodsEntity[] GetFactoryArray(DefValueArray definition)
        {
            if (definition == null) return new FactoryGoodsEntity[0];
            var array = new FactoryGoodsEntity[definition.Children.Count];
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = new FactoryGoodsEntity(definition.Children[i]);
            }
            return array;
        }

        public static FactoryGoodsEntity[] GetFactoryArray(DefValueArray definition, FactoryGoodsEntity[] fallback)
        {
            // A null definition returns the fallback array itself rather than a copy. An existing
            // definition with no children still gives an empty array.
            if (definition == null) return fallback;
            var array = new FactoryGoodsEntity[definition.Children.Count];
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = new FactoryGoodsEntity(definition.Children[i]);
            }
            return array;
        }
    }
}
