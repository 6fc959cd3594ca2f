/*
 * Gathers timing samples for one client data code from reading streams and formats them into a
 * report. Each sample holds a time, a dev-tools flag and a version. GetInfo prints the count, max,
 * min and median for samples taken without dev tools, with the dev-tools figures in parentheses.
 */
using System.Text;
using STI = STVisual.IO;
using STV = STVisual.Utility;
using Sweet_Transit.UIPresets;
using static Sweet_Transit.Helper.Connection;

namespace Sweet_Transit.Helper {
    public class TimingData {

        public ClientDataCode Code { get; private set; }

        private STV.GrowArray<Item> data;

        public TimingData(ClientDataCode code) {
            Code = code;
            data = new STV.GrowArray<Item>(8);
        }

        public void Register(STI.ReadingStream stream) {
            data.Add(new Item(stream));
        }

        public void GetInfo(StringBuilder result) {

            result.AppendLine("------------------------");
            result.AppendLine(Code.ToString());
            result.AppendLine("------------------------");
            result.AppendLine();

            result.AppendLine($"Samples: {GetSamples(false)}({GetSamples(true)})");
            result.AppendLine($"Max: {StrConversions.GetTime(GetMax(false))}" +
                $"({StrConversions.GetTime(GetMax(true))})");
            result.AppendLine($"Min: {StrConversions.GetTime(GetMin(false))}" +
                $"({StrConversions.GetTime(GetMin(true))})");
            result.AppendLine($"Median: {StrConversions.GetTime(GetMedian(false))}" +
                $"({StrConversions.GetTime(GetMedian(true))})");

            result.AppendLine();
        }

        /// <summary>
        /// cheated selects the samples whose dev-tools flag equals it.
        /// </summary>
        private int GetSamples(bool cheated) {
            int out_ = 0;

            for (int i = 0; i < data.Count; i++) {
                if (data[i].Dev_tools == cheated) {
                    out_++;
                }
            }

            return out_;
        }

        /// <summary>
        /// Returns 0 when no sample matches.
        /// </summary>
        private int GetMax(bool cheated) {
            int out_ = 0;

            for (int i = 0; i < data.Count; i++) {
                if (data[i].Dev_tools == cheated) {
                    if (data[i].Time > out_) {
                        out_ = data[i].Time;
                    }
                }
            }

            return out_;
        }

        /// <summary>
        /// Starts at int.MaxValue, so with no matching samples that value is what gets formatted.
        /// </summary>
        private int GetMin(bool cheated) {
            int out_ = int.MaxValue;

            for (int i = 0; i < data.Count; i++) {
                if (data[i].Dev_tools == cheated) {
                    if (data[i].Time < out_) {
                        out_ = data[i].Time;
                    }
                }
            }

            return out_;
        }

        /// <summary>
        /// Copies the matching samples, orders them with Item.Smaller and takes index Count / 2,
        /// which is the upper middle for an even count: times 3, 5, 7 and 9 give index 2, which is
        /// time 7. With no samples it returns 0.
        /// </summary>
        private int GetMedian(bool cheated) {
            STV.GrowArray<Item> list = new STV.GrowArray<Item>(8);

            for (int i = 0; i < data.Count; i++) {
                if (data[i].Dev_tools == cheated) {
                    list.Add(data[i]);
                }
            }

            if (list.Count == 0) {
                return 0;
            }
            else if (list.Count == 1) {
                return list[0].Time;
            }

            list.Sort(Item.Smaller);

            return list[list.Count / 2].Time;
        }

        private struct Item {
            public int Time { get; private set; }
            public bool Dev_tools { get; private set; }
            public STVisual.Utility.Version Version { get; private set; }

            /// <summary>
            /// Fields are read in stream order: time, then the dev-tools flag, then the version
            /// built from an unsigned integer. Reading them in any other order would misread the
            /// stream.
            /// </summary>
            public Item(STI.ReadingStream stream) {
                Time = stream;
                Dev_tools = stream;
                Version = new STV.Version((uint)stream);
            }

            public static bool Smaller(Item a, Item b) => a.Time < b.Time;
        }
    }
}
