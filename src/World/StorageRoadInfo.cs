/*
 * Pairs a storage with a strength; the constructor stores its distance argument as Strength.
 */
namespace Sweet_Transit.World;

public struct StorageRoadInfo
{
    public IStorage User { get; private set; }
    public float Strength { get; private set; }

    public StorageRoadInfo(IStorage user, float distance)
    {
        User = user;
        Strength = distance;
    }
}
