/*
 * Signal requirement that never blocks a train, since CanPass always returns true. It only carries
 * a Weight and a Flag that defaults to Prefer, and saves them after its Requirement byte.
 */
using STMG.Utility;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World;

public class SignalWeightRequirement : ISignalRequirement
{
    public SignalRequirement Requirement => SignalRequirement.Weight;
    public int Weight { get; set; }
    public SignalFlag Flag { get; set; }
    public bool Path_finding => true;

    public SignalWeightRequirement()
    {
        Weight = 1000;
        Flag = SignalFlag.Prefer;
    }

    public SignalWeightRequirement(ReadingStream stream)
    {
        Weight = stream;
        Flag = (SignalFlag)(byte)stream;
    }

    public bool CanPass(Train train) => true;

    public void GetData(SavingStream stream)
    {
        stream += (byte)Requirement;
        stream += Weight;
        stream += (byte)Flag;
    }
}
