/*
 * Upgradable value returned as flat × multiplier. Upgrades add to either part: original 5 with +2
 * flat and +0.5 multiplier gives 7 × 1.5 = 10.5.
 */
namespace Sweet_Transit.Entity.Upgrades
{
    public class UpgradeFlatMultValue
    {
        public float flat;
        public float multiplier;

        public UpgradeFlatMultValue(float original)
        {
            flat = original;
            multiplier = 1;
        }

        public float Get()
        {
            return flat * multiplier;
        }
    }
}
