/*
 * Decoration entity contract: a costed entity, a circular collision, and a way to add a user to a
 * tile with build settings.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.User;

namespace Sweet_Transit.Entity
{
    public interface IDecoEntity : ICollisionCheck
    {
        EntityWithCost Entity { get; }
        /// <summary>
        /// Narrows the inherited ICollision Collision to a CollisionCircle. As a new member it
        /// hides the base property, so an implementing class must supply both, with at least one
        /// implemented explicitly.
        /// </summary>
        CollisionCircle Collision { get; }
        void AddUser(TileUser tile, BuildItemSettings settings);
    }
}
