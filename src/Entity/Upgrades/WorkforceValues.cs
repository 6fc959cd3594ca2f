/*
 * Worker type with an upgradable capacity, seeded from a people container or starting at zero.
 */
using Sweet_Transit.Entity.Goods;

namespace Sweet_Transit.Entity.Upgrades
{
    public class WorkforceValues
    {
        internal PeopleEntity Workers { get; private set; }

        internal UpgradeFlatMultValue capacity;

        public WorkforceValues(PeopleContainerEntity entity)
        {
            // The People reference is cast to PeopleEntity, so it must already be resolved.
            Workers = (PeopleEntity)entity.People;
            capacity = new UpgradeFlatMultValue(entity.Capacity);
        }

        public WorkforceValues(PeopleEntity workers)
        {
            this.Workers = workers;
            // Starts at 0 when a workforce upgrade names a worker type the building did not list.
            capacity = new UpgradeFlatMultValue(0);
        }
    }
}
