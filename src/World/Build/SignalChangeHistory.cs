/*
 * Holds the rail signal entity that a build entry replaces and the one it puts in. The old one
 * comes from the entry's current world user's Cost_entity and the new one from the entry's entity;
 * Flip gives the reverse pair.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Build
{
    public struct SignalChangeHistory
    {
        public RailSignalEntity Old_entity { get; private set; }
        public RailSignalEntity New_entity { get; private set; }

        public SignalChangeHistory(BuildItemSettings settings)
        {
            // Either property is null when the entity is not a RailSignalEntity, since both use an
            // as-cast.
            Old_entity = settings.world_user.Cost_entity as RailSignalEntity;
            New_entity = settings.entity as RailSignalEntity;
        }

        public SignalChangeHistory Flip() => new SignalChangeHistory()
        {
            New_entity = Old_entity,
            Old_entity = New_entity,
        };
    }
}
