/*
 * Tracks the residents of one home as a contiguous slice of the city's person array, from
 * Space.position up to End, exclusive. Count caches the living residents, and last is the lowest
 * slot that may be free, so AddPeople can scan forward from it. Each method takes the city, reads
 * or changes the persons in its slice and keeps the city's people, resting and working counters in
 * step. Being a struct, changes only persist when made on the stored instance.
 */
using Sweet_Transit.World.Goods;
using STMG.Utility;

namespace Sweet_Transit.World.People {
    public struct ResidenceContainer {
        public int Count { get; private set; }
        public int Space_position { get { return space.position; } }
        public int Space_length { get { return space.length; } }
        public int Space_end { get { return space.End; } }
        public bool Full => Count == space.length;
        public int Space_left => space.length - Count;

        private Space space;
        /// <summary>
        /// Search start for free slots; moved back whenever a lower slot is freed, and forward past
        /// each slot AddPeople checks.
        /// </summary>
        private int last;

        internal ResidenceContainer(Space space) {
            this.space = space;
            last = space.position;
            Count = 0;
        }

        /// <summary>
        /// Count-only form with no slots; methods needing the slice return early or loop over
        /// nothing.
        /// </summary>
        internal ResidenceContainer(int count) {
            space = new Space(0, 0);
            last = 0;
            Count = count;
        }

        /// <summary>
        /// Recounts living residents and pulls last back to the first dead slot below it; it never
        /// moves last forward.
        /// </summary>
        public void Recalculate(CityContainer city) {
            if (space.length == 0) return;
            Count = 0;
            for (int i = space.position; i < space.End; i++) {
                if (city[i].Alive) {
                    Count++;
                }
                else if (last > i) {
                    last = i;
                }
            }
        }

        public void MarkAtResidence(CityContainer city) {
            if (space.length == 0) return;
            for (int i = space.position; i < space.End; i++) {
                if (city[i].Alive) {
                    city.items[i].At_residence = true;
                }
            }
        }

        /// <summary>
        /// A resident marked at home loses the working flag here; the city's working counter is not
        /// changed by this.
        /// </summary>
        public void FindInvalidWorking(CityContainer city) {
            if (space.length == 0) return;
            for (int i = space.position; i < space.End; i++) {
                if (city[i].Alive) {
                    if (city[i].At_residence) {
                        if (city[i].Working) {
                            city.items[i].Working = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Places newcomers into dead slots from last onward until amount is placed or the slice
        /// ends; any excess is dropped without notice, so 3 requested with 2 free slots places 2.
        /// </summary>
        public void AddPeople(CityContainer city, byte type, int amount, int residence, byte happiness = 127) {
            while (amount > 0 && last < space.End) {
                if (!city[last].Alive) {
                    city.items[last] = new Person(type, 255, residence);
                    Count++;
                    city.ChangePeople(1, type);
                    amount--;
                }
                last++;
            }
        }

        /// <summary>
        /// Rest 255 is the fully rested value the counters use: a resident at home leaving 255
        /// joins the city's resting count, and reaching 255 leaves it. A resident whose change
        /// kills them is removed from the people, resting and working counts and frees their slot
        /// for AddPeople.
        /// </summary>
        public void ChangeRest(CityContainer city, byte type, int amount) {
            for (int i = space.position; i < space.End; i++) {
                if (city[i].Alive) {
                    byte old_rest = city[i].Rest;
                    city.items[i].ChangeRest(amount);
                    if (city[i].At_residence) {
                        if (city[i].Rest == 255 && city[i].Rest != old_rest) {
                            city.ChangeResting(-1, type);
                        }
                        else if (old_rest == 255 && city[i].Rest != old_rest) {
                            city.ChangeResting(1, type);
                        }
                    }
                    if (!city.items[i].Alive) { // Starved to death.
                        Count--;
                        if (last > i) {
                            last = i;
                        }
                        city.ChangePeople(-1, type);
                        if (city[i].At_residence) {
                            city.ChangeResting(-1, type);
                        }
                        if (city[i].Working) {
                            city.items[i].Working = false;
                            city.ChangeWorking(-1, type);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same rest change limited to residents at home; returns whether any of them is fully
        /// rested afterwards.
        /// </summary>
        public bool ChangeRestAtResidence(CityContainer city, byte type, int amount) {
            bool found = false;
            for (int i = space.position; i < space.End; i++) {
                if (city[i].Alive && city.items[i].At_residence) {
                    byte old_rest = city[i].Rest;
                    city.items[i].ChangeRest(amount);
                    if (!city[i].Alive) { // Starved to death.
                        Count--;
                        if (last > i) {
                            last = i;
                        }
                        city.ChangePeople(-1, type);
                        // Only residents still below full rest were in the resting count.
                        if (old_rest < 255) {
                            city.ChangeResting(-1, type);
                        }
                    }
                    else {
                        if (city[i].Rest == 255) {
                            if (city[i].Rest != old_rest) {
                                city.ChangeResting(-1, type);
                            }
                            found = true;
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Lowers last to the freed slot and decrements Count and the city's people count; a
        /// resident at home still below full rest also leaves the resting count.
        /// </summary>
        public void Kill(CityContainer city, byte type, int id) {
            if (last > id) {
                last = id;
            }
            if (city[id].At_residence) {
                if (city[id].Rest < 255) {
                    city.ChangeResting(-1, type);
                }
            }
            Count--;
            city.ChangePeople(-1, type);
            city.items[id].Kill();
        }

        public void KillAll(CityContainer city, byte type) {
            for (int i = space.position; i < space.End; i++) {
                if (city.items[i].Alive) {
                    Kill(city, type, i);
                }
            }
        }

        /// <summary>
        /// Kills only the first resident found at home, if any.
        /// </summary>
        public void Kill(CityContainer city, byte type) {
            for (int i = space.position; i < space.End; i++) {
                if (city.items[i].Alive && city.items[i].At_residence) {
                    Kill(city, type, i);
                    break;
                }
            }
        }

        /// <summary>
        /// Kills every resident, then hands the slice back to the city; the slice fields here are
        /// not reset.
        /// </summary>
        public void Destroy(CityContainer city, byte type) {
            KillAll(city, type);
            city.Unreserve(space);
        }

        public int GetRestedAtHome(CityContainer city) {
            int count = 0;
            for (int i = space.position; i < space.End; i++) {
                if (city[i].Alive && city[i].At_residence && city[i].Rest == 255) {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Unlike GetRestedAtHome, counts any fully rested resident who is not working, at home or
        /// not.
        /// </summary>
        public int GetRested(CityContainer city) {
            int count = 0;
            for (int i = space.position; i < space.End; i++) {
                if (city[i].Alive && !city[i].Working && city[i].Rest == 255) {
                    count++;
                }
            }
            return count;
        }

        public bool HasRested(CityContainer city) {
            for (int i = space.position; i < space.End; i++) {
                if (city[i].Alive && city[i].At_residence && city[i].Rest == 255) {
                    return true;
                }
            }
            return false;
        }

        public int GetResting(CityContainer city) {
            int count = 0;
            for (int i = space.position; i < space.End; i++) {
                if (city[i].Alive && city[i].At_residence && city[i].Rest < 255) {
                    count++;
                }
            }
            return count;
        }

        public int GetWorking(CityContainer city) {
            int count = 0;
            for (int i = space.position; i < space.End; i++) {
                if (city[i].Alive && city[i].Working) {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Order: position, length, last, Count, matching SetData.
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream) {
            stream += space.position;
            stream += space.length;
            stream += last;
            stream += Count;
        }

        public void SetData(SavingHeader header, ReadingStream stream) {
            space = new Space(stream, stream);
            last = stream;
            Count = stream;
        }
    }

    /// <summary>
    /// Half-open range: End is one past the last slot, so position 4 with length 3 covers slots 4,
    /// 5 and 6.
    /// </summary>
    public struct Space {
        public int position;
        public int length;
        public int End => position + length;

        public Space(int position, int length) {
            this.position = position;
            this.length = length;
        }

        public override string ToString() => "Space " + position + " - " + End;
    }
}
