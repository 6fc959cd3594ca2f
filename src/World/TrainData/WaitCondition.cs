/*
 * A route condition that lets a train leave once it has been stopped for at least wait_seconds. It
 * loads from a definition or a save stream and writes both forms. GetData writes a type byte ahead
 * of the fields, but SetData reads only the fields, so that byte must be consumed before SetData
 * runs.
 */
using STMG.Utility;
using STVisual.DefReader;

namespace Sweet_Transit.World.TrainData
{
    public class WaitCondition : ITrainRouteCondition
    {
        public bool Is_and { get; set; }
        public RouteConditionTypes Condition_type => RouteConditionTypes.Wait;
        public int wait_seconds;

        public WaitCondition(int wait_seconds)
        {
            this.wait_seconds = wait_seconds;
        }
        public WaitCondition(SavingHeader header, ReadingStream stream)
        {
            SetData(header, stream);
        }
        public WaitCondition(DefValueArray definition)
        {
            Is_and = definition.GetBool("and", false);
            wait_seconds = definition.GetInt("wait_seconds", 0);
        }

        //Functions
        public bool Accepted(TrainNavigation navigation)
        {
            // With wait_seconds 30, a train stopped for 29 is held and one stopped for 30 may
            // leave; a null navigation is never accepted.
            return navigation != null && wait_seconds <= navigation.Time_stopped;
        }
        public bool AcceptedOptional(TrainNavigation navigation)
        {
            // Never passes optional checks, so in OptionalConditionsAccepted any group containing
            // this condition fails.
            return false;
        }

        //Write
        public DefValueArray Record(int id)
        {
            DefValueArray condition = new DefValueArray(null, 0, id.ToString());
            condition.Write("type", (int)Condition_type);
            condition.Write("and", Is_and);
            condition.Write("wait_seconds", wait_seconds);
            return condition;
        }

        //Load  
        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += (byte)Condition_type;
            stream += Is_and;
            stream += wait_seconds;
        }
        public void SetData(SavingHeader header, ReadingStream stream)
        {
            // The read order must mirror GetData after its type byte.
            Is_and = stream;
            wait_seconds = stream;
        }
    }
}
