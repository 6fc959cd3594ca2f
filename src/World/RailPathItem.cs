using Sweet_Transit.World.User;

namespace Sweet_Transit.World;

/// <summary>
/// One connection on a planned rail path; distance and signal count come from its parent rail.
/// </summary>
public struct RailPathItem
{
    public float Total_distance => Connection.Parent.Total_distance;
    public int Signals => Connection.Parent.Signals;
    public readonly RailsConnection Connection;
    public static RailPathItem Empty => default;

    public RailPathItem(RailsConnection connection)
    {
        Connection = connection;
    }

    public bool PreReserve(Train train)
    {
        // A single-signal rail is passable only in the signalled direction; without that signal
        // the entry is refused.
        if (Signals == 1 && Connection.Parent.GetSignal(Connection.End ? SignalDirection.Forward : SignalDirection.Backward) == null) return false;

        var reservation_start = Connection.signal_segment;
        var reservation_end = Connection.GetOposite().signal_segment;

        // A side with no signal segment cannot be reserved.
        if (reservation_start.Segment == null || reservation_end.Segment == null) return false;

        // Both ends are checked and pre-reserved under the rail's lock, so no other train can take one
        // end in between; both ends or neither are reserved.
        lock (Connection.Parent)
        {
            lock (reservation_start.Segment)
            {
                if (reservation_start.CanReserve(train) && reservation_end.CanReserve(train))
                {
                    reservation_start.PreReserve(train);
                    reservation_end.PreReserve(train);
                    return true;
                }
            }
        }

        return false;
    }
}
