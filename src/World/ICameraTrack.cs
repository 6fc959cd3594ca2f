/*
 * ICameraTrackGet returns a camera target. ICameraTrack is such a target: it gives a position and
 * a link point, and through IWorldUserInfo it also gives its world user.
 */
using Microsoft.Xna.Framework;
using STMG.Utility;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World
{
    public interface ICameraTrack : ICameraTrackGet, IWorldUserInfo
    {
        Vector3 GetCameraTrackPosition();
        Vector3 GetCameraTrackLink();
    }

    public interface ICameraTrackGet
    {
        ICameraTrack GetCameraTrack();
    }
}
