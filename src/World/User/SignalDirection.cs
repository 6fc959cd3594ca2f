/*
 * The two signal directions are Forward (0) and Backward (1).
 */
namespace Sweet_Transit.World.User
{
    public enum SignalDirection
    {
        Forward,
        Backward
    }
}
