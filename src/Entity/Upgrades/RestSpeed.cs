/*
 * Speed upgrade that writes to Rest_speed instead of Speed, using the same flat-or-multiplier rule
 * scaled by efficiency.
 */
using STVisual.DefReader;

namespace Sweet_Transit.Entity.Upgrades
{
    internal class RestSpeed : Speed
    {
        internal RestSpeed(DefValueArray definition) : base(definition)
        {
        }

        public override void Calculate(UpgradeValues values, float efficiency = 1)
        {
            // A flat amount of 2 at efficiency 0.5 adds 1 to Rest_speed.flat.
            if (Flat) values.Rest_speed.flat += Amount * efficiency;
            else values.Rest_speed.multiplier += Amount * efficiency;
        }
    }
}
