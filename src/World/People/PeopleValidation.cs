/*
 * Rebuilds a city's inhabitant statistics from a fresh count. Validate runs the per-city pass for
 * every city through InvokeThreaded and then flushes the thread worker's task queue. Each pass
 * fills a new CityCounter with the city's people found in its buildings, in every factory, train
 * and station, and then again in its buildings. Apply then writes the per-type differences and the
 * traveller and visitor totals into the city, so Calculate must run first.
 */
using STMG.Utility;
using Sweet_Transit.Threading;
using Sweet_Transit.World.User;
using static Sweet_Transit.UIPresets.Console.PeopleTest;

namespace Sweet_Transit.World.People
{
    public class PeopleValidation
    {
        private CityHallUser city;
        private CityCounter counter;

        private PeopleValidation(CityHallUser city)
        {
            this.city = city;
            counter = new CityCounter();
        }

        public static void Validate()
        {
            Main.World.cities.InvokeThreaded(Validate);
            ThreadWorker.Tasks.Flush(true, 0, () => GraphicsWrap.Flush(2, 2));
        }

        public static void Validate(CityHallUser city)
        {
            PeopleValidation validation = new PeopleValidation(city);
            validation.Calculate();
            validation.Apply();
        }

        private void Calculate()
        {
            // AddPeopleFinal runs over the buildings only after factories, trains and stations
            // have all been counted.
            city.buildings.Invoke(_building => AddPeople(counter, _building));
            Main.World.factories.Invoke(_factory => AddPeople(counter, _factory, city.Global_id));
            Main.World.trains.Invoke(_train => AddPeople(counter, _train, city.Global_id));
            Main.World.stations.Invoke(_station => AddPeople(counter, _station, city.Global_id));
            city.buildings.Invoke(_building => AddPeopleFinal(counter, _building));
        }

        private void Apply()
        {
            for (int i = 0; i < Main.data.People.Length; i++)
            {
                // SetDataType is given differences, not totals: the counted value minus the city's
                // current one for head count, resting and working of each type. For example, 12
                // counted working against 10 recorded passes 2.
                city.inhabitants.SetDataType((byte)i, counter.count[i] - city.inhabitants.GetCountByType((byte)i), counter.resting[i] - city.inhabitants.GetRestingByType((byte)i), counter.working[i] - city.inhabitants.GetWorkingByType((byte)i));
            }
            // Travelers and visitors are assigned directly, not as differences.
            city.travelers = counter.travellers;
            city.visitors = counter.visitors;
        }
    }
}
