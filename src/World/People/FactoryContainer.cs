using Sweet_Transit.Entity;

namespace Sweet_Transit.World.People
{
	/// <summary>
	/// A container that only holds people.
	/// </summary>
	public class FactoryContainer
	{
		public byte[] Types { get; private set; }
		public PersonLinkContainer[] Containers { get; private set; }

		/// <summary>
		/// Holds a singular type of <see cref="Person"/>.
		/// </summary>
		/// <param name="types"></param>
		/// <param name="sizes"></param>
		public FactoryContainer(byte[] types, int[] sizes)
		{
			Types = types;
			Containers = new PersonLinkContainer[sizes.Length];

			for (int i = 0; i < sizes.Length; i++)
			{
				Containers[i] = new PersonLinkContainer(sizes[i]);
			}
		}

		/// <summary>
		/// Holds a person container.
		/// </summary>
		/// <param name="entities"></param>
		public FactoryContainer(PeopleContainerEntity[] entities)
		{
			Types = new byte[entities.Length];
			Containers = new PersonLinkContainer[entities.Length];

			for (int i = 0; i < entities.Length; i++)
			{
				// The types array is parallel to Containers.
				Types[i] = entities[i].People.Entity.Type_id;
				Containers[i] = new PersonLinkContainer(entities[i].Capacity);
			}
		}

		/// <summary>
		/// If the container is full.
		/// </summary>
		public bool Full()
		{
			for (int i = 0; i < Containers.Length; i++)
			{
				if (!Containers[i].Full)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Gets the count of people.
		/// </summary>
		public int Count()
		{
			int count = 0;

			for (int i = 0; i < Containers.Length; i++)
			{
				count += Containers[i].Count;
			}

			return count;
		}

		/// <summary>
		/// Gets the capacity of people.
		/// </summary>
		public int Capacity()
		{
			int count = 0;

			for (int i = 0; i < Containers.Length; i++)
			{
				count += Containers[i].Capacity;
			}

			return count;
		}

		/// <summary>
		/// If empty.
		/// </summary>
		public bool Empty()
		{
			if (Containers.Length == 0)
			{
				// No containers counts as not empty.
				return false;
			}

			for (int i = 0; i < Containers.Length; i++)
			{
				if (Containers[i].Count > 0)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Changes the rest value.
		/// </summary>
		/// <param name="amount"></param>
		public void ChangeRest(int amount)
		{
			for (int i = 0; i < Containers.Length; i++)
			{
				Containers[i].ChangeRest(amount);
			}
		}

		/// <summary>
		/// Validates all people in container.
		/// </summary>
		public void Validate()
		{
			for (int i = 0; i < Containers.Length; i++)
			{
				Containers[i].Validate();
			}
		}

		/// <summary>
		/// Transfers as much as possible to <paramref name="target"/> except for unloaded types.
		/// </summary>
		/// <param name="target"></param>
		public void TransferTo(FactoryContainer target)
		{
			for (int i = 0; i < Containers.Length; i++)
			{
				// Type byte.MaxValue holds mixed types, moved person by person to any matching
				// target with room.
				if (Types[i] == byte.MaxValue)
				{
					TransferToAfterLoad(Containers[i], target);
				}
				else
				{
					for (int u = 0; u < target.Containers.Length; u++)
					{
						if (target.Types[u] == Types[i])
						{
							// Moves the smaller of what is held and the target's free room.
							int transfer = Containers[i].Count > target.Containers[u].Left ? target.Containers[u].Left : Containers[i].Count;
							Containers[i].TransferTo(target.Containers[u], transfer);
							break;
						}
					}
				}

				// Anyone not transferred goes home.
				Containers[i].SendBackHome();
			}
		}

		/// <summary>
		/// Transfers from <paramref name="source"/> to <paramref name="target"/> after loading has finished on <paramref name="source"/>.
		/// </summary>
		/// <param name="source"></param>
		/// <param name="target"></param>
		private void TransferToAfterLoad(PersonLinkContainer source, FactoryContainer target)
		{
			for (int i = 0; i < source.Capacity; i++)
			{
				if (source[i].Valid)
				{
					for (int u = 0; u < target.Containers.Length; u++)
					{
						if (target.Types[u] == source[i].Type && !target.Containers[u].Full)
						{
							source.TransferTo(i, target.Containers[u]);
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Sends all passengers back home.
		/// </summary>
		public void SendBackHome()
		{
			for (int i = 0; i < Containers.Length; i++)
			{
				Containers[i].SendBackHome();
			}
		}

		/// <summary>
		/// Gets the average percentage of containers.
		/// </summary>
		public float Percentage()
		{
			if (Containers.Length == 0)
			{
				// No containers counts as full.
				return 1;
			}

			float per = 0;

			for (int i = 0; i < Containers.Length; i++)
			{
				per += Containers[i].Percentage;
			}

			return per / Containers.Length;
		}
	}
}
