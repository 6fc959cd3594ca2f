/*
 * Amount of one goods type used as a cost, parsed from a named value. GetArray reads every value
 * either directly or under a "Goods" child, and checks the sign unless negatives are allowed. Add
 * changes Amount in place after loading.
 */
using STVisual.DefReader;
using Sweet_Transit.GameData;

namespace Sweet_Transit.Entity.Goods
{
    public class GoodsCost
    {
        public EntityReference<GoodsEntity> Goods { get; private set; }
        public float Amount { get; private set; }

        public GoodsCost(DefValue value, bool can_be_negative)
        {
            Goods = new EntityReference<GoodsEntity>(value.name);
            Amount = value.GetFloat();
            // Zero is rejected along with negatives. Because GetArray defaults can_be_negative to
            // true, the check only applies when a caller turns it off.
            if (Amount <= 0 && !can_be_negative) throw new LoadingException("Goods cost cannot be <= 0.");
        }

        public GoodsCost(EntityReference<GoodsEntity> goods, float amount)
        {
            Goods = goods;
            Amount = amount;
        }

        /// <summary>
        /// Get an array of required goods of a factory.
        /// </summary>
        public static GoodsCost[] GetArray(DefValueArray definition, bool in_goods = true, bool can_be_negative = true)
        {
            if (definition == null) return new GoodsCost[0];
            if (in_goods)
            {
                // With in_goods, costs live under a "Goods" child. If either the definition or
                // that child is missing, an empty array comes back.
                definition = definition.GetChild("Goods");
                if (definition == null) return new GoodsCost[0];
            }
            var array = new GoodsCost[definition.Values.Count];
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = new GoodsCost(definition.Values[i], can_be_negative);
            }
            return array;
        }

        public virtual void OnLoadEnd(Data data)
        {
            Goods.Get(data);
        }

        /// <summary>
        /// Adds amount from goods needed.
        /// </summary>
        public void Add(float amount)
        {
            // Changes this instance in place; a negative amount lowers the cost.
            Amount += amount;
        }
    }
}
