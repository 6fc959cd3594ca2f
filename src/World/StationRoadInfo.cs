/*
 * Pairs a station user with a strength value, both fixed at construction.
 */
namespace Sweet_Transit.World;

public struct StationRoadInfo
{
    public User.StationUser User { get; private set; }
    public float Strength { get; private set; }

    public StationRoadInfo(User.StationUser user, float strength)
    {
        User = user;
        Strength = strength;
    }
}
