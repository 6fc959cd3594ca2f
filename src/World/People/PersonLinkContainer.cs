/*
 * A fixed-size array of PersonLink slots, with Count holding the number of valid slots and last a
 * hint for the lowest slot that may be free. Insert fills the first empty slot at or after last,
 * so freed holes are refilled from the lowest index; removal paths lower last to the freed index
 * or reset it. Links move between containers through TransferTo and Swap, and container_for_work
 * decides whether each placed link is marked working or not working in its city. Several loops
 * stop after seeing Count valid slots, so Count has to match the number of valid slots.
 */
using STMG.Utility;
using System;
using static Sweet_Transit.UIPresets.Console.PeopleTest;

namespace Sweet_Transit.World.People
{
    public class PersonLinkContainer
    {
        public int Count { get; private set; }
        public int Capacity => items.Length;
        public int Left => items.Length - Count;
        public bool Full => items.Length == Count;

        public PersonLink this[int i] => items[i];
        public float Percentage => Count / (float)items.Length;

        private int last;
        private PersonLink[] items;

        /// <summary>
        /// Besides setting the working flag in Insert and SetItem, this flag decides whether
        /// Validate calls RemoveWorking and whether GetCount adds to the working tally.
        /// </summary>
        public bool container_for_work = true;

        /// <summary>
        /// Every slot starts invalid, so Count starts at zero.
        /// </summary>
        public PersonLinkContainer(int size)
        {
            items = new PersonLink[size];
            for (int i = 0; i < items.Length; i++)
            {
                items[i].Invalidate();
            }
        }

        /// <summary>
        /// Applies the rest change to each valid link. Links that should already be removed are
        /// dropped with RemoveWorking before the change. Links that die from the change are dropped
        /// with Remove, which also lowers their city's head count.
        /// </summary>
        public void ChangeRest(int amount)
        {
            for (int c = 0, i = 0; c < Count; i++)
            {
                if (!items[i].Valid) continue;
                c++;

                if (items[i].ShouldRemove())
                {
                    items[i].RemoveWorking();

                    if (last > i)
                    {
                        last = i;
                    }
                    // The dropped slot no longer counts toward Count, so c is taken back by one
                    // too; the loop then still ends after the remaining valid links.
                    c--;
                    Count--;

                    continue;
                }

                items[i].ChangeRest(amount);
                if (items[i].ShouldRemove())
                {
                    items[i].Remove();

                    if (last > i)
                    {
                        last = i;
                    }
                    c--;
                    Count--;
                }
            }
            Count = Count;
        }

        /// <summary>
        /// Adds one to each traveling link's home city travelers counter, locking that city while
        /// it does so.
        /// </summary>
        public void CalculateTravellers()
        {
            if (Count == 0) return;
            for (int i = 0; i < Capacity; i++)
            {
                if (!items[i].Valid || !items[i].Traveler) continue;
                lock (items[i].City)
                {
                    items[i].City.travelers++;
                }
            }
        }

        /// <summary>
        /// True if any valid non-traveler has Rest above 210; an empty container gives false
        /// without scanning.
        /// </summary>
        public bool HasRestedWorkers()
        {
            if (Count == 0) return false;
            for (int i = 0; i < Capacity; i++)
            {
                if (!items[i].Valid || items[i].Traveler) continue;
                if (items[i].Rest > PeopleTransferFactory.Provide_rest) return true;
            }
            return false;
        }

        /// <summary>
        /// True if there is a free slot, or if a non-traveling worker with Rest at most 210 could
        /// be exchanged for a rested one.
        /// </summary>
        public bool HasTiredWorkersPlaces()
        {
            if (!Full) return true;
            for (int i = 0; i < Capacity; i++)
            {
                if (!items[i].Valid || items[i].Traveler) continue;
                if (items[i].Rest <= PeopleTransferFactory.Provide_rest) return true;
            }
            return false;
        }

        /// <summary>
        /// Same as the unfiltered forms, but only for links whose type appears in filters.
        /// </summary>
        public bool HasRestedWorkers(byte[] filters)
        {
            if (Count == 0) return false;
            for (int i = 0; i < Capacity; i++)
            {
                if (!items[i].Valid || items[i].Traveler || items[i].Rest <= PeopleTransferFactory.Provide_rest || !FilterMatches(filters, i)) continue;
                return true;
            }
            return false;
        }

        public bool HasTiredWorkersPlaces(byte[] filters)
        {
            if (!Full) return true;
            for (int i = 0; i < Capacity; i++)
            {
                if (!items[i].Valid || items[i].Traveler || items[i].Rest > PeopleTransferFactory.Provide_rest || !FilterMatches(filters, i)) continue;
                return true;
            }
            return false;
        }

        private bool FilterMatches(byte[] filtes, int id)
        {
            for (int i = 0; i < filtes.Length; i++)
            {
                if (filtes[i] == items[id].Type) return true;
            }
            return false;
        }

        public void SetTraveling(byte city)
        {
            for (int c = 0, i = 0; c < Count; i++)
            {
                if (!items[i].Valid) continue;
                c++;

                items[i].SetTraveling(city);
            }
        }

        public void DecreaseVisiting(byte amount)
        {
            for (int c = 0, i = 0; c < Count; i++)
            {
                if (!items[i].Valid) continue;
                c++;

                items[i].DecreaseVisiting(amount);

                if(items[i].Visiting == 0)
                {
                    items[i].SendBackHome();

                    if (last > i)
                    {
                        last = i;
                    }
                    c--;
                    Count--;
                    continue;
                }
            }
        }

        public void FinishTraveling()
        {
            for (int c = 0, i = 0; c < Count; i++)
            {
                if (!items[i].Valid) continue;
                c++;

                items[i].FinishTraveling();
            }
        }

        /// <summary>
        /// The slot's own link is saved first, because TrySetSwapItem overwrites it. If one side is
        /// empty, the other side becomes empty: with A at id and nothing at with_id, this slot is
        /// invalidated and with receives A.
        /// </summary>
        public void Swap(PersonLinkContainer with, int with_id, int id)
        {
            PersonLink self = items[id];
            TrySetSwapItem(id, with[with_id]);
            with.TrySetSwapItem(with_id, self);
        }

        /// <summary>
        /// Drops links that ShouldRemove flags without changing anyone's rest; RemoveWorking is
        /// called only for work containers, while Invalidate empties the slot in both cases.
        /// </summary>
        public void Validate()
        {
            int c = 0;
            for (int i = 0; i < items.Length && c < Count; i++)
            {
                if (!items[i].Valid) continue;
                c++;

                if (items[i].ShouldRemove())
                {
                    if (container_for_work) items[i].RemoveWorking();
                    if (last > i) last = i;
                    items[i].Invalidate();
                    c--;
                    Count--;
                }
            }
            Count = c;
        }

        /// <summary>
        /// Mean rest of the valid links as a fraction from 0 to 1. Example: rest values 255 and 51
        /// give (1 + 0.2) / 2 = 0.6, and an empty container gives 0.
        /// </summary>
        public float GetRest()
        {
            float total = 0;

            for (int c = 0, i = 0; c < Count; i++)
            {
                if (!items[i].Valid) continue;
                c++;

                total += items[i].Rest / 255f;
            }
            Count = Count;
            // An empty container gives zero.
            return Count > 0 ? total / Count : total;
        }

        /// <summary>
        /// Divides by capacity instead, so empty slots count as zero rest; the same two links in a
        /// capacity of 4 give 0.3.
        /// </summary>
        public float GetRestByCapacity()
        {
            float total = 0;

            for (int c = 0, i = 0; c < Count; i++)
            {
                if (!items[i].Valid) continue;
                c++;

                total += items[i].Rest / 255f;
            }
            Count = Count;

            return total / items.Length;
        }

        /// <summary>
        /// Counts valid links with Rest above 210, scanning every slot rather than stopping at
        /// Count.
        /// </summary>
        public int GetRested()
        {
            int rested = 0;
            if (Count > 0)
                for (int i = 0; i < Capacity; i++)
                {
                    if (items[i].Valid && items[i].Rest > PeopleTransferFactory.Provide_rest)
                    {
                        rested++;
                    }
                }
            return rested;
        }

        /// <summary>
        /// Scans all slots once per entry of types, so a type listed twice is counted twice.
        /// </summary>
        public int GetRested(byte[] types)
        {
            int rested = 0;
            for (int i = 0; i < types.Length; i++)
            {
                for (int j = 0; j < Capacity; j++)
                {
                    if (items[j].Valid && items[j].Type == types[i] && items[j].Rest > PeopleTransferFactory.Provide_rest)
                    {
                        rested++;
                    }
                }
            }
            return rested;
        }

        /// <summary>
        /// Counts valid links with Rest at most 210, the complement of GetRested among valid links.
        /// </summary>
        public int GetTired()
        {
            int tired = 0;
            if (Count > 0)
                for (int i = 0; i < Capacity; i++)
                {
                    if (items[i].Valid && items[i].Rest <= PeopleTransferFactory.Provide_rest)
                    {
                        tired++;
                    }
                }
            return tired;
        }

        public int GetTired(byte[] types)
        {
            int tired = 0;
            for (int i = 0; i < types.Length; i++)
            {
                for (int j = 0; j < Capacity; j++)
                {
                    if (items[j].Valid && items[j].Type == types[i] && items[j].Rest <= PeopleTransferFactory.Provide_rest)
                    {
                        tired++;
                    }
                }
            }
            return tired;
        }

        public int GetCountByType(byte type)
        {
            int count = 0;

            for (int c = 0, i = 0; c < Count; i++)
            {
                if (!items[i].Valid) continue;
                c++;

                if (items[i].Type == type)
                {
                    count++;
                }
            }
            Count = Count;
            return count;
        }

        public int GetCountByType(byte type, byte city)
        {
            int count = 0;

            for (int c = 0, i = 0; c < Count; i++)
            {
                if (!items[i].Valid) continue;
                c++;

                if (items[i].Type == type && items[i].City_id == city)
                {
                    count++;
                }
            }
            Count = Count;
            return count;
        }

        /// <summary>
        /// Adds one working person per type for each link from the given city, and only when this
        /// is a work container.
        /// </summary>
        public void GetCount(CityCounter counter, byte city)
        {
            for (int c = 0, i = 0; c < Count; i++)
            {
                if (!items[i].Valid) continue;
                c++;

                if (items[i].City_id == city)
                {
                    if (container_for_work)
                    {
                        counter.working[items[i].Type]++;
                    }
                }
            }
            Count = Count;
        }
       
        public void MarkAway()
        {
            for (int c = 0, i = 0; c < Count; i++)
            {
                if (!items[i].Valid) continue;
                c++;

                items[i].MarkAway();
            }
        }

        /// <summary>
        /// The comparison is strict, so a link with Rest exactly 210 stays in the container.
        /// </summary>
        public void SendHomeToRestByCity(byte city)
        {
            int staying = 0;
            for (int c = 0, i = 0; c < Count; i++)
            {
                if (!items[i].Valid) continue;
                c++;

                // Only those below 210 are sent home; staying counts the links that stay, and
                // becomes the new Count.
                if (items[i].City_id == city && items[i].Rest < PeopleTransferFactory.Provide_rest)
                {
                    items[i].SendBackHome();
                    if (i < last) last = i;
                    continue;
                }
                staying++;
            }
            Count = staying;
        }

        /// <summary>
        /// Sends every valid link home, then treats the container as empty by resetting last and
        /// Count.
        /// </summary>
        public void SendBackHome()
        {
            for (int c = 0, i = 0; c < Count; i++)
            {
                if (!items[i].Valid) continue;
                c++;

                items[i].SendBackHome();
            }
            last = 0;
            Count = 0;
        }

        /// <summary>
        /// Rest is first set to 1: for example, Rest 200 gets a change of -199. Sending the person
        /// home then adds them back to the resting count, since 1 is below 255.
        /// </summary>
        public void SendBackHome(int id)
        {
            items[id].ChangeRest(1 - items[id].Rest);
            items[id].SendBackHome();
            Count--;

            if (id < last)
            {
                last = id;
            }
        }

        /// <summary>
        /// Like SendBackHome(id) but keeps the person's current rest.
        /// </summary>
        public void SendBackHomeWithRest(int id)
        {
            items[id].SendBackHome();
            Count--;

            if(id < last)
            {
                last = id;
            }
        }

        /// <summary>
        /// Moves the first amount valid links in slot order. c also counts links that the target
        /// refused, and those stay here. last is reset to 0 because holes may open anywhere in the
        /// scanned range.
        /// </summary>
        public void TransferTo(PersonLinkContainer target, int amount)
        {
            last = 0;
            for (int c = 0, i = 0; c < amount && i < Capacity; i++)
            {
                if (!items[i].Valid) continue;
                c++;

                // This is slow because order needs to be kept for the people's walking paths
                if (!target.Insert(items[i])) continue;
                items[i].Invalidate();
                Count--;
            }
        }

        public void TransferTo(int id, PersonLinkContainer target)
        {
            // This is slow because order needs to be kept for the people's walking paths
            if (!target.Insert(items[id])) return;
            items[id].Invalidate();
            Count--;

            if (id < last)
            {
                last = id;
            }
        }

        /// <summary>
        /// Acts only when the link belongs to the target's city; the person is then sent home with
        /// rest set to 1.
        /// </summary>
        public void TransferTo(int id, CityContainer target)
        {
            if (target.City_id != items[id].City_id) return;

            if (id < last)
            {
                last = id;
            }

            SendBackHome(id);
        }

        /// <summary>
        /// Returns 0 when no slot is valid.
        /// </summary>
        public byte GetFirstPersonType()
        {
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i].Valid)
                {
                    return items[i].Type;
                }
            }
            return 0;
        }

        /// <summary>
        /// The valid links are moved in slot order into a new container of the given size, and any
        /// that do not fit are sent home. Its array, last and Count are then adopted. Example: 5
        /// links resized to 3 keep the first three, and the other two go home.
        /// </summary>
        public void ChangeSize(int size)
        {
            PersonLinkContainer overflowed = new PersonLinkContainer(size);
            overflowed.container_for_work = container_for_work;

            TransferTo(overflowed, Count);
            SendBackHome();

            items = overflowed.items;
            last = overflowed.last;
            Count = overflowed.Count;
        }

        /// <summary>
        /// Scans from last for an empty slot; after filling one, last moves past it so the next
        /// insert resumes there.
        /// </summary>
        internal bool Insert(PersonLink link)
        {
            if (!link.Valid) return false;

            for (; last < items.Length; last++)
            {
                if (items[last].Valid) continue;

                SetItem(last, link); 
                last++;
                Count++;

                if (container_for_work && !link.Working)
                {
                    link.SetWorking();
                }
                else if (!container_for_work && link.Working)
                {
                    link.SetNotWorking();
                }
                return true;
            }
            // Reaching the end without finding a free slot is taken to mean the container is full.
            Count = items.Length;
            return false;
        }

        /// <summary>
        /// Writes a swapped-in link into slot id, adjusting Count as a slot turns valid or empty;
        /// an invalid incoming link empties the slot and lowers last.
        /// </summary>
        private void TrySetSwapItem(int id, PersonLink link)
        {
            if (link.Valid)
            {
                if (!items[id].Valid)
                {
                    Count++;
                }
                SetItem(id, link);
            }
            else if (items[id].Valid)
            {
                items[id].Invalidate();
                Count--;
                if (last > id) last = id;
            }
        }

        /// <summary>
        /// Stores the link, sets its working flag from container_for_work, and lowers last if the
        /// slot lies below it.
        /// </summary>
        private void SetItem(int id, PersonLink link)
        {
            items[id] = link;
            if (container_for_work)
            {
                link.SetWorking();
            }
            else
            {
                link.SetNotWorking();
            }

            if (last > id)
            {
                last = id;
            }
        }

        /// <summary>
        /// The layout is Count, last, array length, then each slot's packed int; SetData reads the
        /// same order and rebuilds the array at the saved length.
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += Count;
            stream += last;

            stream += items.Length;
            for (int i = 0; i < items.Length; i++)
            {
                items[i].GetData(stream);
            }
        }

        public void SetData(SavingHeader header, ReadingStream stream)
        {
            Count = stream;
            last = stream;

            items = new PersonLink[(int)stream];
            for (int i = 0; i < items.Length; i++)
            {
                items[i].SetData(stream);
            }
        }
    }
}
