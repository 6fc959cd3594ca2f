using System;
using Sweet_Transit.Entity;
using STVisual.Utility;

namespace Sweet_Transit.World.People
{
	/// <summary>
	/// A container that holds a defined array of individual personlinks as a reference, for use as seats in vehicles etc.
	/// </summary>
	public class DPersonLinkContainer
	{
		private GrowArray<ItemRef> items;

		/// <summary>
		/// Count of seats.
		/// </summary>
		public int Count => items.Count;

		/// <summary>
		/// Count of free seats.
		/// </summary>
		public int Left { get; private set; }

		/// <summary>
		/// A <see cref="PersonLink"/> in specific id.
		/// </summary>
		/// <param name="i"></param>
		public PersonLink this[int i] => items[i].Link;

		/// <summary>
		/// A container of people that are seated and or at stops.
		/// </summary>
		public DPersonLinkContainer()
		{
			items = new GrowArray<ItemRef>(8);
		}

		/// <summary>
		/// Adds a <see cref="PersonLinkContainer"/> to this container.
		/// </summary>
		/// <param name="container"></param>
		/// <param name="id"></param>
		public void Add(PersonLinkContainer container, int id)
		{
			items.Add(new ItemRef(container, id));
		}

		/// <summary>
		/// Updates the amount <see cref="Left"/>.
		/// </summary>
		public void Update()
		{
			Left = 0;
			GrowArray<PersonLinkContainer> containers = new GrowArray<PersonLinkContainer>(8);

			for (int i = 0; i < items.Count; i++)
			{
				// AddSingle keeps each shared container once, so free seats are not counted twice.
				containers.AddSingle(items[i].container);
			}

			for (int i = 0; i < containers.Count; i++)
			{
				Left += containers[i].Left;
			}
		}

		/// <summary>
		/// Clears this container.
		/// </summary>
		public void Clear()
		{
			items.Clear();
			Update();
		}

		/// <summary>
		/// Sends a passenger home by id here.
		/// </summary>
		/// <param name="i"></param>
		public void SendBackHome(int i)
		{
			items[i].SendBackHome();
		}

		/// <summary>
		/// Gets the sum rest average.
		/// </summary>
		public float GetRest()
		{
			float val = 0;

			for (int i = 0; i < items.Count; i++)
			{
				if (items[i].Link.Valid)
				{
					// Rest 255 gives 1; invalid links add nothing yet still count in the divisor.
					val += items[i].Link.Rest / 255f;
				}
			}

			// An empty container gives zero.
			return Count > 0 ? val / Count : val;
		}

		/// <summary>
		/// Gets if id within range is a traveler.
		/// </summary>
		/// <param name="id"></param>
		public bool Traveler(int id)
		{
			// Ids past the end give false.
			if (id < items.Count)
			{
				if (items[id].Link.Valid)
				{
					return items[id].Link.Traveler;
				}
			}

			return false;
		}

		private struct ItemRef
		{
			public PersonLinkContainer container;
			public int id;

			public PersonLink Link => container[id];

			public ItemRef(PersonLinkContainer container, int id)
			{
				this.container = container;
				this.id = id;
			}

			public void SendBackHome()
			{
				container.SendBackHome(id);
			}
		}
	}
}
