/*
 * A handle to a Person in a city's inhabitants: one int holds the city index in its top 8 bits and
 * the inhabitant index in its low 24, and an all-ones low part marks the link as empty. Each
 * person property reads through Main.World.cities and the inhabitants list, so a link is only
 * meaningful while it is valid. The mutators keep the city's working, resting and traveler counts
 * in step with the person's flags, and most of them end by invalidating the link. Because
 * PersonLink is a struct, containers call these methods on their array slots so the change lands
 * in place.
 */
using STMG.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.People
{
    public struct PersonLink
    {
        private const int
            Invalid_id = 0xFFFFFF;

        private int flags; // 8 bit city_id - 24 bit id

        public bool Valid => (flags & Invalid_id) != Invalid_id;
        /// <summary>
        /// The long mask keeps the result in 0..255 even when a city index of 128 or more makes
        /// flags negative.
        /// </summary>
        public byte City_id => (byte)((flags & 0xFF000000L) >> 24);
        public int Id => flags & Invalid_id;

        public byte Type => City.inhabitants[Id].Type;
        public byte Rest => City.inhabitants[Id].Rest;
        public bool Traveler => City.inhabitants[Id].Traveler;
        public bool TravelerIndirect => City.inhabitants[Id].TravelerIndirect;
        public byte Visiting => City.inhabitants[Id].Visiting;
        public byte Destination => City.inhabitants[Id].Destination;
        public bool Working => City.inhabitants[Id].Working;

        private int Residence_id => City.inhabitants[Id].Residence;

        public float Stamps_per_tile => Main.data.People[Type].Stamps_per_tile;
        public EntityReference<PopWorkerEntity>[] Graphics => Main.data.People[Type].Graphics;
        public EntityReference<PopWorkerEntity>[] Walkers => Main.data.People[Type].Walkers;

        public Person Copy => City.inhabitants[Id];
        public CityHallUser City => Main.World.cities[City_id];
        /// <summary>
        /// Null for a killed person, whose residence id is -1, and for a building that is not a
        /// ResidentialBuildingUser.
        /// </summary>
        public ResidentialBuildingUser Residence => Residence_id >= 0 ? City.buildings[Residence_id] as ResidentialBuildingUser : null;

        public PersonLink(byte city_id, int id)
        {
            // The id is cut to 24 bits before the city index is placed above it; for example, city
            // 2 and id 5 give 0x02000005.
            flags = city_id << 24 | id & Invalid_id;
        }

        public void ChangeRest(int amount)
        {
            City.inhabitants.items[Id].ChangeRest(amount);
        }

        /// <summary>
        /// Lowers the city's head count for the type, clears working, and ends travel if the city
        /// still exists and is not destroyed, then empties the link. RemoveWorking below does the
        /// same except for the head count.
        /// </summary>
        public void Remove()
        {
            City.inhabitants.ChangePeople(-1, Type);
            SetNotWorking();
            if (Traveler)
            {
                if (City != null && !City.destroyed)
                {
                    FinishTraveling();
                }
            }
            Invalidate();
        }

        internal void RemoveWorking()
        {
            SetNotWorking();
            if (Traveler)
            {
                if (City != null && !City.destroyed)
                {
                    FinishTraveling();
                }
            }
            Invalidate();
        }

        /// <summary>
        /// A person who is already home or dead is unlinked without any bookkeeping. Anyone else
        /// has travel and working cleared, is added back to the resting count if not fully rested,
        /// and is marked at residence.
        /// </summary>
        internal void SendBackHome()
        {
            if (City == null) return;

            if (City.inhabitants.items[Id].At_residence || City.inhabitants.items[Id].Rest == 0)
            {
                Invalidate();
                return;
            }

            FinishTraveling();
            SetNotWorking();

            // This mirrors Person.SetTraveling, which takes a person who is not fully rested off
            // the resting count.
            if (Rest < 255)
            {
                City.inhabitants.ChangeResting(1, Type);
            }

            City.inhabitants.items[Id].At_residence = true;
            Invalidate();
        }

        public void MarkAway()
        {
            if(City.inhabitants[Id].At_residence)
            {
                City.inhabitants.items[Id].At_residence = false;
            }
        }

        /// <summary>
        /// Returns early when the flag is already set, so the city's working count changes only
        /// once per person.
        /// </summary>
        public void SetWorking()
        {
            if (City.inhabitants.items[Id].Working) return;
            City.inhabitants.items[Id].Working = true;
            City.inhabitants.ChangeWorking(1, Type);
        }

        public void SetNotWorking()
        {
            if (!City.inhabitants.items[Id].Working) return;
            City.inhabitants.items[Id].Working = false;
            City.inhabitants.ChangeWorking(-1, Type);
        }

        public void Invalidate() => flags |= Invalid_id;
        /// <summary>
        /// True for a dead person, or for a traveler whose destination city no longer exists or is
        /// destroyed.
        /// </summary>
        public bool ShouldRemove() => Rest == 0 || Traveler && (Main.World.cities[Destination] == null || Main.World.cities[Destination].destroyed);
        
        /// <summary>
        /// The city's travelers counter goes up only on the first call, under a lock on the city
        /// object. The person update that follows also adjusts the resting count.
        /// </summary>
        public void SetTraveling(byte city)
        {
            if (!Traveler)
            {
                lock (City)
                {
                    City.travelers++;
                }
            }

            City.inhabitants.items[Id].SetTraveling(City.inhabitants, city);
        }

        /// <summary>
        /// Changes the destination without touching the travelers counter, because the person is
        /// not counted a second time.
        /// </summary>
        public void SetTravelDestination(byte city)
        {
            City.inhabitants.items[Id].SetTraveling(City.inhabitants, city);
        }

        public void SetTravelingIndirect(bool value)
        {
            City.inhabitants.items[Id].TravelerIndirect = value;
        }

        public void DecreaseVisiting(byte amount)
        {
            City.inhabitants.items[Id].DecreaseVisiting(amount);
        }

        /// <summary>
        /// Decrements the counter only for a current traveler, which keeps it balanced with
        /// SetTraveling.
        /// </summary>
        public void FinishTraveling()
        {
            if (Traveler)
            {
                lock (City)
                {
                    City.travelers--;
                }
            }

            City.inhabitants.items[Id].FinishTraveling();
        }

        public override string ToString() => Copy.ToString();

        /// <summary>
        /// Only the packed int is saved, so the person's data itself is saved with the city.
        /// </summary>
        public void GetData(SavingStream stream)
        {
            stream += flags;
        }

        public void SetData(ReadingStream stream)
        {
            flags = stream;
        }
    }
}
