/*
 * Goods type with a capacity and an optional graphics reference. It is built from a named child
 * block (with a "capacity" key) or from a plain named value whose value is the capacity.
 * References hold names until OnLoadEnd resolves them against the loaded Data.
 */
using STVisual.DefReader;
using Sweet_Transit.GameData;

namespace Sweet_Transit.Entity.Goods
{
    public class GoodsContainerEntity
    {
        public EntityReference<GoodsEntity> Goods { get; private set; }
        public EntityReference<CargoDrawEntity> Graphics { get; private set; }
        public int Capacity { get; private set; }

        public GoodsContainerEntity(DefValueArray definition)
        {
            Goods = new EntityReference<GoodsEntity>(definition.Name);
            Capacity = definition.GetInt("capacity", 0);
            string g = definition.GetString("graphics", null);
            // Graphics stays null without a "graphics" key, and in both other constructors as
            // well, so OnLoadEnd has to check it.
            if (g != null) Graphics = new EntityReference<CargoDrawEntity>(g);
        }

        public GoodsContainerEntity(DefValue value)
        {
            Goods = new EntityReference<GoodsEntity>(value.name);
            // In the value form the name picks the goods and the value itself is the capacity.
            Capacity = value.GetInt();
        }

        public GoodsContainerEntity(GoodsEntity goods, int capacity)
        {
            Goods = new EntityReference<GoodsEntity>(goods);
            Capacity = capacity;
        }

        /// <summary>
        /// Reads the definition's child blocks, one entry per child.
        /// </summary>
        public static GoodsContainerEntity[] GetArray(DefValueArray definition)
        {
            if (definition == null) return new GoodsContainerEntity[0];
            var array = new GoodsContainerEntity[definition.Children.Count];
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = new GoodsContainerEntity(definition.Children[i]);
            }
            return array;
        }

        /// <summary>
        /// Reads the definition's plain values, not its child blocks, one entry per named value.
        /// </summary>
        public static GoodsContainerEntity[] GetArrayValues(DefValueArray definition)
        {
            if (definition == null) return new GoodsContainerEntity[0];
            var array = new GoodsContainerEntity[definition.Values.Count];
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = new GoodsContainerEntity(definition.Values[i]);
            }
            return array;
        }

        /// <summary>
        /// Call after all data is loaded. It resolves the goods reference and, when present, the
        /// graphics reference.
        /// </summary>
        public virtual void OnLoadEnd(Data data)
        {
            Goods.Get(data);
            if (Graphics != null) Graphics.Get(data);
        }
    }
}
