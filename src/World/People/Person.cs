/*
 * A person is stored by value in a city's inhabitants, with a type, a rest byte, a destination
 * city index, a residence id and one flags byte. In the flags byte, bit 7 means at residence, bit
 * 6 indirect traveler, bit 5 traveler and bit 4 working; bits 0–1 hold a visiting counter from 0
 * to 3. A Rest of zero means the person is dead. Saving writes Rest, flags and Destination, and
 * the caller supplies Type and residence on load.
 */
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Version = STVisual.Utility.Version;

namespace Sweet_Transit.World.People
{
    public struct Person
    {
        public byte Type { readonly get; private set; }
        public byte Rest { readonly get; private set; }
        public byte Destination { readonly get; private set; }
        public int Residence { readonly get; private set; }
        public bool Alive => Rest > 0;

        public bool At_residence
        {
            get => (flags & 128) > 0;
            internal set
            {
                if (value) flags |= 128;
                else flags &= 127;
            }
        }

        public bool Traveler
        {
            get => (flags & 32) > 0;
            internal set
            {
                if (value) flags |= 32;
                else flags &= 223;
            }
        }

        public bool TravelerIndirect
        {
            get => (flags & 64) > 0;
            internal set
            {
                if (value) flags |= 64;
                else flags &= 191;
            }
        }

        public byte Visiting
        {
            get => (byte)(flags & 3);
            internal set
            {
                // Values of 3 or more set both low bits, so the counter saturates at 3; smaller
                // values replace the two bits and leave the other flags as they were.
                if (value < 3)
                {
                    flags &= 252;
                    flags |= value;
                }
                else flags |= 3;
            }
        }

        public bool Working
        {
            get => (flags & 16) > 0;
            internal set
            {
                if (value) flags |= 16;
                else flags &= 239;
            }
        }

        private byte flags;

        public Person(byte type, byte rest, int residence)
        {
            Type = type;
            Rest = rest;
            // A new person starts at the residence with every other flag clear. Destination 255 is
            // the value FinishTraveling also uses once travel ends.
            flags = 128;
            Destination = 255;
            Residence = residence;
        }

        /// <summary>
        /// The sum is taken as an int so it cannot wrap. Example: Rest 250 plus 10 gives 260 and is
        /// clamped to 255; Rest 5 minus 7 gives -2 and kills the person.
        /// </summary>
        internal void ChangeRest(int amount)
        {
            amount = Rest + amount;
            if (amount <= 0)
                Kill();
            else if (amount > 255)
                Rest = 255;
            else
                Rest = (byte)amount;
        }

        /// <summary>
        /// Floors at zero: a visiting value of 3 decreased by 2 gives 1, and 1 decreased by 2 gives
        /// 0.
        /// </summary>
        public void DecreaseVisiting(byte amount)
        {
            if (Visiting > amount)
            {
                Visiting -= amount;
            }
            else Visiting = 0;
        }

        /// <summary>
        /// Rest is forced to 255, so a person who was not yet traveling and not fully rested is
        /// first taken off the parent's resting count for its type. parent may be null, and then no
        /// count changes.
        /// </summary>
        public void SetTraveling(CityContainer parent, byte city)
        {
            if (Rest < 255 && !Traveler)
            {
                parent?.ChangeResting(-1, Type);
            }
            Traveler = true;
            Destination = city;
            Visiting = 3;
            Rest = 255;
        }

        public void FinishTraveling()
        {
            Traveler = false;
            TravelerIndirect = false;
            Destination = 255;
            Visiting = 0;
        }

        /// <summary>
        /// Residence -1 makes PersonLink.Residence return null for this person.
        /// </summary>
        internal void Kill()
        {
            Rest = 0;
            Residence = -1;
        }

        public override string ToString()
        {
            return Alive ? $"{Main.data.People[Type].Name_single} Rest:{Rest / (float)255 * 100}% Traveler:{Traveler}% Home:{At_residence}" : "None";
        }

        public void RegisterResidence(int id)
        {
            Residence = id;
        }

        /// <summary>
        /// The write order must match the read order in SetData.
        /// </summary>
        public void GetData(SavingStream stream)
        {
            stream += Rest;
            stream += flags;
            stream += Destination;
        }

        public void SetData(byte type, SavingHeader header, ReadingStream stream, int residence)
        {
            Type = type;
            Rest = stream;
            flags = stream;

            // Headers at or below this version carry no destination byte, so the traveler state is
            // reset instead of read.
            if(header.version > new Version(0, 1, 16))
            {
                Destination = stream;
            }
            else
            {
                Traveler = false;
                Destination = 255;
                Visiting = 0;
            }

            // v0.2.0 -> Working
            if (header.version < new Version(0, 2, 0))
            {
                Working = !At_residence;
            }

            Residence = residence;
        }
    }
}
