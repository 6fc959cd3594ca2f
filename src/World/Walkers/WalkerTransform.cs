/*
 * Holds one walker's position and target and moves it straight toward the target.
 */
using Microsoft.Xna.Framework;

namespace Sweet_Transit.World.Walkers;

public struct WalkerTransform
{
    public const float Arrival_threshold = 1/20f;

    public bool valid;
    public Vector3 position;
    public Vector3 target;

    public void Move(float speed)
    {
        if(target == position)
            return;

        Vector3 move = target - position;
        // The position snaps onto the target when less than one step remains, so it never
        // overshoots.
        if(move.Length() < speed)
        {
            position = target;
            return;
        }
        move.Normalize();
        position += move * speed;
    }

    public bool Arrived(float catch_factor)
    {
        return (position - target).Length() < Arrival_threshold * catch_factor;
    }
}
