/*
 * Pairs a name with the entity that takes its place.
 */
using Sweet_Transit.Entity;

namespace Sweet_Transit.GameData
{
    public class EntityReplacement
    {
        public string Old_name { get; private set; }
        public EntityBase Entity { get; private set; }

        public EntityReplacement(string old_name, EntityBase entity)
        {
            Old_name = old_name; this.Entity = entity;
        }
    }
}
