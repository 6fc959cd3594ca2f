using STVisual.Utility;

namespace Sweet_Transit.World
{
    /// <summary>
    /// used for imports/exports per second and minute
    /// </summary>
    public class GoodsStatsHistory
    {
        public ValueHistory<int> History { get; private set; }

        /// <summary>
        /// per minute
        /// </summary>
        public int Calculated { get; private set; }

        public int current;

        public GoodsStatsHistory()
        {
            // Interval 0 holds 60 one-second steps; interval 1 holds five steps of one minute
            // each.
            History = new(GoodsGraph.Sum, [60, 5]);
            current = 0;
            Calculated = 0;
        }

        /// <summary>
        /// increases history every second
        /// </summary>
        public void Update()
        {
            History.Write(current);
            current = 0;
        }

        /// <summary>
        /// calculates amount of items made per minute
        /// </summary>
        public void Calculate()
        {
            Calculated = GoodsGraph.Sum(History.intervals[0].values);

            // Starts at 1 for the last minute. Example: 120 this minute plus older minutes of 90
            // and 0 gives (120+90)/2 = 105.
            int multiplier = 1;
            for (int i = 0; i < History.intervals[1].values.Length; ++i)
                if (History.intervals[1].values[i] > 0)
                {
                    ++multiplier;
                    Calculated += History.intervals[1].values[i];
                }
            Calculated /= multiplier;
        }
    }
}
