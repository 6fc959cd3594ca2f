/*
 * One good that a building consumes, parsed from a definition child whose name is the goods name.
 * GetArray builds every entry and subtracts each entry's Unlocks from the caller's max_unlocks
 * budget, throwing when the budget goes below zero. OnLoadEnd must run after all data is loaded,
 * to resolve the goods reference by name.
 */
using STVisual.DefReader;
using Sweet_Transit.GameData;
using System;

namespace Sweet_Transit.Entity.Goods
{
    public class GoodsConsumption
    {
        public EntityReference<GoodsEntity> Goods { get; private set; }
        public int Consumes { get; private set; }
        /// <summary>
        /// The number of inhabitants unlocked by this goods.
        /// </summary>
        public int Unlocks { get; private set; }
        public int Tax { get; private set; }
        public float Happiness_missing { get; private set; }

        public GoodsConsumption(DefValueArray definition)
        {
            Goods = new EntityReference<GoodsEntity>(definition.Name);
            Consumes = definition.GetInt("consumes", 0);
            // Defaults to unlocking 1 inhabitant. Zero is accepted; a negative value is rejected
            // once all fields are read.
            Unlocks = definition.GetInt("unlocks", 1);
            Tax = definition.GetInt("tax", 0);
            Happiness_missing = definition.GetFloat("happiness_missing", 0);
            if (Unlocks < 0)
            {
                throw new Exception("GoodsNeeded cannot unlock negative number of inhabitants.");
            }
        }

        public void OnLoadEnd(Data data)
        {
            Goods.Get(data);
        }

        public static GoodsConsumption[] GetArray(DefValueArray definition, ref int max_unlocks)
        {
            // A null or childless definition returns before max_unlocks is touched.
            if (definition == null || definition.Children.Count == 0) return new GoodsConsumption[0];
            var array = new GoodsConsumption[definition.Children.Count];
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = new GoodsConsumption(definition.Children[i]);
                // The budget is shared through ref. With max_unlocks 10 and entries unlocking 4
                // and 5, the caller gets 1 back. With 4 and 7 the total reaches -1 and the method
                // throws after building every entry, leaving the caller's value already lowered.
                max_unlocks -= array[i].Unlocks;
            }
            if (max_unlocks < 0)
            {
                throw new Exception("GoodsNeeded unlocks more inhabitants than the building supports.");
            }
            return array;
        }
    }
}
