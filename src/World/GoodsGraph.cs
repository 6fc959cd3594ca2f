/*
 * Counts how much of each goods type is made, with one ValueHistory per goods indexed by Type_id
 * and built with three levels of 60 slots. Write adds an amount to a pending value and to a
 * running total. Each Update pushes every pending value into its history and zeroes it, so the
 * call rate of Update sets the time step. GetPerMinute, GetPerHour and GetPer60Hours sum the slots
 * of level 0, 1 or 2. GetData and SetData store pending value, total and raw interval data per
 * goods, keyed by entity, so saved data lands on the right Type_id.
 */
using Microsoft.Xna.Framework;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.Entity;

namespace Sweet_Transit.World
{
    /// <summary>
    /// handles goods per minute/hour/60hours graphs
    /// </summary>
    public class GoodsGraph
    {
        private ValueHistory<int>[]     history;
        /// <summary>
        /// Amounts written since the last Update; Update moves them into history and clears them.
        /// </summary>
        private int[]                   values;
        /// <summary>
        /// Running total per goods that Update never resets.
        /// </summary>
        private int[]                   made_total;

        public ValueHistory<int> this[int i] => history[i];

        public GoodsGraph()
        {
            history = new ValueHistory<int>[Main.data.Goods.Length];
            values = new int[history.Length];
            made_total = new int[history.Length];

            for (int i = 0; i < history.Length; ++i)
                history[i] = new(Sum, [60, 60, 60]);
        }

        public void Update()
        {
            for (int i = 0; i < history.Length; ++i)
            {
                history[i].Write(values[i]);
                values[i] = 0;
            }
        }

        public void Write(GoodsEntity entity, int amount)
        {
            // Locking on the goods' own history object serializes concurrent Write calls for the
            // same goods.
            lock (history[entity.Type_id])
            {
                values[entity.Type_id] += amount;
                made_total[entity.Type_id] += amount;
            }
        }

        public int GetPerMinute(GoodsEntity entity) => Sum(history[entity.Type_id].intervals[0].values);
        public int GetPerHour(GoodsEntity entity) => Sum(history[entity.Type_id].intervals[1].values);
        public int GetPer60Hours(GoodsEntity entity) => Sum(history[entity.Type_id].intervals[2].values);

        public int GetTotal(GoodsEntity entity) => made_total[entity.Type_id];

        /// <summary>
        /// sums all int values in an array
        /// </summary>
        /// <param name="values">values</param>
        public static int Sum(int[] values)
        {
            int value = 0;
            for (int i = 0; i < values.Length; ++i) value += values[i];
            return value;
        }

        /// <summary>
        /// gets the change from the first value to the last one in an interval
        /// </summary>
        /// <param name="interval">interval</param>
        public static int GetChange(ValueHistory<int>.Interval interval)
        {
            // Adds each rise and subtracts each fall between neighbouring steps. For steps 5, 8, 6
            // that is +3 then -2, giving 1, the same as last minus first.
            int current = interval.GetStep(0);
            int value = 0;
            for (int i = 1, next; i < interval.values.Length; ++i)
            {
                if ((next = interval.GetStep(i)) > current) value += next - current;
                else if (next < current) value -= current - next;
                current = next;
            }
            return value;
        }

        /// <summary>
        /// gets average of the int values in an array
        /// </summary>
        /// <param name="values">values</param>
        public static float IntRoundFloat(int[] values)
        {
            int value = 0;
            for (int i = 0; i < values.Length; ++i)
                value += values[i];
            // The float division keeps the fraction, e.g. 1, 2, 2 gives 1.6667. An empty array
            // gives 0/0, which is NaN.
            return value / (float)values.Length;
        }

        /// <summary>
        /// gets rounded average of all int values in an array
        /// </summary>
        /// <param name="values">values</param>
        public static int IntRound(int[] values) => (int)(IntRoundFloat(values) + 0.5f);

        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += history.Length;
            for (int i = 0; i < history.Length; ++i)
            {
                stream += header.AddEntity(Main.data.Goods[i]);
                // The write order here (entity, pending value, total, history) is the exact order
                // SetData reads back.
                stream += values[i];
                stream += made_total[i];
                STMG.Utility.ValueHistory.GetData(history[i], stream);
            }
        }

        public void SetData(SavingHeader header, ReadingStream stream)
        {
            for (int i = (int)stream; i > 0; --i)
            {
                GoodsEntity entity = header.GetEntity<GoodsEntity>((int)stream);
                int value = (int)stream;
                int total = (int)stream;

                // Reads each of the three levels as one last value followed by 60 slot values,
                // matching the sizes given in the constructor.
                int[][] values = [new int[60], new int[60], new int[60]];
                int[] lasts = new int[3];
                for (int j = 0; j < 3; ++j)
                {
                    lasts[j] = (int)stream;
                    for (int k = 0; k < 60; ++k)
                        values[j][k] = (int)stream;
                }

                // Data for goods that no longer resolve has already been consumed and is dropped.
                if (entity != null)
                {
                    this.values[entity.Type_id] = value;
                    made_total[entity.Type_id] = total;
                    history[entity.Type_id].intervals[0].last = lasts[0];
                    // The freshly read arrays become the interval storage directly, replacing the
                    // ones made in the constructor.
                    history[entity.Type_id].intervals[0].values = values[0];
                    history[entity.Type_id].intervals[1].last = lasts[1];
                    history[entity.Type_id].intervals[1].values = values[1];
                    history[entity.Type_id].intervals[2].last = lasts[2];
                    history[entity.Type_id].intervals[2].values = values[2];
                }
            }
        }
    }
}
