/*
 * Route conditions: the condition types and a contract that checks a train's navigation in a
 * required or an optional way. Each condition also records itself to a DefValueArray by id and
 * saves and loads its state.
 */
using STVisual.DefReader;
using STMG.Utility;
using Sweet_Transit.World;

namespace Sweet_Transit.World.TrainData
{
    /// <summary>
    /// Values run from 0 (Wait) to 6 (WaitUntil) in declaration order.
    /// </summary>
    public enum RouteConditionTypes
    {
        Wait,
        Cargo,
        Passengers,
        Complete,
        Fuel,
        Rested,
        WaitUntil
    }

    public interface ITrainRouteCondition
    {
        RouteConditionTypes Condition_type { get; }
        /// <summary>
        /// Is_and can be set per condition, unlike the read-only Condition_type.
        /// </summary>
        bool Is_and { get; set; }

        bool Accepted(TrainNavigation navigation);

        bool AcceptedOptional(TrainNavigation navigation);

        DefValueArray Record(int id);

        void GetData(SavingHeader header, SavingStream stream);

        void SetData(SavingHeader header, ReadingStream stream);
    }
}
