/*
 * Signal requirement that lets a train pass depending on what its wagons carry or can carry,
 * chosen by one TypeCondition. CanPass dispatches on the condition. For the No and Full variants
 * it adds a capacity check through IsCargo or IsPassengers, so a train with no wagon of that kind
 * does not pass. The condition is saved as a byte after Weight and Flag.
 */
using STMG.Utility;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World;

public class SignalTypeRequirement : ISignalRequirement
{
    public enum TypeCondition
    {
        IsCargo = 0,
        HasCargo = 1,
        NoCargo = 2,
        FullCargo = 3,
        IsPassengers = 4,
        HasPassengers = 5,
        NoPassengers = 6,
        FullPassengers = 7,
        IsTravelers = 8
    }

    public SignalRequirement Requirement => SignalRequirement.Type;
    public TypeCondition type = TypeCondition.IsCargo;
    public int Weight { get; set; }
    public SignalFlag Flag { get; set; }
    public bool Path_finding => true;

    public SignalTypeRequirement()
    {
        Weight = 1000;
        Flag = SignalFlag.Limit;
    }

    /// <summary>
    /// Reads fields in the order GetData writes them after its leading Requirement byte, which must
    /// already be consumed before this constructor runs.
    /// </summary>
    public SignalTypeRequirement(ReadingStream stream)
    {
        Weight = stream;
        Flag = (SignalFlag)(byte)stream;
        type = (TypeCondition)(byte)stream;
    }

    public bool CanPass(Train train)
    {
        if (train is not Train) return true;

        switch (type)
        {
            case TypeCondition.IsCargo:
                return IsCargo(train);
            case TypeCondition.HasCargo:
                for (int i = 0; i < train.wagons.Length; i++)
                    if (train.wagons[i].Goods.Amount > 0) return true;
                // No wagon holds goods, so the switch falls out to the final false.
                break;
            case TypeCondition.NoCargo:
                for (int i = 0; i < train.wagons.Length; i++)
                    if (train.wagons[i].Goods.Amount > 0) return false;
                // A train empty of goods still fails unless at least one wagon has goods capacity.
                return IsCargo(train);
            case TypeCondition.FullCargo:
                // Every wagon's Goods must be full, passenger wagons included, before the capacity
                // check runs.
                for (int i = 0; i < train.wagons.Length; i++)
                    if (!train.wagons[i].Goods.Full) return false;
                return IsCargo(train);
            case TypeCondition.IsPassengers:
                return IsPassengers(train);
            case TypeCondition.HasPassengers:
                for (int i = 0; i < train.wagons.Length; i++)
                    if (train.wagons[i].Passengers.Count > 0) return true;
                break;
            case TypeCondition.NoPassengers:
                for (int i = 0; i < train.wagons.Length; i++)
                    if (train.wagons[i].Passengers.Count > 0) return false;
                return IsPassengers(train);
            case TypeCondition.FullPassengers:
                for (int i = 0; i < train.wagons.Length; i++)
                    if (!train.wagons[i].Passengers.Full) return false;
                return IsPassengers(train);
            case TypeCondition.IsTravelers:
                // Passes only when the train's current route is marked as a travel route.
                return train.Navigation.Route.travel_route;
        }

        // Reached by the Has cases with nothing aboard and by any value outside the enum.
        return false;
    }

    private bool IsCargo(Train train)
    {
        for (int i = 0; i < train.wagons.Length; i++)
            if (train.wagons[i].Goods.Capacity > 0) return true;
        return false;
    }

    private bool IsPassengers(Train train)
    {
        for (int i = 0; i < train.wagons.Length; i++)
            if (train.wagons[i].Passengers.Capacity > 0) return true;
        return false;
    }

    public void GetData(SavingStream stream)
    {
        stream += (byte)Requirement;
        stream += Weight;
        stream += (byte)Flag;
        stream += (byte)type;
    }
}
