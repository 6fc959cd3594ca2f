using STVisual.Utility;
using Sweet_Transit.Entity;

namespace Sweet_Transit.World
{
    /// <summary>
    /// Per-goods balance: production and upkeep are running sums, while imports and exports come
    /// from a history.
    /// </summary>
    public class GoodsStats
    {
        /// <summary>
        /// goods
        /// </summary>
        public GoodsEntity Entity { get; private set; }

        /// <summary>
        /// production per minute
        /// </summary>
        public float Production { get; private set; }

        /// <summary>
        /// upkeep per minute
        /// </summary>
        public float Upkeep { get; private set; }

        private GoodsStatsHistory exports, imports;

        public GoodsStats(GoodsEntity entity)
        {
            Entity = entity;
            exports = new();
            imports = new();
        }

        /// <summary>
        /// increases the history every second
        /// </summary>
        public void Update()
        {
            exports.Update();
            imports.Update();
        }

        /// <summary>
        /// calculates:
        /// -imports
        /// -exports
        /// </summary>
        public void Calculate()
        {
            exports.Calculate();
            imports.Calculate();
        }

        /// <summary>
        /// gets the balance
        /// </summary>
        public int GetBalance() => (int)(Production + imports.Calculated - Upkeep - exports.Calculated);
        /// <summary>
        /// gets the amount of exports
        /// </summary>
        public int GetExports() => exports.Calculated;
        /// <summary>
        /// gets the amount of imports
        /// </summary>
        public int GetImports() => imports.Calculated;

        public void RegisterUpkeep(float amount)
        {
            // Locks on this instance because several threads may register at once.
            lock (this)
                Upkeep += amount;
        }

        public void RegisterProduction(float amount)
        {
            lock (this)
                Production += amount;
        }

        /// <summary>
        /// Not locked, unlike upkeep and production.
        /// </summary>
        public void RegisterImports(int amount) => imports.current += amount;

        public void RegisterExports(int amount) => exports.current += amount;
    }
}
