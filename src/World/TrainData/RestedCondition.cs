/*
 * Route condition that checks how rested the passengers at the current node are, averaged over
 * wagons, against a threshold. It follows the same construction, comparison and saving pattern as
 * PassengersCondition; it differs in the per-wagon measure and in rounding the average to two
 * decimals.
 */
using Microsoft.Xna.Framework;
using STMG.Utility;
using STVisual.DefReader;

namespace Sweet_Transit.World.TrainData {
    public class RestedCondition : ITrainRouteCondition {
        public bool Is_and { get; set; }
        public RouteConditionTypes Condition_type => RouteConditionTypes.Rested;

        public float percent;
        public bool less;

        public RestedCondition(float percent, bool less) {
            this.percent = percent;
            this.less = less;
        }

        public RestedCondition(SavingHeader header, ReadingStream stream) {
            SetData(header, stream);
        }

        public RestedCondition(DefValueArray definition) {
            Is_and = definition.GetBool("and", false);
            percent = definition.GetFloat("percent", 0f);
            less = definition.GetBool("less", false);
        }

        /// <summary>
        /// Passes without a current node; less means at most the threshold, otherwise at least it.
        /// </summary>
        public bool Accepted(TrainNavigation navigation) {
            if (navigation.Current_node == null) {
                return true;
            }

            float rested = GetRested(navigation);

            if (less) {
                return rested <= percent;
            }

            return rested >= percent;
        }

        public float GetRested(TrainNavigation navigation) {
            if (navigation.Current_node == null) {
                return 0f;
            }

            float percent = 0f;
            // Filled by GetRestedPercentage through ref and used as the divisor, so it need not
            // equal the number of wagons visited.
            int wagons_full = 0;
            
            for (int i = 0; i < navigation.Parent.wagons.Length; i++) {
                // Wagons without passenger capacity are skipped.
                if (navigation.Parent.wagons[i].Passengers.Capacity > 0) {
                    percent += navigation.Parent.wagons[i].GetRestedPercentage(
                        navigation.Current_node.Transfer_settings.People,
                        ref wagons_full
                    );
                }
            }

            // If nothing was counted, the threshold is returned, so Accepted passes in either
            // direction.
            if (wagons_full == 0) {
                return this.percent;
            }
            
            // Rounds half up to two decimals: 0.456 gives 45.6 + 0.5 = 46.1, truncated to 46, so
            // 0.46.
            return ((int)((percent / wagons_full) * 100f + 0.5f)) / 100f;
        }

        public string GetRestedPercent(TrainNavigation navigation) {
            return $"{(int)(GetRested(navigation) * 100f)}%";
        }

        public bool AcceptedOptional(TrainNavigation navigation) {
            return Accepted(navigation);
        }

        public DefValueArray Record(int id) {
            DefValueArray def = new DefValueArray(null, 0, id.ToString());
            def.Write("type", (int)Condition_type);
            def.Write("and", Is_and);
            def.Write("percent", percent);
            def.Write("less", less);
            return def;
        }

        public void GetData(SavingHeader header, SavingStream stream) {
            stream += (byte)(int)Condition_type;
            stream += Is_and;
            stream += percent;
            stream += less;
        }

        /// <summary>
        /// Reads in the order GetData writes after its type byte: Is_and, percent, less.
        /// </summary>
        public void SetData(SavingHeader header, ReadingStream stream) {
            Is_and = (bool)stream;
            percent = (float)stream;
            less = (bool)stream;
        }
    }
}
