/*
 * Collects named timings. Record starts or resumes a stopwatch for a name, Stop pauses it and
 * counts one sample, and ExportResult writes totals and averages for each name to
 * speed_recording.txt in the current directory. Initialise must run first, since samples is null
 * until then.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Sweet_Transit.Helper {
    public static class SpeedRecord {

        private static List<SpeedSample> samples;

        public static void Initialise() {
            samples = new List<SpeedSample>();
        }

        /// <summary>
        /// Names are matched by linear search. A watch that is already running is left running, so
        /// nested Record calls with the same name count only once.
        /// </summary>
        public static void Record(string name) {

            SpeedSample sample = null;

            for (int i = 0; i < samples.Count; i++) {

                if (samples[i].name == name) {
                    sample = samples[i];
                    break;
                }
            }

            if (sample == null) {
                sample = new SpeedSample() {
                    name = name,
                    watch = new Stopwatch()
                };

                samples.Add(sample);
            }

            if (!sample.watch.IsRunning) {
                sample.watch.Start();
            }
        }

        public static void Stop(string name) {

            for (int i = 0; i < samples.Count; i++) {
                if (samples[i].name == name) {

                    if (!samples[i].watch.IsRunning) {
                        return;
                    }

                    // The stopwatch is never reset, so its elapsed ticks grow across runs and
                    // total_ms is set to that running total rather than added to.
                    samples[i].watch.Stop();
                    samples[i].total_samples++;
                    samples[i].total_ms = samples[i].watch.ElapsedTicks / 10000d;

                    return;
                }
            }
        }

        /// <summary>
        /// Stops every watch first, so timings still running are cut off at export. A name that was
        /// recorded but never stopped has zero samples, and its average prints as NaN.
        /// </summary>
        public static void ExportResult() {

            for (int i = 0; i < samples.Count; i++) {
                samples[i].watch.Stop();
            }

            string text = "";

            for (int i = 0; i < samples.Count; i++) {
                text += "Test name: " + samples[i].name + "\r\n";
                text += "- Average speed: " + samples[i].Average_ms.ToString() + "ms\r\n";
                text += "- Total time: " + samples[i].total_ms.ToString() + "ms\r\n";
                text += "- Samples count: " + samples[i].total_samples.ToString() + "\r\n";
                text += "\r\n\r\n";
            }

            using (System.IO.FileStream stream = new System.IO.FileStream(System.IO.Directory.GetCurrentDirectory() + "\\speed_recording.txt", System.IO.FileMode.Create)) {
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        
    }

    /// <summary>
    /// total_ms divided by total_samples gives the average time per Stop.
    /// </summary>
    class SpeedSample {
        public string name;
        public double total_ms;
        public long total_samples;

        public double Average_ms { get { return total_ms / total_samples; } }

        public Stopwatch watch;
    }
}
