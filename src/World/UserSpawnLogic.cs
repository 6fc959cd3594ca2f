/*
 * Holds spawn settings: entity references, a clip range and amount (defaults 0.5, 100000, 1), a
 * user id, a spawn function and a seed.
 */
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;
using System.Runtime.CompilerServices;

namespace Sweet_Transit.World
{
    public class UserSpawnLogic
    {
        public EntityReference<EntityWithCost>[] entity;
        public float clip_min = 0.5f, clip_max = 100_000, amount = 1;
        public UserID user;
        public SpawnLogicFunction get;
        public uint seed;
    }
}
