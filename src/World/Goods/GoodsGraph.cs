/*
 * Records one integer per Record call for a single goods, read from a container collection at the
 * cached Reference index, into a ValueHistory that condenses values with Round. Reference must be
 * set by FindReference or the constructor before recording; it is not saved, so a loaded graph
 * reads index 0 until FindReference runs.
 */
using Sweet_Transit.Entity;
using STMG.Utility;
using STVisual.Utility;

namespace Sweet_Transit.World.Goods {
    public class GoodsGraph {

        private ValueHistory<int> history;

        public GoodsEntity Goods { get; private set; }
        public int Reference { get; private set; }

        public GoodsGraph(GoodsEntity goods) {
            Goods = goods;
            // Round is the averaging callback the history uses.
            history = new ValueHistory<int>(Round, 60, 60, 60);
        }
        public GoodsGraph(GoodsEntity goods, int reference) : this(goods) {
            Reference = reference;
        }

        public void Record(ContainerCollection collection) {
            // A goods missing from the collection records 0.
            if(Reference == -1)
                history.Write(0);
            else
                history.Write(collection.Containers[Reference].Amount);
        }
        public void FindReference(ContainerCollection collection) {
            for(int i = 0; i < collection.Containers.Length; i++)
                if(collection.Containers[i].Goods == Goods) {
                    Reference = i;
                    return;
                }
            // -1 marks that no container holds this goods.
            Reference = -1;
        }

        private static int Round(int[] values) {
            int avg = 0;
            for(int i = 0; i < values.Length; i++)
                avg += values[i];
            // Average rounded half up, e.g. {1, 2} gives 1.5 + 0.5 = 2.
            return (int)((avg / (float)values.Length) + 0.5f);
        }

        #region Save & Load

        public void GetData(SavingHeader header, SavingStream stream) {
            // The order written here must match the reading constructor: goods, interval count,
            // then per interval its value count, values and last.
            stream += header.AddEntity(Goods);
            stream += history.intervals.Length;
            for(int i = 0; i < history.intervals.Length; i++) {
                stream += history.intervals[i].values.Length;
                for(int j = 0; j < history.intervals[i].values.Length; j++)
                    stream += history.intervals[i].values[j];
                stream += history.intervals[i].last;
            }
        }
        public GoodsGraph(SavingHeader header, ReadingStream stream) {
            Goods = header.GetEntity<GoodsEntity>(stream);
            ValueHistory<int>.Interval[] intervals = new ValueHistory<int>.Interval[stream];
            for(int i = 0; i < intervals.Length; i++) {
                int[] values = new int[stream];
                for(int j = 0; j < values.Length; j++)
                    values[j] = stream;
                intervals[i] = new ValueHistory<int>.Interval(values, stream);
            }
            history = new ValueHistory<int>(Round, intervals);
        }

        #endregion

    }
}
