/*
 * Rebuilds a saved rail signal requirement. It reads one byte that gives the requirement kind,
 * then passes the stream to that kind's constructor, which reads the rest.
 */
using System;
using STMG.Utility;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World
{
    public static class SignalRequrementUtility
    {
        public static ISignalRequirement Get(
            RailSignalUser parent,
            SavingHeader header,
            ReadingStream stream)
        {
            // Destination, Route and Copy also receive the saving header, and Copy also receives
            // the parent signal. An unknown kind byte returns null and reads nothing more from the
            // stream.
            return (SignalRequirement)(byte)stream switch
            {
                SignalRequirement.Length => new SignalLengthRequirement(stream),
                SignalRequirement.Speed => new SignalSpeedRequirement(stream),
                SignalRequirement.Destination => new SignalDestinationRequirement(header, stream),
                SignalRequirement.Type => new SignalTypeRequirement(stream),
                SignalRequirement.Weight => new SignalWeightRequirement(stream),
                SignalRequirement.Recalculate => new SignalRecalculateRequirement(stream),
                SignalRequirement.Multidrive => new SignalMultiDriveRequirement(stream),
                SignalRequirement.Route => new SignalRouteRequirement(header, stream),
                SignalRequirement.Name => new SignalNameRequirement(stream),
                SignalRequirement.Copy => new SignalCopyRequirement(parent, header, stream),
                _ => null,
            };
        }
    }
}
