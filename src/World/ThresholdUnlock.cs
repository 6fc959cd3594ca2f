/*
 * Pairs one buildable entity with its unlocked flag and a Built counter. Unlock sets the flag once
 * and runs the entity's goods, people and upgrade side effects. GetArray builds one entry per
 * collection item and writes each item's index into its Threshold_id.
 */
using Sweet_Transit.Entity;

namespace Sweet_Transit.World
{
    public class ThresholdUnlock
    {
        public bool Unlocked { get; private set; }

        public EntityWithIcon Entity { get; private set; }

        public int Built;

        public ThresholdUnlock(EntityWithIcon entity, bool unlocked) 
        {
            Entity = entity;
            Unlocked = unlocked;

            // Tree and deco entities start Built at -1 instead of 0.
            if (entity is TreeEntity || entity is DecoEntity)
                Built = -1;
        }

        public void Unlock() 
        {
            // Repeated calls return here, so the side effects below run at most once per entry.
            if (Unlocked)
                return;
            
            Unlocked = true;

            if (Entity is IUnlockGoods)
                ((IUnlockGoods)Entity).UnlockGoods();
            
            if (Entity is IUnlockPeople)
                ((IUnlockPeople)Entity).UnlockPeople();
            
            if (Entity is CityBuildingEntity && ((CityBuildingEntity)Entity).can_be_upgraded_to)
                Main.World.threshold.can_upgrade = true;
            
            if (Entity is CityHallEntity && ((CityHallEntity)Entity).can_be_upgraded_to)
                Main.World.threshold.can_upgrade = true;

            if (Entity is RoadEntity && ((RoadEntity)Entity).can_be_upgraded_to)
                Main.World.threshold.can_upgrade = true;
        }
        /// <summary>
        /// Clears only the flag; the side effects of Unlock are not reversed.
        /// </summary>
        public void Lock() => Unlocked = false;

        public static ThresholdUnlock[] GetArray<T>(EntityCollection<T> collection, bool unlocked) where T : EntityWithIcon 
        {
            ThresholdUnlock[] array = new ThresholdUnlock[collection.Length];

            for (int i = 0; i < array.Length; i++) 
            {
                // Overwrites the entity's Threshold_id with its position, which
                // ThresholdSystemCity uses to index the returned array.
                collection[i].Threshold_id = i;
                array[i] = new ThresholdUnlock(collection[i], unlocked);
            }
            
            return array;
        }
    }
}
