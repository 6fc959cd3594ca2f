/*
 * Reports whether a user can be on land and whether it can be on water.
 */
namespace Sweet_Transit.World.User
{
    public interface IWaterLandUser
    {
        bool Can_be_on_land { get; }
        bool Can_be_on_water { get; }
    }
}
