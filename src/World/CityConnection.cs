/*
 * Links a city hall to a storage. The link counts as connected exactly while storage is not null.
 */
namespace Sweet_Transit.World
{
    public class CityConnection
    {
        public Sweet_Transit.World.User.CityHallUser City { get; private set; }
        public IStorage storage;

        public bool Connected => storage != null;

        public CityConnection(Sweet_Transit.World.User.CityHallUser city)
        {
            City = city;
        }
    }
}
