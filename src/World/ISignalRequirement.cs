/*
 * Declares signal rules. SignalRequirement names what a rule checks and SignalFlag how it applies.
 * ISignalRequirement decides each train through CanPass and carries a weight, a path-finding flag
 * and saving via GetData.
 */
using Sweet_Transit.GameData;
using Sweet_Transit.World.User;
using STMG.Utility;

namespace Sweet_Transit.World
{
    public enum SignalRequirement
    {
        Length,
        Speed,
        Destination,
        Type,
        Weight,
        Recalculate,
        Multidrive,
        Route,
        Name,
        Copy
    }

    /// <summary>
    /// LimitAndPrefer is a separate value (2), not a bitwise combination of Limit (0) and Prefer
    /// (1), because this enum is not a flags enum.
    /// </summary>
    public enum SignalFlag
    {
        Limit,
        Prefer,
        LimitAndPrefer,
        Block
    }

    public interface ISignalRequirement
    {
        SignalRequirement Requirement { get;}
        int Weight { get; set; }
        SignalFlag Flag { get; set; }
        bool Path_finding { get; }

        bool CanPass(Train train);

        void GetData(SavingStream stream);
    }
}
