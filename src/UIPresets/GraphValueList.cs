/*
 * Wraps one interval of a value history together with a maximum value, and passes reads of the
 * values, the last index and single steps straight through to that interval.
 */
using STVisual.Utility;

namespace Sweet_Transit.UIPresets
{
    public class GraphValueList<T>
    {
        public ValueHistory<T>.Interval history;
        public T max;

        public T[] Values => history.values;
        public int Last => history.last;

        public GraphValueList(ValueHistory<T>.Interval history, T max)
        {
            this.history = history;
            this.max = max;
        }

        public T GetStep(int id) => history.GetStep(id);
    }
}
