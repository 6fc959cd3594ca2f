using STVisual.Utility;
using Sweet_Transit.Entity;

namespace Sweet_Transit.World
{
    /// <summary>
    /// carries infromation about the balance of goods
    /// amount/production/upkeep
    /// </summary>
    public class GoodsStatsCollection
    {
        private GrowArray<GoodsStats> stats;

        public GoodsStatsCollection()
        {
            stats = new(4);
        }

        /// <summary>
        /// updates all collections for imports and exports
        /// </summary>
        public void Update()
        {
            for (int i = 0; i < stats.Count; ++i)
                stats[i].Update();
        }

        /// <summary>
        /// gets or creates a new stats instance for goods
        /// </summary>
        /// <param name="entity">entity</param>
        public GoodsStats Get(GoodsEntity entity)
        {
            // Lock-free lookup first; most calls find an existing entry without locking.
            for (int i = 0; i < stats.Count; ++i)
                if (stats[i].Entity == entity)
                    return stats[i];
            lock (this)
            {
                // Searched again under the lock, because another thread may have added the same
                // goods since the first check.
                for (int i = 0; i < stats.Count; ++i)
                    if (stats[i].Entity == entity)
                        return stats[i];
                GoodsStats value = new(entity);
                stats.Add(value);
                return stats.Last;
            }
        }

        public void RegisterUpkeep(float amount, GoodsEntity entity) => Get(entity).RegisterUpkeep(amount);

        public void RegisterProduction(float amount, GoodsEntity entity) => Get(entity).RegisterProduction(amount);

        public void RegisterImports(int amount, GoodsEntity entity) => Get(entity).RegisterImports(amount);

        public void RegisterExports(int amount, GoodsEntity entity) => Get(entity).RegisterExports(amount);
    }
}
