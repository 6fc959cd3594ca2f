/*
 * Wraps a child WalkerData in a class, so a parent walker can keep it and update it in place.
 */
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Walkers
{
    public class WalkerDataRef
    {
        public WalkerData data;

        public WalkerDataRef(WalkerData parent, WorldUser target)
        {
            data = new WalkerData(parent, target);
        }
    }
}
