/*
 * Tracks how much power a consumer needs and how much it was given, and joins it to the world's
 * power system. UpdateConsumption and Recalculate keep Provided between zero and Consumption, and
 * Efficiency reports their ratio. Attach always joins the first power system in the world,
 * creating one when none exists.
 */
using Sweet_Transit.Entity.Upgrades;

namespace Sweet_Transit.World.Power
{
    public class PowerConsumer
    {
        internal PowerSystem system;

        //Info
        public long Provided { get; private set; }
        public long Consumption { get; private set; }
        public float Efficiency
        {
            get
            {
                // A consumer that needs nothing counts as fully supplied, which also avoids
                // dividing by zero.
                if (Consumption != 0)
                {
                    return (float)((double)Provided / Consumption);
                }
                return 1;
            }
        }

        public PowerConsumer()
        {
        }
        public PowerConsumer(int consumption)
        {
            Consumption = consumption;
        }

        public void UpdateConsumption(long provided)
        {       
            if (provided > Consumption)
            {
                Provided = Consumption;
            }
            else if (provided < 0)
            {
                Provided = 0;
            }
            else
            {
                Provided = provided;
            }
        }

        public virtual void Recalculate(UpgradeValues values)
        {
            // Adding 0.5 before the cast rounds positive values to the nearest unit, so 12.6
            // becomes 13; Provided is then cut so it never exceeds the new need.
            Consumption = (int)(values.Power_consumption.Get() + 0.5f);
            if (Provided > Consumption)
            {
                Provided = Consumption;
            }
        }

        public virtual void Detatch()
        {
            if (system != null)
            {
                system.Remove(this);
            }
        }
        public virtual void Attach()
        {
            GetASystem().Add(this);
        }

        protected PowerSystem GetASystem()
        {
            if (Main.World.power.Count == 0)
            {
                Main.World.power.Add(new PowerSystem());
            }
            return Main.World.power[0];
        }
    }
}
