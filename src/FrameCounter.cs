using System.Diagnostics;

namespace Sweet_Transit
{
	public class FrameCounter
	{
		private Stopwatch watch;
		private int step;
		private double[] buffer;
		private double average;

		/// <summary>
		/// A mean at or below 0.1 ms reports a fixed 10000 rather than dividing by a near-zero
		/// value. Otherwise it is truncated to one decimal, so 16.7 ms gives (int)(598.8...) / 10 =
		/// 59.8.
		/// </summary>
		public float Frames_per_second => average <= 0.1f ? 10000 : (int)(1 / average * 10000) / 10f;
		public float Average_ms => (int)(average * 10) / 10f;
        /// <summary>
        /// Reads the slot just before step, wrapping to the end of the buffer, which is the most
        /// recently written sample.
        /// </summary>
        public double Last => buffer[step == 0 ? buffer.Length - 1 : step - 1];

        public FrameCounter(int samples = 24)
		{
			watch = new Stopwatch();
			buffer = new double[samples];
		}

		public void Start()
		{
			watch.Start();
		}

		public void End()
		{
			if (!watch.IsRunning)
				return;
			watch.Stop();
			// The average always divides by the full buffer length, so unfilled zero slots pull it
			// down until that many frames are recorded.
			buffer[step] = watch.Elapsed.TotalMilliseconds;
			step = (step + 1) % buffer.Length;
			watch.Reset();
			average = 0;
			for (int i = 0; i < buffer.Length; i++)
				average += buffer[i];
			average /= buffer.Length;
		}

        /// <summary>
        /// Records an externally measured frame time instead of using the stopwatch; it shares the
        /// ring buffer with End.
        /// </summary>
        public void Update(double ms)
        {
            buffer[step] = ms;
            step = (step + 1) % buffer.Length;
            average = 0;
            for (int i = 0; i < buffer.Length; i++)
                average += buffer[i];
            average /= buffer.Length;
        }
	}
}
