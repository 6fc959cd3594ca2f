/*
 * Packs a city's travel state into two bytes and refreshes it in Update. In happiness_flags, the
 * low seven bits hold the can-travel value and bit 7 holds has-travel-destinations. Bit 7 of flags
 * holds most-attractive. Only happiness_flags is saved and loaded, so Most_attractive reads false
 * after loading until the next Update sets it.
 */
using Sweet_Transit.GameData;
using Sweet_Transit.World.People;
using Sweet_Transit.World.User;
using STMG.Utility;
using STVisual.Utility;

namespace Sweet_Transit.World
{
    public class CityDataFlags
    {
        /// <summary>
        /// Bits 0–6 are 127 while the city can travel and 0 when it can't. A value in between is a
        /// counter kept by CheckIfCanTravel. Bit 7 is set while other cities exist as travel
        /// destinations.
        /// </summary>
        private byte happiness_flags;

        public bool Can_travel => (happiness_flags & 127) > 0;
        public bool Has_travel_destinations => (happiness_flags & 128) > 0;
        public bool Most_attractive => (flags & 128) > 0;

        private byte flags;

        public void Update(CityHallUser user)
        {
            // Only the failure case is handled here. On success, CheckIfCanTravel has already set
            // the bits itself, or has set the counter and returned true.
            if (!CheckIfCanTravel(user))
            {
                SetCanTravel(false);
            }

            SetMostAttractive(IsMostAttractive(user));
            SetHasTravelDestinations(CheckIfHasTravelDestinations(user));
        }

        private bool CheckIfCanTravel(CityHallUser user)
        {
            // The current can-travel value, read before any of the checks below change it.
            byte amount = (byte)(happiness_flags & 127);
            if (user.Stations == 0)
            {
                //cant travel if no station
                return false;
            }
            else if (user.travelers > 0)
            {
                //it has travelers so it can travel
                SetCanTravel(true);
                return true;
            }
            else if (HasTravelStations(user))
            {
                //has a station that can have visitors
                SetCanTravel(true);
                return true;
            }
            else if (amount-- == 0) //previous iterations were unsuccessful
            {
                //cant travel and has no connected stations available to gain visitors from
                return false;
            }

            //check if connected stations can have visitors
            GrowArrayRead<StationUser> stations = user.Connected_stations;
            for (int i = 0; i < stations.Count; i++)
            {
                if (stations[i].People_transfer is PeopleTransferCity transfer && transfer.Visitors_enabled) //it has visitors enabled
                {
                    //cant travel but a connected station can enable visitors for this city
                    SetCanTravel(false);
                    // SetCanTravel(false) clears the low bits, and the lowered counter is then
                    // written back. For example, a previous 127 is stored as 126.
                    happiness_flags |= (byte)(127 & amount);
                    return true;
                }
            }

            return false;
        }

        private bool HasTravelStations(CityHallUser user)
        {
            GrowArrayRead<StationUser> stations = user.Connected_stations;
            for (int i = 0; i < stations.Count; i++)
            {
                if (stations[i].People_transfer is PeopleTransferCity transfer && transfer.Visitors_enabled)
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsMostAttractive(CityHallUser user)
        {
            // With a single city there is nothing to compare against, so that city never counts as
            // most attractive.
            if (Main.World.cities.count == 1)
            {
                return false;
            }

            // Walks the sparse cities array and skips null slots until it has seen as many cities
            // as count reports. Any other city with equal or higher attractiveness gives false, so
            // two cities tied at the top are both not most attractive.
            int index = 0;
            int found = 0;
            while (found < Main.World.cities.count)
            {
                if (Main.World.cities[index] != null)
                {
                    found++;
                    if (Main.World.cities[index].attractiveness >= user.attractiveness && Main.World.cities[index] != user)
                    {
                        return false;
                    }
                }
                index++;
            }
            return true;
        }

        private bool CheckIfHasTravelDestinations(CityHallUser user)
        {
            // Both this city and at least one other city must have at least
            // travel_negative_threshold inhabitants.
            if (Main.World.cities.count == 1 || user.Inhabitants < Defaults.travel_negative_threshold)
            {
                return false;
            }

            int index = 0;
            int found = 0;
            while (found < Main.World.cities.count)
            {
                if (Main.World.cities[index] != null)
                {
                    found++;
                    if (Main.World.cities[index] != user && Main.World.cities[index].Inhabitants >= Defaults.travel_negative_threshold)
                    {
                        return true;
                    }
                }
                index++;
            }

            return false;
        }

        /// <summary>
        /// True sets all seven low bits to 127. False keeps only bit 7. The destinations bit is
        /// preserved either way.
        /// </summary>
        public void SetCanTravel(bool value)
        {
            if (value)
            {
                happiness_flags |= 127;
            }
            else
            {
                happiness_flags &= 128;
            }
        }

        public void SetMostAttractive(bool value)
        {
            if (value)
            {
                flags |= 128;
            }
            else
            {
                flags &= 127;
            }
        }

        public void SetHasTravelDestinations(bool value)
        {
            if (value)
            {
                happiness_flags |= 128;
            }
            else
            {
                happiness_flags &= 127;
            }
        }

        /// <summary>
        /// Writes exactly one byte. SetData reads it back in the same position.
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += happiness_flags;
        }

        public void SetData(SavingHeader header, ReadingStream stream)
        {
            happiness_flags = (byte)stream;
        }
    }
}
