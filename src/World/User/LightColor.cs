/*
 * Light states Disabled, Reserved, Enabled and Possible, with values 0 to 3.
 */
namespace Sweet_Transit.World.User
{
    public enum LightColor
    {
        Disabled,
        Reserved,
        Enabled,
        Possible
    }
}
