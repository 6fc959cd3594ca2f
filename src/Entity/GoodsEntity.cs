/*
 * Defines a good with its fuel amount, stamp rate, chart colour, bonus and the crafting chains
 * that produce it. Load reads the values and builds the chains, OnLoadEnd resolves each chain's
 * item references and layout, and Unlock flags the good in the world's threshold state.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STVisual.DefReader;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using Sweet_Transit.UIPresets;

namespace Sweet_Transit.Entity
{
    public class GoodsEntity : EntityWithIcon
    {
        /// <summary>
        /// Item chains describe how an item can be made.
        /// All at the same level are possible to be used, go right for the next column.
        /// </summary>
        public ItemChain[] Chains;

        public int Fuel_amount
        {
            get; private set;
        }

        public float Stamps_per_tile
        {
            get; private set;
        }

        /// <summary>
        /// Alias for Threshold_id, the index Unlock uses into the world's goods flags.
        /// </summary>
        public int Type_id
        {
            get => Threshold_id;
            set => Threshold_id = value;
        }

        public Color Chart_color
        {
            get; private set;
        }

        public float Bonus
        {
            get; private set;
        }

        /// <summary>
        /// The bonus ammount taken per 1000 tiles travelled
        /// </summary>
        public float Bonus_consumption_rate
        {
            get; private set;
        }

        public override void Load(DefValueArray definition, Data data)
        {
            base.Load(definition, data);

            Fuel_amount = definition.GetInt("fuel_amount");
            Stamps_per_tile = definition.GetFloat("stamps_per_tile");
            Chains = ItemChain.GetArray(definition.GetChild("Chains"));
            Chart_color = DefValueUtility.GetColor(definition, "chart_color");
            Bonus = definition.GetFloat("bonus");

            // Stored per 1000 tiles: the default 1 becomes 1000, and 0.25 becomes 250.
            Bonus_consumption_rate = definition.GetFloat("bonus_consumption_rate", 1) * 1000;
        }

        public override void OnLoadEnd(Data data)
        {
            base.OnLoadEnd(data);

            // Chains is null when the definition has no Chains child or that child is empty.
            if (Chains != null)
            {
                for (int i = 0; i < Chains.Length; i++)
                {
                    Chains[i].OnLoadEnd(data);
                }
            }
        }

        public void Unlock()
        {
            // Indexes by Threshold_id, which must lie within the world's Goods array.
            Main.World.threshold.Goods[Threshold_id] = true;
        }
    }
}
