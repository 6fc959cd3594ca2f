/*
 * Upgrade that raises the capacity of one worker type, found or created through
 * UpgradeValues.GetWorkforce. The worker type is named in the definition and resolved in
 * OnLoadEnd.
 */
using STVisual.DefReader;
using Sweet_Transit.GameData;

namespace Sweet_Transit.Entity.Upgrades
{
    public class Workforce : Speed
    {
        public EntityReference<PeopleEntity> Workers { get; private set; }

        internal Workforce(DefValueArray definition) : base(definition)
        {
            // A definition without "type" gives an empty name.
            Workers = new EntityReference<PeopleEntity>(definition.GetString("type", ""));
        }

        public Workforce(PeopleEntity workers, float amount) : base(amount)
        {
            Workers = new EntityReference<PeopleEntity>(workers);
        }

        public override void OnLoadEnd(Data data)
        {
            Workers.Get(data);
        }

        public override void Calculate(UpgradeValues values, float efficiency = 1)
        {
            WorkforceValues work_values = values.GetWorkforce((PeopleEntity)Workers);
            // Amount is added unscaled; efficiency is not applied here.
            if (Flat) work_values.capacity.flat += Amount;
            else work_values.capacity.multiplier += Amount;
        }
    }
}
