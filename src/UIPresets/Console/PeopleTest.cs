/*
 * Checks each city's population bookkeeping against a fresh count of its people. Run attaches a
 * loop to the console control's OnUpdate, and each call adds another handler. On every update,
 * each city's residents, building and factory workers, train passengers and station queues are
 * counted, and any count that differs from the city's stored totals is printed. Counting also
 * changes the people records: residents are marked at home, every counted person elsewhere is
 * marked away, and residences are then recalculated. Because of that, buildings are walked once
 * before and once after the other sources.
 */
using Sweet_Transit.World;
using Sweet_Transit.World.People;
using Sweet_Transit.World.User;

namespace Sweet_Transit.UIPresets.Console
{
    public static class PeopleTest
    {
        public static void Run(ConsoleUI console)
        {
            console.Main_control.OnUpdate += () => { RunLoop(console); };
        }

        private static void RunLoop(ConsoleUI console)
        {
            Main.World.cities.Invoke((_city) => { TryMatchPeople(_city, console); });
        }

        private static void TryMatchPeople(CityHallUser city, ConsoleUI console)
        {
            console.WriteLine("Testing " + city.name);

            CityCounter _counter = new CityCounter();
            // This first pass marks residents as at home, and it also counts commercial and
            // service workers.
            city.buildings.Invoke((_building) => { AddPeople(_counter, _building); });
            Main.World.factories.Invoke((_factory) => { AddPeople(_counter, _factory, city.Global_id); });
            Main.World.trains.Invoke((_train) => { AddPeople(_counter, _train, city.Global_id); });
            Main.World.stations.Invoke((_station) => { AddPeople(_counter, _station, city.Global_id); });
            // Runs last, after everyone elsewhere has been marked away, so the recalculated
            // residences give the resting and total counts.
            city.buildings.Invoke((_building) => { AddPeopleFinal(_counter, _building); });

            for (int i = 0; i < Main.data.People.Length; i++)
            {
                Assert(console, _counter.count[i], city.inhabitants.GetCountByType((byte)i), city.name + " total people");
                Assert(console, _counter.working[i], city.inhabitants.GetWorkingByType((byte)i), city.name + " working");
                Assert(console, _counter.resting[i], city.inhabitants.GetRestingByType((byte)i), city.name + " resting");
                Assert(console, _counter.travellers, city.travelers, city.name + " travelers");
                Assert(console, _counter.visitors, city.visitors, city.name + " visitors");
            }
        }

        /// <summary>
        /// Only mismatches are printed. The difference is expected minus actual, so expected 10 and
        /// actual 12 reports -2.
        /// </summary>
        private static void Assert(ConsoleUI console, int expected, int actual, string text)
        {
            if(expected != actual)
            {
                console.WriteLine($"Error in a {text}. Expected {expected} != actual {actual}. Difference {expected - actual}.");
            }
        }

        /// <summary>
        /// Totals for one city. The arrays are indexed by person type and sized to the number of
        /// people types, and travellers and visitors are single totals.
        /// </summary>
        public class CityCounter
        {
            public int[] count;
            public int[] working;
            public int[] resting;
            public int travellers;
            public int visitors;

            public CityCounter()
            {
                count = new int[Main.data.People.Length];
                working = new int[Main.data.People.Length];
                resting = new int[Main.data.People.Length];
            }
        }

        public static void AddPeople(CityCounter counter, CityBuildingUser building)
        {
            // Residential buildings add nothing to the counter here. They are only marked at
            // residence. Workers of commercial and service buildings are filtered by that
            // building's own city id, cast to byte.
            if(building is ResidentialBuildingUser res1)
            {
                ResidenceContainer container = res1.Residence;
                container.MarkAtResidence(res1.City.inhabitants);
            }
            else if(building is CommercialBuildingUser cb)
            {
                AddCount(counter, cb.Workers, (byte)cb.Id_city);
            }
            else if(building is ServiceBuildingUser sb)
            {
                AddCount(counter, sb.Workers, (byte)sb.Id_city);
            }
        }

        public static void AddPeopleFinal(CityCounter counter, CityBuildingUser building)
        {
            if (building is ResidentialBuildingUser res2)
            {
                res2.Residence.Recalculate(res2.City.inhabitants);
                res2.Residence.FindInvalidWorking(res2.City.inhabitants);
                // Total and resting counts are added under the building's inhabitant type
                // Threshold_id, which is used as the person type index.
                counter.count[res2.Entity.Inhabitants_type.Entity.Threshold_id] += res2.Inhabitants;
                counter.resting[res2.Entity.Inhabitants_type.Entity.Threshold_id] += res2.GetResting();
            }
        } 

        public static void AddPeople(CityCounter counter, FactoryUser factory, byte city)
        {
            AddCount(counter, factory.Settings.Workers, city);
        }

        /// <summary>
        /// Counts each inner container for the tested city and then marks its people away.
        /// </summary>
        public static void AddCount(CityCounter counter, FactoryContainer container, byte city)
        {
            for(int i = 0; i < container.Containers.Length; i++)
            {
                container.Containers[i].GetCount(counter, city);
                container.Containers[i].MarkAway();
            }
        }

        public static void AddPeople(CityCounter counter, Train train, byte city)
        {
            for(int i = 0; i < train.wagons.Length; i++)
            {
                AddCount(counter, train.wagons[i].Passengers, city);
            }
        }

        /// <summary>
        /// Checks slots up to capacity and skips invalid ones. Only people from the tested city are
        /// counted and marked away: working ones increment their type's working count, and
        /// travellers increment the traveller total.
        /// </summary>
        public static void AddCount(CityCounter counter, PersonLinkContainer container, byte city)
        {
            for (int i = 0; i < container.Capacity; i++)
            {
                if (container[i].Valid)
                {
                    if (container[i].City_id == city)
                    {
                        if (container[i].Working) counter.working[container[i].Type]++;
                        if (container[i].Traveler) counter.travellers++;

                        container[i].MarkAway();
                    }
                }
            }
        }

        public static void AddPeople(CityCounter counter, StationUser station, byte city)
        {
            // The "as" cast gives null for transfer objects that are not city transfers, and
            // AddCount then returns at once.
            AddCount(counter, station.People_transfer as PeopleTransferCity, city);
        }

        public static void AddCount(CityCounter counter, PeopleTransferCity container, byte city)
        {
            if (container == null) return;
            for (int i = 0; i < container.travelers.Length; i++)
            {
                AddCount(counter, container.travelers[i], city);
            }

            for (int i = 0; i < container.workers.Length; i++)
            {
                AddCount(counter, container.workers[i], city);
            }


            // The indirect and visitor queues are scanned like the traveller and worker queues.
            AddCount(counter, container.indirect, city);
            AddCount(counter, container.visitors, city);

            // The visitor total is taken from the queue size, and only at stations whose own city
            // is the one being tested.
            if (container.City.Global_id == city)
            {
                counter.visitors += container.visitors.Count;
            }
        }
    }
}
