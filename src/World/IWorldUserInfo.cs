/*
 * Exposes a world user and its position in 3D.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World
{
    public interface IWorldUserInfo
    {
        Vector3 Get_user_position { get; }
        WorldUser Get_user { get; }
    }
}
