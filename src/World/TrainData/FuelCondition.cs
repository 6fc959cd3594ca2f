/*
 * Route condition that holds a train at a station until its fuel fraction reaches a threshold.
 * With less set, the fuel must be at or below percent; otherwise it must be at or above it. The
 * train tries to take on fuel from the station while it waits. Construction, recording and stream
 * order follow the cargo condition.
 */
using STVisual.DefReader;

namespace Sweet_Transit.World.TrainData
{
    public class FuelCondition : ITrainRouteCondition
    {
        public float percent;
        public bool less;

        public bool Is_and { get; set; }

        public RouteConditionTypes Condition_type { get => RouteConditionTypes.Fuel; }

        public FuelCondition(float percent, bool less)
        {
            this.percent = percent;
            this.less = less;
        }

        public FuelCondition(SavingHeader header, STMG.Utility.ReadingStream stream)
        {
            SetData(header, stream);
        }

        public FuelCondition(DefValueArray definition)
        {
            Is_and = definition.GetBool("and", false);
            percent = definition.GetFloat("percent", default);
            less = definition.GetBool("less", default);
        }

        public bool Accepted(TrainNavigation navigation)
        {
            // With no node or no station there is nothing to refuel from, so the condition passes.
            if (navigation.Current_node == null || navigation.Current_node.Station == null) return true;

            // Refuelling is attempted only on ticks where New_second is set. The percentage is
            // read after that attempt, so fuel gained on this tick already counts.
            if (Main.World.time.New_second) navigation.Parent.TryLoadFuel(navigation.Current_node.Station);
            return less ? navigation.Parent.fuel.GetPercentage() <= percent : navigation.Parent.fuel.GetPercentage() >= percent;
        }

        public string GetFuelPercent(TrainNavigation navigation)
        {
            // The cast truncates, so 0.995 shows as "99%".
            return $"{(int)(navigation.Parent.fuel.GetPercentage() * 100)}%";
        }

        public bool AcceptedOptional(TrainNavigation navigation)
        {
            return Accepted(navigation);
        }

        public DefValueArray Record(int id)
        {
            DefValueArray a = new(null, 0, id.ToString());

            a.Write("type", (int)Condition_type);
            a.Write("and", Is_and);
            a.Write("percent", percent);
            a.Write("less", less);

            return a;
        }

        public void GetData(SavingHeader header, STMG.Utility.SavingStream stream)
        {
            // The type byte comes first, then the fields in the order SetData reads them.
            stream += (byte)(Condition_type);
            stream += Is_and;
            stream += percent;
            stream += less;
        }

        public void SetData(SavingHeader header, STMG.Utility.ReadingStream stream)
        {
            Is_and = stream;
            percent = stream;
            less = stream;
        }
    }
}
