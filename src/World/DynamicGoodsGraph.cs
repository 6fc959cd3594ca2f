/*
 * Keeps a rolling history of stored amounts for a set of containers, one entry per container in
 * container order. Update rebuilds the list to match a new container array and carries over the
 * histories of goods already tracked. Write then appends the current amounts each sample. Grows
 * and Round read derived values through the GoodsGraph helpers.
 */
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.World.Goods;

namespace Sweet_Transit.World
{
    public class DynamicGoodsGraph
    {
        /// <summary>
        /// Pairs a goods type with its amount history. The default value has a null entity, which
        /// marks a slot Get has already taken.
        /// </summary>
        private struct GoodsGraph
        {
            public ValueHistory<int>.Interval history;
            public GoodsEntity entity;

            public GoodsGraph(GoodsEntity entity)
            {
                this.entity = entity;
                // Each history is constructed with 100.
                this.history = new ValueHistory<int>.Interval(100);
            }

            public void Write(int value)
            {
                this.history.Write(value);
            }

            /// <summary>
            /// Overwrites every stored sample, so a new graph starts flat at the current amount
            /// instead of rising from zero.
            /// </summary>
            public void Fill(int value)
            {
                for (int i = 0; i < history.values.Length; i++)
                    history.values[i] = value;
            }
        }

        private GrowArray<GoodsGraph> goods;
        public int Count => goods.Count;

        public ValueHistory<int>.Interval this[int i] => goods[i].history;

        public DynamicGoodsGraph()
        {
            goods = new GrowArray<GoodsGraph>(0);
        }

        public DynamicGoodsGraph(Container[] containers) : this()
        {
            Update(containers);
            Fill(containers);
        }

        public void Update(Container[] containers)
        {
            // An empty array leaves the previous list untouched.
            if (containers.Length == 0)
                return;

            GrowArray<GoodsGraph> new_goods = new GrowArray<GoodsGraph>(containers.Length);
            // Get removes each matched entry from the old list. If two containers hold the same
            // goods, the first keeps the old history and the second gets a new one.
            for (int i = 0; i < containers.Length; i++)
                new_goods.Add(Get(containers[i].Goods));

            goods = new_goods;
        }

        public void Write(Container[] containers)
        {
            // Samples are dropped whenever the container count has changed since the last Update.
            if (containers.Length != goods.Count)
                return;

            for (int i = 0; i < containers.Length; i++)
                goods.Items[i].Write(containers[i].Amount);
        }

        public int Grows(int id)
        {
            // Indices past the end give 0.
            if (id >= goods.Count)
                return 0;

            return Sweet_Transit.World.GoodsGraph.GetChange(goods[id].history);
        }

        public int Round(int id)
        {
            return Sweet_Transit.World.GoodsGraph.IntRound(goods[id].history.values);
        }

        private GoodsGraph Get(GoodsEntity entity)
        {
            for (int i = 0; i < goods.Count; i++)
            {
                // Cleared slots have a null entity, so they are skipped and cannot be handed out
                // twice.
                if (goods[i].entity != null && goods[i].entity == entity)
                {
                    GoodsGraph result = goods[i];
                    goods[i] = new GoodsGraph();

                    return result;
                }
            }

            return new GoodsGraph(entity);
        }

        private void Fill(Container[] containers)
        {
            for (int i = 0; i < containers.Length; i++)
                goods.Items[i].Fill(containers[i].Amount);
        }
    }
}
