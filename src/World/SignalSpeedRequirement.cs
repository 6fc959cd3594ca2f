/*
 * Signal requirement that lets a train pass by comparing its maximum speed against a threshold,
 * with smaller choosing the direction of the comparison. Its state round-trips through GetData and
 * the stream constructor in the same field order.
 */
using STMG.Utility;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World;

public class SignalSpeedRequirement : ISignalRequirement
{
    public SignalRequirement Requirement => SignalRequirement.Speed;
    public bool smaller;
    public int speed;
    public int Weight { get; set; }
    public SignalFlag Flag { get; set; }
    public bool Path_finding => true;

    public SignalSpeedRequirement()
    {
        smaller = false;
        speed = 50;
        Weight = 1000;
        Flag = SignalFlag.Limit;
    }

    public SignalSpeedRequirement(ReadingStream stream)
    {
        Weight = stream;
        Flag = (SignalFlag)(byte)stream;
        smaller = stream;
        speed = stream;
    }

    /// <summary>
    /// With smaller false and the default speed 50, a train with Max_speed 60 passes and one with
    /// 40 does not; a null train passes.
    /// </summary>
    public bool CanPass(Train train) => train is not Train ? true : smaller ? train.Max_speed <= speed : train.Max_speed >= speed;

    public void GetData(SavingStream stream)
    {
        stream += (byte)Requirement;
        stream += Weight;
        stream += (byte)Flag;
        stream += smaller;
        stream += speed;
    }
}
