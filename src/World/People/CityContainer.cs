using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets.HudPanels;
using STMG.Utility;
using STVisual.Utility;
using Version = STVisual.Utility.Version;

namespace Sweet_Transit.World.People
{
	/// <summary>
	/// Holds all the people in a city.
	/// </summary>
	public class CityContainer
	{
		/// <summary>
		/// Max capacity of city.
		/// </summary>
		public const int Max_capacity = 16777214;

		/// <summary>
		/// Id of the city holding this container.
		/// </summary>
		internal byte City_id { get; private set; }

		/// <summary>
		/// Count of people in this <see cref="CityContainer"/>.
		/// </summary>
		public int Count { get; private set; }

		/// <summary>
		/// Amount of people spaces.
		/// </summary>
		public int Capacity => items.Length;

		/// <summary>
		/// Amount of people spaces left.
		/// </summary>
		public int Empty_spaces => spaces.Count;

		/// <summary>
		/// A <see cref="Person"/> in specific id.
		/// </summary>
		/// <param name="i"></param>
		public Person this[int i] => items[i];

		/// <summary>
		/// All the people.
		/// </summary>
		internal Person[] items;

		/// <summary>
		/// Spaces that are empty.
		/// </summary>
		private GrowArray<Space> spaces;

		/// <summary>
		/// People count, by type.
		/// </summary>
		private int[] count_by_type;

		/// <summary>
		/// People resting count, by type.
		/// </summary>
		private int[] resting_by_type;

		/// <summary>
		/// People working count, by type.
		/// </summary>
		private int[] working_by_type;

		/// <summary>
		/// Amount of people. Last entry is total, first entry is <see cref="PeopleEntity.Type_id"/>.
		/// </summary>
		public ValueHistory<int>[] Total { get; private set; }

		/// <summary>
		/// Amount of people, that are rested. Last entry is total, first entry is <see cref="PeopleEntity.Type_id"/>.
		/// </summary>
		public ValueHistory<int>[] Rested { get; private set; }

		/// <summary>
		/// Amount of people, that are resting. Last entry is total, first entry is <see cref="PeopleEntity.Type_id"/>.
		/// </summary>
		public ValueHistory<int>[] Resting { get; private set; }

		/// <summary>
		/// Amount of people, that are working. Last entry is total, first entry is <see cref="PeopleEntity.Type_id"/>.
		/// </summary>
		public ValueHistory<int>[] Working { get; private set; }

		/// <summary>
		/// Container of people.
		/// </summary>
		/// <param name="city_id"></param>
		/// <param name="initial_capacity"></param>
		/// <param name="types"></param>
		public CityContainer(byte city_id, int initial_capacity = 1024, int types = -1)
		{
			City_id = city_id;
			items = new Person[initial_capacity];
			spaces = new GrowArray<Space>(8);
			// All capacity starts as one free space covering the whole array.
			spaces.Add(new Space(0, initial_capacity));

			if (types == -1)
			{
				// -1 means one counter per people type known to the game data.
				count_by_type = new int[Main.data.People.Length];
			}
			else
			{
				count_by_type = new int[types];
			}

			resting_by_type = new int[count_by_type.Length];
			working_by_type = new int[count_by_type.Length];
			// One extra history entry holds the total for all types.
			Total = new ValueHistory<int>[count_by_type.Length + 1];
			Rested = new ValueHistory<int>[Total.Length];
			Resting = new ValueHistory<int>[Total.Length];
			Working = new ValueHistory<int>[Total.Length];

			for (int i = 0; i < Total.Length; i++)
			{
				Total[i] = new ValueHistory<int>(GraphItem.GetMax, 60, 60, 60);
				Rested[i] = new ValueHistory<int>(GraphItem.GetMax, 60, 60, 60);
				Resting[i] = new ValueHistory<int>(GraphItem.GetMax, 60, 60, 60);
				Working[i] = new ValueHistory<int>(GraphItem.GetMax, 60, 60, 60);
			}
		}

		/// <summary>
		/// Updates the graphs.
		/// </summary>
		public void UpdateGraphs()
		{
			for (int i = 0; i < count_by_type.Length; i++)
			{
				Total[i].Write(GetCountByType((byte)i));
				Rested[i].Write(GetRestedByType((byte)i));
				Resting[i].Write(GetRestingByType((byte)i));
				Working[i].Write(GetWorkingByType((byte)i));
			}

			Total[Total.Length - 1].Write(Count);
			Rested[Total.Length - 1].Write(GetRested());
			Resting[Total.Length - 1].Write(GetResting());
			Working[Total.Length - 1].Write(GetWorking());
		}

		/// <summary>
		/// Gets an empty residence container.
		/// </summary>
		/// <param name="count"></param>
		public ResidenceContainer GetResidence(int count)
		{
			int buf = -1;

			lock (this)
			{
				if (spaces.Count > 0)
				{
					for (int i = 0; i < spaces.Count; i++)
					{
						// Remembers a free space reaching the array end so growth can extend it
						// instead of leaving a gap.
						if (spaces[i].End == items.Length)
						{
							buf = i;
						}

						// First fit: the first space large enough is split from its front.
						if (spaces[i].length >= count)
						{
							ResidenceContainer container = new ResidenceContainer(new Space(spaces[i].position, count));

							if (spaces[i].length == count)
							{
								spaces.RemoveAt(i);
							}
							else
							{
								spaces[i] = new Space(spaces[i].position + count, spaces[i].length - count);
							}

							return container;
						}
					}
				}

				int end = items.Length;
				// Growth doubles capacity up to Max_capacity.
				EnsureCapacity(items.Length + count);

				if (buf >= 0)
				{
					end = spaces[buf].position;
					spaces.RemoveAt(buf);
				}

				ResidenceContainer next_container = new ResidenceContainer(new Space(end, count));

				// After growth, whatever lies past the new block is a free space again.
				Space next = new Space(end + count, items.Length - end - count);

				if (next.length > 0)
				{
					spaces.Add(next);
				}

				return next_container;
			}
		}

		/// <summary>
		/// Gets count of a specific type of <see cref="Person"/> in this container.
		/// </summary>
		/// <param name="entity"></param>
		public int GetCountByType(PeopleEntity entity)
			=> count_by_type[entity.Type_id];

		/// <summary>
		/// Gets count of a specific type of <see cref="Person"/> in this container.
		/// </summary>
		/// <param name="type"></param>
		public int GetCountByType(byte type)
			=> count_by_type[type];

		/// <summary>
		/// Gets count of a rested <see cref="Person"/> in this container.
		/// </summary>
		/// <param name="type"></param>
		public int GetRestedByType(byte type)
			=> count_by_type[type] - resting_by_type[type] - working_by_type[type];

		/// <summary>
		/// Gets count of a resting <see cref="Person"/> in this container.
		/// </summary>
		/// <param name="type"></param>
		public int GetRestingByType(byte type)
			=> resting_by_type[type];

		/// <summary>
		/// Gets count of a working <see cref="Person"/> in this container.
		/// </summary>
		/// <param name="type"></param>
		public int GetWorkingByType(byte type)
			=> working_by_type[type];

		/// <summary>
		/// Gets count of a rested <see cref="Person"/> in this container.
		/// </summary>
		public int GetRested()
		{
			int count = 0;

			for (int i = 0; i < count_by_type.Length; i++)
			{
				count += GetRestedByType((byte)i);
			}

			return count;
		}

		/// <summary>
		/// Gets count of a resting <see cref="Person"/> in this container.
		/// </summary>
		public int GetResting()
		{
			int count = 0;

			for (int i = 0; i < count_by_type.Length; i++)
			{
				count += GetRestingByType((byte)i);
			}

			return count;
		}

		/// <summary>
		/// Gets count of a working <see cref="Person"/> in this container.
		/// </summary>
		public int GetWorking()
		{
			int count = 0;

			for (int i = 0; i < count_by_type.Length; i++)
			{
				count += GetWorkingByType((byte)i);
			}

			return count;
		}

		/// <summary>
		/// Transfers a <see cref="Person"/> to a <see cref="PersonLinkContainer"/>.
		/// </summary>
		/// <param name="id"></param>
		/// <param name="target"></param>
		public void TransferTo(int id, PersonLinkContainer target)
		{
			lock (this)
			{
				// Only people at their residence can leave; repeated calls do nothing.
				if (!items[id].At_residence)
				{
					return;
				}

				items[id].At_residence = false;

				// A rest of 255 means fully rested, which is not counted as resting.
				if (items[id].Rest < 255)
				{
					ChangeResting(-1, items[id].Type);
				}

				PersonLink link = new PersonLink(City_id, id);

				// Locks city then target; other code taking both locks must use the same order.
				lock (target)
				{
					if (!target.Insert(link))
					{
						// If the target has no room the person goes straight home.
						link.SendBackHome();
					}
				}
			}
		}

		/// <summary>
		/// Allows for use of the indicated space.
		/// </summary>
		/// <param name="space"></param>
		internal void Unreserve(Space space)
		{
			lock (this)
			{
				// Joins free spaces touching either end of the released one, so the list stays
				// merged.
				for (int i = spaces.Count - 1; i >= 0; i--)
				{
					if (spaces[i].position == space.End)
					{
						space = new Space(space.position, spaces[i].length + space.length);
						spaces.RemoveAt(i);
					}
					else if (spaces[i].End == space.position)
					{
						space = new Space(spaces[i].position, spaces[i].length + space.length);
						spaces.RemoveAt(i);
					}
				}

				spaces.Add(space);
			}
		}

		/// <summary>
		/// Changes the amount of people in this container.
		/// </summary>
		/// <param name="amount"></param>
		/// <param name="type"></param>
		internal void ChangePeople(int amount, byte type)
		{
			lock (this)
			{
				Count += amount;
				count_by_type[type] += amount;
			}
		}

		/// <summary>
		/// Changes the amount of resting people in this container.
		/// </summary>
		/// <param name="amount"></param>
		/// <param name="type"></param>
		internal void ChangeResting(int amount, byte type)
		{
			lock (this)
			{
				resting_by_type[type] += amount;
			}
		}

		/// <summary>
		/// Changes the amount of working people in this container.
		/// </summary>
		/// <param name="amount"></param>
		/// <param name="type"></param>
		internal void ChangeWorking(int amount, byte type)
		{
			lock (this)
			{
				working_by_type[type] += amount;
			}
		}

		/// <summary>
		/// Kills all people in this container.
		/// </summary>
		public void KillAll()
		{
			for (int i = 0; i < items.Length; i++)
			{
				items[i].Kill();
			}
		}

		/// <summary>
		/// Ensures a certain capacity. If size > <see cref="items.Length"/> the capacity is doubled.
		/// </summary>
		/// <param name="size"></param>
		private void EnsureCapacity(int size)
		{
			if (size > items.Length)
			{
				// Grows to at least double, e.g. 1024 asked for 1100 gives 2048.
				size = size > items.Length * 2 ? size : items.Length * 2;
			}
			else
			{
				return;
			}

			if (size > Max_capacity)
			{
				size = Max_capacity;
			}

			// Returns when the cap leaves no room to grow.
			if (size <= items.Length)
			{
				return;
			}

			Person[] temp = new Person[size];
			items.CopyTo(temp, 0);
			items = temp;
		}

		/// <summary>
		/// Gets the byte data of this instance.
		/// </summary>
		public void GetData(SavingHeader header, SavingStream stream)
		{
			// Layout is count, capacity, free spaces, then four histories per type with the total
			// last; SetData reads in the same order.
			stream += Count;
			stream += items.Length;
			stream += spaces.Count;

			for (int i = 0; i < spaces.Count; i++)
			{
				stream += spaces[i].position;
				stream += spaces[i].length;
			}

			stream += Total.Length;

			for (int i = 0; i < Total.Length; i++)
			{
				if (i < Total.Length - 1)
				{
					// Each type is written as a header entity reference, so a load can map it to a
					// changed type list.
					stream += header.AddEntity(Main.data.People[i]);
				}

				ValueHistory.GetData(Total[i], stream);
				ValueHistory.GetData(Rested[i], stream);
				ValueHistory.GetData(Resting[i], stream);
				ValueHistory.GetData(Working[i], stream);
			}
		}

		/// <summary>
		/// Sets the data of this instance, from a byte data.
		/// </summary>
		public void SetData(SavingHeader header, ReadingStream stream)
		{
			Count = stream;
			// Item contents are not saved; only the array size is restored.
			items = new Person[stream];
			int spaces_length = stream;
			spaces = new GrowArray<Space>(8);
			spaces.EnsureCapacity(spaces_length);

			for (int i = 0; i < spaces_length; i++)
			{
				spaces.Add(new Space(stream, stream));
			}

			// Older saves have no history data.
			if (header.version < new Version(0, 3, 1))
			{
				return;
			}

			int ar_length = stream;
			ValueHistory<int> all = new ValueHistory<int>(GraphItem.GetMax, 60, 60, 60);

			for (int i = 0; i < ar_length; i++)
			{
				if (i < ar_length - 1)
				{
					PeopleEntity entity = header.GetEntity<PeopleEntity>(stream);

					// Histories of unknown types are still read into a scratch history to keep the
					// stream aligned.
					if (entity == null)
					{
						ValueHistory.SetData(all, stream);
						ValueHistory.SetData(all, stream);
						ValueHistory.SetData(all, stream);
						ValueHistory.SetData(all, stream);
						continue;
					}

					ValueHistory.SetData(Total[entity.Type_id], stream);
					ValueHistory.SetData(Rested[entity.Type_id], stream);
					ValueHistory.SetData(Resting[entity.Type_id], stream);
					ValueHistory.SetData(Working[entity.Type_id], stream);
				}
				else
				{
					ValueHistory.SetData(Total[Total.Length - 1], stream);
					ValueHistory.SetData(Rested[Total.Length - 1], stream);
					ValueHistory.SetData(Resting[Total.Length - 1], stream);
					ValueHistory.SetData(Working[Total.Length - 1], stream);
				}
			}
		}

		/// <summary>
		/// Sets the data for a specified type.
		/// </summary>
		/// <param name="type"></param>
		/// <param name="amount"></param>
		/// <param name="resting"></param>
		/// <param name="working"></param>
		public void SetDataType(byte type, int amount, int resting, int working)
		{
			// Adds to counts rather than setting them, so it can be called per loaded person.
			lock (this)
			{
				count_by_type[type] += amount;
				resting_by_type[type] += resting;
				working_by_type[type] += working;
			}
		}
	}
}
