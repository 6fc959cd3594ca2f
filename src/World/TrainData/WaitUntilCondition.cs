/*
 * A route condition that lets a train leave once the time of day has passed a set time, but only
 * until the next later wait-until time anywhere on the same route. It loads from a definition or a
 * save stream and writes both forms. GetData leads with a type byte that SetData does not read.
 */
using STMG.Utility;
using STVisual.DefReader;

namespace Sweet_Transit.World.TrainData
{
    public class WaitUntilCondition : ITrainRouteCondition
    {
        public bool Is_and { get; set; }
        public RouteConditionTypes Condition_type => RouteConditionTypes.WaitUntil;
        public float time;

        public WaitUntilCondition(float time)
        {
            this.time = time;
        }
        public WaitUntilCondition(SavingHeader header, ReadingStream stream)
        {
            SetData(header, stream);
        }
        public WaitUntilCondition(DefValueArray definition)
        {
            Is_and = definition.GetBool("and", false);
            // Read with GetFloat, so a fractional time in a definition is kept.
            time = definition.GetFloat("time", 0f);
        }

        //Functions
        public bool Accepted(TrainNavigation navigation)
        {
            if (navigation == null)
            {
                return false;
            }
            if (navigation.Route == null)
            {
                return false;
            }

            // Accepts only after this time has passed. It then finds the earliest wait-until time
            // on the route that is later than this one, using 1 as the day's end, and accepts
            // while that time is still ahead. With times 0.25 and 0.5 on the route, the 0.25
            // condition accepts at 0.3 but not at 0.6.
            if (time < Main.World.time.real_time_of_day)
            {
                float first = 1f;
                for (int i = 0; i < navigation.Route.Count; i++)
                {
                    for (int y = 0; y < navigation.Route[i].Conditions.Length; y++)
                    {
                        WaitUntilCondition condition = navigation.Route[i].Conditions[y] as WaitUntilCondition;
                        // The strict comparison with time keeps this condition, and any other with
                        // the same time, out of the search.
                        if (condition != null && condition.time < first && condition.time > time)
                        {
                            first = condition.time;
                        }
                    }
                }
                return first > Main.World.time.real_time_of_day;
            }
            return false;
        }
        public bool AcceptedOptional(TrainNavigation navigation)
        {
            return Accepted(navigation);
        }

        //Write
        public DefValueArray Record(int id)
        {

            DefValueArray condition = new DefValueArray(null, 0, id.ToString());
            condition.Write("type", (int)Condition_type);
            condition.Write("and", Is_and);
            condition.Write("time", time);
            return condition;
        }

        //Load
        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += (byte)Condition_type;
            stream += Is_and;
            stream += time;
        }
        public void SetData(SavingHeader header, ReadingStream stream)
        {
            // The read order must mirror GetData after its type byte.
            Is_and = stream;
            time = stream;
        }
    }
}
