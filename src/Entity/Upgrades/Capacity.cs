/*
 * Adds to the storage capacity of one goods, on the output side or the input side. The
 * constructors differ only in where the goods and side come from: a definition entry, the
 * definition node's own name, an existing goods container, or direct values. OnLoadEnd resolves
 * the goods reference against the loaded data before Calculate picks the input or output entry in
 * UpgradeValues and adds Amount to its capacity.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using STVisual.DefReader;

namespace Sweet_Transit.Entity.Upgrades
{
    public class Capacity : Speed
    {
        public bool Output { get; private set; }

        public EntityReference<GoodsEntity> Goods { get; private set; }

        /* Constructor */

        internal Capacity(DefValueArray definition) : base(definition)
        {
            Output = definition.GetBool("output");
            Goods = new EntityReference<GoodsEntity>(definition.GetString("goods", ""));
        }

        public Capacity(DefValueArray definition, bool output) : base(definition)
        {
            Output = output;
            // Here the goods is named by the definition node itself, as with each child of a
            // Storage list.
            Goods = new EntityReference<GoodsEntity>(definition.Name);
        }

        /// <summary>
        /// Output is not set here, so it keeps its default of false and Calculate adds to the input
        /// side. The goods reference is taken from the container.
        /// </summary>
        public Capacity(GoodsContainerEntity storage) : base(storage.Capacity)
        {
            Goods = storage.Goods;
        }

        public Capacity (float amount, bool output, GoodsEntity goods) : base(amount)
        {
            Output = output;
            Goods = new EntityReference<GoodsEntity>(goods);
        }

        /* Logic */

        public override void OnLoadEnd(Data data)
        {
            Goods.Get(data);
        }

        public override void Calculate(UpgradeValues values, float efficiency = 1)
        {
            // Efficiency is not applied here, whereas Amount scales by it.
            var g = Output ? values.GetOutput(Goods) : values.GetInput(Goods);
            if (Flat)
                g.capacity.flat += Amount;
            else
                g.capacity.multiplier += Amount;
        }
    }
}
