using STVisual.Utility;

namespace Sweet_Transit.World.Power
{
	/// <summary>
	/// A power system that holds lists of <see cref="PowerProducer"/> and <see cref="PowerConsumer"/>.
	/// </summary>
	public class PowerSystem
	{
		private DemandList[] list;
		private GrowArray<PowerProducer> producers;
		private GrowArray<PowerConsumer> consumers;

		public long Consumption { get; private set; }
		public long Production { get; private set; }
		public long Current { get; private set; }
		public float Efficiency { get; private set; }

		/// <summary>
		/// Demand is spread over consumption times this factor, so producers aim 10% above what is
		/// needed.
		/// </summary>
		public double buffer = 1.1f; // 10% more than minimal
		private bool dirty = true;

		/// <summary>
		/// A power system.
		/// </summary>
		public PowerSystem()
		{
			consumers = new GrowArray<PowerConsumer>(8);
			producers = new GrowArray<PowerProducer>(8);
		}

		/// <summary>
		/// Calculates demand for power transfer.
		/// </summary>
		public void Update()
		{
			UpdateStats();
			CalculateDemand();
			CalculateConsumption();
			// Efficiency is 1 when there is no consumption or enough current; otherwise it is the
			// fraction supplied, e.g. 80 of 100 gives 0.8.
			Efficiency = Consumption == 0 || Consumption <= Current ? 1f : (float)((double)Current / Consumption);
		}

		/// <summary>
		/// Adds a <see cref="PowerProducer"/> to this system.
		/// </summary>
		/// <param name="producer"></param>
		public void Add(PowerProducer producer)
		{
			if (producer.system == this)
				return;

			// A producer belongs to one system at a time, so it leaves its old one first.
			if (producer.system != null)
				producer.system.Remove(producer);

			producers.Add(producer);
			producer.system = this;
			// The demand list is built from the producer set, so adding a producer forces a
			// rebuild.
			dirty = true;
		}

		/// <summary>
		/// Removes a <see cref="PowerProducer"/> from this system.
		/// </summary>
		/// <param name="producer"></param>
		public void Remove(PowerProducer producer)
		{
			if (producer.system != this)
				return;

			producers.Remove(producer);
			producer.system = null;
			dirty = true;
		}

		/// <summary>
		/// Adds a <see cref="PowerConsumer"/> to this system.
		/// </summary>
		/// <param name="consumer"></param>
		public void Add(PowerConsumer consumer)
		{
			if (consumer.system == this)
				return;

			if (consumer.system != null)
				consumer.system.Remove(consumer);

			consumers.Add(consumer);
			consumer.system = this;
		}

		/// <summary>
		/// Removes a <see cref="PowerConsumer"/> from this system.
		/// </summary>
		/// <param name="consumer"></param>
		public void Remove(PowerConsumer consumer)
		{
			if (consumer.system != this)
				return;

			consumers.Remove(consumer);
			consumer.system = null;
		}

		/// <summary>
		/// Updates all needed statistics.
		/// </summary>
		private void UpdateStats()
		{
			Consumption = 0;
			Production = 0;
			Current = 0;

			for (int i = 0; i < consumers.Count; i++)
			{
				Consumption += consumers[i].Consumption;
			}

			for (int i = 0; i < producers.Count; i++)
			{
				// Producers also consume, so their consumption counts toward the system total.
				Consumption += producers[i].Consumption;
				Production += producers[i].Production;
				Current += producers[i].Current;
			}
		}

		/// <summary>
		/// Calculates power demand for all <see cref="PowerProducer"/>.
		/// </summary>
		private void CalculateDemand()
		{
			// The demand list is rebuilt only when flagged, in Add and Remove.
			if (dirty)
			{
				list = DemandList.GetList(producers);
				dirty = false;
			}

			for (int i = 0; i < list.Length; i++)
			{
				list[i].Calculate();
			}

			// Remaining demand is handed to each list entry in order; each gets left divided by
			// its production, then its production is taken off what is left.
			double left = Consumption * buffer;

			for (int i = 0; i < list.Length; i++)
			{
				double demand = left / list[i].Production;
				left -= list[i].Production;
				list[i].SetDemand(demand);
			}
		}

		/// <summary>
		/// Calculates power consumption for all <see cref="PowerConsumer"/>.
		/// </summary>
		private void CalculateConsumption()
		{
			// Every consumer receives the same share of its own consumption; e.g. 50 of 100
			// current halves each, rounded to nearest.
			double efficiency = Consumption == 0 ? 1.0 : (double)Current / Consumption;

			for (int i = 0; i < consumers.Count; i++)
			{
				consumers[i].UpdateConsumption((int)(consumers[i].Consumption * efficiency + 0.5));
			}

			for (int i = 0; i < producers.Count; i++)
			{
				producers[i].UpdateConsumption((int)(producers[i].Consumption * efficiency + 0.5));
			}
		}
	}
}
