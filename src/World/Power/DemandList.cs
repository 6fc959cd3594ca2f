/*
 * Groups power producers by their priority value and drives each group as one unit. GetList builds
 * one DemandList per collected priority, each holding a fixed snapshot of the producers with that
 * priority. Calculate totals the group's current output and production, and SetDemand hands a
 * share of production back to each producer in the group.
 */
using STVisual.Utility;

namespace Sweet_Transit.World.Power
{
    class DemandList
    {
        public int Priority { get; private set; }

        public float Current { get; private set; }
        public float Production { get; private set; }
        PowerProducer[] producers;

        public DemandList(GrowArray<PowerProducer> list, int priority)
        {
            Priority = priority;

            // Producers are copied into a fixed array here, so producers added to the source list
            // later are not part of this group.
            GrowArray<PowerProducer> find = new GrowArray<PowerProducer>(8);
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].priority == priority)
                {
                    find.Add(list[i]);
                }
            }
            producers = find.ToArray();
        }

        /// <summary>
        /// Both totals are reset and re-summed from the producers, so they stay stale until this
        /// runs.
        /// </summary>
        public void Calculate()
        {
            Current = 0;
            Production = 0;
            for (int i = 0; i < producers.Length; i++)
            {
                Current += producers[i].Current;
                Production += producers[i].Production;
            }
        }

        public void SetDemand(double percent)
        {
            if (percent < 0)
            {
                percent = 0;
            }
            else if (percent >= 1)
            {
                percent = 1;
            }

            for (int i = 0; i < producers.Length; i++)
            {
                // Adding 0.9 before truncation rounds up any fraction of 0.1 or more: Production
                // 10 at 0.25 gives 3.4, so demand 3, and at 0.01 gives 1.0, so demand 1.
                producers[i].SetDemand((long)(producers[i].Production * percent + 0.9));
            }
        }

        public static DemandList[] GetList(GrowArray<PowerProducer> list)
        {
            //find_lists
            GrowArray<int> priorities = new GrowArray<int>(8);
            for (int i = 0; i < list.Count; i++)
            {
                priorities.AddSingle(list[i].priority);
            }

            //create_lists
            DemandList[] lists = new DemandList[priorities.Count];
            priorities.Sort((a,b) => a > b);
            for (int i = 0; i < lists.Length; i++)
            {
                lists[i] = new DemandList(list, priorities[i]);
            }

            return lists;
        }
    }
}
