using System;
using STVisual.IO;

namespace STVisual.Utility
{
    /// <summary>
    /// History in several resolutions. Write goes into interval 0; each time an interval has
    /// been filled once more, its values are combined (by the round function) into one value
    /// written to the next interval. With sizes 60, 60, 60: 60 samples, 60 of their rounds, 60
    /// rounds of those.
    /// </summary>
    public class ValueHistory<T>
    {
        /// <summary>
        /// Ring buffer: last is the slot written last. GetStep(0) is the oldest value, GetStep(n-1)
        /// the newest; larger steps wrap around.
        /// </summary>
        public class Interval
        {
            public T[] values;
            public int last;

            public Interval(int size)
            {
                values = new T[size];
                last = size - 1;
            }
            public Interval(T[] values, int last)
            {
                this.values = values;
                this.last = last;
            }

            public void Write(T value)
            {
                last = (last + 1) % values.Length;
                values[last] = value;
            }
            public T GetStep(int step) => values[(last + 1 + step) % values.Length];
            public T LastValue() => values[last];
        }

        private readonly Func<T[], T> round;
        public Interval[] intervals;

        public ValueHistory(Func<T[], T> round, params int[] sizes)
        {
            this.round = round;
            intervals = new Interval[sizes.Length];
            for (int i = 0; i < sizes.Length; i++) intervals[i] = new Interval(sizes[i]);
        }
        public ValueHistory(Func<T[], T> round, params Interval[] intervals)
        {
            this.round = round;
            this.intervals = intervals;
        }

        public void Write(T value)
        {
            for (int i = 0; i < intervals.Length; i++)
            {
                intervals[i].Write(value);
                // Only a completed round through this interval passes a value on.
                if (intervals[i].last != intervals[i].values.Length - 1) return;
                value = round(intervals[i].values);
            }
        }

        /// <summary>Per interval: last, then its values (the interval sizes are the constructor's).</summary>
        public void GetData(SavingStream stream)
        {
            for (int i = 0; i < intervals.Length; i++)
            {
                stream.Add(intervals[i].last);
                for (int j = 0; j < intervals[i].values.Length; j++) WriteValue(stream, intervals[i].values[j]);
            }
        }
        public void SetData(ReadingStream stream)
        {
            for (int i = 0; i < intervals.Length; i++)
            {
                intervals[i].last = stream.ReadInt32();
                for (int j = 0; j < intervals[i].values.Length; j++) intervals[i].values[j] = ReadValue(stream);
            }
        }

        private static void WriteValue(SavingStream stream, T value)
        {
            switch (value)
            {
                case int v: stream.Add(v); break;
                case float v: stream.Add(v); break;
                case long v: stream.Add(v); break;
                default: throw new NotSupportedException("ValueHistory saves int, float and long values only.");
            }
        }
        private static T ReadValue(ReadingStream stream)
        {
            if (typeof(T) == typeof(int)) return (T)(object)stream.ReadInt32();
            if (typeof(T) == typeof(float)) return (T)(object)stream.ReadSingle();
            if (typeof(T) == typeof(long)) return (T)(object)stream.ReadInt64();
            throw new NotSupportedException("ValueHistory loads int, float and long values only.");
        }
    }
}
