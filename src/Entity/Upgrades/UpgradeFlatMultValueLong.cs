namespace Sweet_Transit.Entity.Upgrades
{
    /// <summary>
    /// Long form for power values, rounded on read.
    /// </summary>
    public class UpgradeFlatMultValueLong
    {
        /// <summary>
        /// Flat amount to add before other calculations.
        /// </summary>
        public long flat;
        /// <summary>
        /// Multiplier to apply after flat calculations.
        /// </summary>
        public double multiplier;

        public UpgradeFlatMultValueLong(long original)
        {
            flat = original;
            multiplier = 1;
        }

        /// <summary>
        /// Returns rounded calculated value.
        /// </summary>
        public long Get()
        {
            // Adding 0.5 before truncating rounds half up for positive results: 10 times 1.25 is
            // 12.5, which gives 13.
            return (long)(flat * multiplier + 0.5);
        }
    }
}
