/*
 * Pairs a goods reference with a capacity, read from one child of a definition. GetArray builds
 * one per child, and OnLoadEnd resolves the goods once all data exists.
 */
using STVisual.DefReader;
using System;

namespace Sweet_Transit.Entity
{
    public class BonusEntity
    {
        public EntityReference<GoodsEntity> Goods { get; private set; }
        public int Capacity { get; private set; }

        public BonusEntity(DefValueArray definition)
        {
            // The goods name comes from the node's own name, trimmed, rather than from a value
            // inside it.
            Goods = new EntityReference<GoodsEntity>(definition.Name.Trim());
            Capacity = definition.GetInt("capacity", 10);
        }

        public static BonusEntity[] GetArray(DefValueArray definition)
        {
            // Returns null rather than an empty array when the section is missing or has no
            // children, so callers must test for null.
            if (definition == null || definition.Children.Count == 0)
                return null;

            BonusEntity[] bonus = new BonusEntity[definition.Children.Count];

            for (int i = 0; i < bonus.Length; i++)
                bonus[i] = new BonusEntity(definition.Children[i]);

            return bonus;
        }

        public void OnLoadEnd(GameData.Data data)
        {
            Goods.Get(data);
        }
    }
}
