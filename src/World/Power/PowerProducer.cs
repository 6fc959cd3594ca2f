using Sweet_Transit.Entity.Upgrades;

namespace Sweet_Transit.World.Power
{
	/// <summary>
	/// A <see cref="PowerConsumer"/> that distributes power across <see cref="PowerGrid"/>.
	/// </summary>
	public class PowerProducer : PowerConsumer
	{
		public int priority;

		public long Demand { get; private set; }
		public long Current { get; private set; }
		public long Production { get; private set; }
		public long Production_max { get; private set; }

		/// <summary>
		/// A <see cref="PowerProducer"/> that only consumes.
		/// </summary>
		public PowerProducer() { }

		/// <summary>
		/// A <see cref="PowerConsumer"/> that only produces.
		/// </summary>
		/// <param name="production"></param>
		public PowerProducer(int production) : this(production, 0) { }

		/// <summary>
		/// A <see cref="PowerProducer"/> that both produce and consume.
		/// </summary>
		/// <param name="consumption"></param>
		/// <param name="production"></param>
		public PowerProducer(int production, int consumption) : base(consumption)
		{
			// Maximum and current production start equal; efficiency later scales Production down
			// from Production_max.
			Production_max = Production = production;
		}

		/// <summary>
		/// Sets the demand.
		/// </summary>
		/// <param name="demand"></param>
		public void SetDemand(long demand)
		{
			// Demand is clamped to 0..Production, so a producer is never asked for more than it
			// can give.
			if (demand > Production)
			{
				Demand = Production;
			}
			else if (demand < 0)
			{
				Demand = 0;
			}
			else
			{
				Demand = demand;
			}
		}

		/// <summary>
		/// Sets production efficiency.
		/// </summary>
		/// <param name="amount"></param>
		public void SetProductionEfficiency(double amount)
		{
			// Rounds to nearest, e.g. max 1000 at efficiency 0.37 gives 370.5 then 370.
			Production = (int)(Production_max * amount + 0.5);

			// Lowering production must also pull demand down, or Demand would exceed Production.
			if (Demand > Production)
			{
				Demand = Production;
			}
		}

		/// <summary>
		/// Changes the current by <paramref name="step"/>, and clamps to <see cref="Demand"/>.
		/// </summary>
		/// <param name="step"></param>
		public void Update(long step)
		{
			// Current moves toward Demand by at most step per call and never overshoots; e.g. 100
			// toward 130 with step 20 gives 120, then 130.
			if (Current < Demand)
			{
				if (Current + step > Demand)
				{
					Current = Demand;
				}
				else
				{
					Current += step;
				}
			}
			else if (Current > Demand)
			{
				if (Current - step < Demand)
				{
					Current = Demand;
				}
				else
				{
					Current -= step;
				}
			}
		}

		/// <inheritdoc/>
		public override void Recalculate(UpgradeValues values)
		{
			base.Recalculate(values);

			// Upgrades reset both maximum and current production, discarding any efficiency set
			// earlier.
			Production_max = Production = (int)(values.Power_production.Get() + 0.5f);
			if (Demand > Production)
			{
				Demand = Production;
			}
		}

		/// <inheritdoc/>
		public override void Detatch()
		{
			// A producer with no system has nothing to detach from.
			if (system != null)
			{
				system.Remove(this);
			}
		}

		/// <inheritdoc/>
		public override void Attach()
		{
			GetASystem().Add(this);
		}
	}
}
