/*
 * Adds build, removal and upkeep costs to an icon entity, each made of goods amounts plus a coin
 * amount read from the same definition block. Load reads the values, and OnLoadEnd resolves the
 * goods in every cost. The upkeep methods add or remove this entity's share from the world's
 * running upkeep totals. Subclasses decide through IsFree and IsFreeRemove when a cost is waived.
 */
using System;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.GameData;
using STVisual.DefReader;

namespace Sweet_Transit.Entity
{
    public abstract class EntityWithCost : EntityWithIcon
    {
        public GoodsCost[] Build_cost { get; protected set; }
        public int Build_coins_cost { get; protected set; }
        public GoodsCost[] Remove_cost { get; protected set; }
        public int Remove_coins_cost { get; protected set; }
        public GoodsCost[] Upkeep { get; protected set; }
        public int Upkeep_coins_cost { get; protected set; }
        public bool First_is_free { get; private set; }
        public bool Show_locked { get; private set; }

        public override void Load(DefValueArray definition, Data data)
        {
            base.Load(definition, data);
            Build_cost = GoodsCost.GetArray(definition.GetChild("BuildCost"), true, true);
            // The coin part comes from the "coins" key inside the same block; it is 0 when the
            // block or the key is absent.
            Build_coins_cost = GetCoinsCost(definition.GetChild("BuildCost"));

            Remove_cost = GoodsCost.GetArray(definition.GetChild("RemoveCost"), true, true);
            Remove_coins_cost = GetCoinsCost(definition.GetChild("RemoveCost"));

            Upkeep = GoodsCost.GetArray(definition.GetChild("Upkeep"), true, false);
            Upkeep_coins_cost = GetCoinsCost(definition.GetChild("Upkeep"));
            First_is_free = definition.GetBool("first_is_free", false);
            Show_locked = definition.GetBool("show_locked", false);
        }
        /// <summary>
        /// Replaces only the build cost; removal and upkeep costs keep their loaded values.
        /// </summary>
        public void OverrideCost(GoodsCost[] cost, int coins_cost)
        {
            Build_cost = cost;
            Build_coins_cost = coins_cost;
        }
        public abstract bool IsFree();
        public abstract bool IsFreeRemove();

        private int GetCoinsCost(DefValueArray definition)
        {
            if (definition == null)
                return 0;
            return definition.GetInt("coins", 0);
        }
        /// <summary>
        /// Adds this entity's upkeep to the world totals. RemoveWorldUpkeep subtracts exactly the
        /// same amounts, so the two calls must stay paired to keep the totals balanced.
        /// </summary>
        public void AddWorldUpkeep()
        {
            for (int i = 0; i < Upkeep.Length; i++)
                Main.World.upkeep.Add(Upkeep[i].Goods, Upkeep[i].Amount);
            Main.World.upkeep.AddCoins(Upkeep_coins_cost);
        }
        public void RemoveWorldUpkeep()
        {
            for (int i = 0; i < Upkeep.Length; i++)
                Main.World.upkeep.Add(Upkeep[i].Goods, -Upkeep[i].Amount);
            Main.World.upkeep.AddCoins(-Upkeep_coins_cost);
        }
        /// <summary>
        /// Averages the world's efficiency over each upkeep good; for example, 1.0 and 0.5 give
        /// 0.75. With no upkeep goods it returns 1.
        /// </summary>
        public float GetWorldUpkeepEfficiency()
        {
            if (Upkeep.Length == 0)
                return 1;
            float efficiency = 0;
            for (int i = 0; i < Upkeep.Length; i++)
                efficiency += Main.World.upkeep.GetEfficiency(Upkeep[i].Goods);
            return efficiency / Upkeep.Length;
        }

        public override void OnLoadEnd(Data data)
        {
            base.OnLoadEnd(data);
            for (int i = 0; i < Build_cost.Length; i++)
                Build_cost[i].OnLoadEnd(data);
            for (int i = 0; i < Remove_cost.Length; i++)
                Remove_cost[i].OnLoadEnd(data);
            for (int i = 0; i < Upkeep.Length; i++)
                Upkeep[i].OnLoadEnd(data);
        }

        protected override void PrepareADummy()
        {
            base.PrepareADummy();
            // Empty arrays keep OnLoadEnd and the upkeep loops from hitting null on a dummy that
            // never ran Load.
            Remove_cost = Upkeep = Build_cost = Array.Empty<GoodsCost>();
        }
    }
}
