/*
 * Route condition that has no setting besides its and-flag. It is checked against the train's
 * current node and the result of its last transfer. It is recorded and streamed like the other
 * conditions, with the type byte first in GetData.
 */
using Microsoft.Xna.Framework.Input;
using STMG.UI.Control;
using STVisual.DefReader;

namespace Sweet_Transit.World.TrainData;

/// <summary>
/// Waits until the station transfer is finished; it passes with no node or station, for Pass or
/// lower actions, or once Last_success is false.
/// </summary>
class CompleteCondition : ITrainRouteCondition
{
    public bool Is_and { get; set; }

    public RouteConditionTypes Condition_type { get => RouteConditionTypes.Complete; }

    public CompleteCondition() { }

    public CompleteCondition(SavingHeader header, STMG.Utility.ReadingStream stream)
    {
        SetData(header, stream);
    }

    public CompleteCondition(DefValueArray definition)
    {
        Is_and = definition.GetBool("and", false);
    }

    public bool Accepted(TrainNavigation navigation)
    {
        // Relies on the ordering of TrainRouteNode.Action: any action ordered at or before Pass
        // counts as done at once.
        return navigation.Current_node == null ||
            navigation.Current_node.Station == null ||
            navigation.Current_node.Destination_action <= TrainRouteNode.Action.Pass ||
            !navigation.Last_success;
    }

    public bool AcceptedOptional(TrainNavigation navigation)
    {
        // Never passes the optional check, unlike the cargo and fuel conditions, which reuse
        // Accepted.
        return false;
    }

    public DefValueArray Record(int id)
    {
        DefValueArray a = new(null, 0, id.ToString());

        a.Write("type", (int)Condition_type);
        a.Write("and", Is_and);

        return a;
    }

    public void GetData(SavingHeader header, STMG.Utility.SavingStream stream)
    {
        stream += (byte)(Condition_type);
        stream += Is_and;
    }

    public void SetData(SavingHeader header, STMG.Utility.ReadingStream stream)
    {
        Is_and = stream;
    }
}
