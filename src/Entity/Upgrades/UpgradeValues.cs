using STVisual.Utility;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.World.User;

namespace Sweet_Transit.Entity.Upgrades
{
    /// <summary>
    /// All upgradeable values of one building, starting from its base definition and then changed
    /// by upgrades.
    /// </summary>
    public class UpgradeValues
    {
        /// <summary>
        /// Speed upgrades without rest or electricity requirement.
        /// </summary>
        public UpgradeFlatMultValue Speed { get; internal set; }
        /// <summary>
        /// Speed upgrades with only rest requirement.
        /// </summary>
        public UpgradeFlatMultValue Rest_speed { get; internal set; }
        public GrowArray<WorkforceValues> Workers { get; private set; }
        public GrowArray<GoodsValues> Inputs { get; internal set; }
        public GrowArray<GoodsValues> Outputs { get; internal set; }
        public GrowArray<GoodsValues> Bonus { get; internal set; }
        /// <summary>
        /// The production of this entity.
        /// </summary>
        public UpgradeFlatMultValueLong Power_production { get; internal set; }
        /// <summary>
        /// The consumption of this entity.
        /// </summary>
        public UpgradeFlatMultValueLong Power_consumption { get; internal set; }

        /// <summary>
        /// Lists start with room for 8; power starts at zero, and speeds start at the given values
        /// with multiplier 1.
        /// </summary>
        public UpgradeValues(float speed = 0, float rest_speed = 0)
        {
            Speed = new UpgradeFlatMultValue(speed);
            Rest_speed = new UpgradeFlatMultValue(rest_speed);
            Inputs = new GrowArray<GoodsValues>(8);
            Outputs = new GrowArray<GoodsValues>(8);
            Bonus = new GrowArray<GoodsValues>(8);
            Workers = new GrowArray<WorkforceValues>(8);
            Power_production = new UpgradeFlatMultValueLong(0);
            Power_consumption = new UpgradeFlatMultValueLong(0);
        }

        /// <summary>
        /// For the new factory build or factory info menu.
        /// </summary>
        public UpgradeValues(FactorySettings settings, FactoryEntity entity) : this(entity.Speed, entity.Rest_speed)
        {
            for (int i = 0; i < entity.Input.Length; i++)
            {
                Inputs.Add(new GoodsValues(entity.Input[i]));
            }
            for (int i = 0; i < entity.Output.Length; i++)
            {
                var values = new GoodsValues(entity.Output[i]);
                Outputs.Add(values);
            }
            for (int i = 0; i < entity.Workforce.Length; i++)
            {
                Workers.Add(new WorkforceValues(entity.Workforce[i]));
            }
            // Bonuses are optional in a factory definition and may be null.
            if (entity.Bonuses != null)
            {
                for (int i = 0; i < entity.Bonuses.Length; i++)
                {
                    Bonus.Add(new GoodsValues(entity.Bonuses[i]));
                }
            }
            // Added to the zero flat value from the base constructor, so this sets the base power.
            Power_production.flat += entity.Power_production;
            Power_consumption.flat += entity.Power_consumption;
        }

        /// <summary>
        /// For the new warehouse build or warehouse info menu.
        /// </summary>
        public UpgradeValues(WarehouseEntity entity) : this(0, 0)
        {
            // Warehouse storage goes into Inputs; warehouses have no outputs or workers here.
            for (int i = 0; i < entity.Storage.Length; i++)
            {
                Inputs.Add(new GoodsValues(entity.Storage[i]));
            }
        }

        /// <summary>
        /// For the new distribution center build or distribution center info menu.
        /// </summary>
        public UpgradeValues(DistributionCenterEntity entity) : this(0, 0)
        {
            // Storage goes into Inputs, the same as for warehouses.
            for (int i = 0; i < entity.Storage.Length; i++)
            {
                Inputs.Add(new GoodsValues(entity.Storage[i]));
            }
        }

        /// <summary>
        /// Return the input values for this goods entity.
        /// </summary>
        internal GoodsValues GetInput(GoodsEntity goods)
        {
            return Get(Inputs, goods);
        }

        /// <summary>
        /// Return the output values for this goods entity.
        /// </summary>
        internal GoodsValues GetOutput(GoodsEntity goods)
        {
            return Get(Outputs, goods);
        }

        /// <summary>
        /// Return the bonus values for this goods entity.
        /// </summary>
        internal GoodsValues GetBonus(GoodsEntity goods)
        {
            return Get(Bonus, goods);
        }

        /// <summary>
        /// Return the values for this goods entity from this GrowArray.
        /// </summary>
        private static GoodsValues Get(GrowArray<GoodsValues> source, GoodsEntity goods)
        {
            // Goods are matched by reference, so each goods entity has at most one entry per list.
            for (int i = 0; i < source.Count; i++)
            {
                if (source[i].Goods == goods) return source[i];
            }
            // Unknown goods get a new zero entry that is kept in the list, so later upgrades add
            // to the same entry.
            var value = new GoodsValues(goods);
            source.Add(value);
            return value;
        }

        /// <summary>
        /// Same lookup-or-add rule as for goods, matched by reference to the people entity.
        /// </summary>
        internal WorkforceValues GetWorkforce(PeopleEntity workers)
        {
            for (int i = 0; i < Workers.Count; i++)
            {
                if (Workers[i].Workers == workers) return Workers[i];
            }
            var value = new WorkforceValues(workers);
            Workers.Add(value);
            return value;
        }
    }
}
