/*
 * Pairs a service building with a Strength value set from the constructor's distance argument;
 * Service casts that building's service to ServiceEntity.
 */
using Sweet_Transit.World.User;
using Sweet_Transit.Entity;

namespace Sweet_Transit.World
{
    public struct ServiceRoadInfo
    {
        public ServiceBuildingUser User { get; private set; }
        public float Strength { get; private set; }
        public ServiceEntity Service => (ServiceEntity)User.entity.Service;
        public ServiceRoadInfo(ServiceBuildingUser user, float distance)
        {
            User = user;
            Strength = distance;
        }
    }
}
